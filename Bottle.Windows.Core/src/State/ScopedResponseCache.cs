/*
 * Holds cached response bytes, per-domain checkpoints and catch-up progress in memory for one
 * authorized context at a time, and wipes all three whenever a call arrives with a context that
 * differs. Most public methods bind the caller's context under _stateGate before reading or
 * writing. The AndPersistAsync methods also hold _persistenceGate: they mutate and snapshot under
 * the lock, then save that snapshot through the optional persistence store. InitializeAsync loads
 * durable state only when no matching context is bound. Byte arrays are copied on the way in and
 * out, and zeroed when they are replaced, removed or purged, or once a snapshot is saved.
 */
using System.Collections.Concurrent;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.State;

/// <summary>Identity-scoped read cache that never replays data across sessions.</summary>
public sealed class ScopedResponseCache
{
    private readonly DurableCachePersistence? _persistence;
    private AuthorizedOrganizationContext? _ctx;
    private readonly Dictionary<string, CachedResponse> _responses;
    private readonly Dictionary<string, DurableCacheCheckpoint> _checkpoints;
    private readonly Dictionary<string, DurableCatchupProgress> _catchupProgress;
    /// <summary>
    /// Guards the dictionaries and _ctx for short synchronous sections; it is never held across an
    /// await.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Serializes every load, save and durable purge, so snapshots reach the store in the same
    /// order as the mutations that produced them.
    /// </summary>
    private readonly SemaphoreSlim _persistenceGate = new(1, 1);

