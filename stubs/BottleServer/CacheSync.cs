// Stand-in: shared cache sync (bottle_cache_sync.v1). Every stored communication is published in
// a change journal; a client's cache starts from a baseline at the journal's head, pages the
// journal from its checkpoint, resolves the references it was given into values, acknowledges
// checkpoints, and holds a Server-Sent Events stream that says when the journal moved.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace BottleServer;

/// <summary>One published change: a communication at a journal position.</summary>
internal sealed record JournalEntry(long Position, string OrganizationId, string AccountId, string CommunicationId, ulong Revision, string EventId, string UnitId);

/// <summary>A checkpoint token: where a client's cache stands in the journal, in one scope.</summary>
internal sealed record SyncCheckpoint(string ClientId, long Position, string ScopeId);

internal sealed class SyncConnection
{
    public required string ConnectionId { get; init; }
    public required string Ticket { get; init; }
    public required DateTimeOffset TicketExpiresAt { get; init; }
    public required string ClientId { get; init; }
    public required SyncScope Scope { get; init; }
    public required long Position { get; init; }
    public required string CheckpointToken { get; init; }
    public bool Opened { get; set; }
    public Channel<(string Type, object Payload)> Frames { get; } = Channel.CreateUnbounded<(string, object)>();
    public HashSet<string> Heartbeats { get; } = new(StringComparer.Ordinal);
}

/// <summary>What a session's cache may hold: its organization, and one account or all of them.</summary>
internal sealed record SyncScope(string UserId, string OrganizationId, ulong AuthorizationRevision, string ScopeId, string? AccountId)
{
    public object Authority => new
    {
        userId = UserId, organizationId = OrganizationId,
        authorizationRevision = AuthorizationRevision.ToString(CultureInfo.InvariantCulture),
        scopeId = ScopeId, representationVersion = Sessions.RepresentationVersion,
    };

    public bool Holds(JournalEntry entry) => entry.OrganizationId == OrganizationId && (AccountId is null || entry.AccountId == AccountId);
}

public sealed partial class StandInState
{
    internal List<JournalEntry> Journal { get; } = [];
    internal long JournalHead { get; set; }
    internal Dictionary<string, SyncCheckpoint> Checkpoints { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, SyncConnection> SyncConnections { get; } = new(StringComparer.Ordinal);
}

internal static class CacheSync
{
    private const string Protocol = "bottle_cache_sync.v1";
    private static readonly Lazy<IReadOnlyDictionary<string, (bool Retryable, string Action)>> Errors = new(() =>
    {
        using var document = Registry.Open("cache-sync-v1.protocol.json");
        return document.RootElement.GetProperty("errors").EnumerateArray().ToDictionary(
            x => x.GetProperty("code").GetString()!, x => (x.GetProperty("retryable").GetBoolean(), x.GetProperty("action").GetString()!));
    });

    public static void Register(Dictionary<string, LockedHandler> handlers, StandInState state)
    {
        handlers["cache_sync.baseline.create"] = call => Baseline(call, false);
        handlers["cache_sync.reconcile.create"] = call => Baseline(call, true);
        handlers["cache_sync.changes.page"] = Changes;
        handlers["cache_sync.checkpoint.ack"] = Acknowledge;
        handlers["cache_sync.resources.resolve"] = Resolve;
        handlers["cache_sync.realtime.ticket.create"] = Ticket;
        handlers["cache_sync.realtime.stream.open"] = Stream;
        handlers["cache_sync.realtime.heartbeat.ack"] = Heartbeat;
        state.CommunicationStored += communication => Publish(state, communication);
    }

