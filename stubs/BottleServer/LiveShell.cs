// Stand-in: the live shell's explicit /api/v2 routes (not registry operations), served as plain
// minimal-API routes over the same sessions and communications the locked operations use. This
// file holds the plumbing (bearer and organization checks, envelopes, Idempotency-Key replay,
// errors) and the live shell's own browser sign-in, refresh and sign-out.
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BottleServer;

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

    public NativeSession Session => Signed ?? throw new LockedError(401, "authentication_required", "A bearer is required.");
    public string OrganizationId => Session.ActiveOrganizationId!;
    public StandInUser User => Session.User;

    public string Route(string name) => Convert.ToString(Http.Request.RouteValues[name], CultureInfo.InvariantCulture) ?? "";
    public string? Query(string name) => Http.Request.Query.TryGetValue(name, out var value) ? value.ToString() : null;
    public string RequireQuery(string name) => Query(name) is { Length: > 0 } value ? value : throw new LockedError(400, "invalid_request", name + " is required.");

    public int Limit(int fallback, int maximum) => Pages.Limit(Query("limit") ?? Query("perPage"), fallback, maximum);

    public JsonElement RequireBody() => Body is { ValueKind: JsonValueKind.Object } body ? body : throw new LockedError(400, "invalid_request", "A JSON object body is required.");
    public string Text(string name) => LockedCall.Text(RequireBody(), name);
    public string? OptionalText(string name) => LockedCall.Optional(RequireBody(), name);

    public void RequireIfMatch(string current) => Locked.RequireIfMatch(IfMatch, current);
}

internal static partial class LiveShell
{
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
                catch (JsonException) { throw new LockedError(400, "invalid_request", "The body is not JSON."); }
            }
            var key = Locked.Header(http, "Idempotency-Key");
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
                        if (stored.Fingerprint != fingerprint) throw new LockedError(409, "idempotency_conflict", "The Idempotency-Key was used for another request.");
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
        catch (LockedError error)
        {
            await WriteAsync(http, error.Status, new { success = false, error = new { code = error.Code, message = error.Message } }, null);
        }
    }

    private static LiveCall Call(HttpContext http, StandInState state, NativeSession? session, JsonElement? body, string? key) => new()
    {
        State = state, Http = http, Signed = session, Body = body, IfMatch = Locked.Header(http, "If-Match"), IdempotencyKey = key,
    };

    /// <summary>The session of the bearer; the named organization must be the session's.</summary>
    private static NativeSession Authenticate(HttpContext http, StandInState state)
    {
        var session = state.SessionOf(Locked.Bearer(http));
        if (session.ActiveOrganizationId is null || Locked.Header(http, "X-Bottle-Organization-Id") is { } named && named != session.ActiveOrganizationId)
            throw new LockedError(403, "permission_denied", "The organization is not the session's.");
        return session;
    }

    private static Task WriteAsync(HttpContext http, int status, object? body, string? etag) =>
        Locked.WriteAsync(http, status, body is null ? null : JsonSerializer.SerializeToUtf8Bytes(body, Locked.Json), etag);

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

    /// <summary>Cuts one page from the items, from the snapshot of the organization's communications (or the one given).</summary>
    private static (IReadOnlyList<T> Items, LivePage Page) Cut<T>(LiveCall call, IReadOnlyList<T> all, int limit, DateTimeOffset? snapshotAt = null)
    {
        var snapshot = snapshotAt ?? call.State.LiveSnapshotAt(call.OrganizationId);
        var (items, next) = Pages.Slice(all, call.Query("cursor"), snapshot.UtcTicks.ToString(CultureInfo.InvariantCulture), limit);
        return (items, new LivePage(snapshot, next));
    }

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
                throw new LockedError(422, "validation_failed", "A desktop S256 handoff challenge and an https return URI are required.");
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
                    return Results.Content(Auth.Page("This sign-in link is unknown or has expired."), "text/html", statusCode: 410);
                transaction.Approved = true;
            }
            var back = new UriBuilder(transaction.ReturnUri) { Query = "transactionId=" + transaction.TransactionId }.Uri.AbsoluteUri;
            http.Response.Headers.Location = back;
            return Results.Content(Auth.Page($"Signed in as {WebUtility.HtmlEncode(state.Options.User.DisplayName)}. " +
                $"<a href=\"{WebUtility.HtmlEncode(back)}\">Return to Bottle</a>"), "text/html", statusCode: 302);
        });

        Anonymous(app, state, "POST", "/api/v2/auth/native/transactions/{transactionId}/complete", call =>
        {
            if (!call.State.LiveTransactions.TryGetValue(call.Route("transactionId"), out var transaction))
                throw new LockedError(404, "resource_not_found", "The transaction is unknown.");
            if (transaction.Consumed || transaction.ExpiresAt <= call.State.Now) throw new LockedError(410, "transaction_expired", "The transaction has expired or was used.");
            var verifier = call.Text("handoffVerifier");
            if (call.Text("platform") != "desktop" || call.Text("clientDeviceId") != transaction.ClientDeviceId)
                throw new LockedError(422, "validation_failed", "The completion does not match the transaction.");
            if (!transaction.Approved) throw new LockedError(425, "authorization_pending", "The browser sign-in has not finished.");
            transaction.Consumed = true;
            if (!Verifier.IsMatch(verifier) || Locked.S256(verifier) != transaction.Challenge)
                throw new LockedError(401, "handoff_rejected", "The verifier does not match the transaction.");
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
        if (C("omnichannel_notifications"))
        {
            capabilities.AddRange(["notifications.v1", "omnichannel_notifications"]);
            features.Add("omnichannelNotifications");
            permissions.AddRange(["notification:read", "notification:preferences:write"]);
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
