/*
 * Holds a bearer token and writes it into a request's Authorization header; ToString returns a
 * fixed label so that logging the object never prints the token.
 */
using System.Net.Http.Headers;

namespace Bottle.Windows.Core.Session;

public sealed class ProductBearer
{
    private readonly string _value;
    public ProductBearer(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Bearer token is required.", nameof(value));
        _value = value;
    }

    public void Authorize(HttpRequestMessage request)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _value);
    }

    public override string ToString() => "[Bottle product bearer]";
}
