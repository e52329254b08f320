/*
 * Brings the locally cached communications data back in line with the realtime service, and tracks
 * compose presence. CatchUpAsync checks a catch-up control frame and its manifest against the
 * caller's authorization context. It then either resumes from a stored checkpoint or stages a full
 * snapshot of each required resource. Next it drains delta pages, invalidating cache prefixes as
 * it goes, and asks the server to accept completion, retrying with a new sync token for a bounded
 * number of rounds. Snapshot, delta and checkpoint progress is persisted page by page, so a
 * restarted catch-up with the same id continues where it stopped. CommunicationsConvergence,
 * ConvergingAllProjection and ComposePresenceConvergence apply single realtime events against the
 * same scope rules.
 */
using System.Net;
using System.Numerics;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.State;

public sealed class CanonicalCatchupCoordinator
{
    /// <summary>
    /// Requested page size for both snapshot and delta calls.
    /// </summary>
    private const int PageLimit = 200;
    /// <summary>
    /// Per resource, the snapshot bound also counts pages finished before a resume. The delta bound
    /// counts pages across all completion rounds, because deltaPages is never reset between rounds.
    /// </summary>
    private const int MaxPages = 100;
    private const int MaxCompletionRounds = 8;
    private readonly RealtimeApiService _realtime;
    private readonly CommunicationsReadService _reads;
    private readonly ScopedResponseCache _cache;

    public CanonicalCatchupCoordinator(RealtimeApiService realtime, CommunicationsReadService reads, ScopedResponseCache cache)
    {
        _realtime = realtime;
        _reads = reads;
        _cache = cache;
    }

