// Stand-in: serves every locked operation of the registry generically. It applies the checks the
// client relies on (credential, parameters, Idempotency-Key replay, no-store, the meta block the
// executor validates) and hands the request to the operation's handler; an operation without a
// handler answers 501.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BottleServer;

/// <summary>
/// A refusal: its status and error code. The locked operations answer it in their error envelope
/// (the code must be one the registry declares); the live shell's routes in theirs.
/// </summary>
internal sealed class LockedError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>One request, checked and parsed, for a handler.</summary>
internal sealed class LockedCall
{
    public required LockedOperation Operation { get; init; }
    public required StandInState State { get; init; }
    public required HttpContext Http { get; init; }
    public required IReadOnlyDictionary<string, string> Path { get; init; }
    public required IReadOnlyDictionary<string, string> Query { get; init; }
    public string? IfMatch { get; init; }
    public string? IdempotencyKey { get; init; }
    /// <summary>Where the answer to this Idempotency-Key is stored, to forget it later.</summary>
    public string? ReplayKey { get; init; }
    public JsonElement? Body { get; init; }
    /// <summary>The session the access or refresh token belongs to.</summary>
    public NativeSession? Session { get; init; }
    /// <summary>The credential's value as sent (for credentials a handler checks itself: tickets, receiver proofs).</summary>
    public string? Credential { get; init; }

    public NativeSession RequireSession() => Session ?? throw new LockedError(401, "authentication_required", "A credential is required.");

    public JsonElement RequireBody(params string[] fields)
    {
        if (Body is not { ValueKind: JsonValueKind.Object } body)
            throw new LockedError(400, "invalid_request", "A JSON object body is required.");
        var names = body.EnumerateObject().Select(x => x.Name).ToArray();
        if (names.Length != fields.Length || !names.ToHashSet(StringComparer.Ordinal).SetEquals(fields))
            throw new LockedError(400, "invalid_request", "The body fields are not " + string.Join(", ", fields) + ".");
        return body;
    }

    /// <summary>A non-empty string member of a JSON object, or a 400.</summary>
    public static string Text(JsonElement value, string name) =>
        Optional(value, name) ?? throw new LockedError(400, "invalid_request", $"{name} must be a non-empty string.");

    /// <summary>A non-empty string member of a JSON object, or null.</summary>
    public static string? Optional(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String
            && item.GetString() is { Length: > 0 } text ? text : null;

    /// <summary>Refuses the request unless If-Match names the resource's current tag.</summary>
    public void RequireIfMatch(string current) => Locked.RequireIfMatch(IfMatch, current);
}

/// <summary>
/// A handler's answer. Data becomes the envelope's data; Scope, when set, puts the session's
/// organization and authorization revision in meta.
/// </summary>
internal sealed record LockedReply(int Status, object? Data = null, NativeSession? Scope = null, string? ETag = null,
    IReadOnlyDictionary<string, object?>? Meta = null, string? Schema = null, RawContent? Raw = null,
    Func<HttpContext, Task>? Stream = null);

/// <summary>A body answered as it is, outside the JSON envelope (images, recordings, exports).</summary>
internal sealed record RawContent(string ContentType, byte[] Bytes);

internal delegate LockedReply LockedHandler(LockedCall call);

internal static class Locked
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const string JsonType = "application/json; charset=utf-8";
    /// <summary>The service version the session answers carry, which the settings dialog shows.</summary>
    private const string BackendVersion = "stand-in-1.0";

    /// <summary>Maps every registry operation to its method and path.</summary>
    public static void Map(WebApplication app, StandInState state, IReadOnlyList<LockedOperation> operations,
        IReadOnlyDictionary<string, LockedHandler> handlers)
    {
        foreach (var operation in operations)
        {
            handlers.TryGetValue(operation.OperationId, out var handler);
            app.MapMethods(operation.Path, [operation.Method], (HttpContext http) => ServeAsync(http, state, operation, handler));
        }
    }