    public static string Time(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static string Text(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>The shared error envelope, with the action the protocol gives each code.</summary>
    public static Task WriteErrorAsync(HttpContext http, LockedError error, string requestId)
    {
        var (retryable, action) = Errors.Value[error.Code];
        if (retryable) http.Response.Headers.RetryAfter = "5";
        return Locked.WriteAsync(http, error.Status, JsonSerializer.SerializeToUtf8Bytes(new
        {
            success = false,
            error = new { code = error.Code, message = error.Message, retryable, action },
            meta = new { requestId, schema = "cache_sync_error.v1", serverTime = Time(DateTimeOffset.UtcNow) },
        }, Locked.Json), null);
    }

    private static void Publish(StandInState state, StoredCommunication communication)
    {
        var entry = new JournalEntry(++state.JournalHead, communication.OrganizationId, communication.CommunicationAccountId,
            communication.CommunicationId, communication.Revision, StandInState.NewId("evt_"), StandInState.NewId("unit_"));
        state.Journal.Add(entry);
        foreach (var connection in state.SyncConnections.Values.Where(x => x.Opened && x.Scope.Holds(entry)))
            connection.Frames.Writer.TryWrite(("changes", new { currentHeadPosition = Text(state.JournalHead) }));
    }

    private static SyncScope Scope(NativeSession session)
    {
        var selection = session.Selection is { } selected && selected.OrganizationId == session.ActiveOrganizationId
            ? selected : throw new LockedError(403, "permission_denied", "No communication account is selected.");
        return new SyncScope(session.User.UserId, session.ActiveOrganizationId!, session.AuthorizationRevision,
            Sessions.ScopeId(session.ActiveOrganizationId!, session.User.UserId, selection.Id), selection.CommunicationAccountId);
    }

    private static LockedReply Reply(NativeSession session, object data) =>
        new(200, data, session, Meta: new Dictionary<string, object?> { ["serverTime"] = Time(DateTimeOffset.UtcNow) });

    private static string Client(LockedCall call, NativeSession session, JsonElement body)
    {
        var client = LockedCall.Text(body, "clientId");
        if (!session.Installations.Contains((session.ActiveOrganizationId!, client)))
            throw new LockedError(403, "permission_denied", "The client is not an installation of this session.");
        return client;
    }

    private static object Checkpoint(StandInState state, string client, SyncScope scope, long position, out string token)
    {
        token = StandInState.Base64Url(RandomNumberGenerator.GetBytes(32));
        state.Checkpoints[token] = new SyncCheckpoint(client, position, scope.ScopeId);
        return new { token, position = Text(position), authority = scope.Authority };
    }

    /// <summary>The position a presented checkpoint names, when it is one this stand-in issued for the client and scope.</summary>
    private static long Position(StandInState state, string client, SyncScope scope, JsonElement checkpoint)
    {
        var token = LockedCall.Text(checkpoint, "token");
        if (!state.Checkpoints.TryGetValue(token, out var stored) || stored.ClientId != client || stored.ScopeId != scope.ScopeId
            || LockedCall.Text(checkpoint, "position") != Text(stored.Position))
            throw new LockedError(409, "checkpoint_conflict", "The checkpoint is not current for this client and scope.");
        return stored.Position;
    }

    private static LockedReply Baseline(LockedCall call, bool reconcile)
    {
        var session = call.RequireSession();
        var state = call.State;
        var scope = Scope(session);
        var body = reconcile ? call.RequireBody("clientId", "priorCheckpoint", "resourceTypes") : call.RequireBody("clientId", "resourceTypes");
        var client = Client(call, session, body);
        if (reconcile) Position(state, client, scope, body.GetProperty("priorCheckpoint"));
        var types = body.GetProperty("resourceTypes").EnumerateArray().Select(x => x.GetString() ?? "").ToArray();
        if (types.Length == 0 || types.Distinct(StringComparer.Ordinal).Count() != types.Length)
            throw new LockedError(400, "invalid_request", "resourceTypes must be distinct and not empty.");
        // The baseline view is the journal's head: the cache follows the journal from there.
        var head = state.JournalHead;
        return Reply(session, new
        {
            clientId = client,
            view = new { viewId = StandInState.NewId("view_"), position = Text(head), expiresAt = Time(state.Now.AddHours(1)), authority = scope.Authority },
            checkpoint = Checkpoint(state, client, scope, head, out _),
            plans = types.Select(x => new { resourceType = x, mode = "reference_inventory" }),
        });
    }

    private static LockedReply Changes(LockedCall call)
    {
        var session = call.RequireSession();
        var state = call.State;
        var scope = Scope(session);
        var body = call.RequireBody("clientId", "checkpoint", "limit", "continuationToken");
        var client = Client(call, session, body);
        var from = Position(state, client, scope, body.GetProperty("checkpoint"));
        var limit = body.GetProperty("limit").GetInt32();
        if (limit is < 1 or > 16) throw new LockedError(400, "invalid_request", "limit must be 1 to 16.");
        var pending = state.Journal.Where(x => x.Position > from && scope.Holds(x)).ToArray();
        var page = pending.Take(limit).ToArray();
        var more = pending.Length > page.Length;
        var through = more ? page[^1].Position : state.JournalHead;
        return Reply(session, new
        {
            clientId = client,
            authority = scope.Authority,
            fromPosition = Text(from),
            throughPosition = Text(through),
            currentHeadPosition = Text(state.JournalHead),
            nextCheckpoint = Checkpoint(state, client, scope, through, out _),
            hasMore = more,
            continuationCursor = (string?)null,
            units = page.Select(x => new
            {
                unitId = x.UnitId, position = Text(x.Position), partIndex = 0, lastPart = true,
                changes = new[] { new { position = Text(x.Position), eventId = x.EventId, kind = "upsert", reference = Reference(scope, x) } },
            }),
        });
    }

    private static object Reference(SyncScope scope, JournalEntry entry) => new
    {
        identity = new { resourceType = "communication", resourceId = entry.CommunicationId, representationId = Representation(scope, entry.CommunicationId) },
        revision = entry.Revision.ToString(CultureInfo.InvariantCulture),
        payloadSchema = "communication",
        publishedPosition = Text(entry.Position),
    };

    private static string Representation(SyncScope scope, string resourceId) => "rep_" + StandInState.Hash(scope.ScopeId + "\n" + resourceId)[..32];

    private static LockedReply Acknowledge(LockedCall call)
    {
        var session = call.RequireSession();
        var scope = Scope(session);
        var body = call.RequireBody("clientId", "checkpoint");
        var client = Client(call, session, body);
        var position = Position(call.State, client, scope, body.GetProperty("checkpoint"));
        return Reply(session, new { clientId = client, acknowledgedPosition = Text(position), authority = scope.Authority });
    }

    private static LockedReply Resolve(LockedCall call)
    {
        var session = call.RequireSession();
        var state = call.State;
        var scope = Scope(session);
        var body = call.RequireBody("clientId", "authority", "continuationToken", "references");
        Client(call, session, body);
        if (LockedCall.Text(body.GetProperty("authority"), "scopeId") != scope.ScopeId)
            throw new LockedError(403, "scope_revoked", "The scope is no longer this session's.");
        var results = new List<object>();
        foreach (var reference in body.GetProperty("references").EnumerateArray())
        {
            var identity = reference.GetProperty("identity");
            var id = LockedCall.Text(identity, "resourceId");
            if (LockedCall.Text(identity, "resourceType") != "communication" || LockedCall.Text(identity, "representationId") != Representation(scope, id))
                throw new LockedError(404, "resource_not_found", "The reference was not published in this scope.");
            var entry = state.Journal.FirstOrDefault(x => x.CommunicationId == id && scope.Holds(x));
            if (entry is null || !state.Communications.TryGetValue(id, out var communication))
                results.Add(new
                {
                    kind = "withdrawn", requested = reference,
                    withdrawal = new { target = new { kind = "message", resourceType = "communication", resourceId = id }, revision = LockedCall.Text(reference, "revision"), reason = "deleted" },
                    publishedPosition = LockedCall.Text(reference, "publishedPosition"),
                });
            else results.Add(new { kind = "value", requested = reference, value = Value(state, communication, session) });
        }
        return Reply(session, new { authority = scope.Authority, results });
    }

    /// <summary>A communication in the closed shape of its channel, from the activity item the timeline shows.</summary>
    private static Dictionary<string, object?> Value(StandInState state, StoredCommunication c, NativeSession session)
    {
        var item = Views.Activity(state, c);
        item["revision"] = item["communicationRevision"];
        item.Remove("communicationRevision");
        if (c.Channel != "voice") { item["contentState"] = "available"; }
        if (c.Channel is "sms" or "email") { item.Remove("kind"); item["attachmentCount"] = c.AttachmentIds.Count; }
        if (c.Channel == "email")
        {
            item.Remove("remoteParticipant");
            item.Remove("readReceipt");
            if (c.Direction == "outbound") item["sourceDraft"] = null;
        }
        if (c.Channel == "voice") item.Remove("preview");
        if (c.Channel == "internal")
        {
            var author = c.AuthorUserId is { } userId ? state.Members.FirstOrDefault(x => x.UserId == userId) : null;
            item["author"] = new { userId = c.AuthorUserId ?? session.User.UserId, displayName = author?.DisplayName ?? session.User.DisplayName };
        }
        return item;
    }

    private static LockedReply Ticket(LockedCall call)
    {
        var session = call.RequireSession();
        var state = call.State;
        var scope = Scope(session);
        var body = call.RequireBody("clientId", "protocol", "checkpoint");
        var client = Client(call, session, body);
        if (LockedCall.Text(body, "protocol") != Protocol) throw new LockedError(400, "invalid_request", "Unknown protocol.");
        var position = Position(state, client, scope, body.GetProperty("checkpoint"));
        var connection = new SyncConnection
        {
            ConnectionId = StandInState.NewId("conn_"), Ticket = StandInState.Base64Url(RandomNumberGenerator.GetBytes(32)),
            TicketExpiresAt = state.Now.AddSeconds(30), ClientId = client, Scope = scope, Position = position,
            CheckpointToken = LockedCall.Text(body.GetProperty("checkpoint"), "token"),
        };
        state.SyncConnections[connection.ConnectionId] = connection;
        call.Http.Response.Headers["Bottle-Realtime-Ticket"] = connection.Ticket;
        var origin = $"{call.Http.Request.Scheme}://{call.Http.Request.Host}";
        return Reply(session, new
        {
            connectionId = connection.ConnectionId, protocol = Protocol,
            streamUrl = $"{origin}/api/v2/cache-sync/v1/realtime/connections/{connection.ConnectionId}/stream",
            expiresAt = Time(connection.TicketExpiresAt),
        });
    }

    /// <summary>Opens the stream once per ticket: ready, then a changes frame when the journal moves in scope, and a heartbeat every 30 seconds.</summary>
    private static LockedReply Stream(LockedCall call)
    {
        var state = call.State;
        if (!state.SyncConnections.TryGetValue(call.Path["connectionId"], out var connection) || connection.Opened
            || connection.TicketExpiresAt <= state.Now
            || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(connection.Ticket), Encoding.ASCII.GetBytes(call.Credential ?? "")))
            throw new LockedError(401, "authentication_required", "The realtime ticket is not current.");
        connection.Opened = true;
        return new LockedReply(200, Stream: http => RunStreamAsync(http, state, connection));
    }

    private static async Task RunStreamAsync(HttpContext http, StandInState state, SyncConnection connection)
    {
        var aborted = http.RequestAborted;
        http.Response.StatusCode = 200;
        http.Response.ContentType = "text/event-stream";
        try
        {
            await WriteFrameAsync(http, "ready", new
            {
                connectionId = connection.ConnectionId, protocol = Protocol, clientId = connection.ClientId, authority = connection.Scope.Authority,
                checkpoint = new { token = connection.CheckpointToken, position = Text(connection.Position), authority = connection.Scope.Authority },
                heartbeatIntervalSeconds = 30, heartbeatDeadlineSeconds = 90,
            });
            lock (state.Gate)
                if (state.Journal.Any(x => x.Position > connection.Position && connection.Scope.Holds(x)))
                    connection.Frames.Writer.TryWrite(("changes", new { currentHeadPosition = Text(state.JournalHead) }));
            while (!aborted.IsCancellationRequested)
            {
                using var beat = CancellationTokenSource.CreateLinkedTokenSource(aborted);
                beat.CancelAfter(TimeSpan.FromSeconds(30));
                (string Type, object Payload) frame;
                try { frame = await connection.Frames.Reader.ReadAsync(beat.Token); }
                catch (OperationCanceledException) when (!aborted.IsCancellationRequested)
                {
                    var heartbeat = StandInState.NewId("hb_");
                    lock (state.Gate) connection.Heartbeats.Add(heartbeat);
                    frame = ("heartbeat", new { heartbeatId = heartbeat, ackDeadlineAt = Time(DateTimeOffset.UtcNow.AddSeconds(60)) });
                }
                await WriteFrameAsync(http, frame.Type, frame.Payload);
            }
        }
        catch (OperationCanceledException) when (aborted.IsCancellationRequested) { }
        catch (IOException) { }
        finally
        {
            lock (state.Gate) state.SyncConnections.Remove(connection.ConnectionId);
        }
    }

    private static async Task WriteFrameAsync(HttpContext http, string type, object payload)
    {
        var eventId = StandInState.NewId("evt_");
        var data = JsonSerializer.Serialize(new { eventId, type, protocol = Protocol, payload }, Locked.Json);
        await http.Response.WriteAsync($"id: {eventId}\nevent: {type}\ndata: {data}\n\n", http.RequestAborted);
        await http.Response.Body.FlushAsync(http.RequestAborted);
    }

    private static LockedReply Heartbeat(LockedCall call)
    {
        var session = call.RequireSession();
        var heartbeat = LockedCall.Text(call.RequireBody("heartbeatId"), "heartbeatId");
        if (!call.State.SyncConnections.TryGetValue(call.Path["connectionId"], out var connection)
            || connection.Scope.UserId != session.User.UserId || !connection.Heartbeats.Remove(heartbeat))
            throw new LockedError(404, "resource_not_found", "No such heartbeat awaits acknowledgment.");
        return Reply(session, new { connectionId = connection.ConnectionId, heartbeatId = heartbeat });
    }
}
