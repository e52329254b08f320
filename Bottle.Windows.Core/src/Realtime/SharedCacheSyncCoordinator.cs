/*
 * Keeps a local conversation cache in step with a server-side shared view, retrying until
 * cancelled. Each round in RunAsync negotiates account selection, installation registration and
 * cache admission through Negotiate. It then settles any pending acknowledgement, installs a
 * baseline or reconciles, and pulls change pages. After that it holds an event stream open in
 * ReadWire, which hands "changes" frames to RunAsync through a bounded channel. Nearly every await
 * is followed by Owner or SameOwnerRead, so a change of owner, access or selected account aborts
 * the round before more disk or server state is written. The flags, stage text and last failure
 * are volatile because other threads read them.
 */
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace Bottle.Windows.Core.Realtime;

public sealed class SharedCacheSyncCoordinator
{
    /// <summary>
    /// Server calls for acknowledgements, baselines, reconciliation, change pages, resolving,
    /// tickets, heartbeats and the event stream all go through this service.
    /// </summary>
    private LockedSharedCacheService _service;
    private ConversationDiskCache _disk;
    private LockedOrganizationContext _context;
    /// <summary>
    /// Yields a lease on the disk store; most disk writes take a freshly opened lease rather than
    /// reusing one across a server call.
    /// </summary>
    private Func<CancellationToken, Task<ConversationCacheLease>> _openStore;
    /// <summary>
    /// Checked after each await; when false, Owner throws SessionGateException, which ends RunAsync
    /// with a reauthorization request.
    /// </summary>
    private Func<bool> _acceptedOwner;
    private Func<bool> _freshAccess;
    private LockedSessionAdmissionService _sessionAdmission;
    private Func<CancellationToken, Task> _acceptSession;
    /// <summary>
    /// Supplies the account the user currently has selected; Valid false means no authorized
    /// account is chosen and negotiation stops.
    /// </summary>
    private Func<(bool Valid, string? AccountId)> _selectedScope;
    private volatile bool _connected;
    private volatile bool _protected;
    private volatile bool _rejected;
    /// <summary>
    /// Set when an authority frame or a rebaseline error code asks for reconciliation, and cleared
    /// only after Reconcile commits.
    /// </summary>
    private volatile bool _reconcile;
    /// <summary>
    /// Last progress read from or committed to disk; CacheWorkScope reads it from other threads.
    /// </summary>
    private volatile SharedSyncProgress? _progress;
    /// <summary>
    /// Cleared at the start of each negotiation and set only when a fresh admission is read, so a
    /// failed round leaves no admission for CacheWorkScope or Owner to rely on.
    /// </summary>
    private LockedCacheAdmission? _admission;
    /// <summary>
    /// Together with _selectedAccount this remembers the last account sent to the server, so
    /// SelectAsync is repeated only when the selection changes; both persist across rounds.
    /// </summary>
    private bool _selectionSent;
        private string? _selectedAccount;
        /// <summary>
        /// Names the phase the loop is in; RecordFailure prefixes each failure code with it.
        /// </summary>
        private volatile string _stage;
    private volatile string _lastFailure;

    /// <summary>
    /// The last three parameters are optional, but Negotiate throws on every round when any of them
    /// is null, so RunAsync then only fails and backs off.
    /// </summary>
    public SharedCacheSyncCoordinator(LockedSharedCacheService service, ConversationDiskCache disk, LockedOrganizationContext context, Func<CancellationToken, Task<ConversationCacheLease>> openStore, Func<bool> acceptedOwner, Func<bool> freshAccess, LockedSessionAdmissionService? sessionAdmission = null, Func<CancellationToken, Task>? acceptSession = null, Func<(bool Valid, string? AccountId)>? selectedScope = null)
    {
        _service = service;
        _disk = disk;
        _context = context;
        _openStore = openStore;
        _acceptedOwner = acceptedOwner;
        _freshAccess = freshAccess;
        _sessionAdmission = sessionAdmission!;
        _acceptSession = acceptSession!;
        _selectedScope = selectedScope!;
            _stage = "unobserved";
            _lastFailure = "none";
        }