    public ScopedResponseCache(DurableCachePersistence? persistence = null)
    {
        _persistence = persistence;
        _responses = new(StringComparer.Ordinal);
        _checkpoints = new(StringComparer.Ordinal);
        _catchupProgress = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Loads one identity-scoped durable generation only on a cold start. If the context is unchanged,
    /// all later reads and writes stay in the hot in-memory tier.
    /// </summary>
    public async Task InitializeAsync(AuthorizedOrganizationContext context, CancellationToken cancellationToken)
    {
        await _persistenceGate.WaitAsync(cancellationToken);
        try
        {
            lock (_stateGate)
            {
                // A matching bound context means the in-memory tier already holds this identity's
                // data, so nothing is reloaded.
                if (_ctx is not null && Same(_ctx, context)) return;
                PurgeUnderLock();
                _ctx = context;
            }
            if (_persistence is null) return;
            try
            {
                var durable = await _persistence.LoadAsync(context, cancellationToken);
                lock (_stateGate)
                {
                    // Binds again because a synchronous call with another context may have rebound
                    // or purged during the awaited load; in that case Bind purges that state
                    // before the loaded rows are added.
                    BindUnderLock(context);
                    foreach (var response in durable.Entries)
                    {
                        // Copies the loaded bytes into a cache-owned array and then zeroes the
                        // loaded one, so only the cached copy remains.
                        _responses[response.Key] = response.Value with { Bytes = response.Value.Bytes.ToArray() };
                        Array.Clear(response.Value.Bytes);
                    }
                    foreach (var checkpoint in durable.Checkpoints) _checkpoints[checkpoint.Key] = checkpoint.Value;
                    foreach (var progress in durable.CatchupProgress) _catchupProgress[progress.Key] = progress.Value;
                }
            }
            catch
            {
                // Purging also clears _ctx, so a failed load cannot leave the context bound with
                // partial data, and the next InitializeAsync retries the load.
                lock (_stateGate) PurgeUnderLock();
                throw;
            }
        }
        finally { _persistenceGate.Release(); }
    }

    /// <summary>
    /// Changes memory only; the entry reaches the durable store the next time any AndPersistAsync
    /// call snapshots the dictionaries.
    /// </summary>
    public void Store(AuthorizedOrganizationContext context, string key, byte[] bytes, string? etag, DateTimeOffset now)
    {
        lock (_stateGate)
        {
            BindUnderLock(context);
            StoreUnderLock(key, bytes, etag, now);
        }
    }

    public Task StoreAndPersistAsync(
        AuthorizedOrganizationContext context, string key, byte[] bytes,
        string? etag, DateTimeOffset now, CancellationToken cancellationToken) =>
        MutateAndPersistAsync(context, () => StoreUnderLock(key, bytes, etag, now), cancellationToken);

    public bool TryRead(AuthorizedOrganizationContext context, string key, out CachedResponse? response)
    {
        lock (_stateGate)
        {
            BindUnderLock(context);
            if (_responses.TryGetValue(key, out var cached))
            {
                // Returns a copy so the caller cannot alter the stored bytes, and so later zeroing
                // of the stored array does not clear what the caller holds.
                response = cached with { Bytes = cached.Bytes.ToArray() };
                return true;
            }
            response = null;
            return false;
        }
    }

    public void InvalidatePrefix(AuthorizedOrganizationContext context, string prefix)
    {
        lock (_stateGate)
        {
            BindUnderLock(context);
            InvalidatePrefixUnderLock(prefix);
        }
    }

    /// <summary>
    /// Invalidates a sensitive read scope and removes its durable rows before success is reported.
    /// </summary>
    public Task InvalidatePrefixesAndPersistAsync(
        AuthorizedOrganizationContext context,
        IEnumerable<string> prefixes,
        CancellationToken cancellationToken)
    {
        // Materialized outside the lock, so the caller's sequence is enumerated once and duplicate
        // prefixes are scanned only once.
        var exactPrefixes = prefixes.Distinct(StringComparer.Ordinal).ToArray();
        return MutateAndPersistAsync(context, () =>
        {
            foreach (var prefix in exactPrefixes) InvalidatePrefixUnderLock(prefix);
        }, cancellationToken);
    }

    /// <summary>
    /// Removes one keyed read from both cache tiers before its live refetch starts.
    /// </summary>
    public Task RemoveAndPersistAsync(
        AuthorizedOrganizationContext context, string key, CancellationToken cancellationToken)
    {
        return MutateAndPersistAsync(context, () =>
        {
            if (_responses.Remove(key, out var response)) Array.Clear(response.Bytes);
        }, cancellationToken);
    }

    public bool TryGetCheckpoint(
        AuthorizedOrganizationContext context, string domain, out DurableCacheCheckpoint? checkpoint)
    {
        lock (_stateGate)
        {
            BindUnderLock(context);
            if (!_checkpoints.TryGetValue(domain, out checkpoint)) return false;
            if (checkpoint.AuthorizationRevision == context.AuthorizationRevision) return true;
            // A domain checkpoint is meaningful only inside the authorization revision that produced it.
            PurgeUnderLock();
            throw new DurableCacheException("checkpoint_scope_changed");
        }
    }

    public Task SetCheckpointAndPersistAsync(
        AuthorizedOrganizationContext context, DurableCacheCheckpoint checkpoint,
        CancellationToken cancellationToken) =>
        MutateAndPersistAsync(
            context,
            () => SetCheckpointUnderLock(context, checkpoint),
            cancellationToken);

    public bool TryGetCatchupProgress(
        AuthorizedOrganizationContext context, string domain, string resource,
        out DurableCatchupProgress? progress)
    {
        lock (_stateGate)
        {
            BindUnderLock(context);
            // Uses the same "domain:resource" key that SetCatchupProgressAndPersistAsync writes
            // and CompleteCheckpointAndPersistAsync removes by domain prefix.
            return _catchupProgress.TryGetValue(domain + ":" + resource, out progress);
        }
    }

    public Task SetCatchupProgressAndPersistAsync(
        AuthorizedOrganizationContext context, DurableCatchupProgress progress,
        CancellationToken cancellationToken) =>
        MutateAndPersistAsync(context, () =>
        {
            var key = progress.Domain + ":" + progress.Resource;
            // Rejects regression only within the same CatchupId, and a lower value on either field
            // is enough. Example: with current epoch 3 and sequence 10, new progress of epoch 3
            // with sequence 9, or epoch 4 with sequence 5, throws. A different CatchupId simply
            // replaces the entry.
            if (_catchupProgress.TryGetValue(key, out var current) &&
                current.CatchupId == progress.CatchupId &&
                (progress.EligibilityEpoch < current.EligibilityEpoch || progress.AfterSequence < current.AfterSequence))
            {
                // Thrown inside the mutation before any assignment, so MutateAndPersistAsync saves
                // nothing and still releases the gate.
                throw new DurableCacheException("catchup_progress_regressed");
            }
            _catchupProgress[key] = progress;
        }, cancellationToken);

    public Task CompleteCheckpointAndPersistAsync(
        AuthorizedOrganizationContext context, DurableCacheCheckpoint checkpoint,
        CancellationToken cancellationToken) =>
        MutateAndPersistAsync(context, () =>
        {
            SetCheckpointUnderLock(context, checkpoint);
            // Once a domain's checkpoint completes, its catch-up progress and its
            // "sync-stage:domain:" responses are dropped. Keys are copied with ToArray first so
            // the dictionary is not modified while it is being enumerated.
            foreach (var key in _catchupProgress.Keys.Where(value => value.StartsWith(checkpoint.Domain + ":", StringComparison.Ordinal)).ToArray())
                _catchupProgress.Remove(key);
            foreach (var key in _responses.Keys.Where(value => value.StartsWith("sync-stage:" + checkpoint.Domain + ":", StringComparison.Ordinal)).ToArray())
            {
                Array.Clear(_responses[key].Bytes);
                _responses.Remove(key);
            }
        }, cancellationToken);

    /// <summary>
    /// Clears memory only; durable rows stay, and because _ctx becomes null, a later
    /// InitializeAsync loads them again.
    /// </summary>
    public void Purge() { lock (_stateGate) PurgeUnderLock(); }

    /// <summary>
    /// Removes all known in-memory and durable copies for an identity. It cannot recall a response
    /// that an in-flight caller had already read before revocation.
    /// </summary>
    public async Task PurgeAndPersistAsync(
        AuthorizedOrganizationContext context, CancellationToken cancellationToken)
    {
        await _persistenceGate.WaitAsync(cancellationToken);
        try
        {
            lock (_stateGate) PurgeUnderLock();
            // The durable purge runs under the same gate as saves, so an earlier save cannot land
            // after it.
            if (_persistence is not null) await _persistence.PurgeAsync(context, cancellationToken);
        }
        finally { _persistenceGate.Release(); }
    }

    /// <summary>
    /// The mutation and the snapshot share one lock, so the saved state matches memory right after
    /// the mutation. The save runs outside the lock, so synchronous readers never wait on I/O.
    /// </summary>
    private async Task MutateAndPersistAsync(
        AuthorizedOrganizationContext context, Action mutation, CancellationToken cancellationToken)
    {
        await _persistenceGate.WaitAsync(cancellationToken);
        Dictionary<string, CachedResponse>? entries = null;
        try
        {
            Dictionary<string, DurableCacheCheckpoint>? checkpoints = null;
            Dictionary<string, DurableCatchupProgress>? catchupProgress = null;
            lock (_stateGate)
            {
                BindUnderLock(context);
                mutation();
                if (_persistence is not null)
                {
                    // Bytes are deep-copied so that a concurrent purge during the awaited save
                    // cannot zero the arrays being written.
                    entries = _responses.ToDictionary(pair => pair.Key,
                        pair => pair.Value with { Bytes = pair.Value.Bytes.ToArray() }, StringComparer.Ordinal);
                    checkpoints = _checkpoints.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
                    catchupProgress = _catchupProgress.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
                }
            }
            if (_persistence is not null)
                await _persistence.SaveAsync(context, entries!, checkpoints!, catchupProgress!, cancellationToken);
        }
        finally
        {
            // Zeroes the snapshot copies whether the save succeeded, failed or was cancelled.
            if (entries is not null) foreach (var entry in entries.Values) Array.Clear(entry.Bytes);
            _persistenceGate.Release();
        }
    }

    private void StoreUnderLock(string key, byte[] bytes, string? etag, DateTimeOffset now)
    {
        // Zeroes the replaced array before dropping it. The incoming bytes are copied, so later
        // edits by the caller do not reach the cache.
        if (_responses.TryGetValue(key, out var replacedResponse)) Array.Clear(replacedResponse.Bytes);
        _responses[key] = new CachedResponse(bytes.ToArray(), etag, now);
    }

    private void InvalidatePrefixUnderLock(string prefix)
    {
        foreach (var key in _responses.Keys.Where(value => value.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
        {
            Array.Clear(_responses[key].Bytes);
            _responses.Remove(key);
        }
    }

    private void SetCheckpointUnderLock(AuthorizedOrganizationContext context, DurableCacheCheckpoint checkpoint)
    {
        if (checkpoint.AuthorizationRevision != context.AuthorizationRevision)
            throw new DurableCacheException("checkpoint_scope_changed");
        // Orders checkpoints by epoch first and then by sequence within an epoch. Example: with
        // old (epoch 2, seq 50), new (3, 1) and (2, 50) are accepted, while (2, 49) and (1, 99)
        // throw.
        if (_checkpoints.TryGetValue(checkpoint.Domain, out var old) &&
            (checkpoint.EligibilityEpoch < old.EligibilityEpoch ||
             (checkpoint.EligibilityEpoch == old.EligibilityEpoch &&
              checkpoint.AcceptedSequence < old.AcceptedSequence)))
        {
            throw new DurableCacheException("checkpoint_regressed");
        }
        _checkpoints[checkpoint.Domain] = checkpoint;
    }
    private void BindUnderLock(AuthorizedOrganizationContext context)
    {
        // A first bind after a purge (_ctx null) adopts the context without clearing anything.
        if (_ctx is not null && !Same(_ctx, context)) PurgeUnderLock();
        _ctx = context;
    }
    private void PurgeUnderLock()
    {
        foreach (var value in _responses.Values) Array.Clear(value.Bytes);
        _responses.Clear(); _checkpoints.Clear(); _catchupProgress.Clear(); _ctx = null;
    }
    /// <summary>
    /// Two contexts count as the same identity only if organization, authorization revision, cache
    /// generation and user match, and the capability, permission and feature sets hold equal
    /// members in any order.
    /// </summary>
    private static bool Same(AuthorizedOrganizationContext left, AuthorizedOrganizationContext right) =>
        left.OrganizationId == right.OrganizationId && left.AuthorizationRevision == right.AuthorizationRevision &&
        left.CacheGeneration == right.CacheGeneration &&
        left.Session.UserId == right.Session.UserId &&
        left.Session.Capabilities.SetEquals(right.Session.Capabilities) &&
        left.Session.PermissionSet.SetEquals(right.Session.PermissionSet) &&
        left.Session.FeatureSet.SetEquals(right.Session.FeatureSet);
}