    private static async Task ServeAsync(HttpContext http, StandInState state, LockedOperation operation, LockedHandler? handler)
    {
        http.Response.Headers.CacheControl = "no-store";
        if (operation.OperationId.StartsWith("session.", StringComparison.Ordinal)) http.Response.Headers["Bottle-Backend-Version"] = BackendVersion;
        var requestId = StandInState.NewId("req_");
        try
        {
            var body = await ReadBodyAsync(http, operation);
            var credential = Credential(http, operation);
            var ifMatch = Header(http, "If-Match");
            var key = operation.Takes("Idempotency-Key") ? Header(http, "Idempotency-Key") : null;
            var query = http.Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString(), StringComparer.Ordinal);
            Require(operation, query, http);

            // A repeated Idempotency-Key with the same credential replays the stored answer, even
            // when that credential has since been rotated: holding it proves the first request.
            string? replayKey = null, fingerprint = null;
            if (key is not null)
            {
                replayKey = string.Join('\n', operation.OperationId, StandInState.Hash(credential ?? ""), key);
                fingerprint = StandInState.Hash(string.Join('\n', http.Request.Method, http.Request.Path, http.Request.QueryString, ifMatch, body?.GetRawText()));
                StoredReply? stored;
                lock (state.Gate) state.Replies.TryGetValue(replayKey, out stored);
                if (stored is not null)
                {
                    if (stored.Fingerprint != fingerprint) throw new LockedError(409, "idempotency_conflict", "The Idempotency-Key was used for another request.");
                    await WriteAsync(http, stored.Status, Replayed(stored.Body), stored.ETag);
                    return;
                }
            }

            if (handler is null) { await WriteErrorAsync(http, 501, "not_implemented", $"The stand-in does not serve {operation.OperationId}.", requestId); return; }

            LockedReply reply;
            lock (state.Gate)
            {
                var session = Authenticate(state, operation, credential);
                // A ticket-authenticated stream carries its organization in the ticket.
                if (operation.ActiveOrganizationRequired && operation.Credential?.Kind is not null && session?.ActiveOrganizationId is null)
                    throw new LockedError(403, "permission_denied", "An organization must be selected.");
                reply = handler(new LockedCall
                {
                    Operation = operation, State = state, Http = http,
                    Path = http.Request.RouteValues.ToDictionary(x => x.Key, x => Convert.ToString(x.Value) ?? "", StringComparer.Ordinal),
                    Query = query, IfMatch = ifMatch, IdempotencyKey = key, ReplayKey = replayKey, Body = body, Session = session, Credential = credential,
                });
            }
            if (reply.Stream is { } stream) { await stream(http); return; }
            if (reply.Raw is { } raw)
            {
                http.Response.StatusCode = reply.Status;
                http.Response.ContentType = raw.ContentType;
                http.Response.ContentLength = raw.Bytes.Length;
                await http.Response.Body.WriteAsync(raw.Bytes);
                return;
            }
            var bytes = reply.Status == 204 ? null : Envelope(operation, reply, requestId);
            if (replayKey is not null)
                lock (state.Gate) state.Replies[replayKey] = new StoredReply(fingerprint!, reply.Status, bytes, reply.ETag);
            await WriteAsync(http, reply.Status, bytes, reply.ETag);
        }
        catch (LockedError error)
        {
            if (!operation.Errors.TryGetValue(error.Status, out var codes) || !codes.Contains(error.Code))
                throw new InvalidOperationException($"The stand-in answered {operation.OperationId} with an undeclared {error.Status} {error.Code}.");
            if (operation.OperationId.StartsWith("cache_sync.", StringComparison.Ordinal)) await CacheSync.WriteErrorAsync(http, error, requestId);
            else await WriteErrorAsync(http, error.Status, error.Code, error.Message, requestId);
        }
    }

    private static async Task<JsonElement?> ReadBodyAsync(HttpContext http, LockedOperation operation)
    {
        using var buffer = new MemoryStream();
        await http.Request.Body.CopyToAsync(buffer);
        if (buffer.Length == 0)
        {
            if (operation.BodyAllowed) throw new LockedError(400, "invalid_request", "A JSON body is required.");
            return null;
        }
        if (!operation.BodyAllowed) throw new LockedError(400, "invalid_request", "This operation takes no body.");
        if (http.Request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) != true)
            throw new LockedError(400, "invalid_request", "The body must be application/json.");
        try { using var document = JsonDocument.Parse(buffer.ToArray()); return document.RootElement.Clone(); }
        catch (JsonException) { throw new LockedError(400, "invalid_request", "The body is not JSON."); }
    }

    /// <summary>Refuses a change unless If-Match names the resource's current tag.</summary>
    public static void RequireIfMatch(string? ifMatch, string current)
    {
        if (ifMatch is null) throw new LockedError(428, "precondition_required", "If-Match is required.");
        if (!StringComparer.Ordinal.Equals(ifMatch, current)) throw new LockedError(412, "precondition_failed", "The resource changed.");
    }

    /// <summary>A header sent once and not blank, or null.</summary>
    public static string? Header(HttpContext http, string name) =>
        http.Request.Headers.TryGetValue(name, out var values) && values.Count == 1 && !string.IsNullOrWhiteSpace(values[0]) ? values[0] : null;

    /// <summary>The token of an "Authorization: Bearer" header, or null.</summary>
    public static string? Bearer(HttpContext http) =>
        Header(http, "Authorization") is { } value && value.StartsWith("Bearer ", StringComparison.Ordinal) ? value["Bearer ".Length..] : null;

    /// <summary>The credential's value, from Authorization with its scheme or from its own header.</summary>
    private static string? Credential(HttpContext http, LockedOperation operation)
    {
        if (operation.Credential is not { } required) return null;
        var value = Header(http, required.Name);
        if (required.Name == "Authorization")
        {
            var prefix = required.Scheme + " ";
            value = value is not null && value.StartsWith(prefix, StringComparison.Ordinal) ? value[prefix.Length..] : null;
        }
        return string.IsNullOrWhiteSpace(value) ? throw new LockedError(401, "authentication_required", "The credential is absent.") : value;
    }

    private static void Require(LockedOperation operation, IReadOnlyDictionary<string, string> query, HttpContext http)
    {
        if (query.Keys.Any(x => !operation.Query.Contains(x)) || operation.RequiredQuery.Any(x => !query.ContainsKey(x)))
            throw new LockedError(400, "invalid_request", "The query parameters do not fit the operation.");
        foreach (var header in operation.RequiredHeaders)
        {
            if (operation.Credential?.Name == header || Header(http, header) is not null) continue;
            if (header == "If-Match") throw new LockedError(428, "precondition_required", "If-Match is required.");
            throw new LockedError(400, "invalid_request", header + " is required.");
        }
    }

    private static NativeSession? Authenticate(StandInState state, LockedOperation operation, string? credential) =>
        // A ticket or receiver proof in its own header is checked by the operation's handler.
        credential is null || operation.Credential?.Kind is not { } kind ? null
        : kind is "access_token" or "refresh_token" ? state.SessionOf(credential, refresh: kind == "refresh_token")
        : throw new LockedError(401, "authentication_required", "The stand-in does not know this credential.");

    private static byte[] Envelope(LockedOperation operation, LockedReply reply, string requestId)
    {
        var schema = reply.Schema ?? operation.Success.Single(x => x.Status == reply.Status).Schema;
        var meta = new Dictionary<string, object?> { ["schema"] = schema, ["requestId"] = requestId };
        if (reply.Scope is { } scope)
        {
            meta["organizationId"] = scope.ActiveOrganizationId;
            meta["authorizationRevision"] = scope.AuthorizationRevision.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        foreach (var item in reply.Meta ?? new Dictionary<string, object?>()) meta[item.Key] = item.Value;
        return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?> { ["success"] = true, ["data"] = reply.Data, ["meta"] = meta }, Json);
    }

    /// <summary>A stored answer as it is replayed: one that tells whether it was replayed says so.</summary>
    private static byte[]? Replayed(byte[]? body)
    {
        if (body is null || JsonNode.Parse(body) is not JsonObject root || root["data"] is not JsonObject data || !data.ContainsKey("replayed")) return body;
        data["replayed"] = true;
        return JsonSerializer.SerializeToUtf8Bytes(root, Json);
    }

    /// <summary>Writes a JSON answer (none for a null body) with its status and tag.</summary>
    public static async Task WriteAsync(HttpContext http, int status, byte[]? body, string? etag)
    {
        http.Response.StatusCode = status;
        if (etag is not null) http.Response.Headers.ETag = etag;
        if (body is null) return;
        http.Response.ContentType = JsonType;
        http.Response.ContentLength = body.Length;
        await http.Response.Body.WriteAsync(body);
    }

    private static Task WriteErrorAsync(HttpContext http, int status, string code, string message, string requestId) =>
        WriteAsync(http, status, ErrorBody(status, code, message, requestId), null);

    /// <summary>The error envelope the locked clients decode.</summary>
    public static byte[] ErrorBody(int status, string code, string message, string requestId) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            success = false,
            error = new { code, message, retryable = status is 429 or 503 },
            meta = new { requestId },
        }, Json);

    /// <summary>SHA-256 of ASCII text, URL-safe, as the client's S256 proof.</summary>
    public static string S256(string value) => StandInState.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(value)));
}