        /// <summary>
        /// With a failure during change pulling, this could read "Shared updates: changes; last
        /// failure changes/http/" followed by eight hex digits.
        /// </summary>
        public string SupportText => "Shared updates: " + _stage + "; last failure " + _lastFailure + ".";

        private void RecordFailure(Exception error)
        {
            // Arms are tried in order, so a known message wins over the exception's type; unlisted
            // messages fall back to a code for the type, or "local".
            string reason = error switch
            {
                { Message: "Negotiated family requires the ordinary runtime handoff." } => "runtime_handoff",
                { Message: "Choose a current authorized account before shared admission." } => "scope_choice",
                { Message: "Current cache admission is unavailable; accepted presentation is retained." } => "admission_pending",
                { Message: "A current live API admission is required." } => "request_admission",
                { Message: "Shared ticket lifetime invalid." } => "ticket_lifetime",
                { Message: "Shared stream URL differs." } => "ticket_origin_path",
                { Message: "Shared transport credential absent." } => "ticket_header_absent",
                { Message: "Shared ticket shape invalid." } => "ticket_header_shape",
                { Message: "Shared closed shape invalid." } => "closed_shape",
                { Message: "Success schema does not match locked operation." } => "response_schema",
                { Message: "Response content type is not authorized." } => "response_media",
                { Message: "Shared ready binding differs." } => "ready_binding",
                { Message: "Shared heartbeat deadline differs." } => "heartbeat_deadline",
                { Message: "Heartbeat receipt mismatch." } => "heartbeat_receipt",
                { Message: "Shared frame replay changed." } => "frame_replay",
                { Message: "Shared ready repeated." } => "ready_repeated",
                { Message: "Unknown shared frame." } => "frame_type",
                { Message: "Shared SSE wire invalid." } => "sse_wire",
                { Message: "Shared SSE identity differs." } => "sse_identity",
                { Message: "Shared SSE requires LF." } => "sse_lf",
                { Message: "Shared SSE frame exceeds producer bound." } => "sse_frame_bound",
                { Message: "Shared SSE truncated." } => "sse_truncated",
                { Message: "Shared object required." } => "object_shape",
                ContractViolationException => "contract",
                LockedOperationException => "http",
                OperationCanceledException => "cancelled",
                _ => "local"
            };
            // The HResult is written as eight uppercase hex digits, giving for example
            // "ack/cancelled/" plus those digits.
            _lastFailure = _stage + "/" + reason + "/" + error.HResult.ToString("X8");
        }

        /// <summary>
        /// Negotiate runs the steps that must precede any cache work, in this order: accept the
        /// session, select the account, open the installation, register it if needed, then read the
        /// admission. Between steps it checks that owner, access and selection have not moved.
        /// </summary>
        private async Task Negotiate(CancellationToken ct)
    {
        // Cleared first so Owner skips its selection check until this negotiation completes, and
        // so a throw below leaves no stale admission behind.
        _admission = null;
        if (_sessionAdmission is null || _acceptSession is null || _selectedScope is null)
        {
            throw new IOException("Actual shared session negotiation is required.");
        }
        await _acceptSession(ct);
        Owner(ct);
        var choice = _selectedScope();
        if (!choice.Valid)
        {
            throw new IOException("Choose a current authorized account before shared admission.");
        }
        if (!SameOwnerRead(choice))
        {
            throw new IOException("Current selection changed.");
        }
        // The selection is sent on the first round and after an account switch; otherwise the
        // earlier selection is reused.
        if (!_selectionSent || !string.Equals(_selectedAccount, choice.AccountId, StringComparison.Ordinal))
        {
            await _sessionAdmission.SelectAsync(_context, choice.AccountId!, ct);
            if (!SameOwnerRead(choice))
            {
                throw new IOException("Current selection changed during account selection.");
            }
            _selectedAccount = choice.AccountId;
            _selectionSent = true;
        }
        var lease = await _openStore(ct);
        Owner(ct);
        var opened = await _disk.OpenCacheInstallationAsync(lease, ct);
        if (!SameOwnerRead(choice))
        {
            throw new IOException("Current selection changed before installation registration.");
        }
        // An unregistered installation is registered with the server first, then marked registered
        // on disk with a new lease, so a failure in between only repeats registration next round.
        if (!opened.Registered)
            {
                await _sessionAdmission.RegisterAsync(_context, opened.Client, choice.AccountId!, ct);
                if (!SameOwnerRead(choice))
                {
                    throw new IOException("Current selection changed during installation registration.");
                }
                await _disk.MarkCacheInstallationRegisteredAsync(await _openStore(ct), opened.Client, ct);
            }
            var admission = await _sessionAdmission.ReadAsync(_context, opened.Client, choice.AccountId!, ct);
        if (!SameOwnerRead(choice))
        {
            throw new IOException("Current selection changed during cache admission.");
        }
        // A missing admission throws with the message RecordFailure maps to "admission_pending";
        // RunAsync then retries with backoff.
        _admission = admission ?? throw new IOException("Current cache admission is unavailable; accepted presentation is retained.");
    }

