/*
 * Holds one committed cache of synced resource summaries and deletion tombstones, paired with the
 * pointer that describes it, and persists that pair as a single JSON document through the injected
 * persistence. A catch-up works on a separate staging state. Begin seeds it from a cold start or
 * from the exact committed predecessor, ReplaceSnapshot and ApplyDelta rebuild it, and
 * PromoteAsync commits it. Realtime frames skip staging and are applied straight to the committed
 * state. Every commit checks the organization context, validates the state, matches its digest to
 * the pointer, reports new tombstones, and writes atomically before the in-memory copy is swapped.
 */
using System.Numerics;
using System.Text.Json;
using Bottle.Windows.Core.Api;

namespace Bottle.Windows.Core.State;

public sealed partial class LockedSyncCache(
    ILockedSyncPersistence persistence,
    Func<IReadOnlyList<LockedSyncTombstone>, CancellationToken, Task>? persistWithdrawals = null)
{
    private ILockedSyncPersistence persistence = persistence;
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private Func<IReadOnlyList<LockedSyncTombstone>, CancellationToken, Task>? persistWithdrawals = persistWithdrawals;
    /// <summary>
    /// Pointer and state are serialized together, so a restored document cannot pair one commit's
    /// pointer with another commit's contents.
    /// </summary>
    private sealed record Committed(LockedSyncCompletion Pointer, LockedSyncCacheState State);
    /// <summary>
    /// Readers copy this into a local once, so the pointer and state they check belong to the same
    /// commit even if a commit swaps the field meanwhile.
    /// </summary>
    private volatile Committed? _active;
    /// <summary>
    /// Set by Begin and cleared by PromoteAsync, DiscardStaging or PurgeAsync. Staging methods
    /// replace the reference rather than mutate it, so seeding it from the active state leaves the
    /// committed state untouched.
    /// </summary>
    private LockedSyncCacheState? _staging;
    public LockedSyncCompletion? Pointer => _active?.Pointer;

    /// <summary>
    /// Turns an authority failure into false rather than an exception, and requires an unexpired
    /// metadata lease. It returns false when nothing is committed.
    /// </summary>
    public bool HasReadAuthority(LockedOrganizationContext context)
    {
        var committed = _active;
        if (committed is null)
            return false;
        try
        {
            RequireAuthority(committed.Pointer, context, requireFreshLease: true);
            return true;
        }
        catch (Session.SessionGateException)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike HasReadAuthority, a missing cache or stale authority throws here. The result is a new
    /// array filtered to one known type.
    /// </summary>
    public IReadOnlyList<LockedSyncResource> ReadResources(LockedOrganizationContext context, string resourceType)
    {
        var committed = _active ?? throw new Session.SessionGateException("Protected summary cache is unavailable.");
        RequireAuthority(committed.Pointer, context, requireFreshLease: true);
        if (!LockedSyncCacheState.ResourceTypes.Contains(resourceType))
            throw new Contracts.ContractViolationException("Unknown protected summary resource type.");
        return committed.State.Resources.Where(x => x.ResourceType == resourceType).ToArray();
    }

    /// <summary>
    /// Returns true when a tombstone withdrew this resource at a revision at or above the incoming
    /// one. For example, a tombstone at DeletedRevision 7 refuses revision 5 or 7 but not 8. The
    /// identity check here does not look at lease expiry.
    /// </summary>
    public bool RefusesCurrentWindow(
        LockedOrganizationContext context,
        string type,
        string id,
        string revision,
        string? account)
    {
        var committed = _active;
        if (committed is null)
            return false;
        if (committed.Pointer.OrganizationId != context.OrganizationId ||
            committed.Pointer.OwnerSessionId != context.SessionId ||
            committed.Pointer.OwnerUserId != context.UserId ||
            committed.Pointer.AuthorizationRevision != context.AuthorizationRevision.ToString())
            throw new Session.SessionGateException("Protected cache authority changed.");
        // The revision is parsed as an unbounded integer and must be at least 1. Anything else is
        // a contract error rather than a refusal.
        if (!BigInteger.TryParse(revision, out var incoming) || incoming < 1)
            throw new Contracts.ContractViolationException("Current resource revision is invalid.");
        // Activity conversations match on projection id and scope. A null account matches only an
        // "all" scope, and an account matches only an "account" scope with that
        // communicationAccountId. Every other type matches on resource id alone.
        return committed.State.Tombstones.Any(row =>
            row.ResourceType == type &&
            (type == "activity_conversation"
                ? row.ProjectionId == id
                : row.ResourceId == id) &&
            (type != "activity_conversation" || row.ProjectionScope is { } scope &&
                (account is null
                    ? scope.GetProperty("kind").GetString() == "all"
                    : scope.GetProperty("kind").GetString() == "account" &&
                      scope.GetProperty("communicationAccountId").GetString() == account)) &&
            BigInteger.Parse(row.DeletedRevision) >= incoming);
    }

    /// <summary>
    /// Any listed parse, validation or authority failure purges both memory and storage and falls
    /// back to cold_start. Cancellation of the token is not among them, so it propagates.
    /// </summary>
    public async Task<LockedRealtimeClientState> RestoreAsync(LockedOrganizationContext context, CancellationToken token)
    {
        var bytes = await persistence.ReadAsync(token);
        try
        {
            if (bytes is null) return new("cold_start");
            var value = JsonSerializer.Deserialize<Committed>(bytes, Json)
                ?? throw new Contracts.ContractViolationException("Protected cache is empty.");
            // The lease is not required to be fresh on restore, but the context itself must still
            // be unexpired.
            RequireAuthority(value.Pointer, context, requireFreshLease: false);
            Validate(value.State);
            // A stored state is accepted only if its generation and digest agree with the stored
            // pointer.
            if (value.State.CacheGenerationId != value.Pointer.CacheGenerationId ||
                value.State.Digest() != value.Pointer.CacheSha256)
                throw new Contracts.ContractViolationException("Protected cache digest does not match its pointer.");
            _active = value;
            return Resume(value.Pointer);
        }
        catch (Exception error) when (error is JsonException or Contracts.ContractViolationException or
            Session.SessionGateException or InvalidOperationException or KeyNotFoundException or FormatException or
            OverflowException)
        {
            // Uses CancellationToken.None so the purge still runs when the caller's token is what
            // triggered the failure.
            await PurgeAsync(CancellationToken.None);
            return new("cold_start");
        }
        finally
        {
            // Wipes the raw cache bytes whichever way the method leaves.
            if (bytes is not null) Array.Clear(bytes);
        }
    }

    /// <summary>
    /// Reports cold_start with no cache. Otherwise it reports the committed resume position, after
    /// an authority check that ignores lease freshness.
    /// </summary>
    public LockedRealtimeClientState ClientState(LockedOrganizationContext context)
    {
        if (_active is null) return new("cold_start");
        RequireAuthority(_active.Pointer, context, requireFreshLease: false);
        return Resume(_active.Pointer);
    }

    /// <summary>
    /// A cold start begins with an empty state covering every known type. A resume is accepted only
    /// when its client state equals the one derived from the active pointer. Any other case throws
    /// and leaves the previous staging in place.
    /// </summary>
    public void Begin(LockedSyncManifest manifest)
    {
        var binding = manifest.Binding;
        if (binding.AcceptedClientState.Kind == "cold_start")
        {
            _staging = new(binding.CacheGenerationId, LockedSyncCacheState.ResourceTypes, [], []);
            return;
        }
        if (_active is not null && Resume(_active.Pointer) == binding.AcceptedClientState)
        {
            _staging = _active.State;
            return;
        }
        throw new Contracts.ContractViolationException("Catch-up has no exact committed predecessor.");
    }

    /// <summary>
    /// Replaces every row and tombstone of one type with the snapshot. Tombstones of that type are
    /// dropped because the snapshot is the full live set. No digest is checked at this step.
    /// </summary>
    public void ReplaceSnapshot(string type, IReadOnlyList<LockedSyncResource> resources)
    {
        var staging = _staging
            ?? throw new Contracts.ContractViolationException("Catch-up staging is absent.");
        if (resources.Any(x => x.ResourceType != type))
            throw new Contracts.ContractViolationException("Snapshot crossed resource types.");
        _staging = Normalize(staging with {
            Resources = staging.Resources.Where(x => x.ResourceType != type).Concat(resources).ToArray(),
            Tombstones = staging.Tombstones.Where(x => x.ResourceType != type).ToArray()
        });
        Validate(_staging);
    }

    /// <summary>
    /// Each delta must reproduce the server's staged digest exactly, so divergence is caught at the
    /// first change rather than at promotion.
    /// </summary>
    public void ApplyDelta(LockedSyncChange change)
    {
        _staging = Apply(_staging ?? throw new Contracts.ContractViolationException("Catch-up staging is absent."), change);
        if (_staging.Digest() != change.StagedCacheSha256)
            throw new Contracts.ContractViolationException("Staged catch-up digest mismatch.");
    }

    /// <summary>
    /// Staging is cleared only after the commit succeeds, so a failed commit leaves it available
    /// for retry or discard.
    /// </summary>
    public async Task PromoteAsync(LockedSyncCompletion pointer, LockedOrganizationContext context, CancellationToken token)
    {
        var staging = _staging ?? throw new Contracts.ContractViolationException("Catch-up staging is absent.");
        await CommitAsync(pointer, staging, context, token);
        _staging = null;
    }

    /// <summary>
    /// The new pointer may differ only in fields that Resume leaves out, such as the lease expiry.
    /// The same state is recommitted under it.
    /// </summary>
    public async Task RenewLeaseAsync(LockedSyncCompletion pointer, LockedOrganizationContext context, CancellationToken token)
    {
        var committed = _active ?? throw new Contracts.ContractViolationException("Realtime resume cache is absent.");
        if (Resume(committed.Pointer) != Resume(pointer))
            throw new Contracts.ContractViolationException("Realtime ready changed the accepted cache pointer.");
        await CommitAsync(pointer, committed.State, context, token);
    }

    /// <summary>
    /// A frame must chain exactly onto the committed pointer by previous position, prior commit id,
    /// prior digest and generation, and its sequence must not be below ThroughSequence. With
    /// ThroughSequence "10", sequences 10 and 11 pass and 9 fails.
    /// </summary>
    public async Task ApplyRealtimeAsync(LockedRealtimeFrame frame, LockedSyncResource? resource,
        LockedOrganizationContext context, CancellationToken token)
    {
        var committed = _active ?? throw new Contracts.ContractViolationException("Realtime cache is absent.");
        JsonElement value = frame.Payload;
        string Text(string name) => LockedRealtimeSyncService.Text(value, name);
        if (Text("previousPosition") != committed.Pointer.ThroughPosition ||
            Text("priorCacheCommitId") != committed.Pointer.CacheCommitId ||
            Text("priorCacheSha256") != committed.Pointer.CacheSha256 ||
            Text("cacheGenerationId") != committed.Pointer.CacheGenerationId ||
            !ulong.TryParse(frame.Sequence, out var eventSequence) ||
            eventSequence < ulong.Parse(committed.Pointer.ThroughSequence))
            throw new Contracts.ContractViolationException("Realtime change does not have the exact cache predecessor.");
        var kind = Text("changeKind");
        // deletedRevision is read only for deletes, so upsert frames need not carry it.
        var change = new LockedSyncChange(
            frame.Sequence,
            frame.EventId,
            Text("position"),
            kind,
            Text("resourceType"),
            Text("resourceKey"),
            Text("cacheGenerationId"),
            Text("resultingCacheCommitId"),
            Text("resultingCacheSha256"),
            resource,
            Text("resourceId"),
            kind == "delete" ? Text("deletedRevision") : null,
            default);
        // A supplied resource must carry the same id and revision that the frame announces.
        if (resource is not null && (resource.ResourceId != change.ResourceId ||
            resource.Revision != Text("resourceRevision")))
            throw new Contracts.ContractViolationException("Realtime resource identity changed.");
        var next = Apply(committed.State, change);
        // The new pointer takes the frame's sequence, position, resulting commit id and resulting
        // digest. CommitAsync then rejects the change unless the applied state hashes to that
        // digest.
        var pointer = committed.Pointer with
        {
            ThroughSequence = frame.Sequence,
            ThroughPosition = change.Position,
            CacheCommitId = change.StagedCacheCommitId,
            CacheSha256 = change.StagedCacheSha256
        };
        await CommitAsync(pointer, next, context, token);
    }

    public void DiscardStaging() => _staging = null;

    /// <summary>
    /// Memory is cleared before storage, so the cache is unavailable in process even if the storage
    /// purge throws.
    /// </summary>
    public async Task PurgeAsync(CancellationToken token)
    {
        _active = null;
        _staging = null;
        await persistence.PurgeAsync(token);
    }

    private async Task CommitAsync(
        LockedSyncCompletion pointer,
        LockedSyncCacheState state,
        LockedOrganizationContext context,
        CancellationToken token)
    {
        // Uses the default fresh-lease check, so a commit needs an unexpired lease that does not
        // outlive the context.
        RequireAuthority(pointer, context);
        Validate(state);
        if (state.CacheGenerationId != pointer.CacheGenerationId || state.Digest() != pointer.CacheSha256)
            throw new Contracts.ContractViolationException("Cache completion digest mismatch.");
        // New withdrawals are tombstones whose type, key and deleted revision were not in the
        // previous committed state. They are handed to the callback before the cache write. If the
        // write then fails, the callback has already run.
        if (persistWithdrawals is not null)
        {
            var previous = (_active?.State.Tombstones ?? [])
                .Select(x => (x.ResourceType, x.ResourceKey, x.DeletedRevision))
                .ToHashSet();
            var newWithdrawals = state.Tombstones
                .Where(x => !previous.Contains((x.ResourceType, x.ResourceKey, x.DeletedRevision)))
                .ToArray();
            if (newWithdrawals.Length > 0)
                await persistWithdrawals(newWithdrawals, token);
        }
        var next = new Committed(pointer, state);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(next, Json);
        try
        {
            // The in-memory commit is swapped only after the write completes and the token has not
            // been cancelled.
            await persistence.WriteAtomicAsync(bytes, token);
            token.ThrowIfCancellationRequested();
            _active = next;
        }
        finally
        {
            // Clears the serialized bytes whether or not the write succeeded.
            Array.Clear(bytes);
        }
    }

    /// <summary>
    /// Applies one upsert or delete and returns a new validated state. A generation change is
    /// raised as a session gate failure, not as a contract error.
    /// </summary>
    private static LockedSyncCacheState Apply(LockedSyncCacheState state, LockedSyncChange change)
    {
        if (change.CacheGenerationId != state.CacheGenerationId)
            throw new Session.SessionGateException("Sync change cache generation changed.");
        // Validate guarantees at most one live row or tombstone per key, and at most one of the
        // two. Identity, revision and scope come from whichever exists.
        var prior = state.Resources.SingleOrDefault(x => x.ResourceType == change.ResourceType &&
            x.ResourceKey == change.ResourceKey);
        var priorTombstone = state.Tombstones.SingleOrDefault(x => x.ResourceType == change.ResourceType &&
            x.ResourceKey == change.ResourceKey);
        var id = prior?.ResourceId ?? priorTombstone?.ResourceId;
        var priorRevision = prior?.Revision ?? priorTombstone?.DeletedRevision;
        // For activity conversations the scope is taken from the live payload (cloned) or from the
        // earlier tombstone, so neither an upsert nor a delete can move a conversation between
        // scopes.
        var priorScope = change.ResourceType == "activity_conversation"
            ? prior is null ? priorTombstone?.ProjectionScope : prior.Payload.GetProperty("scope").Clone()
            : null;
        // The key is removed from both lists first, so afterwards it appears exactly once, either
        // live or withdrawn.
        var resources = state.Resources.Where(x =>
            x.ResourceType != change.ResourceType || x.ResourceKey != change.ResourceKey).ToList();
        var withdrawals = state.Tombstones.Where(x =>
            x.ResourceType != change.ResourceType || x.ResourceKey != change.ResourceKey).ToList();
        // An upsert must keep type, key and id and must strictly raise the revision over the prior
        // live revision or deleted revision. For example, a prior revision of 4 rejects 4 and
        // accepts 5. An upsert without a resource falls through to the final throw.
        if (change.ChangeKind == "upsert" && change.Resource is { } replacement)
        {
            if (replacement.ResourceType != change.ResourceType || replacement.ResourceKey != change.ResourceKey ||
                id is not null && id != replacement.ResourceId ||
                priorRevision is not null && ulong.Parse(replacement.Revision) <= ulong.Parse(priorRevision) ||
                priorScope is not null &&
                    !LockedCanonicalJson.Encode(priorScope.Value).AsSpan().SequenceEqual(
                        LockedCanonicalJson.Encode(replacement.Payload.GetProperty("scope"))))
                throw new Contracts.ContractViolationException("Sync upsert changed identity or reused a revision.");
            resources.Add(replacement);
        }
        else if (change.ChangeKind == "delete" && change.ResourceId == id &&
            id is not null && ulong.TryParse(change.DeletedRevision, out var deleted) &&
            priorRevision is not null && deleted > ulong.Parse(priorRevision))
            withdrawals.Add(new(state.CacheGenerationId, change.ResourceType, change.ResourceKey,
                id, change.DeletedRevision!, change.Position, priorScope)
            {
                ProjectionId = change.ResourceType == "activity_conversation"
                    ? prior?.Payload.GetProperty("activityConversationProjectionId").GetString()
                    ?? priorTombstone?.ProjectionId
                    : null
            });
        else
            throw new Contracts.ContractViolationException("Sync delete has no exact prior identity and revision.");
        // Revalidation catches a replacement that breaks coverage, generation, revision format or
        // summary shape.
        var next = Normalize(state with { Resources = resources, Tombstones = withdrawals });
        Validate(next);
        return next;
    }

    /// <summary>
    /// Sorts rows and tombstones ordinally by type and then key. Because keys are unique, the same
    /// contents always end up in the same order, whatever order the changes arrived in.
    /// </summary>
    private static LockedSyncCacheState Normalize(LockedSyncCacheState state) => state with
    {
        Resources = state.Resources.OrderBy(x => x.ResourceType, StringComparer.Ordinal)
            .ThenBy(x => x.ResourceKey, StringComparer.Ordinal).ToArray(),
        Tombstones = state.Tombstones.OrderBy(x => x.ResourceType, StringComparer.Ordinal)
            .ThenBy(x => x.ResourceKey, StringComparer.Ordinal).ToArray()
    };

    /// <summary>
    /// A state covers known resource types, each once. Every row and tombstone belongs to the
    /// state's generation and to a covered type, carries a positive decimal revision, and is the
    /// only entry for its type and key, so no key is both live and withdrawn. Summary types carry
    /// exactly their summary fields.
    /// </summary>
    private static void Validate(LockedSyncCacheState state)
    {
        // Accepts only plain decimal digits with no leading zero and at most 20 characters that
        // fit a ulong. "0", "007", "+5" and values above ulong max all fail.
        static bool Positive(string? revision) =>
            revision is { Length: > 0 and <= 20 } && revision[0] != '0' &&
            ulong.TryParse(revision, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _);
        if (string.IsNullOrEmpty(state.CacheGenerationId) ||
            state.CoveredResourceTypes.Any(x => !LockedSyncCacheState.ResourceTypes.Contains(x)) ||
            state.CoveredResourceTypes.Distinct(StringComparer.Ordinal).Count() != state.CoveredResourceTypes.Count)
            throw new Contracts.ContractViolationException("Protected cache coverage is invalid.");
        // One set spans rows and tombstones, which is what stops a key from being both live and
        // withdrawn.
        var keys = new HashSet<(string Type, string Key)>();
        foreach (var resource in state.Resources)
        {
            if (!state.CoveredResourceTypes.Contains(resource.ResourceType) ||
                resource.CacheGenerationId != state.CacheGenerationId || !Positive(resource.Revision) ||
                !keys.Add((resource.ResourceType, resource.ResourceKey)))
                throw new Contracts.ContractViolationException("Protected cache resource is invalid.");
            RequireSummaryBoundary(resource);
        }
        foreach (var tombstone in state.Tombstones)
            if (!state.CoveredResourceTypes.Contains(tombstone.ResourceType) ||
                tombstone.CacheGenerationId != state.CacheGenerationId || !Positive(tombstone.DeletedRevision) ||
                !keys.Add((tombstone.ResourceType, tombstone.ResourceKey)))
                throw new Contracts.ContractViolationException("Protected cache tombstone is invalid.");
    }

    /// <summary>
    /// For the five listed types the payload's property names must equal the allowed set exactly.
    /// The count check also rejects repeated names that a set would collapse. Other types are not
    /// restricted here.
    /// </summary>
    private static void RequireSummaryBoundary(LockedSyncResource resource)
    {
        string[]? allowed = resource.ResourceType switch
        {
            "internal_chat_message" => ["internalChatMessageId", "internalChatThreadId", "revision", "senderUserId",
                "mentionUserIds", "attachmentCount", "sentAt"],
            "email_draft" => ["emailDraftId", "revision", "ownerUserId", "communicationAccountId", "intent",
                "sendingIdentity", "sendingIdentityStatus", "recipientCount", "subject", "attachmentCount",
                "collision", "createdAt", "updatedAt"],
            "attachment_upload" => ["uploadId", "revision", "ownerUserId", "target", "fileName", "mediaType",
                "sizeBytes", "acceptedByteCount", "nextByteOffset", "maxChunkBytes", "state", "attachmentId",
                "createdAt", "reservationExpiresAt", "availableAt", "unattachedExpiresAt"],
            "signature" => ["signatureId", "revision", "ownerUserId", "name", "createdAt", "updatedAt"],
            "template" => ["templateId", "revision", "channel", "name", "createdByUserId", "updatedByUserId",
                "createdAt", "updatedAt"],
            _ => null
        };
        if (allowed is not null && (resource.Payload.EnumerateObject().Count() != allowed.Length ||
            !resource.Payload.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal)
                .SetEquals(allowed)))
            throw new Contracts.ContractViolationException("A private resource was returned instead of its exact sync summary.");
    }

    /// <summary>
    /// Organization, session, user and authorization revision must match the context, and the
    /// context must be unexpired. With a fresh lease required, the lease must also be unexpired and
    /// must not outlast the context.
    /// </summary>
    private static void RequireAuthority(
        LockedSyncCompletion value,
        LockedOrganizationContext context,
        bool requireFreshLease = true)
    {
        if (value.OrganizationId != context.OrganizationId || value.OwnerSessionId != context.SessionId ||
            value.OwnerUserId != context.UserId || value.AuthorizationRevision != context.AuthorizationRevision.ToString() ||
            requireFreshLease && (value.MetadataLeaseExpiresAt <= DateTimeOffset.UtcNow ||
                value.MetadataLeaseExpiresAt > context.ExpiresAt) || context.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new Session.SessionGateException("Protected cache authority changed or expired.");
    }

    /// <summary>
    /// Drops identity and lease fields, so two pointers that differ only in those compare equal in
    /// Begin and RenewLeaseAsync.
    /// </summary>
    private static LockedRealtimeClientState Resume(LockedSyncCompletion pointer) => new(
        "resume",
        pointer.AuthorizationRevision,
        pointer.CacheGenerationId,
        pointer.ThroughSequence,
        pointer.ThroughPosition,
        pointer.CacheCommitId,
        pointer.CacheSha256);
}
