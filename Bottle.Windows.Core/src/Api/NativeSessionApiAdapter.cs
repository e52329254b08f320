/*
 * Calls the native sign-in and session endpoints through an HttpClient whose base address must be
 * HTTPS or loopback HTTP. Public methods validate input through the contract classes and then go
 * through SendAsync, which decodes a success/data envelope from the bytes SendRawAsync returns.
 * SendRawAsync builds the request, adds the bearer when a session is given, and reads the body
 * under a one-mebibyte cap. A failed status becomes a BottleHttpException with the server's error
 * code or a fallback code, and raw response bytes are zeroed once they are used.
 */
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Api;

public sealed class NativeSessionApiAdapter : INativeSessionApi
{
    private const string Transactions = "/api/v2/auth/native/transactions";
    private const int MaxResponseBytes = 1_048_576;
    /// <summary>
    /// Web defaults mean camelCase, case-insensitive names; Disallow makes any unexpected JSON
    /// field throw JsonException instead of being ignored.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    private readonly HttpClient _client;

    public NativeSessionApiAdapter(HttpClient client)
    {
        var uri = client.BaseAddress;
        // Rejects a missing base address, any embedded user info, and every scheme except HTTPS or
        // plain HTTP to a loopback host, so http to a remote host fails.
        if (uri is null || uri.UserInfo.Length > 0 ||
            (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new InvalidOperationException("Native session API must use HTTPS or loopback HTTP.");
        _client = client;
    }

    public async Task<NativeTransaction> CreateAsync(NativeTransactionRequest request, CancellationToken cancellationToken)
    {
        NativeSessionContract.Validate(request);
        var transaction = await SendAsync<NativeTransaction>(HttpMethod.Post, Transactions, request, null, cancellationToken);
        // The returned transaction is validated against the current UTC time, so a successful HTTP
        // call can still end in a contract failure.
        NativeSessionContract.Validate(transaction, DateTimeOffset.UtcNow);
        return transaction;
    }

    public Task<NativeSessionGrant> CompleteAsync(
        string transactionId,
        NativeTransactionCompletionRequest request,
        CancellationToken cancellationToken)
    {
        // The id is interpolated into the route, so it is checked before the path is built.
        ClientDeviceContract.RequireIdentifier(transactionId, "native transaction");
        NativeSessionContract.Validate(request);
        return SendAsync<NativeSessionGrant>(
            HttpMethod.Post,
            $"{Transactions}/{transactionId}/complete",
            request,
            null,
            cancellationToken);
    }

    public Task<NativeSessionGrant> RefreshAsync(ProductSession session, CancellationToken cancellationToken) =>
        SendAsync<NativeSessionGrant>(HttpMethod.Post, "/api/v2/auth/native/session/refresh", new { }, session, cancellationToken);

    public async Task LogoutAsync(ProductSession session, CancellationToken cancellationToken)
    {
        var body = await SendRawAsync(
            HttpMethod.Delete,
            "/api/v2/auth/native/session",
            null,
            session,
            cancellationToken);
        // The body is never read, only cleared; a non-success status has already thrown in
        // SendRawAsync.
        Array.Clear(body);
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string route, object? body, ProductSession? session, CancellationToken cancellationToken)
    {
        var bytes = await SendRawAsync(method, route, body, session, cancellationToken);
        try
        {
            // A literal JSON null is treated as a contract violation rather than returned as a
            // default value.
            var envelope = JsonSerializer.Deserialize<DataEnvelope<T>>(bytes, Json)
                           ?? throw new ContractViolationException("Native session response decoded to null.");
            if (!envelope.Success)
                throw new ContractViolationException("Native session was unsuccessful.");
            return envelope.Data;
        }
        finally { Array.Clear(bytes); }
    }

    private async Task<byte[]> SendRawAsync(
        HttpMethod method,
        string route,
        object? body,
        ProductSession? session,
        CancellationToken cancellationToken)
    {
        BottleApiRoutes.RequireProductRoute(route);
        using var request = new HttpRequestMessage(method, route);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        if (session is not null)
            session.Bearer.Authorize(request);
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: null);
        // ResponseHeadersRead returns at the headers, which leaves the body to be streamed under
        // the cap.
        using var response = await _client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        var bytes = await ReadBoundedAsync(response, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            try
            {
                var failure = JsonSerializer.Deserialize<ErrorEnvelope>(bytes, Json);
                // Uses the server's error code when it is present and non-blank, and
                // native_session_error otherwise; no retry delay is passed on.
                throw new BottleHttpException(
                    response.StatusCode,
                    string.IsNullOrWhiteSpace(failure?.Error?.Code)
                        ? "native_session_error"
                        : failure!.Error!.Code,
                    retryAfter: null);
            }
            catch (JsonException)
            {
                // Malformed error JSON, including extra fields rejected by Disallow, falls back to
                // the generic code.
                throw new BottleHttpException(response.StatusCode, "native_session_error", retryAfter: null);
            }
            finally { Array.Clear(bytes); }
        }
        return bytes;
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A declared length over the cap fails before any read; a missing length compares as false
        // and leaves the check to the loop.
        if (response.Content.Headers.ContentLength > MaxResponseBytes)
            throw new ContractViolationException("Native session response is too large.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var count = await input.ReadAsync(buffer.AsMemory(), cancellationToken);
                if (count == 0) break;
                // The running total is checked before writing, so with a 1,048,576-byte cap,
                // 1,000,000 buffered plus a 60,000-byte read throws even when no length was
                // declared.
                if (output.Length + count > MaxResponseBytes)
                    throw new ContractViolationException("Native session response is too large.");
                output.Write(buffer, 0, count);
            }
            return output.ToArray();
        }
        finally { Array.Clear(buffer); }
    }

    private sealed record ErrorEnvelope(bool Success, ErrorBody? Error);
    private sealed record ErrorBody(string Code, string Message, JsonElement Details);
}
