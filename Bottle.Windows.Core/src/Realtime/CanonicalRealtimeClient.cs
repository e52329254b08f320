/*
 * Runs two websocket receivers that open a connection the same way: issue a ticket, connect, send
 * an authentication frame, then read typed JSON frames. CanonicalRealtimeClient keeps a session
 * alive. RunAsync retries connections with backoff, and RunConnectionAsync sends heartbeats once
 * the ready frame arrives. Events are refused until a communications catch-up has run on that
 * connection, and metadata-only events become invalidations that go to the all projection and then
 * to MetadataInvalidated subscribers. InitialRealtimeSessionBootstrapper makes one connection to
 * bind a native session grant: it waits for ready and then a communications catch-up, binds the
 * session, and catches up before closing. Serialized and received buffers are cleared after use,
 * and scope revocation ends with a SessionGateException.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Core.Realtime;

public sealed class CanonicalRealtimeClient
{
    /// <summary>
    /// Web defaults plus omitting nulls, used only for outbound frames; inbound frames decode with
    /// CommunicationsJson.StrictOptions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
    private readonly RealtimeApiService _api;
    private readonly CanonicalCatchupCoordinator _catchup;
    private readonly ConvergingAllProjection _allProjection;
    private readonly ScopedResponseCache _cache;
    private readonly Func<IRealtimeSocket> _socketFactory;
    private readonly IRealtimeDelay _delay;
    private readonly IRealtimeLog? _log;
    private readonly ComposePresenceConvergence _composePresence;
    /// <summary>
    /// Optional; when null, notification events are logged as not consumed and scope revocation has
    /// nothing to purge here.
    /// </summary>
    private NotificationCenterConvergence? _notificationCenter;
    /// <summary>
    /// Event IDs already handled by this instance, kept across reconnects; see the 4096 cap in
    /// ApplyMetadataOnlyEventAsync.
    /// </summary>
    private readonly HashSet<string> _eventIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Highest change sequence applied per "resource:scopedKey", kept across reconnects, so older
    /// or repeated events for the same key are dropped.
    /// </summary>
    private readonly Dictionary<string, long> _resourceSequences = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by a valid ready frame on the current connection; RunAsync reads it after the connection
    /// ends to decide whether to reset the attempt count.
    /// </summary>
    private bool _connectionReady;

    public CanonicalRealtimeClient(RealtimeApiService api, CanonicalCatchupCoordinator catchup, ConvergingAllProjection allProjection, ScopedResponseCache cache,
        Func<IRealtimeSocket> socketFactory, IRealtimeDelay? delay = null, IRealtimeLog? log = null, ComposePresenceConvergence? composePresence = null,
        NotificationCenterConvergence? notificationCenter = null)
    {
        _api = api;
        _catchup = catchup;
        _allProjection = allProjection;
        _cache = cache;
        _socketFactory = socketFactory;
        _log = log;
        _notificationCenter = notificationCenter;
        _delay = delay ?? new SystemRealtimeDelay();
        _composePresence = composePresence ?? new ComposePresenceConvergence();
    }

    /// <summary>
    /// Invoked one subscriber at a time and awaited in turn; an exception from one skips the rest
    /// and propagates out of the receive loop.
    /// </summary>
    public event Func<CommunicationsInvalidation, CancellationToken, Task>? MetadataInvalidated;

    /// <summary>
    /// Returns only when a connection reports it ended without needing a reconnect; otherwise it
    /// reconnects or throws.
    /// </summary>
    public async Task RunAsync(AuthorizedOrganizationContext context, string appVersion, CancellationToken cancellationToken)
    {
        try
        {
            var attempt = 1;
            // Six consecutive connection attempts that never reach ready. A connection that reached
            // ready starts the count again. A connection that ends normally (cancellation)
            // returns without retrying, and the sixth failed attempt throws instead of waiting
            // again.
            while (attempt <= 6)
            {
                var shouldReconnect = await RunConnectionAsync(context, appVersion, cancellationToken);
                if (!shouldReconnect) return;
                // A connection that reached ready resets the count, so the next wait is short
                // again and five more failed retries are allowed.
                if (_connectionReady) attempt = 1;
                _log?.Record("realtime_reconnect", 0, attempt);
                // On the sixth consecutive failure this throws without waiting again.
                if (attempt == 6) throw new BottleTransportException("reconnect_exhausted", false);
                // Exponential backoff with 0 to 2 seconds of jitter: attempt 1 waits 1 to 3 s,
                // attempt 2 waits 2 to 4 s, attempt 3 waits 4 to 6 s, attempt 4 waits 8 to 10 s,
                // attempt 5 waits 16 to 18 s.
                var delaySeconds = Math.Min(30, (1 << Math.Min(attempt - 1, 4)) + Random.Shared.Next(0, 3));
                await _delay.WaitAsync(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
                attempt++;
            }
        }
        catch (BottleHttpException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            await _cache.PurgeAndPersistAsync(context, cancellationToken);
            throw new SessionGateException("Realtime authorization was revoked.");
        }
        finally
        {
            // Presence is cleared on every exit path, including the exceptions above.
            _composePresence.Purge();
        }
    }

    private async Task<bool> RunConnectionAsync(AuthorizedOrganizationContext context, string appVersion, CancellationToken cancellationToken)
    {
        // Each connection starts with no presence and not ready, so a failed attempt cannot reset
        // the backoff count.
        _composePresence.Purge();
        _connectionReady = false;
        var ticket = await _api.IssueTicketAsync(context, appVersion, cancellationToken);
        await using var socket = _socketFactory();
        await socket.ConnectAsync(ticket.WebsocketUrl, cancellationToken);
        // The authentication bytes are wiped whether or not the send succeeds.
        var authentication = JsonSerializer.SerializeToUtf8Bytes(ReceiverAuthenticationFrame.From(ticket), Json);
        try { await socket.SendTextAsync(authentication, cancellationToken); }
        finally { Array.Clear(authentication); }
        ReceiverReadyFrame? ready = null;
        var communicationsEligible = false;
        long signalVersion = 0;
        // The pending receive survives loop passes, so a heartbeat that wins the race does not
        // abandon an in-flight read; the same task is awaited on the next pass.
        Task<byte[]?>? pendingReceive = null;
        while (!cancellationToken.IsCancellationRequested)
        {
            pendingReceive ??= socket.ReceiveTextAsync(cancellationToken);
            // A new delay starts every pass, so the heartbeat fires ConfirmAfterSeconds after the
            // last frame or heartbeat. Before ready, only the receive is awaited.
            var heartbeat = ready is null ? null : Task.Delay(TimeSpan.FromSeconds(ready.ConfirmAfterSeconds), cancellationToken);
            var completed = heartbeat is null
                ? await Task.WhenAny(pendingReceive)
                : await Task.WhenAny(pendingReceive, heartbeat);
            // A cancelled delay completes as canceled rather than successfully, so cancellation
            // falls through to awaiting the receive.
            if (heartbeat is { IsCompletedSuccessfully: true } && ReferenceEquals(completed, heartbeat))
            {
                // Strictly increasing and never below the ready value plus one. For example, ready
                // SignalVersion 7 gives heartbeats 8, 9, 10.
                signalVersion = Math.Max(signalVersion + 1, ready!.SignalVersion + 1);
                await SendHeartbeatAsync(socket, ready.ReceiverId, signalVersion, cancellationToken);
                continue;
            }
            var frame = await pendingReceive;
            pendingReceive = null;
            // A null frame means the transport closed, and returning true makes RunAsync
            // reconnect.
            if (frame is null)
            {
                _composePresence.Purge();
                _log?.Record("realtime_transport_closed", 0, 0);
                return true;
            }
            try
            {
                // The parsed document is used only to read the type; each typed decode reparses
                // the raw bytes.
                using var document = JsonDocument.Parse(frame);
                var root = document.RootElement;
                var type = root.TryGetProperty("type", out var element) ? element.GetString() : null;
                switch (type)
                {
                    case "receiver.ready":
                        ready = Decode<ReceiverReadyFrame>(frame);
                        ValidateReady(ready);
                        // A later ready frame on the same connection replaces the receiver and
                        // restarts the signal counter from its value.
                        signalVersion = ready.SignalVersion;
                        _connectionReady = true;
                        break;
                    case "receiver.catchup_required":
                        if (ready is null) throw new ContractViolationException("Catch-up preceded ready.");
                        var control = Decode<CatchupRequiredFrame>(frame);
                        if (control.ReceiverId != ready.ReceiverId) throw new ContractViolationException("Catch-up receiver changed.");
                        // A catch-up that does not include communications is logged and ignored
                        // and does not make events eligible.
                        if (!control.Domains.Contains("communications"))
                        {
                            _log?.Record("realtime_domain_not_consumed", 0, 0);
                            break;
                        }
                        var result = await _catchup.CatchUpAsync(context, control, cancellationToken);
                        // Eligibility lasts for the rest of this connection only, because it is a
                        // local variable that a reconnect starts again as false.
                        communicationsEligible = true;
                        await NotifyMetadataInvalidatedAsync(new CommunicationsInvalidation(context.OrganizationId, context.AuthorizationRevision,
                            context.CacheGeneration, result.AcceptedSequence, "catchup", context.OrganizationId, false), cancellationToken);
                        _log?.Record("realtime_catchup_complete", result.AcceptedSequence, 0);
                        break;
                    case "receiver.scope_revoked":
                        var revoked = Decode<RevokedScopeFrame>(frame);
                        // A revocation that is not a purge or names another organization throws
                        // without purging.
                        if (!revoked.Purge || revoked.OrganizationId != context.OrganizationId) throw new SessionGateException("Realtime revocation scope changed.");
                        await _cache.PurgeAndPersistAsync(context, cancellationToken);
                        _composePresence.Purge();
                        _notificationCenter?.Purge();
                        // Subscribers see sequence 0 and the purge flag set before the throw ends
                        // the run; RunAsync does not catch this exception, so there is no
                        // reconnect.
                        await NotifyMetadataInvalidatedAsync(new CommunicationsInvalidation(context.OrganizationId, context.AuthorizationRevision,
                            context.CacheGeneration, 0, "scope", context.OrganizationId, true), cancellationToken);
                        throw new SessionGateException("Realtime scope was revoked.");
                    case "receiver.resync_required":
                    case "server.draining":
                        // The frame is decoded only to check its shape; the socket is closed and
                        // true asks RunAsync to reconnect.
                        Decode<RealtimeReconnectFrame>(frame);
                        _composePresence.Purge();
                        await socket.CloseAsync(cancellationToken);
                        return true;
                    case "protocol.error":
                        // RunAsync does not catch this, so a protocol error ends the run instead
                        // of reconnecting.
                        throw new BottleTransportException("realtime_protocol_error", false);
                    case "compose.presence.updated":
                        // Presence needs the same ready-and-catch-up gate as metadata events, but
                        // both failures are reported as a transport error.
                        if (ready is null || !communicationsEligible) throw new BottleTransportException("catchup_required", false);
                        var presence = Decode<ComposePresenceEvent>(frame);
                        if (_composePresence.Apply(context, presence)) _log?.Record("compose_presence_applied", 0, 0);
                        break;
                    // Acknowledgements are not tracked; heartbeats continue on their timer
                    // regardless.
                    case "receiver.heartbeat.ack":
                        break;
                    // Any other type, including a missing one, is treated as a metadata event:
                    // before ready it is a contract violation, and before catch-up it is a
                    // transport error.
                    default:
                        if (ready is null) throw new ContractViolationException("Realtime event preceded ready.");
                        if (!communicationsEligible) throw new BottleTransportException("catchup_required", false);
                        await ApplyMetadataOnlyEventAsync(context, frame, cancellationToken);
                        break;
                }
            }
            finally { Array.Clear(frame); }
        }
        // The loop ended through cancellation, so closing uses None to avoid being aborted by the
        // already-cancelled token; false tells RunAsync not to reconnect.
        await socket.CloseAsync(CancellationToken.None);
        return false;
    }

    /// <summary>
    /// Filters run in this order: scope check, checkpoint, duplicate ID, notification routing,
    /// resource mapping, then per-resource sequence. Only after all of them does the projection
    /// refetch and subscribers get notified.
    /// </summary>
    private async Task ApplyMetadataOnlyEventAsync(AuthorizedOrganizationContext context, byte[] frame, CancellationToken cancellationToken)
    {
        var value = Decode<StableRealtimeEvent>(frame);
        // An event for another organization or with a missing sequence, ID or type purges the
        // cache and ends the session.
        if (value.OrganizationId != context.OrganizationId || value.ChangeSequence is not > 0 || string.IsNullOrWhiteSpace(value.Id)
            || string.IsNullOrWhiteSpace(value.Type))
        {
            await _cache.PurgeAndPersistAsync(context, cancellationToken);
            throw new SessionGateException("Realtime event crossed authorization scope.");
        }
        // Only a checkpoint from the current authorization revision can drop events. For example,
        // accepted sequence 120 drops an event at 118 or 120 and lets 121 through.
        if (_cache.TryGetCheckpoint(context, "communications", out var checkpoint) && checkpoint is not null &&
            checkpoint.AuthorizationRevision == context.AuthorizationRevision && value.ChangeSequence <= checkpoint.AcceptedSequence)
        {
            return;
        }
        // The ID is recorded before any later step runs, so if one of them throws, a redelivery of
        // the same ID is skipped.
        if (!_eventIds.Add(value.Id))
        {
            return;
        }
        // Past 4096 entries the whole set is cleared, including the ID just added, and duplicate
        // dropping then relies on the checkpoint and per-resource sequences.
        if (_eventIds.Count > 4096) _eventIds.Clear();

        // Notification events skip resource sequencing and the projection; they trigger a
        // notification center refresh instead.
        if (value.Type is "notification.created" or "notification.updated" or "notification.withdrawn")
        {
            if (_notificationCenter is null)
            {
                _log?.Record("notification_event_not_consumed", value.ChangeSequence.Value, 0);
                return;
            }
            await _notificationCenter.RefreshAsync(context, value.ChangeSequence.Value, cancellationToken);
            _log?.Record("notification_center_refetched", value.ChangeSequence.Value, 0);
            return;
        }

        var resource = RealtimeContract.ResourceForEvent(value.Type);
        if (resource is null)
        {
            _log?.Record("realtime_event_not_consumed", value.ChangeSequence.Value, 0);
            return;
        }
        // Uses the first non-null identifier in this order and falls back to the event ID. For
        // example, with ThreadId "t1" and MailboxId "m1", resource R gives the key "R:t1".
        var scopedKey = value.ActivityConversationId ?? value.ThreadId ?? value.MailboxId ?? value.ConversationId ?? value.NumberId ?? value.Id;
        var resourceKey = $"{resource}:{scopedKey}";
        // For example, if the known sequence is 50, an event at 50 is dropped and 51 is applied
        // and recorded.
        if (_resourceSequences.TryGetValue(resourceKey, out var knownResourceSequence)
            && value.ChangeSequence <= knownResourceSequence)
        {
            return;
        }
        // The sequence is stored before the projection call, so a failed apply is not retried by a
        // redelivery at the same sequence.
        _resourceSequences[resourceKey] = value.ChangeSequence.Value;
        var invalidation = new CommunicationsInvalidation(context.OrganizationId, context.AuthorizationRevision,
            context.CacheGeneration, value.ChangeSequence.Value, resource, scopedKey, false);
        // The projection is updated before subscribers are told, so they observe the refreshed
        // state.
        await _allProjection.ApplyAndRefetchAsync(context, invalidation, foregroundAndOnline: true, cancellationToken);
        await NotifyMetadataInvalidatedAsync(invalidation, cancellationToken);
        _log?.Record("realtime_metadata_applied", value.ChangeSequence.Value, 0);
    }

    private async Task NotifyMetadataInvalidatedAsync(CommunicationsInvalidation invalidation, CancellationToken cancellationToken)
    {
        // Works on a snapshot of the delegate, so subscribing or unsubscribing during the loop
        // does not change this pass.
        var handler = MetadataInvalidated;
        if (handler is null) return;
        foreach (var subscriber in handler.GetInvocationList().Cast<Func<CommunicationsInvalidation, CancellationToken, Task>>())
        {
            await subscriber(invalidation, cancellationToken);
        }
    }

    private static async Task SendHeartbeatAsync(IRealtimeSocket socket, string receiverId, long signalVersion, CancellationToken cancellationToken)
    {
        // The payload is fixed apart from the receiver and signal version; it always reports a
        // visible, idle foreground client.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "receiver.heartbeat",
            receiver_id = receiverId,
            protocol_version = 0,
            signal_version = signalVersion,
            last_message_at = (DateTimeOffset?)null,
            interaction = new { mode = "foreground", activity = "idle", client = new { visible = true, realtime_sensitive = false } }
        }, Json);
        try { await socket.SendTextAsync(bytes, cancellationToken); }
        finally { Array.Clear(bytes); }
    }

    /// <summary>
    /// Decodes with the strict shared options and turns a JSON null into a contract violation.
    /// </summary>
    private static T Decode<T>(byte[] bytes)
    {
        return JsonSerializer.Deserialize<T>(bytes, CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException("Realtime frame decoded to null.");
    }

    private static void ValidateReady(ReceiverReadyFrame ready)
    {
        // ConfirmAfterSeconds must be 1 to 300, which bounds the heartbeat delay. The lease must
        // still be in the future, and the signal version must be non-negative.
        if (ready.Type != "receiver.ready" || ready.ProtocolVersion != 1 || ready.ReceiverId.Length == 0
            || ready.ConfirmAfterSeconds is < 1 or > 300 || ready.LeaseExpiresAt <= DateTimeOffset.UtcNow
            || ready.SignalVersion < 0)
        {
            throw new ContractViolationException("Realtime ready frame is invalid.");
        }
    }
}

/// <summary>
/// Binds a native session grant to a communications scope during sign-in, using a single realtime
/// connection that is closed once the catch-up succeeds.
/// </summary>
public sealed class InitialRealtimeSessionBootstrapper : INativeSessionAuthorityBinder
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
    private readonly RealtimeApiService _api;
    private readonly CanonicalCatchupCoordinator _catchup;
    private readonly ScopedResponseCache _cache;
    private readonly Func<IRealtimeSocket> _socketFactory;
    /// <summary>
    /// Counts every frame read, including ready and ignored frames; binding fails if no usable
    /// catch-up arrives within 16.
    /// </summary>
    private const int MaxControlFrames = 16;

    public InitialRealtimeSessionBootstrapper(RealtimeApiService api, CanonicalCatchupCoordinator catchup,
        ScopedResponseCache cache, Func<IRealtimeSocket> socketFactory)
    {
        _api = api;
        _catchup = catchup;
        _cache = cache;
        _socketFactory = socketFactory;
    }

    public async Task<ProductSession> BindAsync(NativeSessionGrant grant, string appVersion, CancellationToken cancellationToken)
    {
        // Builds a bootstrap session from the grant to request a ticket, before any organization
        // context exists.
        var bootstrap = grant.ToBootstrapSession(DateTimeOffset.UtcNow);
        var ticket = await _api.IssueBootstrapTicketAsync(bootstrap, appVersion, cancellationToken);
        await using var socket = _socketFactory();
        await socket.ConnectAsync(ticket.WebsocketUrl, cancellationToken);
        var authentication = JsonSerializer.SerializeToUtf8Bytes(ReceiverAuthenticationFrame.From(ticket), Json);
        try { await socket.SendTextAsync(authentication, cancellationToken); }
        finally { Array.Clear(authentication); }

        ReceiverReadyFrame? ready = null;
        for (var count = 0; count < MaxControlFrames; count++)
        {
            // A closed transport is an error here; there is no retry.
            var encoded = await socket.ReceiveTextAsync(cancellationToken)
                ?? throw new BottleTransportException("bootstrap_transport_closed", false);
            try
            {
                using var document = JsonDocument.Parse(encoded);
                var type = document.RootElement.TryGetProperty("type", out var element) ? element.GetString() : null;
                if (type == "receiver.ready")
                {
                    ready = Decode<ReceiverReadyFrame>(encoded);
                    // Looser than ValidateReady: no heartbeat interval or signal version checks,
                    // since no heartbeats are sent during bootstrap.
                    if (ready.Type != "receiver.ready" || ready.ProtocolVersion != 1 || string.IsNullOrWhiteSpace(ready.ReceiverId)
                        || ready.LeaseExpiresAt <= DateTimeOffset.UtcNow)
                    {
                        throw new ContractViolationException("Realtime bootstrap ready frame is invalid.");
                    }
                    // A ready frame still uses up one of the 16 reads.
                    continue;
                }
                if (type == "receiver.catchup_required")
                {
                    if (ready is null) throw new ContractViolationException("Realtime bootstrap catch-up preceded ready.");
                    var control = Decode<CatchupRequiredFrame>(encoded);
                    // A catch-up without communications is skipped before the receiver ID is
                    // compared.
                    if (!control.Domains.Contains("communications")) continue;
                    if (control.ReceiverId != ready.ReceiverId)
                        throw new ContractViolationException("Realtime bootstrap receiver changed.");
                    // The session comes from the catch-up frame. The cache is initialized for its
                    // context before the catch-up runs, and the socket is closed only after both
                    // succeed.
                    var session = grant.Bind(control, DateTimeOffset.UtcNow);
                    var context = ProductSessionGate.RequireCommunications(session, session.OrganizationId, DateTimeOffset.UtcNow);
                    await _cache.InitializeAsync(context, cancellationToken);
                    await _catchup.CatchUpAsync(context, control, cancellationToken);
                    await socket.CloseAsync(cancellationToken);
                    return session;
                }
                // These two types reject the bind; any other frame type is skipped.
                if (type is "protocol.error" or "receiver.scope_revoked")
                    throw new SessionGateException("Realtime bootstrap was rejected.");
            }
            finally { Array.Clear(encoded); }
        }
        // Reached after 16 frames without a catch-up that includes communications.
        throw new ContractViolationException("Realtime bootstrap authority was not supplied.");
    }

    /// <summary>
    /// Same strict decoding as the client, with a bootstrap-specific message for a null result.
    /// </summary>
    private static T Decode<T>(byte[] frame)
    {
        return JsonSerializer.Deserialize<T>(frame, CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException("Realtime bootstrap frame decoded to null.");
    }
}
