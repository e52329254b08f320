// Stand-in: the live shell's explicit /api/v2 routes (not registry operations), served as plain
// minimal-API routes over the same sessions and communications the locked operations use. This
// file holds the plumbing (bearer and organization checks, envelopes, Idempotency-Key replay,
// errors) and the live shell's own browser sign-in, refresh and sign-out.
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BottleServer;

/// <summary>A refusal, answered as {"success":false,"error":{"code","message"}}.</summary>
internal sealed class LiveError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>A live answer: the whole JSON body (null for none), its status and ETag.</summary>
internal sealed record LiveReply(int Status, object? Body, string? ETag = null, object? ReplayBody = null);

/// <summary>One live request, with the session its bearer belongs to (when the route needs one).</summary>
internal sealed class LiveCall
{
    public required StandInState State { get; init; }
    public required HttpContext Http { get; init; }
    public NativeSession? Signed { get; init; }
    public JsonElement? Body { get; init; }
    public string? IfMatch { get; init; }
    public string? IdempotencyKey { get; init; }

    public NativeSession Session => Signed ?? throw new LiveError(401, "authentication_required", "A bearer is required.");
    public string OrganizationId => Session.ActiveOrganizationId!;
    public StandInUser User => Session.User;

    public string Route(string name) => Convert.ToString(Http.Request.RouteValues[name], CultureInfo.InvariantCulture) ?? "";
    public string? Query(string name) => Http.Request.Query.TryGetValue(name, out var value) ? value.ToString() : null;
    public string RequireQuery(string name) => Query(name) is { Length: > 0 } value ? value : throw new LiveError(400, "invalid_request", name + " is required.");

    public int Limit(int fallback, int maximum)
    {
        var text = Query("limit") ?? Query("perPage");
        if (text is null) return fallback;
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value >= 1 && value <= maximum
            ? value : throw new LiveError(400, "invalid_request", "limit is out of range.");
    }

    public JsonElement RequireBody() => Body is { ValueKind: JsonValueKind.Object } body ? body : throw new LiveError(400, "invalid_request", "A JSON object body is required.");
    public string Text(string name) => Text(RequireBody(), name);
    public string? OptionalText(string name) => OptionalText(RequireBody(), name);

    public static string Text(JsonElement value, string name) =>
        OptionalText(value, name) ?? throw new LiveError(400, "invalid_request", name + " must be a non-empty string.");

    public static string? OptionalText(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 } text ? text : null;

    public void RequireIfMatch(string current)
    {
        if (IfMatch is null) throw new LiveError(428, "precondition_required", "If-Match is required.");
        if (IfMatch != current) throw new LiveError(412, "precondition_failed", "The resource changed.");
    }
}