    /// <summary>
    /// Compares the five authority fields of a baseline or reconciliation result against the
    /// admission read in Negotiate. A missing "view" or "authority" property makes GetProperty
    /// throw instead.
    /// </summary>
    private void ExpectedBoundary(JsonElement baseline)
    {
        var authority = baseline.GetProperty("view").GetProperty("authority");
        var expected = _admission ?? throw new IOException("Cache admission unavailable.");
        if (LockedSharedCacheService.Text(authority, "scopeId") != expected.ScopeId
            || LockedSharedCacheService.Text(authority, "representationVersion") != expected.RepresentationVersion
            || LockedSharedCacheService.Text(authority, "userId") != expected.UserId
            || LockedSharedCacheService.Text(authority, "organizationId") != expected.OrganizationId
            || LockedSharedCacheService.Text(authority, "authorizationRevision") != expected.AuthorizationRevision)
        {
            // SessionGateException ends RunAsync and asks for reauthorization rather than
            // retrying.
            throw new SessionGateException("Baseline differs from actual admitted current owner and selected scope.");
        }
    }

    public bool IsConnected => _connected;
    public bool PresentationProtected => _protected;
    public bool CurrentAuthorityRejected => _rejected;

    /// <summary>
    /// Gives the scope and representation version for cache work only while fully admitted. That
    /// means an admission exists, the owner is accepted, nothing is protected or rejected, and the
    /// stored progress has a position plus both scope values; otherwise null.
    /// </summary>
    public (string ScopeId, string RepresentationVersion)? CacheWorkScope
    {
        get
        {
            if (_admission is { } && _acceptedOwner() && !_protected && !_rejected && _progress is { Position: not null } progress && progress.ScopeId is { } scopeId && progress.RepresentationVersion is { } representationVersion)
            {
                return (scopeId, representationVersion);
            }

            return null;
        }
    }
    /// <summary>
    /// Raised after a baseline commit, a reconciliation commit, or a change pull that moved the
    /// position.
    /// </summary>
    public event Action? AuthoritativeRefreshRequested;
    public event Action? ReadinessChanged;
        public event Action<LockedSessionRecoveryReason>? ReauthorizationRequired;
        public event Action? ReceiverRevoked;

