// Stand-in: the live shell's realtime: a ticket, the WebSocket receiver protocol (authenticate,
// ready, catch-up required, heartbeat acknowledgement, resource events) and the catch-up reads
// (manifest, snapshot, delta, completion). The change feed is the organization's stored
// communications in sequence order; every communication stored after a receiver's catch-up reaches
// it as a resource event.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace BottleServer;

internal sealed class LiveTicket
{
    public required string Ticket { get; init; }
    public required string SessionId { get; init; }
    public required string OrganizationId { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public bool Used { get; set; }
}

internal sealed class LiveReceiver
{
    public required string ReceiverId { get; init; }
    public required NativeSession Session { get; init; }
    public required string OrganizationId { get; init; }
    public Channel<byte[]> Outbox { get; } = Channel.CreateUnbounded<byte[]>();
    /// <summary>Set once a catch-up of this receiver completed: events flow from then on.</summary>
    public bool Eligible { get; set; }
}

internal sealed class LiveCatchup
{
    public required string CatchupId { get; init; }
    public required string ReceiverId { get; init; }
    public required string SessionId { get; init; }
    public required string OrganizationId { get; init; }
    public required string SyncToken { get; init; }
    public required string CacheGeneration { get; init; }
    public required long AuthorizationRevision { get; init; }
    public required DateTimeOffset SnapshotAt { get; init; }
    public required long SnapshotSequence { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public long? CheckpointSequence { get; init; }
}

public sealed partial class StandInState
{
    internal Dictionary<string, LiveTicket> LiveTickets { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, LiveReceiver> LiveReceivers { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, LiveCatchup> LiveCatchups { get; } = new(StringComparer.Ordinal);
    /// <summary>The sequence each session's client last had accepted, by session id.</summary>
    internal Dictionary<string, long> LiveCheckpoints { get; } = new(StringComparer.Ordinal);

    /// <summary>The cache generation of a session in its organization under its authorization revision.</summary>
    internal static string LiveCacheGeneration(NativeSession session) =>
        "gen_" + Hash(string.Join('\n', session.SessionId, session.ActiveOrganizationId, session.AuthorizationRevision))[..32];

    /// <summary>The organization's communications (its change feed), in sequence order.</summary>
    internal IEnumerable<StoredCommunication> LiveChanges(string organizationId, long afterSequence) =>
        Communications.Values.Where(x => x.OrganizationId == organizationId && x.Sequence > afterSequence).OrderBy(x => x.Sequence);

    internal long LiveHighWatermark(string organizationId) =>
        Communications.Values.Where(x => x.OrganizationId == organizationId).Select(x => x.Sequence).DefaultIfEmpty(0).Max();
}

internal static partial class LiveShell
{
    private const int ConfirmAfterSeconds = 25;
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan CatchupLifetime = TimeSpan.FromMinutes(10);
    private const string Resource = "activityConversations";

    private static void MapRealtime(WebApplication app, StandInState state)
    {
        state.CommunicationStored += communication =>
        {
            foreach (var receiver in state.LiveReceivers.Values.Where(x => x.Eligible && x.OrganizationId == communication.OrganizationId))
                receiver.Outbox.Writer.TryWrite(EventFrame(state, communication));
        };

        Route(app, state, "POST", "/api/v2/realtime/tickets", call =>
        {
            if (call.Text("transport") != "desktop_websocket" || call.Text("activeOrganizationId") != call.OrganizationId ||
                call.Text("clientDeviceId") != call.State.LiveDevices.GetValueOrDefault(call.Session.SessionId))
                throw new LockedError(422, "validation_failed", "The ticket request does not match the session.");
            var ticket = new LiveTicket
            {
                Ticket = StandInState.Base64Url(RandomNumberGenerator.GetBytes(32)), SessionId = call.Session.SessionId,
                OrganizationId = call.OrganizationId, ExpiresAt = call.State.Now + TicketLifetime,
            };
            call.State.LiveTickets[ticket.Ticket] = ticket;
            return Ok(new
            {
                ticket = ticket.Ticket,
                expiresAt = ticket.ExpiresAt,
                websocketUrl = $"wss://{call.Http.Request.Host}/api/v2/realtime/ws",
                protocolVersion = 1,
            }, 201);
        });

        app.Map("/api/v2/realtime/ws", (HttpContext http) => ServeSocketAsync(http, state));

        Route(app, state, "GET", "/api/v2/sync/manifest", call =>
        {
            var catchup = Catchup(call, call.RequireQuery("catchupId"));
            var checkpoint = catchup.CheckpointSequence;
            return Ok(new
            {
                catchupId = catchup.CatchupId,
                eligibilityEpoch = 1L,
                organizationId = catchup.OrganizationId,
                authorizationRevision = catchup.AuthorizationRevision,
                cacheGeneration = catchup.CacheGeneration,
                snapshotAt = catchup.SnapshotAt,
                snapshotSequence = catchup.SnapshotSequence,
                // Every change is kept, so a checkpoint of any age can resume.
                retainedSequenceFloor = 1L,
                highWatermark = Math.Max(catchup.SnapshotSequence, call.State.LiveHighWatermark(catchup.OrganizationId)),
                checkpointSequence = checkpoint,
                mode = checkpoint is null ? "full" : "incremental",
                domains = new[]
                {
                    new { domain = "communications", scopeType = "organization", scopeId = catchup.OrganizationId, checkpointSequence = checkpoint, requiredResources = new[] { Resource } },
                },
                replacementResources = new[] { new { resource = Resource, endpoint = "/api/v2/activity-conversations" } },
            });
        });

        Route(app, state, "GET", "/api/v2/sync/snapshot", call =>
        {
            var catchup = Catchup(call, call.RequireQuery("catchupId"));
            if (call.RequireQuery("resource") != Resource) throw new LockedError(404, "resource_not_found", "No such snapshot resource.");
            var (items, page) = Cut(call, Conversations(call.State, catchup.OrganizationId).ToArray(), call.Limit(200, 500), catchup.SnapshotAt);
            return Ok(new
            {
                resource = Resource,
                snapshotAt = catchup.SnapshotAt,
                items,
                nextCursor = page.NextCursor,
                fullReplacement = true,
                replacementEndpoint = "/api/v2/activity-conversations",
            });
        });

        Route(app, state, "GET", "/api/v2/sync/delta", call =>
        {
            var catchup = Catchup(call, call.RequireQuery("catchupId"));
            if (!long.TryParse(call.RequireQuery("afterSequence"), out var after) || after < 0)
                throw new LockedError(400, "invalid_request", "afterSequence is invalid.");
            var limit = call.Limit(200, 500);
            var changes = call.State.LiveChanges(catchup.OrganizationId, after).Take(limit + 1).ToArray();
            var more = changes.Length > limit;
            var page = changes.Take(limit).ToArray();
            var high = Math.Max(after, call.State.LiveHighWatermark(catchup.OrganizationId));
            return Ok(new
            {
                changes = page.Select(x => new
                {
                    sequence = x.Sequence,
                    eventId = "evt_" + x.CommunicationId,
                    domain = "communications",
                    operation = "upsert",
                    resource = new { type = "communication", id = x.CommunicationId },
                    data = (object?)null,
                    occurredAt = x.OccurredAt,
                }),
                throughSequence = more ? page[^1].Sequence : high,
                highWatermark = high,
                hasMore = more,
            });
        });

        Route(app, state, "POST", "/api/v2/realtime/receivers/{receiverId}/catch-up/complete", call =>
        {
            var catchup = Catchup(call, call.Text("catchupId"));
            if (catchup.ReceiverId != call.Route("receiverId") || call.Text("syncToken") != catchup.SyncToken ||
                call.Text("cacheGeneration") != catchup.CacheGeneration ||
                call.RequireBody().GetProperty("authorizationRevision").GetInt64() != catchup.AuthorizationRevision)
                throw new LockedError(409, "catchup_conflict", "The completion does not match the catch-up.");
            var applied = call.RequireBody().GetProperty("appliedThroughSequence").GetInt64();
            var high = Math.Max(applied, call.State.LiveHighWatermark(catchup.OrganizationId));
            call.State.LiveCheckpoints[catchup.SessionId] = applied;
            if (call.State.LiveReceivers.TryGetValue(catchup.ReceiverId, out var receiver) && !receiver.Eligible)
            {
                receiver.Eligible = true;
                // What was stored after the client's last change reaches it as events.
                foreach (var communication in call.State.LiveChanges(catchup.OrganizationId, applied))
                    receiver.Outbox.Writer.TryWrite(EventFrame(call.State, communication));
            }
            return Ok(new { acceptedSequence = applied, eligible = true, highWatermark = high, nextAfterSequence = applied, syncToken = catchup.SyncToken });
        });
    }

    private static LiveCatchup Catchup(LiveCall call, string catchupId)
    {
        if (!call.State.LiveCatchups.TryGetValue(catchupId, out var catchup) || catchup.SessionId != call.Session.SessionId)
            throw new LockedError(404, "resource_not_found", "The catch-up is unknown.");
        if (catchup.ExpiresAt <= call.State.Now) throw new LockedError(410, "catchup_expired", "The catch-up has expired.");
        return catchup;
    }

    private static byte[] Frame(object value) => JsonSerializer.SerializeToUtf8Bytes(value, Locked.Json);

    /// <summary>A stored communication as the resource event the receiver applies.</summary>
    private static byte[] EventFrame(StandInState state, StoredCommunication communication)
    {
        var account = state.Accounts[communication.CommunicationAccountId];
        return Frame(new
        {
            id = "evt_" + communication.CommunicationId,
            type = "communication.created",
            changeSequence = communication.Sequence,
            organizationId = communication.OrganizationId,
            numberId = account.Type == "number" ? account.CommunicationAccountId : null,
            conversationId = communication.Channel == "sms" ? communication.ChannelThreadId : null,
            threadId = communication.ChannelThreadId,
            mailboxId = account.Type == "mailbox" ? account.CommunicationAccountId : null,
            activityConversationId = communication.ContactConversationId,
            data = new { communicationId = communication.CommunicationId, channel = LiveChannel(communication.Channel), direction = communication.Direction },
            createdAt = communication.OccurredAt,
        });
    }

    /// <summary>
    /// One receiver connection: the client authenticates with its ticket, the stand-in answers
    /// ready and asks for a catch-up, acknowledges heartbeats and sends events once caught up.
    /// </summary>
    private static async Task ServeSocketAsync(HttpContext http, StandInState state)
    {
        if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        var stopping = http.RequestAborted;
        var first = await ReceiveAsync(socket, stopping);
        LiveReceiver? receiver = null;
        lock (state.Gate)
        {
            try
            {
                using var frame = first is null ? null : JsonDocument.Parse(first);
                var root = frame?.RootElement;
                if (root is { } value && LockedCall.Optional(value, "type") == "receiver.authenticate" &&
                    value.TryGetProperty("protocolVersion", out var version) && version.ValueKind == JsonValueKind.Number && version.GetInt32() == 1 &&
                    LockedCall.Optional(value, "ticket") is { } text && state.LiveTickets.TryGetValue(text, out var ticket) &&
                    !ticket.Used && ticket.ExpiresAt > state.Now && state.Sessions.TryGetValue(ticket.SessionId, out var session) &&
                    !session.Revoked && session.ActiveOrganizationId == ticket.OrganizationId)
                {
                    ticket.Used = true;
                    receiver = new LiveReceiver { ReceiverId = StandInState.NewId("rcv_"), Session = session, OrganizationId = ticket.OrganizationId };
                    state.LiveReceivers[receiver.ReceiverId] = receiver;
                    receiver.Outbox.Writer.TryWrite(Frame(new
                    {
                        type = "receiver.ready", receiverId = receiver.ReceiverId, protocolVersion = 1,
                        confirmAfterSeconds = ConfirmAfterSeconds, leaseExpiresAt = state.Now + TimeSpan.FromSeconds(ConfirmAfterSeconds * 3), signalVersion = 0L,
                    }));
                    receiver.Outbox.Writer.TryWrite(CatchupFrame(state, receiver));
                }
            }
            catch (JsonException) { }
        }
        if (receiver is null)
        {
            await socket.SendAsync(Frame(new { type = "protocol.error", code = "authentication_failed" }), WebSocketMessageType.Text, true, stopping);
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "authentication_failed", stopping);
            return;
        }
        var sending = SendAllAsync(socket, receiver.Outbox.Reader, stopping);
        try
        {
            while (await ReceiveAsync(socket, stopping) is { } bytes)
            {
                string? type = null;
                try { using var document = JsonDocument.Parse(bytes); type = LockedCall.Optional(document.RootElement, "type"); }
                catch (JsonException) { }
                if (type == "receiver.heartbeat")
                    receiver.Outbox.Writer.TryWrite(Frame(new { type = "receiver.heartbeat.ack", receiverId = receiver.ReceiverId }));
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (state.Gate) state.LiveReceivers.Remove(receiver.ReceiverId);
            receiver.Outbox.Writer.TryComplete();
            try { await sending; } catch (Exception error) when (error is WebSocketException or OperationCanceledException) { }
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None); }
                catch (WebSocketException) { }
            }
        }
    }