internal static partial class LiveShell
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public const string Contract = "communications.v1";
    private static readonly Regex Challenge = new("^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant);
    private static readonly Regex Verifier = new("^[A-Za-z0-9._~-]{43,128}$", RegexOptions.CultureInvariant);

    /// <summary>Maps every live shell route and the realtime WebSocket.</summary>
    public static void Map(WebApplication app, StandInState state)
    {
        app.UseWebSockets();
        MapSignIn(app, state);
        MapRealtime(app, state);
        MapReads(app, state);
        MapMail(app, state);
        MapVoice(app, state);
        MapSms(app, state);
        MapDirectory(app, state);
    }

    // ---- plumbing ----------------------------------------------------------------------------

    /// <summary>Maps a route whose caller must hold a current bearer and name its organization.</summary>
    private static void Route(WebApplication app, StandInState state, string method, string pattern, Func<LiveCall, LiveReply> handler) =>
        app.MapMethods(pattern, [method], (HttpContext http) => ServeAsync(http, state, true, handler));

    private static void Anonymous(WebApplication app, StandInState state, string method, string pattern, Func<LiveCall, LiveReply> handler) =>
        app.MapMethods(pattern, [method], (HttpContext http) => ServeAsync(http, state, false, handler));

    private static async Task ServeAsync(HttpContext http, StandInState state, bool signed, Func<LiveCall, LiveReply> handler)
    {
        http.Response.Headers.CacheControl = "no-store";
        try
        {
            JsonElement? body = null;
            if (http.Request.ContentLength is > 0 || http.Request.Headers.TransferEncoding.Count > 0)
            {
                try { body = (await JsonDocument.ParseAsync(http.Request.Body)).RootElement.Clone(); }
                catch (JsonException) { throw new LiveError(400, "invalid_request", "The body is not JSON."); }
            }
            var key = Header(http, "Idempotency-Key");
            LiveReply reply;
            lock (state.Gate)
            {
                var session = signed ? Authenticate(http, state) : null;
                if (key is not null && session is not null)
                {
                    // The same key with the same request replays the first answer; with another request it is refused.
                    var replayKey = string.Join('\n', session.SessionId, http.Request.Method, http.Request.Path, key);
                    var fingerprint = StandInState.Hash(http.Request.QueryString + "\n" + body?.GetRawText());
                    if (state.LiveReplies.TryGetValue(replayKey, out var stored))
                    {
                        if (stored.Fingerprint != fingerprint) throw new LiveError(409, "idempotency_conflict", "The Idempotency-Key was used for another request.");
                        reply = stored.Reply with { Body = stored.Reply.ReplayBody ?? stored.Reply.Body };
                    }
                    else
                    {
                        reply = handler(Call(http, state, session, body, key));
                        state.LiveReplies[replayKey] = (fingerprint, reply);
                    }
                }
                else reply = handler(Call(http, state, session, body, key));
            }
            await WriteAsync(http, reply.Status, reply.Body, reply.ETag);
        }
        catch (LiveError error)
        {
            await WriteAsync(http, error.Status, new { success = false, error = new { code = error.Code, message = error.Message } }, null);
        }
    }

    private static LiveCall Call(HttpContext http, StandInState state, NativeSession? session, JsonElement? body, string? key) => new()
    {
        State = state, Http = http, Signed = session, Body = body, IfMatch = Header(http, "If-Match"), IdempotencyKey = key,
    };

    private static string? Header(HttpContext http, string name) =>
        http.Request.Headers.TryGetValue(name, out var values) && values.Count == 1 && !string.IsNullOrWhiteSpace(values[0]) ? values[0] : null;

    /// <summary>The session of the bearer; the named organization must be the session's.</summary>
    private static NativeSession Authenticate(HttpContext http, StandInState state)
    {
        var authorization = Header(http, "Authorization");
        if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal))
            throw new LiveError(401, "authentication_required", "A bearer is required.");
        if (!state.AccessTokens.TryGetValue(authorization["Bearer ".Length..], out var session) || session.Revoked)
            throw new LiveError(401, "authentication_required", "The bearer is not current.");
        if (session.AccessTokenExpiresAt <= state.Now || session.ExpiresAt is { } end && end <= state.Now)
            throw new LiveError(401, "session_expired", "The bearer has expired.");
        if (session.ActiveOrganizationId is null || Header(http, "X-Bottle-Organization-Id") is { } named && named != session.ActiveOrganizationId)
            throw new LiveError(403, "permission_denied", "The organization is not the session's.");
        return session;
    }

    private static async Task WriteAsync(HttpContext http, int status, object? body, string? etag)
    {
        http.Response.StatusCode = status;
        if (etag is not null) http.Response.Headers.ETag = etag;
        if (body is null) return;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
        http.Response.ContentType = "application/json; charset=utf-8";
        http.Response.ContentLength = bytes.Length;
        await http.Response.Body.WriteAsync(bytes);
    }

    /// <summary>{"success":true,"data":...}.</summary>
    private static LiveReply Ok(object data, int status = 200, string? etag = null) => new(status, new { success = true, data }, etag);

    /// <summary>A list page in the communications.v1 envelope.</summary>
    private static LiveReply Page<T>(IReadOnlyList<T> items, LivePage page, object? extra = null)
    {
        var body = new Dictionary<string, object?>
        {
            ["success"] = true,
            ["data"] = items,
            ["pagination"] = new { snapshotAt = page.SnapshotAt, nextCursor = page.NextCursor, hasMore = page.NextCursor is not null },
        };
        if (extra is not null) body["filterCounts"] = extra;
        body["meta"] = new { contractVersion = Contract };
        return new LiveReply(200, body);
    }

    internal sealed record LivePage(DateTimeOffset SnapshotAt, string? NextCursor);

    /// <summary>Cuts one page from the items; the cursor is the next offset.</summary>
    private static (IReadOnlyList<T> Items, LivePage Page) Cut<T>(LiveCall call, IReadOnlyList<T> all, int limit)
    {
        var offset = 0;
        if (call.Query("cursor") is { } cursor && !(int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out offset) && offset <= all.Count))
            throw new LiveError(400, "invalid_request", "The cursor is not current.");
        var items = all.Skip(offset).Take(limit).ToArray();
        var next = offset + items.Length < all.Count ? (offset + items.Length).ToString(CultureInfo.InvariantCulture) : null;
        return (items, new LivePage(call.State.LiveSnapshotAt(call.OrganizationId), next));
    }

    private static string Tag(string kind, string id, ulong revision) =>
        "\"" + kind + "_" + StandInState.Hash(id + ":" + revision.ToString(CultureInfo.InvariantCulture))[..24] + "\"";

    // ---- sign-in -----------------------------------------------------------------------------

    private static void MapSignIn(WebApplication app, StandInState state)
    {
        Anonymous(app, state, "POST", "/api/v2/auth/native/transactions", call =>
        {
            var challenge = call.Text("handoffChallenge");
            var device = call.Text("clientDeviceId");
            var returnUri = call.Text("returnUri");
            if (call.Text("platform") != "desktop" || !Challenge.IsMatch(challenge) ||
                !Uri.TryCreate(returnUri, UriKind.Absolute, out var target) || target.Scheme != Uri.UriSchemeHttps)
                throw new LiveError(422, "validation_failed", "A desktop S256 handoff challenge and an https return URI are required.");
            var transaction = new LiveTransaction
            {
                TransactionId = StandInState.NewId("ntx_"), Challenge = challenge, ClientDeviceId = device,
                ReturnUri = target, ExpiresAt = call.State.Now + StandInState.TransactionLifetime,
            };
            call.State.LiveTransactions[transaction.TransactionId] = transaction;
            var origin = $"{call.Http.Request.Scheme}://{call.Http.Request.Host}";
            return new LiveReply(201, new
            {
                success = true,
                data = new
                {
                    transactionId = transaction.TransactionId,
                    browserStartUrl = $"{origin}/auth/native/desktop/{transaction.TransactionId}/start",
                    expiresAt = transaction.ExpiresAt,
                },
            });
        });

        // The browser start page: signs in the configured user at once and returns to the app.
        app.MapGet("/auth/native/desktop/{transactionId}/start", (HttpContext http, string transactionId) =>
        {
            http.Response.Headers.CacheControl = "no-store";
            LiveTransaction? transaction;
            lock (state.Gate)
            {
                state.LiveTransactions.TryGetValue(transactionId, out transaction);
                if (transaction is null || transaction.ExpiresAt <= state.Now || transaction.Consumed)
                    return Results.Content("<!doctype html><p>This sign-in link is unknown or has expired.</p>", "text/html", statusCode: 410);
                transaction.Approved = true;
            }
            var back = new UriBuilder(transaction.ReturnUri) { Query = "transactionId=" + transaction.TransactionId }.Uri.AbsoluteUri;
            http.Response.Headers.Location = back;
            return Results.Content($"<!doctype html><p>Signed in as {WebUtility.HtmlEncode(state.Options.User.DisplayName)}. " +
                $"<a href=\"{WebUtility.HtmlEncode(back)}\">Return to Bottle</a></p>", "text/html", statusCode: 302);
        });

        Anonymous(app, state, "POST", "/api/v2/auth/native/transactions/{transactionId}/complete", call =>
        {
            if (!call.State.LiveTransactions.TryGetValue(call.Route("transactionId"), out var transaction))
                throw new LiveError(404, "resource_not_found", "The transaction is unknown.");
            if (transaction.Consumed || transaction.ExpiresAt <= call.State.Now) throw new LiveError(410, "transaction_expired", "The transaction has expired or was used.");
            var verifier = call.Text("handoffVerifier");
            if (call.Text("platform") != "desktop" || call.Text("clientDeviceId") != transaction.ClientDeviceId)
                throw new LiveError(422, "validation_failed", "The completion does not match the transaction.");
            if (!transaction.Approved) throw new LiveError(425, "authorization_pending", "The browser sign-in has not finished.");
            transaction.Consumed = true;
            if (!Verifier.IsMatch(verifier) || Locked.S256(verifier) != transaction.Challenge)
                throw new LiveError(401, "handoff_rejected", "The verifier does not match the transaction.");
            var session = new NativeSession
            {
                SessionId = StandInState.NewId("ses_"), User = call.State.Options.User, Organizations = call.State.Options.Organizations,
                ExpiresAt = call.State.Now + StandInState.FiniteSessionLifetime,
            };
            // The live shell has no organization choice: it works in the first organization.
            call.State.Enter(session, session.Organizations[0].OrganizationId);
            call.State.IssueTokens(session);
            call.State.Sessions[session.SessionId] = session;
            call.State.LiveDevices[session.SessionId] = transaction.ClientDeviceId;
            return new LiveReply(201, new { success = true, data = Grant(call.State, session) });
        });

        Route(app, state, "POST", "/api/v2/auth/native/session/refresh", call =>
        {
            call.State.IssueTokens(call.Session);
            call.Session.Revision++;
            return new LiveReply(200, new { success = true, data = Grant(call.State, call.Session) });
        });

        Route(app, state, "DELETE", "/api/v2/auth/native/session", call =>
        {
            call.State.Revoke(call.Session);
            return new LiveReply(204, null);
        });
    }

    /// <summary>The native session grant: the bearer and what the user may do, in the live shell's names.</summary>
    private static object Grant(StandInState state, NativeSession session)
    {
        var (capabilities, permissions, features) = LiveAuthority(session);
        return new
        {
            clientDeviceId = state.LiveDevices.GetValueOrDefault(session.SessionId, ""),
            sessionToken = session.AccessToken,
            user = new { id = session.User.UserId },
            organizations = session.Organizations.Select(x => new { id = x.OrganizationId }),
            activeOrganizationId = session.ActiveOrganizationId,
            permissions,
            features,
            effectiveCapabilities = capabilities,
            expiresAt = session.AccessTokenExpiresAt,
            authorizationRevision = (long)session.AuthorizationRevision,
        };
    }

    /// <summary>
    /// The session's permissions and capabilities (the locked names the stand-in is configured
    /// with), named as the live shell reads them.
    /// </summary>
    internal static (string[] Capabilities, string[] Permissions, string[] Features) LiveAuthority(NativeSession session)
    {
        bool P(string name) => session.Permissions.Contains(name);
        bool C(string name) => session.Capabilities.Contains(name);
        var capabilities = new List<string>();
        var permissions = new List<string>();
        var features = new List<string>();
        if (P("communications_read")) { capabilities.Add("communications.v1"); features.Add("omnichannelTimeline"); }
        if (C("mail_read") && P("mail_read")) { permissions.Add("mail:read"); features.AddRange(["mailRead", "mailInbox"]); capabilities.Add("mail-content.v1"); }
        if (C("mail_compose") && P("mail_compose") && P("communications_send_email"))
        {
            permissions.Add("mail:send");
            features.AddRange(["mailCompose", "mailDraftAttachments"]);
            capabilities.AddRange(["mail-compose.v1", "mail-draft-attachments.v1"]);
        }
        if (P("communications_manage_workflow")) permissions.AddRange(["communication:workflow", "communication:internal-note:write"]);
        if (P("contacts_write")) permissions.Add("communication:reassign");
        if (P("communications_disclose_transcript")) permissions.Add("voice:transcript:read");
        if (P("communications_read") && P("mail_read"))
        {
            capabilities.Add("ai-artifacts.v1");
            features.Add("aiSummaries");
            permissions.AddRange(["communication:summary:read", "communication:summary:request"]);
        }
        return (capabilities.ToArray(), permissions.ToArray(), features.ToArray());
    }
}

internal sealed class LiveTransaction
{
    public required string TransactionId { get; init; }
    public required string Challenge { get; init; }
    public required string ClientDeviceId { get; init; }
    public required Uri ReturnUri { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public bool Approved { get; set; }
    public bool Consumed { get; set; }
}

public sealed partial class StandInState
{
    internal Dictionary<string, LiveTransaction> LiveTransactions { get; } = new(StringComparer.Ordinal);
    /// <summary>The client device each live session signed in from, by session id.</summary>
    internal Dictionary<string, string> LiveDevices { get; } = new(StringComparer.Ordinal);
    /// <summary>The first answer to each Idempotency-Key, with the fingerprint of its request.</summary>
    internal Dictionary<string, (string Fingerprint, LiveReply Reply)> LiveReplies { get; } = new(StringComparer.Ordinal);

    /// <summary>When the organization's communications last changed: the snapshot a page is cut from.</summary>
    internal DateTimeOffset LiveSnapshotAt(string organizationId) =>
        Communications.Values.Where(x => x.OrganizationId == organizationId).Select(x => x.OccurredAt).DefaultIfEmpty(DateTimeOffset.UnixEpoch).Max();
}