        /// <summary>
        /// Throws OperationCanceledException on cancellation and SessionGateException on an owner
        /// change; both end the loop. Once admitted, an account change throws a plain IOException,
        /// so the round is retried and Negotiate re-selects.
        /// </summary>
        private void Owner(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!_acceptedOwner())
        {
            throw new SessionGateException("Accepted shared owner changed.");
        }
            if (_admission is not null)
            {
                var choice = _selectedScope?.Invoke();
                if (choice is not { Valid: true } || !string.Equals(choice.Value.AccountId, _selectedAccount, StringComparison.Ordinal))
                {
                    throw new IOException("Current account selection changed.");
                }
            }
        }
    private void Connected(bool value) => _connected = value;

    /// <summary>
    /// Reads the persisted sync progress for this session under the current admission, checking
    /// ownership before and after each await, and caches the result in _progress.
    /// </summary>
    private async Task<SharedSyncProgress> Progress(CancellationToken ct)
    {
        Owner(ct);
        var lease = await _openStore(ct);
        Owner(ct);
        var value = await _disk.OpenAdmittedSharedSyncAsync(lease, _context.SessionId, _admission ?? throw new IOException("Cache admission unavailable."), ct);
        Owner(ct);
        _progress = value;
        return value;
    }

    /// <summary>
    /// With no AckKey, nothing is pending and the state comes back unchanged. Otherwise the server
    /// acknowledgement is sent, completion is recorded on disk, and progress is re-read so the
    /// caller sees the stored state.
    /// </summary>
    private async Task<SharedSyncProgress> Acknowledge(SharedSyncProgress state, CancellationToken ct)
    {
        if (state.AckKey is null)
        {
            return state;
        }
        await _service.AckAsync(_context, state, ct);
        Owner(ct);
        await _disk.CompleteSharedAckAsync(await _openStore(ct), state.ClientId, state.AckKey, ct);
        Owner(ct);
        return await Progress(ct);
    }

    /// <summary>
    /// Installs the first baseline. The request is recorded on disk as an intent before it is sent,
    /// and its key travels with the request.
    /// </summary>
    private async Task<SharedSyncProgress> Baseline(SharedSyncProgress state, CancellationToken ct)
    {
        var lease = await _openStore(ct);
            var request = JsonSerializer.SerializeToElement(new { clientId = state.ClientId, resourceTypes = ResourceTypes });
        var intent = await _disk.PrepareSharedBaselineAsync(lease, state.ClientId, request, ct);
        JsonElement result;
        try { result = await _service.BaselineAsync(_context, request, intent.Key, ct); }
        catch (LockedOperationException error) when (error is { Status: System.Net.HttpStatusCode.Gone, Error.Code: "view_expired" })
        {
            Owner(ct);
            await _disk.RetireExpiredSharedViewIntentAsync(await _openStore(ct), state.ClientId, intent, ct);
            // The intent is retired and the error rethrown; RunAsync then flags reconciliation,
            // but with no position installed the next round tries a baseline again.
            throw;
        }
        Owner(ct);
        ExpectedBoundary(result);
        // The commit reuses the lease opened before the server call.
        state = await _disk.CommitSharedBaselineAsync(lease, state.ClientId, request, result, ct);
        Owner(ct);
        _progress = state;
        AuthoritativeRefreshRequested?.Invoke();
        return state;
    }

    /// <summary>
    /// Asks the server to reconcile from the stored checkpoint, with the same intent handling as
    /// Baseline. Success clears both the reconcile flag and presentation protection.
    /// </summary>
    private async Task<SharedSyncProgress> Reconcile(SharedSyncProgress state, CancellationToken ct)
    {
        var lease = await _openStore(ct);
        var request = JsonSerializer.SerializeToElement(new { clientId = state.ClientId, priorCheckpoint = LockedSharedCacheService.Checkpoint(_context, state), resourceTypes = ResourceTypes });
        var intent = await _disk.PrepareSharedReconciliationAsync(lease, state.ClientId, request, ct);
        JsonElement result;
        try { result = await _service.ReconcileAsync(_context, request, intent.Key, ct); }
        catch (LockedOperationException error) when (error is { Status: System.Net.HttpStatusCode.Gone, Error.Code: "view_expired" })
        {
            Owner(ct);
            await _disk.RetireExpiredSharedViewIntentAsync(await _openStore(ct), state.ClientId, intent, ct);
            throw;
        }
        Owner(ct);
        ExpectedBoundary(result);
        state = await _disk.CommitSharedReconciliationAsync(lease, state.ClientId, request, result, ct);
        Owner(ct);
        _progress = state;
        _reconcile = false;
        _protected = false;
        ReadinessChanged?.Invoke();
        AuthoritativeRefreshRequested?.Invoke();
        return state;
    }

    /// <summary>
    /// The shared-sync loop. Each round negotiates the admission, settles an acknowledgement an
    /// earlier round left, installs a baseline when none is installed (or reconciles after an
    /// authority frame or a rebaseline error), pulls the journal up to its head, then holds the
    /// SSE stream open and pulls again on each changes frame. A failed round is followed by the
    /// next after the server's retry hint or 1, 2, 4 … 300 seconds plus up to 249 ms of jitter; a
    /// stream that was ready starts the backoff again at 1. A SessionGateException, a refused access
    /// token or rejected authority ends the loop and asks for authorization.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // Backoff in seconds for the next failed round; it doubles each failure up to 300 and
        // resets to 1 after a stream reached ready.
        var delay = 1;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                _stage = "admission";
                await Negotiate(ct);
                _stage = "ack";
                // Any acknowledgement left by an earlier round is settled before deciding between
                // baseline, reconcile or neither.
                var state = await Acknowledge(await Progress(ct), ct);
                if (state.Position is null)
                {
                    _stage = "baseline";
                    state = await Baseline(state, ct);
                }
                else if (_reconcile)
                {
                    _stage = "reconcile";
                    state = await Reconcile(state, ct);
                }
                state = await Changes(state, ct);
                _stage = "ticket";
                // The ticket carries the checkpoint just reached, which ready must repeat.
                var (descriptor, ticket, serverTime, started) = await _service.TicketAsync(_context, state, "windows_ticket_" + Guid.NewGuid().ToString("N"), ct);
                Owner(ct);
                // The linked source lets the stream be dropped on its own timeout or on an
                // authority frame without cancelling the whole loop.
                using var connection = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A stream that never becomes ready is dropped after the 90 seconds a missed
                // heartbeat is allowed; ReadWire re-arms the same bound after ready.
                connection.CancelAfter(TimeSpan.FromSeconds(90));
                // A single writer and reader fit ReadWire producing and this loop consuming; 64
                // queued frames is the limit before ReadWire forces a reconnect.
                var frames = Channel.CreateBounded<JsonElement>(new BoundedChannelOptions(64) { SingleReader = true, SingleWriter = true });
                // Not awaited here: ReadWire runs alongside the consuming loop below and is
                // awaited in the finally block.
                var reader = ReadWire(descriptor, ticket, state, frames.Writer, connection, ct, serverTime, started);
                try
                {
                    // A changes frame only says the journal moved; frames queued meanwhile are
                    // folded into the same pull. ReadWire always completes the queue with the
                    // failure that ended the stream, so this loop ends by throwing it.
                    await foreach (var _ in frames.Reader.ReadAllAsync(ct))
                    {
                        while (frames.Reader.TryRead(out var _)) { }
                        state = await Changes(state, ct);
                    }
                }
                finally
                {
                    // Stops the stream whether the consumer failed or the queue completed;
                    // ReadWire catches its own exceptions, so awaiting it does not throw.
                    connection.Cancel();
                    await reader;
                    // Only a round whose stream reached ready resets the backoff to 1 and reports
                    // the change.
                    if (_connected)
                    {
                        Connected(false);
                        delay = 1;
                        ReadinessChanged?.Invoke();
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error)
            {
                // A stream timeout cancels only the linked token, so it lands here rather than in
                // the cancellation catch and is retried with backoff.
                RecordFailure(error);
                if (error is SessionGateException gate)
                {
                    ReauthorizationRequired?.Invoke(gate.RecoveryReason);
                    return;
                }
                // purge_and_close already asked for reauthorization.
                if (_rejected)
                {
                    return;
                }
                if (error is LockedOperationException { Status: System.Net.HttpStatusCode.Unauthorized })
                {
                    ReauthorizationRequired?.Invoke(LockedSessionRecoveryReason.AccessExpired);
                    return;
                }
                // permission_denied and scope_revoked carry the purge action.
                if (error is LockedOperationException { Status: System.Net.HttpStatusCode.Forbidden })
                {
                    _rejected = true;
                    ReadinessChanged?.Invoke();
                    ReauthorizationRequired?.Invoke(LockedSessionRecoveryReason.ProtocolPurgeRequired);
                    return;
                }
                // These codes carry the rebaseline action; with a baseline installed, the next
                // round replaces it through reconciliation.
                if (error is LockedOperationException { Error.Code: "resource_not_found" or "checkpoint_conflict" or "view_expired" })
                {
                    _reconcile = true;
                }
                // The pause uses the delay before doubling: successive failures wait 1, 2, 4 …
                // 128, 256, then 300 seconds each time.
                var pause = delay;
                delay = Math.Min(delay * 2, 300);
                // A server retry hint replaces this round's pause, but the doubling above still
                // advances.
                if (error is LockedOperationException { RetryAfterSeconds: { } retry })
                {
                    pause = retry;
                }
                // Adds 0 to 249 ms of jitter. Cancellation during this pause leaves RunAsync as an
                // OperationCanceledException instead of a plain return.
                await Task.Delay(TimeSpan.FromMilliseconds(pause * 1000 + Random.Shared.Next(250)), ct);
            }
        }
    }

    /// <summary>
    /// Pulls the change journal from the stored checkpoint to its head. Each page's references are
    /// resolved, the page is applied with the resolved values, resolved withdrawals follow, and
    /// the new checkpoint is acknowledged before the next page is asked for. When the position
    /// moved, the window is asked for an authoritative refresh.
    /// </summary>
    private async Task<SharedSyncProgress> Changes(SharedSyncProgress state, CancellationToken ct)
    {
        // Remembered so a pull that moved nothing raises no refresh.
        var start = state.Position;
        bool more;
        do
        {
            _stage = "changes";
            var page = await _service.ChangesAsync(_context, state, ct);
            Owner(ct);
            var references = _service.PresentedReferences(page, state, _context);
            // Only pages that present references cost a resolve call; others use an empty batch.
            var resolved = references.Count == 0 ? new SharedSyncResolveBatch([], []) : await _service.ResolveAsync(_context, state, references, ct);
            Owner(ct);
            var applied = await _disk.ApplySharedChangePageAsync(await _openStore(ct), state.ClientId, state.CheckpointToken, state.ContinuationToken, page, ct, resolved.Values);
            Owner(ct);
            // A page that withdrew something moved the disk epoch, so the resolved withdrawals
            // take a fresh lease.
            if (resolved.Withdrawals.Count > 0)
            {
                await _disk.ApplySharedResolvedWithdrawalsAsync(await _openStore(ct), state.ClientId, resolved.Withdrawals, ct);
                Owner(ct);
            }
            _progress = applied;
            // Read from the page before acknowledging, since the acknowledged state is re-read
            // from disk.
            more = page.GetProperty("hasMore").GetBoolean();
            _stage = "ack";
            state = await Acknowledge(applied, ct);
        }
        while (more);
        if (state.Position != start)
        {
            AuthoritativeRefreshRequested?.Invoke();
        }
        return state;
    }

    /// <summary>
    /// Reads the event stream, validates each frame and forwards only "changes" frames. Every way
    /// out completes the destination queue with an exception, which RunAsync's consuming loop then
    /// throws.
    /// </summary>
    private async Task ReadWire(JsonElement descriptor, string ticket, SharedSyncProgress initial, ChannelWriter<JsonElement> destination, CancellationTokenSource connection, CancellationToken lifetime, DateTimeOffset serverTime, long ticketRequestStarted)
    {
        var first = true;
        // The descriptor's connection id is what ready must repeat and what heartbeats are
        // acknowledged against.
        var id = LockedSharedCacheService.Id(LockedSharedCacheService.Text(descriptor, "connectionId"));
        // Maps each recent event id to its canonical digest, so a redelivered frame is skipped
        // when identical and rejected when its content differs.
        var seen = new Dictionary<string, string>(StringComparer.Ordinal);
        var order = new Queue<string>();
        try
        {
            _stage = "stream.open";
            await foreach (var element in _service.StreamAsync(_context, descriptor, ticket, connection.Token))
            {
                Owner(connection.Token);
                var eventId = LockedSharedCacheService.Text(element, "eventId");
                var digest = LockedCanonicalJson.Digest(element);
                // Deduplication runs before the type checks, so a repeated ready carrying the same
                // event id and content is skipped silently; only a ready under a new id fails as
                // repeated.
                if (seen.TryGetValue(eventId, out var prior))
                {
                    if (!string.Equals(prior, digest, StringComparison.Ordinal))
                    {
                        throw new ContractViolationException("Shared frame replay changed.");
                    }
                    continue;
                }
                seen.Add(eventId, digest);
                order.Enqueue(eventId);
                // Bounds memory at 2048 ids; the oldest id is forgotten first and could then be
                // accepted again as new.
                if (order.Count > 2048)
                {
                    seen.Remove(order.Dequeue());
                }
                var type = LockedSharedCacheService.Text(element, "type");
                var payload = element.GetProperty("payload");
                // The first frame must be ready and must bind to this ticket. That covers the
                // connection and client ids, the protocol, the position the round reached, and
                // heartbeats of exactly 30 and 90 seconds.
                if (first)
                {
                    if (type != "ready") throw new ContractViolationException("Shared ready must be first.");
                    LockedSharedCacheService.Exact(payload, "connectionId", "protocol", "clientId", "authority", "checkpoint", "heartbeatIntervalSeconds", "heartbeatDeadlineSeconds");
                    LockedSharedCacheService.Authority(payload.GetProperty("authority"), _context, initial);
                    var checkpoint = payload.GetProperty("checkpoint");
                    LockedSharedCacheService.Exact(checkpoint, "token", "position", "authority");
                    LockedSharedCacheService.Authority(checkpoint.GetProperty("authority"), _context, initial);
                    if (LockedSharedCacheService.Text(payload, "connectionId") != id || LockedSharedCacheService.Text(payload, "clientId") != initial.ClientId || LockedSharedCacheService.Text(payload, "protocol") != "bottle_cache_sync.v1" || LockedSharedCacheService.Text(checkpoint, "position") != initial.Position || payload.GetProperty("heartbeatIntervalSeconds").GetInt32() != 30 || payload.GetProperty("heartbeatDeadlineSeconds").GetInt32() != 90)
                        throw new ContractViolationException("Shared ready binding differs.");
                    LockedSharedCacheService.Token(LockedSharedCacheService.Text(checkpoint, "token"));
                    first = false;
                    // Replaces the pre-ready timeout with a fresh 90 seconds now that the stream
                    // is live.
                    connection.CancelAfter(TimeSpan.FromSeconds(90));
                    Connected(true);
                        _stage = "stream.active";
                }
                else if (type == "ready") throw new ContractViolationException("Shared ready repeated.");
                else if (type == "heartbeat")
                {
                    LockedSharedCacheService.Exact(payload, "heartbeatId", "ackDeadlineAt");
                    // The deadline is turned into local time from the ticket's server time plus
                    // local time since the ticket request began. With a deadline 60 s after
                    // serverTime and 5 s elapsed, 55 s remain for the acknowledgement.
                    var remaining = LockedSharedCacheService.Timestamp(LockedSharedCacheService.Text(payload, "ackDeadlineAt")) - serverTime - Stopwatch.GetElapsedTime(ticketRequestStarted);
                    if (remaining <= TimeSpan.Zero || remaining > TimeSpan.FromSeconds(90)) throw new ContractViolationException("Shared heartbeat deadline differs.");
                    using var acknowledgement = CancellationTokenSource.CreateLinkedTokenSource(connection.Token);
                    acknowledgement.CancelAfter(remaining);
                    await _service.HeartbeatAsync(_context, id, LockedSharedCacheService.Id(LockedSharedCacheService.Text(payload, "heartbeatId")), acknowledgement.Token);
                    // Each acknowledged heartbeat re-arms the 90 second bound on the stream.
                    connection.CancelAfter(TimeSpan.FromSeconds(90));
                }
                else if (type == "authority")
                {
                    LockedSharedCacheService.ValidateScopeControl(payload, _context, initial);
                    _protected = true; ReadinessChanged?.Invoke();
                    // The stream stops at once; the disk protection below uses the loop's lifetime
                    // token because the connection token is now cancelled.
                    connection.Cancel();
                    var scopeLease = await _openStore(lifetime);
                    await _disk.ProtectSharedScopeAsync(scopeLease, initial.ClientId, payload, lifetime);
                    if (LockedSharedCacheService.Text(payload, "action") == "purge_and_close")
                    {
                        _rejected = true;
                        if (LockedSharedCacheService.Text(payload, "reason") == "session_revoked")
                        {
                            ReceiverRevoked?.Invoke();
                        }
                        ReauthorizationRequired?.Invoke(LockedSessionRecoveryReason.AuthorityRejected);
                    }
                    else
                    {
                        _reconcile = true;
                    }
                    // The throw ends the stream in every case; RunAsync returns when rejected,
                    // otherwise it retries and reconciles.
                    throw new IOException("Shared scope requires reconciliation.");
                }
                else if (type == "draining")
                {
                    LockedSharedCacheService.Exact(payload, "retryAfterSeconds");
                    var retry = payload.GetProperty("retryAfterSeconds").GetInt32();
                    if (retry is < 1 or > 300) throw new ContractViolationException("Shared draining bound invalid.");
                    // Becomes a 503 carrying the server's retry, which RunAsync uses as the pause
                    // before reconnecting.
                    throw new LockedOperationException(System.Net.HttpStatusCode.ServiceUnavailable, new LockedApiError("temporarily_unavailable", "Transport draining.", true, null), retry);
                }
                else if (type != "changes")
                {
                    throw new ContractViolationException("Unknown shared frame.");
                }
                else
                {
                    // TryWrite fails only when 64 frames are already queued; the stream is then
                    // dropped instead of waiting.
                    if (!destination.TryWrite(element))
                    {
                        throw new IOException("Bounded shared apply queue requires reconnect.");
                    }
                }
            }
            // A stream that ends normally is still reported as a failure, so the next round
            // reconnects.
            destination.TryComplete(new IOException("Shared stream ended."));
        }
        catch (Exception error)
        {
            // Records the stream failure here; RunAsync may record it again when the consuming
            // loop throws it.
            RecordFailure(error);
            destination.TryComplete(error);
        }
    }

    /// <summary>
    /// Sent with every baseline and reconciliation request to name the resource types the cache
    /// holds.
    /// </summary>
    private static readonly string[] ResourceTypes = new[]
    {
        "communication_account","contact_company","contact","activity_conversation","communication",
        "channel_thread","read_state","workflow_state","notification","notification_preferences",
        "internal_chat_thread","internal_chat_message","email_draft","attachment","attachment_upload",
        "sending_identity","template","signature"
    };
    /// <summary>
    /// Returns true only if the selection still has the same validity and account as the snapshot,
    /// ordinally compared, and both fresh access and the accepted owner still hold.
    /// </summary>
    private bool SameOwnerRead((bool Valid, string? AccountId) expected)
    {
        var choice = _selectedScope();
        return choice.Valid == expected.Valid && string.Equals(choice.AccountId, expected.AccountId, StringComparison.Ordinal) && _freshAccess() && _acceptedOwner();
    }
}
