/*
 * Drives one realtime connection at a time for an organization session, decides when the local
 * resource cache may be read, and reports readiness, refresh, receiver revocation and
 * reauthorization through events. RunAsync repeats ConnectAsync with capped exponential backoff.
 * Each connection gets a one-time ticket and opens a stream, then splits into two tasks joined by
 * a bounded channel. ReadWireAsync validates and deduplicates frames, answers heartbeats and
 * intercepts frames that change authority. ApplyFramesAsync checks the ready frame, then renews
 * the lease, runs CatchUpAsync or resyncs, and only then marks the coordinator ready and applies
 * live changes. Both tasks share a linked cancellation source and the volatile reauthorization and
 * cache-invalidation flags.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Core.Realtime;

/// <summary>
/// Owns the only ordering edge between immutable catch-up, durable resource
/// replay and presentation. A connection becomes ready only after its anchored
/// replay has converged through the first ready sequence.
/// </summary>
public sealed class LockedRealtimeCoordinator(
    LockedRealtimeSyncService service,
    LockedSyncCache cache,
    LockedOrganizationContext context,
    Func<TimeSpan, CancellationToken, Task>? reconnectPause = null)
{
    /// <summary>
    /// The default value means no authority change has been seen on the current connection.
    /// ReadWireAsync writes it and RunAsync and ConnectAsync read it from another task, so it is
    /// volatile. ConnectAsync clears it at the start of every attempt.
    /// </summary>
    private volatile LockedSessionRecoveryReason _reauthorizationObserved;
    /// <summary>
    /// The backoff in seconds for the next failed attempt. RunAsync doubles it up to 300, and a
    /// successful ConnectAsync or Ready(true) sets it back to 1.
    /// </summary>
    private int _reconnectDelaySeconds = 1;
    private volatile bool _isReady;
    /// <summary>
    /// Makes RestoreCacheAsync a one-time step. It is set only after the restore succeeds, so a
    /// restore that throws can be tried again.
    /// </summary>
    private bool _restored;
    /// <summary>
    /// Starts true, so cached reads are refused until a restore succeeds or a connection converges.
    /// Authority-changing frames and PurgeAsync set it again.
    /// </summary>
    private volatile bool _cacheInvalidated = true;

    /// <summary>
    /// This is the gate for the offline or pre-convergence read path. It needs both the local flag
    /// and the cache's own authority check for this context, and it does not require IsReady.
    /// </summary>
    public bool CanReadCachedResources =>
        !_cacheInvalidated && cache.HasReadAuthority(context);

    /// <summary>
    /// Unlike CacheGenerationId further down, this is gated on cached-read authority rather than on
    /// live readiness.
    /// </summary>
    public string? CachedGenerationId =>
        CanReadCachedResources ? cache.Pointer?.CacheGenerationId : null;

    public IReadOnlyList<LockedSyncResource> ReadCachedResources(string type)
    {
        // Throwing SessionGateException here, rather than returning an empty list, keeps callers
        // from mistaking a lost authority for an empty resource set.
        if (!CanReadCachedResources)
        {
            throw new SessionGateException("Cached metadata authority is unavailable.");
        }
        return cache.ReadResources(context, type);
    }

    public async Task RestoreCacheAsync(CancellationToken token)
    {
        // A second call is a no-op once a restore has succeeded, even after a purge or an
        // invalidation. Readiness is not announced again in that case.
        if (_restored) return;
        await cache.RestoreAsync(context, token);
        _restored = true;
        // The flag is cleared only after the restore completes, so a restore that fails leaves
        // cached reads refused.
        _cacheInvalidated = false;
        ReadinessChanged?.Invoke();
    }

    public event Action? AuthoritativeRefreshRequested;
    public event Action? ReadinessChanged;
    public event Action<LockedSessionRecoveryReason>? ReauthorizationRequired;
    public event Action? ReceiverRevoked;

    public bool IsReady => _isReady;
    /// <summary>
    /// True while the current connection has seen a resync, a non-receiver scope revocation or an
    /// authorization revision mismatch. The flag resets when the next connection attempt starts.
    /// </summary>
    public bool CurrentAuthorityRejected =>
        _reauthorizationObserved != default(LockedSessionRecoveryReason);
    public bool RefusesCurrentWindow(
        string type,
        string id,
        string revision,
        string account) =>
        cache.RefusesCurrentWindow(context, type, id, revision, account);
    public string? CacheGenerationId => IsReady ? cache.Pointer?.CacheGenerationId : null;
    public DateTimeOffset? MetadataLeaseExpiresAt => cache.Pointer?.MetadataLeaseExpiresAt;
    public string? CacheCommitId => cache.Pointer?.CacheCommitId;

    /// <summary>
    /// Live reads require a converged connection. This is stricter than ReadCachedResources, which
    /// only needs cache authority.
    /// </summary>
    public IReadOnlyList<LockedSyncResource> ReadResources(string resourceType)
    {
        if (!IsReady)
            throw new SessionGateException("The summary generation has not converged.");
        return cache.ReadResources(context, resourceType);
    }

    public async Task RunAsync(CancellationToken token)
    {
        // Each pass is one connection. Normal completion (for example after server.draining) loops
        // at once with the backoff reset to 1. Ordinary failures pause before the next pass.
        // Caller cancellation or a SessionGateException ends the loop for good.
        while (!token.IsCancellationRequested)
        {
            try
            {
                await ConnectAsync(token);
                _reconnectDelaySeconds = 1;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error)
            {
                // Readiness drops before anything else happens, so listeners never see a ready
                // state across a failed connection.
                Ready(false);
                if (error is SessionGateException authority)
                {
                    // A reason seen on the wire takes precedence over the reason carried by the
                    // exception. This holds because the in-flight cancellation may surface as a
                    // generic SessionGateException thrown in ConnectAsync.
                    var observed = _reauthorizationObserved;
                    ReauthorizationRequired?.Invoke(
                        observed != default(LockedSessionRecoveryReason)
                            ? observed
                            : authority.RecoveryReason);
                    // A SessionGateException stops reconnecting entirely. The owner must
                    // reauthorize the session and start RunAsync again.
                    return;
                }
                // Exchange returns the old delay and stores the doubled one. For example, 1
                // becomes 2, then 4, and so on up to 256; the next value is capped at 300 and then
                // stays at 300. The pause uses the returned value, so the first failure waits
                // about 1 second.
                var delay = Interlocked.Exchange(ref _reconnectDelaySeconds, Math.Min(_reconnectDelaySeconds * 2, 300));
                // Adds 0 to 249 ms of jitter, so a delay of 4 gives a pause between 4000 and 4249
                // ms.
                var jitter = Random.Shared.Next(250);
                // The injectable pause lets callers replace real waiting; it defaults to
                // Task.Delay.
                var pause = reconnectPause ?? Task.Delay;
                await pause(TimeSpan.FromMilliseconds((delay * 1000) + jitter), token);
            }
        }
    }

    public Task PurgeAsync(CancellationToken token)
    {
        // The cache is marked unreadable and listeners are told before the purge runs, so no
        // reader sees data that is partly purged.
        _cacheInvalidated = true;
        ReadinessChanged?.Invoke();
        return cache.PurgeAsync(token);
    }

    private async Task ConnectAsync(CancellationToken token)
    {
        // Clears any reason left by the previous connection, so only frames from this connection
        // can turn its failures into reauthorization.
        _reauthorizationObserved = default;
        var state = cache.ClientState(context);
        // The mutation id is bound to the immediately signed ticket request.
        // Reusing a failed request's exact body reconstructs its committed,
        // one-time ticket instead of invalidating it under a second key.
        var key = "windows_realtime_" + Guid.NewGuid().ToString("N");
        LockedRealtimeTicketAdmission admission;
        // Only LockedOutcomeUnknownException is retried, every 2 seconds, with the same key and
        // state. Any other failure escapes to RunAsync.
        for (;;)
        {
            try
            {
                admission = await service.CreateTicketAsync(context, state, key, token);
                break;
            }
            catch (LockedOutcomeUnknownException)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), token);
            }
        }
        // A ticket that has already expired is treated as an ordinary I/O failure, so RunAsync
        // backs off and asks for a new ticket.
        if (admission.Descriptor.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new IOException("Realtime ticket expired before consumption.");
        }
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(token);
        // This first bounds the connection by the session expiry. ApplyFramesAsync later replaces
        // the timer with the lease deadline, which is never later than this one.
        connection.CancelAfter(context.ExpiresAt - DateTimeOffset.UtcNow);
        await using var stream = await service.OpenStreamAsync(
            admission.Descriptor.ConnectionId,
            admission.Ticket,
            state.CacheGenerationId,
            context,
            connection.Token);
        // The channel holds at most 64 frames. ReadWireAsync uses TryWrite, so a full channel ends
        // the connection instead of stalling the reader, and heartbeats keep being answered on
        // time.
        var frames = Channel.CreateBounded<LockedRealtimeFrame>(
            new BoundedChannelOptions(64)
            {
                SingleWriter = true,
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait
            });
        // The reader starts without being awaited here. It forwards its failure into the channel,
        // and the finally block below joins it.
        var reader = ReadWireAsync(
            stream,
            admission.Descriptor.ConnectionId,
            frames.Writer,
            connection);
        try
        {
            try
            {
                // Cancellation caused by an authority frame is turned into SessionGateException,
                // so RunAsync stops and reports the observed reason instead of backing off.
                await ApplyFramesAsync(frames.Reader, admission, connection, connection.Token);
            }
            catch (OperationCanceledException)
                when (_reauthorizationObserved != default(LockedSessionRecoveryReason))
            {
                throw new SessionGateException(
                    "Realtime authority changed during an in-flight operation.");
            }
        }
        finally
        {
            // Cancels the reader on every exit path so the stream can be disposed. The reader's
            // own error is ignored here because it has already completed the channel.
            connection.Cancel();
            try { await reader; }
            catch (Exception) { }
        }
    }

    private async Task ReadWireAsync(
        LockedRealtimeEventStream stream,
        string connectionId,
        ChannelWriter<LockedRealtimeFrame> destination,
        CancellationTokenSource connection)
    {
        var token = connection.Token;
        var first = true;
        var heartbeatSeconds = 0;
        ulong lastSequence = 0;
        // Remembers the envelope hash for the most recent 2048 event ids. A repeat with the same
        // hash is dropped; a repeat with a different hash breaks the contract.
        var seen = new Dictionary<string, string>(StringComparer.Ordinal);
        var order = new Queue<string>();
        try
        {
            await foreach (var frame in stream.ReadAllAsync(token))
            {
                var envelopeHash = frame.EnvelopeSha256 ??
                    throw new ContractViolationException("Realtime wire identity is absent.");
                if (seen.TryGetValue(frame.EventId, out var existing))
                {
                    if (existing != envelopeHash)
                    {
                        throw new ContractViolationException("Realtime duplicate changed its envelope.");
                    }
                    continue;
                }

                seen.Add(frame.EventId, envelopeHash);
                order.Enqueue(frame.EventId);
                // The queue keeps insertion order, so the oldest id is forgotten first once there
                // are more than 2048. A replay older than that window is treated as a new frame.
                if (order.Count > 2048) seen.Remove(order.Dequeue());
                var sequence = ulong.Parse(frame.Sequence);
                // Equal sequences are allowed because one sequence can carry several changes; only
                // a sequence that decreases is rejected.
                if (sequence < lastSequence)
                {
                    throw new ContractViolationException("Realtime sequence moved backwards.");
                }
                lastSequence = sequence;
                if (first)
                {
                    // The first frame that is not a duplicate must be server.ready for this
                    // ticket's connection id. Its heartbeat interval, from 10 to 60 seconds, later
                    // bounds every heartbeat deadline.
                    if (frame.Type != "server.ready" ||
                        Text(frame.Payload, "connectionId") != connectionId)
                    {
                        throw new ContractViolationException("Realtime ready was not first or changed connection.");
                    }
                    heartbeatSeconds = frame.Payload.GetProperty("heartbeatIntervalSeconds").GetInt32();
                    if (heartbeatSeconds is < 10 or > 60)
                    {
                        throw new ContractViolationException("Realtime heartbeat interval is invalid.");
                    }
                    first = false;
                }
                else if (frame.Type == "server.ready")
                {
                    throw new ContractViolationException("Realtime ready was repeated.");
                }

                // With && binding tighter than ||, this matches three cases: a scope revocation
                // whose scopeKind is not "receiver", any sync.resync_required, or a protocol.error
                // with code authorization_revision_mismatch. Receiver revocations pass through to
                // ApplyFramesAsync.
                if (frame.Type == "authorization.scope_revoked" &&
                    Text(frame.Payload, "scopeKind") != "receiver" ||
                    frame.Type == "sync.resync_required" ||
                    frame.Type == "protocol.error" &&
                    Text(frame.Payload, "code") == "authorization_revision_mismatch")
                {
                    _reauthorizationObserved =
                        frame.Type == "sync.resync_required"
                            ? LockedSessionRecoveryReason.SyncResyncRequired
                            : LockedSessionRecoveryReason.AuthorizationRevisionMismatch;
                    // Cached reads are cut off before the cancellation, so nothing can read the
                    // cache while the apply task winds down.
                    _cacheInvalidated = true;
                    ReadinessChanged?.Invoke();
                    Ready(false);
                    // Cancelling before the purge or resync stops ApplyFramesAsync from applying
                    // more frames. The reason set above lets ConnectAsync turn that cancellation
                    // into SessionGateException.
                    connection.Cancel();
                    if (frame.Type == "sync.resync_required")
                    {
                        // CancellationToken.None is used because the connection token was just
                        // cancelled. ResyncAsync always throws, so the throw below is reached only
                        // for the other two cases.
                        await ResyncAsync(frame, CancellationToken.None);
                    }
                    if (frame.Type == "authorization.scope_revoked")
                    {
                        await cache.PurgeAsync(CancellationToken.None);
                    }
                    throw new SessionGateException(
                        "Realtime authority requires fresh session authorization.");
                }

                if (frame.Type == "server.heartbeat")
                {
                    // The heartbeat must be stamped with its own occurrence time and have a
                    // deadline that is still in the future, later than sentAt, and no more than
                    // one interval after it. For example, with a 30-second interval and sentAt
                    // 12:00:00, deadline 12:00:20 is accepted but 12:00:40 is not.
                    var sentAt = frame.Payload.GetProperty("sentAt").GetDateTimeOffset();
                    var deadline = frame.Payload.GetProperty("acknowledgementDeadlineAt").GetDateTimeOffset();
                    if (sentAt != frame.OccurredAt || sentAt >= deadline ||
                        deadline > sentAt.AddSeconds(heartbeatSeconds) ||
                        deadline <= DateTimeOffset.UtcNow)
                    {
                        throw new ContractViolationException("Realtime heartbeat deadline is invalid.");
                    }
                    using var acknowledgement =
                        CancellationTokenSource.CreateLinkedTokenSource(token);
                    // The acknowledgement may take the smaller of the time left and the full
                    // window. With sentAt 12:00:00, deadline 12:00:20 and now 12:00:05, it gets 15
                    // seconds.
                    acknowledgement.CancelAfter(
                        MinimumDuration(
                            deadline - DateTimeOffset.UtcNow,
                            deadline - sentAt));
                    if (!await service.AcknowledgeHeartbeatAsync(
                            context,
                            connectionId,
                            Text(frame.Payload, "heartbeatId"),
                            acknowledgement.Token))
                    {
                        throw new ContractViolationException("Realtime heartbeat was not acknowledged.");
                    }
                    // Heartbeats are answered here and never forwarded, so ApplyFramesAsync never
                    // sees them.
                    continue;
                }

                if (!destination.TryWrite(frame))
                {
                    throw new IOException("Realtime processing capacity requires reconnection.");
                }
            }
            // A normal end of the stream is still an error for the consumer, which reconnects
            // through RunAsync's backoff path.
            destination.TryComplete(new IOException("Realtime stream ended."));
        }
        catch (Exception error) { destination.TryComplete(error); }
    }

    private async Task ApplyFramesAsync(
        ChannelReader<LockedRealtimeFrame> frames,
        LockedRealtimeTicketAdmission admission,
        CancellationTokenSource connection,
        CancellationToken token)
    {
        // ReadWireAsync forwards server.ready as the first frame, so this read gets it. Waiting
        // more than 10 seconds cancels the read and leads to a reconnect.
        var ready = await NextAsync(frames, TimeSpan.FromSeconds(10), token);
        var generation = Text(ready.Payload, "cacheGenerationId");
        var throughSequence = Text(ready.Payload, "currentSequence");
        var throughPosition = Text(ready.Payload, "currentPosition");
        var lease = ready.Payload.GetProperty("metadataLeaseExpiresAt").GetDateTimeOffset();
        // The ready frame's sequence must equal the currentSequence it announces. Its metadata
        // lease must be in the future, later than the frame, and no later than the session expiry.
        if (Text(ready.Payload, "protocol") != "bottle_realtime.v1" ||
            ready.Sequence != throughSequence ||
            lease <= DateTimeOffset.UtcNow || lease <= ready.OccurredAt || lease > context.ExpiresAt)
        {
            throw new ContractViolationException("Realtime ready authority is invalid.");
        }
        // CancelAfter replaces the session-expiry timer set in ConnectAsync. For example, a lease
        // 60 seconds after the frame, with 55 seconds left now, ends the connection in 55 seconds.
        connection.CancelAfter(
            MinimumDuration(
                lease - DateTimeOffset.UtcNow,
                lease - ready.OccurredAt));

        switch (Text(ready.Payload, "resumeState"))
        {
            case "current":
                // Only a client that resumed from existing state may skip catch-up. Renewing the
                // lease records the server's current sequence, position, commit and hash for the
                // existing generation.
                if (admission.ClientState.Kind is not "resume")
                {
                    throw new ContractViolationException("Cold realtime admission cannot skip catch-up.");
                }
                await cache.RenewLeaseAsync(
                    new LockedSyncCompletion(
                        context.OrganizationId,
                        context.AuthorizationRevision.ToString(),
                        generation,
                        context.SessionId,
                        context.UserId,
                        throughSequence,
                        throughPosition,
                        Text(ready.Payload, "cacheCommitId"),
                        Text(ready.Payload, "cacheSha256"),
                        lease),
                    context,
                    token);
                break;
            case "catchup_required":
                // The catch-up control must arrive within 5 seconds and be bound to exactly the
                // ready frame's sequence, position, lease and the state this client was admitted
                // with. Its manifest path must name the same catch-up id.
                var catchup = await NextAsync(frames, TimeSpan.FromSeconds(5), token);
                if (catchup.Type is not "sync.catchup_required")
                {
                    throw new ContractViolationException("Expected immutable catch-up control.");
                }
                var binding = LockedRealtimeSyncService.DecodeBinding(
                    catchup.Payload.GetProperty("binding"),
                    context,
                    Text(catchup.Payload.GetProperty("binding"), "catchupId"),
                    generation);
                if (binding.AcceptedClientState != admission.ClientState ||
                    binding.ThroughSequence != throughSequence ||
                    binding.ThroughPosition != throughPosition ||
                    binding.MetadataLeaseExpiresAt != lease ||
                    catchup.Sequence != throughSequence ||
                    Text(catchup.Payload, "manifestPath") !=
                        "/api/v2/sync/catchups/" + binding.CatchupId + "/manifest")
                {
                    throw new ContractViolationException("Catch-up control escaped realtime ready authority.");
                }
                await CatchUpAsync(binding, token);
                break;
            case "resync_required":
                var resync = await NextAsync(frames, TimeSpan.FromSeconds(5), token);
                if (resync.Type is not "sync.resync_required")
                {
                    throw new ContractViolationException("Expected exact resync control.");
                }
                await ResyncAsync(resync, token);
                return;
            default:
                throw new ContractViolationException("Unknown realtime resume state.");
        }

        // Readiness is granted only here, after the lease has been renewed or catch-up has been
        // promoted.
        _cacheInvalidated = false;
        Ready(true);
        AuthoritativeRefreshRequested?.Invoke();

        await foreach (var frame in frames.ReadAllAsync(token))
        {
            switch (frame.Type)
            {
                case "resource.changed":
                    // Live changes must belong to the generation announced by ready. A different
                    // generation ends the session with SessionGateException.
                    if (Text(frame.Payload, "cacheGenerationId") != generation)
                    {
                        throw new SessionGateException("Realtime cache generation changed.");
                    }
                    LockedSyncResource? changed = null;
                    // Only upserts fetch the resource body, bound to this event id, position and
                    // revision. Any other changeKind passes null to the cache.
                    if (Text(frame.Payload, "changeKind") == "upsert")
                    {
                        changed = (await service.ReadResourceAsync(
                            context,
                            generation,
                            Text(frame.Payload, "resourceType"),
                            Text(frame.Payload, "resourceKey"),
                            frame.EventId,
                            Text(frame.Payload, "position"),
                            Text(frame.Payload, "resourceRevision"),
                            token)).Resource;
                    }
                    await cache.ApplyRealtimeAsync(frame, changed, context, token);
                    AuthoritativeRefreshRequested?.Invoke();
                    break;
                case "authorization.scope_revoked":
                    if (Text(frame.Payload, "scopeKind") == "receiver")
                    {
                        var target = frame.Payload.GetProperty("purgeTarget");
                        // A receiver revocation must ask for a purge of that same receiver's state
                        // while keeping the connection open. Only then is ReceiverRevoked raised
                        // and the loop continued.
                        if (Text(target, "kind") != "receiver_state" ||
                            Text(target, "receiverId") != Text(frame.Payload, "scopeId") ||
                            frame.Payload.GetProperty("purgeRequired").GetBoolean() is false ||
                            frame.Payload.GetProperty("closeConnection").GetBoolean())
                        {
                            throw new ContractViolationException("Receiver revocation target is invalid.");
                        }
                        ReceiverRevoked?.Invoke();
                        break;
                    }
                    await cache.PurgeAsync(CancellationToken.None);
                    throw new SessionGateException("Product authorization was revoked.");
                case "sync.resync_required":
                    await ResyncAsync(frame, token);
                    return;
                case "server.draining":
                    // The drain deadline must fall after the frame and within its reconnect
                    // window, which must be 1 to 300 seconds. With OccurredAt 12:00:00 and 30
                    // seconds, a deadline of 12:00:25 passes and 12:00:45 fails.
                    var seconds = frame.Payload.GetProperty("reconnectAfterSeconds").GetInt32();
                    var deadline = frame.Payload.GetProperty("connectionDeadlineAt").GetDateTimeOffset();
                    if (seconds is < 1 or > 300 ||
                        deadline <= frame.OccurredAt ||
                        deadline > frame.OccurredAt.AddSeconds(seconds))
                    {
                        throw new ContractViolationException("Realtime draining deadline is invalid.");
                    }
                    Ready(false);
                    // Returning normally lets RunAsync reset the backoff and reconnect at once.
                    return;
                case "protocol.error":
                    if (Text(frame.Payload, "code") == "authorization_revision_mismatch")
                    {
                        throw new SessionGateException("Realtime requires current session authorization.");
                    }
                    if (Text(frame.Payload, "code") == "rate_limited")
                    {
                        // A rate limit waits the server's 1 to 300 seconds and then still throws
                        // IOException, so RunAsync adds its own backoff on top.
                        var retry = frame.Payload.GetProperty("retryAfterSeconds").GetInt32();
                        if (retry is < 1 or > 300)
                        {
                            throw new ContractViolationException("Realtime retry delay is invalid.");
                        }
                        Ready(false);
                        await Task.Delay(TimeSpan.FromSeconds(retry), token);
                    }
                    throw new IOException("Realtime requires reconnection.");
                default:
                    // Only these two frame types are tolerated and ignored after readiness. Any
                    // other type, such as a second catch-up control, is an ordering violation.
                    if (frame.Type is not ("notification.created" or "compose_presence.updated"))
                    {
                        throw new ContractViolationException("Realtime frame ordering is invalid.");
                    }
                    break;
            }
        }
    }

    private async Task CatchUpAsync(
        LockedSyncBinding expected,
        CancellationToken token)
    {
        var manifest = await service.ReadManifestAsync(
            context,
            expected.CatchupId,
            expected.CacheGenerationId,
            token);
        // The manifest must repeat the binding taken from the catch-up control, or nothing is
        // staged.
        if (manifest.Binding != expected)
        {
            throw new ContractViolationException("Catch-up manifest binding changed.");
        }
        // Staging starts before any snapshot or delta is applied. PromoteAsync later commits it,
        // but only after the server confirms completion.
        cache.Begin(manifest);
        foreach (var plan in manifest.Resources
            .Where(x => x.Mode is "full_snapshot"))
        {
            var resources = new List<LockedSyncResource>();
            var cursors = new HashSet<string>(StringComparer.Ordinal);
            string? cursor = null, snapshot = null, previousKey = null;
            // Pages through one full-snapshot type 100 at a time. The snapshot revision must stay
            // fixed, keys must increase strictly in ordinal order across pages, and no cursor may
            // repeat, so a cursor loop cannot run forever.
            do
            {
                var page = await service.ReadSnapshotAsync(
                    context,
                    expected.CatchupId,
                    expected.CacheGenerationId,
                    plan.ResourceType,
                    cursor,
                    100,
                    token);
                if (page.Binding != expected ||
                    snapshot is not null && snapshot != page.SnapshotRevision ||
                    page.Resources.Count > 100)
                {
                    throw new ContractViolationException("Catch-up snapshot binding changed.");
                }
                foreach (var resource in page.Resources)
                {
                    if (previousKey is not null &&
                        StringComparer.Ordinal.Compare(previousKey, resource.ResourceKey) >= 0)
                    {
                        throw new ContractViolationException("Snapshot resource keys did not advance.");
                    }
                    previousKey = resource.ResourceKey;
                    resources.Add(resource);
                }
                snapshot = page.SnapshotRevision;
                cursor = page.NextCursor;
                if (cursor is not null && !cursors.Add(cursor))
                {
                    throw new ContractViolationException("Snapshot cursor repeated.");
                }
            } while (cursor is not null);
            // Each type is replaced as a whole, only after its last page has passed every check.
            cache.ReplaceSnapshot(plan.ResourceType, resources);
        }

        var deltaTypes = manifest.Resources
            .Where(x => x.Mode is "delta_only")
            .Select(x => x.ResourceType)
            .ToArray();
        var events = new HashSet<string>(StringComparer.Ordinal);
        var positions = new HashSet<string>(StringComparer.Ordinal);
        var deltaCursors = new HashSet<string>(StringComparer.Ordinal);
        var wireChanges = new List<System.Text.Json.JsonElement>();
        string? deltaCursor = null, deltaSnapshot = null;
        System.Text.Json.JsonElement? exhaustion = null;
        // Delta sequences may not fall below the binding's starting sequence or the previous
        // change, and CompareChanges must increase strictly across every page.
        var sequence = ulong.Parse(expected.FromSequence);
        LockedSyncChange? previousChange = null;
        do
        {
            var page = await service.ReadDeltaAsync(
                context,
                expected.CatchupId,
                expected.CacheGenerationId,
                deltaCursor,
                100,
                token);
            if (page.Binding != expected ||
                deltaSnapshot is not null && deltaSnapshot != page.SnapshotRevision ||
                page.Changes.Count > 100)
            {
                throw new ContractViolationException("Catch-up delta binding changed.");
            }
            foreach (var change in page.Changes)
            {
                // Each change must be of a delta-only type, with an event id and a position not
                // seen before in this catch-up.
                if (!deltaTypes.Contains(change.ResourceType) ||
                    !events.Add(change.EventId) ||
                    !positions.Add(change.Position) ||
                    ulong.Parse(change.Sequence) < sequence)
                {
                    throw new ContractViolationException("Catch-up delta repeated or escaped its ordered interval.");
                }
                if (previousChange is not null &&
                    CompareChanges(previousChange, change) >= 0)
                {
                    throw new ContractViolationException("Catch-up delta order changed across its cursor chain.");
                }
                previousChange = change;
                sequence = ulong.Parse(change.Sequence);
                // Each change is applied to the staged cache as it is read, and its wire form is
                // kept for the digest of the complete change set.
                cache.ApplyDelta(change);
                wireChanges.Add(change.Wire);
            }
            deltaSnapshot = page.SnapshotRevision;
            deltaCursor = page.NextCursor;
            // Only the final page may carry the exhaustion receipt. A receipt that arrives with a
            // next cursor fails.
            exhaustion = page.ExhaustionReceipt;
            if (deltaCursor is not null &&
                (!deltaCursors.Add(deltaCursor) || exhaustion is not null))
            {
                throw new ContractViolationException("Delta cursor or exhaustion receipt is invalid.");
            }
        } while (deltaCursor is not null);
        // The final receipt must repeat the binding interval, have a null terminal cursor, list
        // the delta-only types in manifest order, and match the canonical digest of every wire
        // change received. GetString lets a JSON null fromPosition compare equal to a null
        // FromPosition.
        if (exhaustion is not System.Text.Json.JsonElement terminal ||
            Text(terminal, "catchupId") != expected.CatchupId ||
            Text(terminal, "fromSequence") != expected.FromSequence ||
            terminal.GetProperty("fromPosition").GetString() != expected.FromPosition ||
            Text(terminal, "throughSequence") != expected.ThroughSequence ||
            Text(terminal, "throughPosition") != expected.ThroughPosition ||
            terminal.GetProperty("terminalCursor").ValueKind
                is not System.Text.Json.JsonValueKind.Null ||
            !terminal.GetProperty("deltaOnlyResourceTypes").EnumerateArray()
                .Select(x => x.GetString()).SequenceEqual(deltaTypes) ||
            Text(terminal, "changeSetSha256") !=
                LockedCanonicalJson.Digest(
                    System.Text.Json.JsonSerializer.SerializeToElement(wireChanges)))
        {
            throw new ContractViolationException("Delta exhaustion authority did not match the complete change set.");
        }

        // One key is used for all completion retries, so repeated attempts refer to the same
        // completion. Any outcome that is not Confirmed is retried every 2 seconds.
        var key = "windows_sync_complete_" + Guid.NewGuid().ToString("N");
        for (;;)
        {
            if (await service.CompleteAsync(
                    context,
                    expected,
                    expected.ThroughSequence,
                    expected.ThroughPosition,
                    key,
                    token) is LockedMutationOutcome<LockedSyncCompletion>.Confirmed confirmed)
            {
                // The confirmed lease must equal the one bound at ready, because the connection
                // timer was set from it.
                if (confirmed.Value.MetadataLeaseExpiresAt != expected.MetadataLeaseExpiresAt)
                {
                    throw new ContractViolationException("Catch-up completion lease changed.");
                }
                await cache.PromoteAsync(confirmed.Value, context, token);
                return;
            }
            await Task.Delay(TimeSpan.FromSeconds(2), token);
        }
    }

    // This keyset must match the provider's total order: one physical outbox
    // sequence can contain multiple content changes in explicit object order.
    private static int CompareChanges(LockedSyncChange left, LockedSyncChange right)
    {
        // Sequences compare as numbers, so "9" sorts before "10"; after that, type, key and event
        // id break ties in ordinal order.
        var bySequence = ulong.Parse(left.Sequence).CompareTo(ulong.Parse(right.Sequence));
        if (bySequence != 0) return bySequence;
        var byType = StringComparer.Ordinal.Compare(
            left.ResourceType,
            right.ResourceType);
        if (byType != 0) return byType;
        var byKey = StringComparer.Ordinal.Compare(left.ResourceKey, right.ResourceKey);
        return byKey != 0
            ? byKey
            : StringComparer.Ordinal.Compare(left.EventId, right.EventId);
    }

    /// <summary>
    /// Always ends by throwing SessionGateException after a validated purge, so the caller has to
    /// reauthorize. A purge target that is invalid throws ContractViolationException first and
    /// skips the purge.
    /// </summary>
    private async Task ResyncAsync(LockedRealtimeFrame frame, CancellationToken token)
    {
        Ready(false);
        var target = frame.Payload.GetProperty("purgeTarget");
        var kind = Text(target, "kind");
        // Restart must be from the session. An organization-scoped purge must name the current
        // organization.
        if (Text(frame.Payload, "restartFrom") != "session" ||
            kind is not ("all_protected_data" or "active_organization") ||
            kind is "active_organization" &&
                Text(target, "organizationId") != context.OrganizationId)
        {
            throw new ContractViolationException("Resync purge target is invalid.");
        }
        // The purge uses CancellationToken.None, so a cancelled connection cannot stop it partway
        // through.
        await cache.PurgeAsync(CancellationToken.None);
        throw new SessionGateException(
            "Realtime requires session reauthorization after resync.");
    }

    private static async Task<LockedRealtimeFrame> NextAsync(
        ChannelReader<LockedRealtimeFrame> frames,
        TimeSpan timeout,
        CancellationToken token)
    {
        // The timeout is linked to the caller's token. When it expires, ReadAsync throws
        // OperationCanceledException, and RunAsync treats it as an ordinary failure unless an
        // authority change was observed.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        return await frames.ReadAsync(deadline.Token);
    }

    private static string Text(System.Text.Json.JsonElement value, string property) =>
        LockedRealtimeSyncService.Text(value, property);

    private static TimeSpan MinimumDuration(TimeSpan first, TimeSpan second) =>
        first < second ? first : second;

    private void Ready(bool value)
    {
        // Backoff resets on every Ready(true), even when already ready. The event fires only when
        // the value actually changes.
        if (value) Interlocked.Exchange(ref _reconnectDelaySeconds, 1);
        if (_isReady == value) return;
        _isReady = value;
        ReadinessChanged?.Invoke();
    }
}
