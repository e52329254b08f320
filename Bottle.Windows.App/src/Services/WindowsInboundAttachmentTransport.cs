using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.App.Services;

/// <summary>
/// Copies one authorized inbound attachment from its API route into the caller's stream, never
/// more than the given number of bytes.
/// </summary>
public sealed class WindowsInboundAttachmentTransport : IInboundAttachmentTransport
{
    private readonly HttpClient _client;
    /// <summary>
    /// One MiB is the cap on a buffered error body.
    /// </summary>
    private const int MaxErrorBytes = 1_048_576;

    public WindowsInboundAttachmentTransport(HttpClient client) => _client = client;

    public async Task CopyToAsync(string route, AuthorizedOrganizationContext context, Stream destination,
        long maximumBytes, CancellationToken cancellationToken)
    {
        // Only routes under the API of the client's own base address are fetched, so the bearer
        // never leaves the Bottle origin.
        if (!route.StartsWith("/api/", StringComparison.Ordinal) || route.Contains("//", StringComparison.Ordinal))
            throw new ContractViolationException("Attachment route is outside the Bottle API.");
        using var request = new HttpRequestMessage(HttpMethod.Get, route);
        context.Session.Bearer.Authorize(request);
        request.Headers.TryAddWithoutValidation("X-Bottle-Organization-Id", context.OrganizationId);
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoStore = true };
        HttpResponseMessage response;
        try
        {
            response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            // A read has no remote effect, so its outcome is never unknown.
            throw new BottleTransportException("network_unavailable", false, exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new BottleTransportException("timeout", false, exception);
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new BottleHttpException(response.StatusCode, await ReadErrorCodeAsync(response, cancellationToken));
            }
            // A declared oversize length fails before any byte is copied; the loop still enforces
            // the cap when the length is absent or understated.
            if (response.Content.Headers.ContentLength > maximumBytes)
                throw new ContractViolationException("Attachment is larger than the allowed size.");
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            var buffer = new byte[64 * 1024];
            long copied = 0;
            try
            {
                while (true)
                {
                    var read = await input.ReadAsync(buffer, cancellationToken);
                    if (read == 0) break;
                    if (copied + read > maximumBytes)
                        throw new ContractViolationException("Attachment is larger than the allowed size.");
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    copied += read;
                }
            }
            finally { Array.Clear(buffer); }
        }
    }

    private static async Task<string> ReadErrorCodeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var code = "http_error";
        if (response.Content.Headers.ContentLength > MaxErrorBytes) return code;
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        try
        {
            if (body.Length <= MaxErrorBytes)
            {
                using var json = System.Text.Json.JsonDocument.Parse(body);
                // Any parse or shape failure keeps http_error as the code.
                code = json.RootElement.GetProperty("error").GetProperty("code").GetString() ?? code;
            }
        }
        catch (Exception) { }
        finally { Array.Clear(body); }
        return code;
    }
}
