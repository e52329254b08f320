using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// One answer of the product API. Body is a buffer of its own (callers clear it after decoding);
/// ETag and ContentType are null when absent. SafeHeaders holds the response and content
/// headers without the credential-bearing ones, names compared case-insensitively.
/// </summary>
public sealed record BottleJsonResponse(
    HttpStatusCode StatusCode,
    byte[] Body,
    string? ETag,
    string? ContentType = null,
    IReadOnlyDictionary<string, string>? SafeHeaders = null);

/// <summary>
/// The live shell's send path over one HttpClient whose BaseAddress is the API origin. Each
/// request carries the session bearer and the organization of the context; a body is sent as
/// JSON (web naming). A non-success answer throws BottleHttpException; a failure without an
/// answer throws BottleTransportException.
/// </summary>
public sealed class BottleHttpTransport : IBottleJsonTransport
{
    /// <summary>
    /// Eight MiB caps every buffered body; the largest expected one (a transcript) is 4 MiB.
    /// </summary>
    private const int MaxResponseBytes = 8 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HashSet<string> UnsafeHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Set-Cookie", "Set-Cookie2", "Authorization", "WWW-Authenticate", "Proxy-Authenticate", "Proxy-Authorization",
    };
    private readonly HttpClient _client;

    public BottleHttpTransport(HttpClient client) => _client = client ?? throw new ArgumentNullException(nameof(client));

    public async Task<BottleJsonResponse> SendAsync(
        HttpMethod method,
        string route,
        AuthorizedOrganizationContext context,
        object? body,
        string? idempotencyKey,
        string? ifMatch,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(method);
        ArgumentNullException.ThrowIfNull(context);
        // The route is checked before any header or bearer token is attached, so a rejected path
        // never carries credentials.
        BottleApiRoutes.RequireProductRoute(route);
        // Only GET and HEAD are free of side effects; any other method whose request may have
        // left the machine ends with an unknown outcome.
        var mutation = method != HttpMethod.Get && method != HttpMethod.Head;
        using var request = new HttpRequestMessage(method, route);
        request.Headers.TryAddWithoutValidation("X-Bottle-Organization-Id", context.OrganizationId);
        context.Session.Bearer.Authorize(request);
        if (idempotencyKey is not null) request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
        if (ifMatch is not null) request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        HttpResponseMessage response;
        try
        {
            response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (OperationCanceledException error)
        {
            // Not the caller's token: the client timeout ran out.
            throw new BottleTransportException("timeout", mutation, error);
        }
        catch (HttpRequestException error)
        {
            // A connection that was never made means the request never left.
            var notSent = error.HttpRequestError is HttpRequestError.NameResolutionError
                or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError
                or HttpRequestError.ProxyTunnelError;
            throw new BottleTransportException("network_unavailable", mutation && !notSent, error);
        }
        using (response)
        {
            byte[] bytes;
            try
            {
                bytes = await ReadBoundedAsync(response, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception error) when (error is HttpRequestException or IOException or OperationCanceledException)
            {
                // The server answered but its body was lost on the way.
                throw new BottleTransportException("response_interrupted", mutation, error);
            }
            if (!response.IsSuccessStatusCode)
            {
                try
                {
                    throw ToHttpException(response, bytes);
                }
                finally
                {
                    // The error body never leaves this method.
                    Array.Clear(bytes);
                }
            }
            return new BottleJsonResponse(
                response.StatusCode,
                bytes,
                response.Headers.ETag?.ToString(),
                response.Content.Headers.ContentType?.ToString(),
                SafeHeadersOf(response));
        }
    }

    /// <summary>
    /// Reads {"error": {"code": "...", "details": {...}}}; a body without a code (or not JSON)
    /// keeps "http_error".
    /// </summary>
    private static BottleHttpException ToHttpException(HttpResponseMessage response, byte[] bytes)
    {
        var code = "http_error";
        BottleSafeErrorDetails? details = null;
        try
        {
            using var json = JsonDocument.Parse(bytes);
            if (json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.Object)
            {
                if (error.TryGetProperty("code", out var codeValue)
                    && codeValue.ValueKind == JsonValueKind.String
                    && codeValue.GetString() is { Length: > 0 } parsed)
                {
                    code = parsed;
                }
                if (error.TryGetProperty("details", out var detailsValue)) details = BottleSafeErrorDetails.From(detailsValue);
            }
        }
        catch (JsonException) { }
        var retry = response.Headers.RetryAfter;
        TimeSpan? retryAfter = retry?.Delta
            ?? (retry?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
        if (retryAfter < TimeSpan.Zero) retryAfter = TimeSpan.Zero;
        return new BottleHttpException(response.StatusCode, code, retryAfter, details);
    }

    private static IReadOnlyDictionary<string, string> SafeHeadersOf(HttpResponseMessage response)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, values) in response.Headers.Concat(response.Content.Headers))
        {
            if (UnsafeHeaders.Contains(name)) continue;
            headers[name] = string.Join(", ", values);
        }
        return headers;
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A declared oversize length fails fast; the loop still enforces the cap when the length
        // is absent or understated.
        if (response.Content.Headers.ContentLength > MaxResponseBytes)
            throw new ContractViolationException("Bottle response is too large.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancellationToken);
                if (read == 0) break;
                if (output.Length + read > MaxResponseBytes)
                    throw new ContractViolationException("Bottle response is too large.");
                output.Write(buffer, 0, read);
            }
            // ToArray copies, so the returned body shares no buffer with the stream.
            return output.ToArray();
        }
        finally
        {
            Array.Clear(buffer);
            if (output.TryGetBuffer(out var segment)) Array.Clear(segment.Array!, segment.Offset, segment.Count);
        }
    }
}