    public async Task<CatchupResult> CatchUpAsync(AuthorizedOrganizationContext context, CatchupRequiredFrame control, CancellationToken cancellationToken)
    {
        try
        {
            ValidateControl(context, control);
            var manifest = await _realtime.ManifestAsync(context, control.CatchupId, cancellationToken).ConfigureAwait(false);
            ValidateManifest(context, control, manifest);
            // ValidateManifest has already required exactly one communications domain, so Single
            // finds it here.
            var communications = manifest.Domains.Single(value => value.Domain == "communications");

            // The return value is ignored; on a miss priorCheckpoint stays null, which rules out
            // resuming below.
            _cache.TryGetCheckpoint(context, "communications", out var priorCheckpoint);
            // Resuming needs a non-full manifest, a checkpoint no newer than the manifest's epoch,
            // and a checkpoint not older than just below the retained floor. Example: with a floor
            // of 50, a checkpoint at 49 resumes because deltas after 49 start at the retained 50,
            // while 48 forces a snapshot. With a floor of 0, Math.Max clamps the limit to 0.
            var canResume = manifest.Mode != "full" &&
                            priorCheckpoint is not null &&
                            priorCheckpoint.EligibilityEpoch <= manifest.EligibilityEpoch &&
                            priorCheckpoint.AcceptedSequence >= Math.Max(0, manifest.RetainedSequenceFloor - 1);
            var snapshotPages = 0;
            // Snapshot pages are counted only for this call's fetches; resources finished earlier
            // contribute 0.
            if (!canResume)
            {
                foreach (var resource in communications.RequiredResources)
                {
                    snapshotPages += await SnapshotResourceAsync(context, manifest, resource, cancellationToken).ConfigureAwait(false);
                }
            }
            var afterSequence = canResume
                ? priorCheckpoint!.AcceptedSequence
                : manifest.SnapshotSequence;
            // Stored delta progress is used only when it belongs to this catch-up and epoch, and
            // only when it moves forward. A stale record can never rewind afterSequence.
            if (_cache.TryGetCatchupProgress(context, "communications", "_delta", out var deltaProgress) &&
                deltaProgress is not null &&
                deltaProgress.CatchupId == manifest.CatchupId &&
                deltaProgress.EligibilityEpoch == manifest.EligibilityEpoch &&
                deltaProgress.AfterSequence >= afterSequence)
            {
                afterSequence = deltaProgress.AfterSequence;
            }
            var deltaPages = 0;
            var syncToken = control.SyncToken;
            // Each round drains deltas to the end and then requests completion. A rejected
            // completion sends the loop back for more deltas under the new sync token.
            for (var round = 0; round < MaxCompletionRounds; round += 1)
            {
                for (; ; )
                {
                    deltaPages += 1;
                    if (deltaPages > MaxPages)
                        throw new ContractViolationException("Sync delta exceeded its page bound.");
                    var delta = await _realtime.DeltaAsync(context, manifest.CatchupId, afterSequence, PageLimit, cancellationToken).ConfigureAwait(false);
                    // Cache prefixes are invalidated before progress is recorded. A stop between
                    // the two replays the page on restart rather than skipping its invalidation.
                    await InvalidateForDeltaAsync(context, delta, cancellationToken).ConfigureAwait(false);
                    afterSequence = delta.ThroughSequence;
                    // Progress is persisted after every page, so the check above can resume
                    // mid-stream for the same catchup id and epoch.
                    await _cache.SetCatchupProgressAndPersistAsync(context, new DurableCatchupProgress(
                        "communications",
                        manifest.CatchupId,
                        manifest.EligibilityEpoch,
                        "_delta",
                        null,
                        afterSequence,
                        deltaPages,
                        DateTimeOffset.UtcNow), cancellationToken).ConfigureAwait(false);
                    if (!delta.HasMore)
                        break;
                }

                // Each round sends a fresh attempt id made of a fixed prefix plus 32 hex digits of
                // a new Guid. The request reports the highest sequence applied so far.
                var completion = await _realtime.CompleteAsync(
                    context,
                    control.ReceiverId,
                    new CatchupCompletionRequest(
                        manifest.CatchupId,
                        "windows_attempt_" + Guid.NewGuid().ToString("N"),
                        manifest.EligibilityEpoch,
                        syncToken,
                        manifest.CacheGeneration,
                        manifest.AuthorizationRevision,
                        afterSequence),
                    cancellationToken).ConfigureAwait(false);
                // The server's accepted sequence becomes the starting point for the next round's
                // deltas.
                afterSequence = completion.AcceptedSequence;
                if (completion.Eligible)
                {
                    // The accepted sequence stored here is what canResume compares against on the
                    // next catch-up.
                    await _cache.CompleteCheckpointAndPersistAsync(context, new DurableCacheCheckpoint(
                        "communications",
                        manifest.EligibilityEpoch,
                        completion.AcceptedSequence,
                        context.AuthorizationRevision), cancellationToken).ConfigureAwait(false);
                    // The list result is discarded; the call refetches the all-communications view
                    // from the network after the cache was invalidated.
                    await _reads.ListAllAsync(context, null, ReadConnectivity.NetworkPreferred, cancellationToken).ConfigureAwait(false);
                    return new CatchupResult("communications", completion.AcceptedSequence, snapshotPages, deltaPages);
                }

                // Completion was not eligible, so the server's new sync token goes into the next
                // round's request.
                syncToken = completion.SyncToken;
            }

            throw new ContractViolationException("Catch-up completion exceeded its retry bound.");
        }
        catch (BottleHttpException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // A 401 or 403 from any realtime call wipes and persists the scoped cache before
            // reporting the session as revoked. Every other exception propagates unchanged.
            await _cache.PurgeAndPersistAsync(context, cancellationToken).ConfigureAwait(false);
            throw new SessionGateException("Realtime authorization was revoked.");
        }
    }

