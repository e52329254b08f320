// Stand-in: the few /api/v2 routes the client calls with HttpClient directly rather than through the
// registry (attachments and attachment uploads). They take the same bearer, answer in the same
// envelope with no-store, and replay a repeated Idempotency-Key as the registry operations do.
using System.Text.Json;

namespace BottleServer;

internal sealed class DirectCall
{
    public required HttpContext Http { get; init; }
    public required StandInState State { get; init; }
    public required NativeSession Session { get; init; }
    public required byte[] RawBody { get; init; }
    public string? IfMatch { get; init; }
    public string? IdempotencyKey { get; init; }
    public required string RequestId { get; init; }

    public JsonElement JsonBody()
    {
        if (Http.Request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) != true || RawBody.Length == 0)
            throw new LockedError(400, "invalid_request", "A JSON body is required.");
        try { using var document = JsonDocument.Parse(RawBody); return document.RootElement.Clone(); }
        catch (JsonException) { throw new LockedError(400, "invalid_request", "The body is not JSON."); }
    }

    public void RequireIfMatch(string current) => Locked.RequireIfMatch(IfMatch, current);

    public string RequireIdempotencyKey() => IdempotencyKey ?? throw new LockedError(400, "invalid_request", "Idempotency-Key is required.");
}

internal abstract record DirectResult;
internal sealed record DirectJson(int Status, byte[] Body, string? ETag) : DirectResult;
internal sealed record DirectBytes(ReadOnlyMemory<byte> Body) : DirectResult;

internal static class Direct
{
    public static DirectResult Json(DirectCall call, int status, string schema, object data, string? etag) =>
        new DirectJson(status, JsonSerializer.SerializeToUtf8Bytes(new
        {
            success = true,
            data,
            meta = new
            {
                requestId = call.RequestId, schema, organizationId = call.Session.ActiveOrganizationId,
                authorizationRevision = Views.Text(call.Session.AuthorizationRevision),
            },
        }, Locked.Json), etag);

    public static DirectResult Error(DirectCall call, int status, string code, string message) => Error(call.RequestId, status, code, message);

    private static DirectJson Error(string requestId, int status, string code, string message) =>
        new(status, Locked.ErrorBody(status, code, message, requestId), null);

    public static DirectResult Bytes(ReadOnlyMemory<byte> body) => new DirectBytes(body);

    public static async Task Serve(HttpContext http, StandInState state, Func<DirectCall, DirectResult> handler)
    {
        http.Response.Headers.CacheControl = "no-store";
        var requestId = StandInState.NewId("req_");
        using var buffer = new MemoryStream();
        await http.Request.Body.CopyToAsync(buffer);
        var raw = buffer.ToArray();
        DirectResult result;
        lock (state.Gate) result = Run(http, state, handler, raw, requestId);
        switch (result)
        {
            case DirectJson json:
                await Locked.WriteAsync(http, json.Status, json.Body, json.ETag);
                break;
            case DirectBytes bytes:
                await http.Response.Body.WriteAsync(bytes.Body);
                break;
        }
    }

    private static DirectResult Run(HttpContext http, StandInState state, Func<DirectCall, DirectResult> handler, byte[] raw, string requestId)
    {
        string? replayKey = null, fingerprint = null;
        try
        {
            var token = Locked.Bearer(http);
            var session = state.SessionOf(token);
            if (session.ActiveOrganizationId is null) throw new LockedError(403, "permission_denied", "An organization must be selected.");
            var key = Locked.Header(http, "Idempotency-Key");
            var ifMatch = Locked.Header(http, "If-Match");
            if (key is not null)
            {
                replayKey = string.Join('\n', "direct", http.Request.Method, StandInState.Hash(token!), key);
                fingerprint = StandInState.Hash(string.Join('\n', http.Request.Path, ifMatch, Locked.Header(http, "Content-Range"), Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(raw))));
                if (state.Replies.TryGetValue(replayKey, out var stored))
                    return stored.Fingerprint == fingerprint
                        ? new DirectJson(stored.Status, stored.Body!, stored.ETag)
                        : Error(requestId, 409, "idempotency_conflict", "The Idempotency-Key was used for another request.");
            }
            var result = handler(new DirectCall
            {
                Http = http, State = state, Session = session, RawBody = raw, IfMatch = ifMatch, IdempotencyKey = key, RequestId = requestId,
            });
            if (replayKey is not null && result is DirectJson { Status: < 400 } json)
                state.Replies[replayKey] = new StoredReply(fingerprint!, json.Status, json.Body, json.ETag);
            return result;
        }
        catch (LockedError error)
        {
            return Error(requestId, error.Status, error.Code, error.Message);
        }
    }

}