    /// <summary>A catch-up of the organization's communications, starting from the session's checkpoint.</summary>
    private static byte[] CatchupFrame(StandInState state, LiveReceiver receiver)
    {
        var session = receiver.Session;
        var catchup = new LiveCatchup
        {
            CatchupId = StandInState.NewId("cat_"), ReceiverId = receiver.ReceiverId, SessionId = session.SessionId,
            OrganizationId = receiver.OrganizationId, SyncToken = StandInState.Base64Url(RandomNumberGenerator.GetBytes(32)),
            CacheGeneration = StandInState.LiveCacheGeneration(session), AuthorizationRevision = (long)session.AuthorizationRevision,
            SnapshotAt = state.LiveSnapshotAt(receiver.OrganizationId), SnapshotSequence = state.LiveHighWatermark(receiver.OrganizationId),
            ExpiresAt = state.Now + CatchupLifetime,
            CheckpointSequence = state.LiveCheckpoints.TryGetValue(session.SessionId, out var checkpoint) ? checkpoint : null,
        };
        state.LiveCatchups[catchup.CatchupId] = catchup;
        return Frame(new
        {
            type = "receiver.catchup_required",
            receiverId = catchup.ReceiverId,
            catchupId = catchup.CatchupId,
            eligibilityEpoch = 1L,
            syncToken = catchup.SyncToken,
            expiresAt = catchup.ExpiresAt,
            snapshotAt = catchup.SnapshotAt,
            snapshotSequence = catchup.SnapshotSequence,
            cacheGeneration = catchup.CacheGeneration,
            authorizationRevision = catchup.AuthorizationRevision,
            reason = catchup.CheckpointSequence is null ? "initial" : "reconnect",
            scopes = new[] { new { type = "organization", id = catchup.OrganizationId } },
            domains = new[] { "communications" },
            mode = catchup.CheckpointSequence is null ? "full" : "incremental",
            enforced = true,
            order = "newest_first",
        });
    }

    private static async Task SendAllAsync(WebSocket socket, ChannelReader<byte[]> outbox, CancellationToken cancellationToken)
    {
        await foreach (var frame in outbox.ReadAllAsync(cancellationToken))
            await socket.SendAsync(frame, WebSocketMessageType.Text, true, cancellationToken);
    }

    /// <summary>One text message, or null once the client closes.</summary>
    private static async Task<byte[]?> ReceiveAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            output.Write(buffer, 0, result.Count);
            if (output.Length > 256 * 1024) return null;
            if (result.EndOfMessage) return output.ToArray();
        }
    }
}