    /// <summary>
    /// Stages one resource's snapshot into the cache page by page and returns how many pages this
    /// call fetched. Example: stored progress shows 3 pages done with a cursor, and the call
    /// fetches pages 4 through 6; it returns 6 - 3 = 3.
    /// </summary>
    private async Task<int> SnapshotResourceAsync(
        AuthorizedOrganizationContext context,
        RealtimeSyncManifest manifest,
        string resource,
        CancellationToken cancellationToken)
    {
        string? cursor = null;
        var pageNumber = 0;
        if (_cache.TryGetCatchupProgress(context, "communications", resource, out var progress) &&
            progress is not null &&
            progress.CatchupId == manifest.CatchupId &&
            progress.EligibilityEpoch == manifest.EligibilityEpoch)
        {
            // A matching progress record with no cursor means this resource was fully staged
            // earlier.
            if (progress.NextCursor is null)
                return 0;
            cursor = progress.NextCursor;
            pageNumber = progress.PagesCompleted;
        }
        var initialPageNumber = pageNumber;
        do
        {
            pageNumber += 1;
            if (pageNumber > MaxPages)
                throw new ContractViolationException("Sync snapshot exceeded its page bound.");
            var response = await _realtime.SnapshotRawAsync(context, manifest.CatchupId, resource, cursor, PageLimit, cancellationToken).ConfigureAwait(false);
            SyncSnapshotPage page;
            try
            {
                page = _realtime.DecodeSnapshot(response.Body, resource);
                // A page that reports a snapshot time must match the manifest's, so pages from
                // different snapshots are never mixed.
                if (page.SnapshotAt is not null && page.SnapshotAt != manifest.SnapshotAt)
                    throw new ContractViolationException("Sync snapshot boundary changed.");
                // D4 pads the page number in the staging key, e.g. page 7 becomes "0007".
                await _cache.StoreAndPersistAsync(
                    context,
                    $"sync-stage:communications:{manifest.CatchupId}:{resource}:{pageNumber:D4}",
                    response.Body,
                    response.ETag,
                    DateTimeOffset.UtcNow,
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The raw body buffer is zeroed once decoded and stored, and also when decoding,
                // the boundary check or storing throws.
                Array.Clear(response.Body);
            }
            // A null cursor ends the loop. Persisting it marks the resource finished, which makes
            // a later call return 0.
            cursor = page.NextCursor;
            await _cache.SetCatchupProgressAndPersistAsync(context, new DurableCatchupProgress(
                "communications",
                manifest.CatchupId,
                manifest.EligibilityEpoch,
                resource,
                cursor,
                manifest.SnapshotSequence,
                pageNumber,
                DateTimeOffset.UtcNow), cancellationToken).ConfigureAwait(false);
        } while (cursor is not null);
        return pageNumber - initialPageNumber;
    }

    /// <summary>
    /// Gathers the cache prefixes for every change in the page, removes duplicates with ordinal
    /// comparison, and skips the cache call when the page has no changes.
    /// </summary>
    private async Task InvalidateForDeltaAsync(AuthorizedOrganizationContext context, SyncDeltaPage delta, CancellationToken cancellationToken)
    {
        var prefixes = delta.Changes
            .SelectMany(change => PrefixesFor(change.Resource.Type))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (prefixes.Length > 0)
            await _cache.InvalidatePrefixesAndPersistAsync(context, prefixes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unknown resource types fall back to "all:", so every delta change invalidates at least one
    /// prefix.
    /// </summary>
    private static IEnumerable<string> PrefixesFor(string resourceType) => resourceType switch
    {
        "communication" => new[] { "activity:", "all:", "threads:" },
        "communicationReadState" => new[] { "activity:", "all:", "threads:" },
        "emailThread" => new[] { "threads:", "all:" },
        "emailThreadWorkState" => new[] { "threads:", "all:" },
        "activityConversationProjectionSource" => new[] { "all:" },
        "activityConversationReadState" => new[] { "all:" },
        "mailbox" => new[] { "mailboxes:", "all:" },
        _ => new[] { "all:" },
    };

    /// <summary>
    /// Every field of the frame must match the expected type, the caller's authorization revision,
    /// cache generation and organization. The frame must also be enforced, newest-first ordered and
    /// not yet expired against the current UTC time, otherwise the catch-up is refused.
    /// </summary>
    private static void ValidateControl(AuthorizedOrganizationContext context, CatchupRequiredFrame control)
    {
        if (control.Type != "receiver.catchup_required" ||
            control.ReceiverId.Length == 0 ||
            control.CatchupId.Length == 0 ||
            control.EligibilityEpoch < 1 ||
            control.ExpiresAt <= DateTimeOffset.UtcNow ||
            !control.Enforced ||
            control.AuthorizationRevision != context.AuthorizationRevision ||
            control.CacheGeneration != context.CacheGeneration ||
            control.Order != "newest_first" ||
            !control.Domains.Contains("communications") ||
            !control.Scopes.Any(value => value.Type == "organization" && value.Id == context.OrganizationId))
        {
            throw new SessionGateException("Realtime catch-up scope is invalid.");
        }
    }

    /// <summary>
    /// Ties the fetched manifest to both the control frame and the context. The retained floor may
    /// sit at most one above the snapshot sequence; for example, snapshot 100 allows a floor up to
    /// 101, so a delta after 100 is still retained.
    /// </summary>
    private static void ValidateManifest(
        AuthorizedOrganizationContext context,
        CatchupRequiredFrame control,
        RealtimeSyncManifest manifest)
    {
        var communications = manifest.Domains.Where(value => value.Domain == "communications").ToArray();
        if (manifest.CatchupId != control.CatchupId ||
            manifest.EligibilityEpoch != control.EligibilityEpoch ||
            manifest.OrganizationId != context.OrganizationId ||
            manifest.AuthorizationRevision != context.AuthorizationRevision ||
            manifest.CacheGeneration != context.CacheGeneration ||
            manifest.SnapshotAt != control.SnapshotAt ||
            manifest.SnapshotSequence != control.SnapshotSequence ||
            manifest.RetainedSequenceFloor > manifest.SnapshotSequence + 1 ||
            communications.Length != 1 ||
            communications[0].ScopeType != "organization" ||
            communications[0].ScopeId != context.OrganizationId ||
            communications[0].RequiredResources.Count == 0)
        {
            throw new SessionGateException("Realtime manifest crossed authorization scope.");
        }
    }
}

/// <summary>
/// Single realtime invalidation event; the first three fields are checked against the caller's
/// context before ChangeSequence or Resource is used.
/// </summary>
public sealed record CommunicationsInvalidation(
    string OrganizationId,
    long AuthorizationRevision,
    string CacheGeneration,
    long ChangeSequence,
    string Resource,
    string ResourceId,
    bool Purge);

/// <summary>
/// Applies invalidation events in sequence order. _lastSequence is shared by both Apply methods,
/// held per instance in memory and reset to 0 by a purge.
/// </summary>
public sealed class CommunicationsConvergence
{
    private readonly ScopedResponseCache _cache;
    private long _lastSequence;
    public CommunicationsConvergence(ScopedResponseCache cache) => _cache = cache;

    public bool Apply(AuthorizedOrganizationContext context, CommunicationsInvalidation invalidation)
    {
        // An event from another scope wipes the whole cache before the exception is thrown.
        if (invalidation.OrganizationId != context.OrganizationId ||
            invalidation.AuthorizationRevision != context.AuthorizationRevision ||
            invalidation.CacheGeneration != context.CacheGeneration)
        {
            _cache.Purge();
            throw new SessionGateException("Realtime invalidation crossed authorization scope.");
        }
        if (invalidation.Purge)
        {
            _cache.Purge();
            // Resetting to 0 lets sequences after the purge be accepted again.
            _lastSequence = 0;
            return true;
        }
        // Duplicate or older events are ignored; with _lastSequence at 10, an event at 10 returns
        // false.
        if (invalidation.ChangeSequence <= _lastSequence)
            return false;
        _lastSequence = invalidation.ChangeSequence;
        var prefixes = PrefixesFor(invalidation.Resource);
        foreach (var prefix in prefixes)
            _cache.InvalidatePrefix(context, prefix);
        // An unknown resource still advances _lastSequence, but the method returns false because
        // no prefix applies.
        return prefixes.Length > 0;
    }

    /// <summary>
    /// Same rules as Apply, except the cache changes are persisted. Here the prefix call is made
    /// even when the prefix list is empty.
    /// </summary>
    public async Task<bool> ApplyAndPersistAsync(AuthorizedOrganizationContext context, CommunicationsInvalidation invalidation, CancellationToken cancellationToken)
    {
        if (invalidation.OrganizationId != context.OrganizationId ||
            invalidation.AuthorizationRevision != context.AuthorizationRevision ||
            invalidation.CacheGeneration != context.CacheGeneration)
        {
            await _cache.PurgeAndPersistAsync(context, cancellationToken).ConfigureAwait(false);
            throw new SessionGateException("Realtime invalidation crossed authorization scope.");
        }
        if (invalidation.Purge)
        {
            await _cache.PurgeAndPersistAsync(context, cancellationToken).ConfigureAwait(false);
            _lastSequence = 0;
            return true;
        }
        if (invalidation.ChangeSequence <= _lastSequence)
            return false;
        _lastSequence = invalidation.ChangeSequence;
        var prefixes = PrefixesFor(invalidation.Resource);
        await _cache.InvalidatePrefixesAndPersistAsync(context, prefixes, cancellationToken).ConfigureAwait(false);
        return prefixes.Length > 0;
    }

    /// <summary>
    /// These names differ from the catch-up mapping (mostly plural forms), and unknown resources
    /// map to no prefixes instead of "all:".
    /// </summary>
    private static string[] PrefixesFor(string resource) => resource switch
    {
        "ActivityConversations" => new[] { "all:" },
        "activityConversations" => new[] { "all:" },
        "emailThreads" => new[] { "threads:", "all:" },
        "emailThreadWorkStates" => new[] { "threads:", "all:" },
        "mailboxes" => new[] { "mailboxes:" },
        "emailDraftMetadata" => new[] { "draft:" },
        "communicationMetadata" => new[] { "activity:", "all:", "threads:" },
        "communicationReadStates" => new[] { "activity:", "all:", "threads:" },
        "activityConversationProjectionSource" => new[] { "all:" },
        "activityConversationReadState" => new[] { "all:" },
        "contacts" => new[] { "directory:contacts:" },
        "internal_threads" => new[] { "directory:crews:", "internal-chat:messages:" },
        _ => Array.Empty<string>(),
    };
}

/// <summary>
/// Applies an invalidation and, when it changed something, refreshes the all-communications list
/// either directly or through an injected callback.
/// </summary>
public sealed class ConvergingAllProjection
{
    private readonly CommunicationsConvergence _convergence;
    private readonly CommunicationsReadService _reads;
    private readonly Func<CancellationToken, Task>? _lockedRefetch;
    public ConvergingAllProjection(
        CommunicationsConvergence convergence,
        CommunicationsReadService reads,
        Func<CancellationToken, Task>? lockedRefetch = null)
    {
        _convergence = convergence;
        _reads = reads;
        _lockedRefetch = lockedRefetch;
    }

    public async Task<CommunicationsReadResult<ListEnvelope<ActivityConversation>>?> ApplyAndRefetchAsync(
        AuthorizedOrganizationContext context,
        CommunicationsInvalidation invalidation,
        bool foregroundAndOnline,
        CancellationToken cancellationToken)
    {
        // No refetch happens when nothing was invalidated, when the app is not in the foreground
        // or is offline, or after a purge.
        if (!await _convergence.ApplyAndPersistAsync(context, invalidation, cancellationToken).ConfigureAwait(false) ||
            !foregroundAndOnline ||
            invalidation.Purge)
        {
            return null;
        }
        // When a locked refetch callback is supplied it replaces the direct read, and the result
        // reaches callers through that callback, so null is returned.
        if (_lockedRefetch is not null)
        {
            await _lockedRefetch(cancellationToken).ConfigureAwait(false);
            return null;
        }
        return await _reads.ListAllAsync(context, null, ReadConnectivity.NetworkPreferred, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Keeps the newest compose-presence projection per conversation or thread for a single bound
/// context. Access is serialized by _gate, and Changed is raised after the lock is released.
/// </summary>
public sealed class ComposePresenceConvergence
{
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by "contextType:contextId"; the stored version decides whether a later event may
    /// replace the entry.
    /// </summary>
    private readonly Dictionary<string, (BigInteger Version, ComposePresenceProjection Projection)> _projections = new(StringComparer.Ordinal);
    private AuthorizedOrganizationContext? _context;

    public event Action? Changed;

    public bool Apply(AuthorizedOrganizationContext context, ComposePresenceEvent value)
    {
        lock (_gate)
        {
            // Binding happens before validation, so a context switch clears old projections even
            // when the event is then rejected.
            BindUnderLock(context);
            var projection = value.Data?.ComposePresence;
            // Rejects events that are mismatched, incomplete or out of scope. That includes
            // repeated composer user ids (the distinct count must equal the total) and composers
            // whose expiry is not after the event's creation time.
            if (projection is null ||
                value.Type != "compose.presence.updated" ||
                value.OrganizationId != context.OrganizationId ||
                projection.OrganizationId != context.OrganizationId ||
                value.ContextType != projection.ContextType ||
                value.ContextId != projection.ContextId ||
                string.IsNullOrWhiteSpace(value.Id) ||
                projection.ContextType is not ("smsConversation" or "emailThread") ||
                projection.SourceKind is not ("sms" or "email") ||
                string.IsNullOrWhiteSpace(projection.ContextId) ||
                string.IsNullOrWhiteSpace(projection.AccountId) ||
                string.IsNullOrWhiteSpace(projection.SubjectKey) ||
                projection.Composers is null ||
                projection.Composers.Select(composer => composer.UserId).Distinct(StringComparer.Ordinal).Count() != projection.Composers.Count ||
                projection.Composers.Any(composer =>
                    string.IsNullOrWhiteSpace(composer.UserId) ||
                    string.IsNullOrWhiteSpace(composer.DisplayName) ||
                    composer.ExpiresAt <= value.CreatedAt))
            {
                throw new SessionGateException("Compose presence crossed authorization scope.");
            }
            // Only a strictly newer version replaces the stored entry; an equal or older one
            // returns false without raising Changed.
            var incomingVersion = RealtimeContract.ParseSnapshotVersion(projection.SnapshotVersion);
            var key = projection.ContextType + ":" + projection.ContextId;
            if (_projections.TryGetValue(key, out var current) && incomingVersion <= current.Version)
                return false;
            _projections[key] = (incomingVersion, projection);
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Reading with a different context clears all stored projections first and raises Changed when
    /// anything was removed.
    /// </summary>
    public bool TryRead(AuthorizedOrganizationContext context, string contextType, string contextId, out ComposePresenceProjection? projection)
    {
        bool cleared;
        bool found;
        lock (_gate)
        {
            cleared = BindUnderLock(context);
            found = _projections.TryGetValue(contextType + ":" + contextId, out var current);
            projection = found ? current.Projection : null;
        }
        if (cleared) Changed?.Invoke();
        return found;
    }

    /// <summary>
    /// Changed is raised only when there were projections to remove.
    /// </summary>
    public void Purge()
    {
        bool changed;
        lock (_gate)
        {
            changed = _projections.Count > 0;
            PurgeUnderLock();
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Returns true only when a differently scoped context had stored projections that were
    /// cleared. The new context is then bound either way.
    /// </summary>
    private bool BindUnderLock(AuthorizedOrganizationContext context)
    {
        var cleared = _context is not null && !Same(_context, context) && _projections.Count > 0;
        if (_context is not null && !Same(_context, context))
            PurgeUnderLock();
        _context = context;
        return cleared;
    }

    private void PurgeUnderLock()
    {
        _projections.Clear();
        _context = null;
    }

    /// <summary>
    /// Contexts are compared by organization, authorization revision, cache generation and user,
    /// not by reference.
    /// </summary>
    private static bool Same(AuthorizedOrganizationContext left, AuthorizedOrganizationContext right) =>
        left.OrganizationId == right.OrganizationId &&
        left.AuthorizationRevision == right.AuthorizationRevision &&
        left.CacheGeneration == right.CacheGeneration &&
        left.Session.UserId == right.Session.UserId;
}
