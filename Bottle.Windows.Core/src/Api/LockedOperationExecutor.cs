/*
 * Defines the credential, request and error types that callers exchange with the locked operation
 * executor.
 */
namespace Bottle.Windows.Core.Api;
using System.Net;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

public sealed class LockedResponseSizeException() : IOException("Response exceeds the bounded buffer.");
public sealed record LockedCredential(LockedCredentialKind Kind, string Value,
    ProductBearer? AccessBearer = null)
{
    /// <summary>
    /// Access credentials carry the token in AccessBearer and leave Value empty.
    /// </summary>
    public static LockedCredential Access(ProductBearer bearer)
        => new(LockedCredentialKind.AccessToken, "", bearer);
    public static LockedCredential Anonymous { get; } = new(LockedCredentialKind.Anonymous, "");
}
public sealed record LockedOperationRequest(IReadOnlyDictionary<string, string>? Path = null,
    IReadOnlyDictionary<string, string>? Query = null,
    IReadOnlyDictionary<string, string>? Headers = null, byte[]? Body = null);
public sealed record LockedApiError(string Code, string Message, bool Retryable, JsonElement? Details);
/// <summary>
/// Uses the API error's message as the exception message, and keeps the HTTP status and optional
/// retry delay in seconds for the caller.
/// </summary>
public sealed class LockedOperationException(HttpStatusCode status, LockedApiError error, int? retryAfterSeconds)
    : Exception(error.Message)
{
    public HttpStatusCode Status { get; } = status;
    public LockedApiError Error { get; } = error;
    public int? RetryAfterSeconds { get; } = retryAfterSeconds;
}
