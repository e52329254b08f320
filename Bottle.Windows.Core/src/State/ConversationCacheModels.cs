using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Bottle.Windows.Core.Api;
namespace Bottle.Windows.Core.State;

/// <summary>Identifies the current canonical owner of a conversation cache generation.</summary>
public sealed record ConversationCacheLease(
    ConversationCacheOwner Owner,
    string CanonicalGeneration,
    long Epoch,
    string? CurrentAuthority = null,
    [property: JsonIgnore] Func<bool>? IsCurrent = null,
    [property: JsonIgnore] string? LocalNegativeWitness = null,
    [property: JsonIgnore] bool LocalWitnessKnown = true)
{
    /// <summary>
    /// A current-mode lease whose owner callback checks the live owner, authority and epoch. The
    /// callback is also the lease's IsCurrent check unless another one is given.
    /// </summary>
    internal ConversationCacheLease(
        ConversationCacheOwner owner, string? canonicalGeneration, long epoch,
        string? localNegativeWitness, Func<bool>? isCurrent, string currentAuthority, Func<bool> ownerCurrent)
        : this(owner, canonicalGeneration!, epoch, currentAuthority, isCurrent ?? ownerCurrent, localNegativeWitness)
        => _ownerCurrent = ownerCurrent;

    [JsonIgnore] private readonly Func<bool>? _ownerCurrent;

    /// <summary>
    /// Whether the owner that opened this lease is still the live owner. A lease opened without an
    /// owner callback falls back to IsCurrent, and one with neither is not current.
    /// </summary>
    public bool OwnerCurrent() => (_ownerCurrent ?? IsCurrent)?.Invoke() == true;
}

/// <summary>
/// A loaded window of messages; OlderCursor and NewerCursor page outward from it, and RangeId falls
/// back to "default" when none is given.
/// </summary>
public sealed record ConversationCacheWindow(
    string OlderCursor,
    string NewerCursor,
    string SnapshotRevision,
    string? Anchor = null,
    double? AnchorOffset = null,
    string RangeId = "default",
    string? CurrentAuthority = null,
    LockedActivityConversation? CurrentConversation = null);

/// <summary>
/// A queued fetch of conversation pages; RetryAt defaults to 0 and ScopeAccountId to null.
/// </summary>
public sealed record ConversationCacheJob(
    string Key,
    string ConversationId,
    string AccountId,
    int Priority,
    int RecentPages,
    string Cursor,
    bool Complete,
    long RetryAt = 0,
    string? ScopeAccountId = null);

/// <summary>
/// The current conversation list for one account; NextCursor and SnapshotRevision may be null.
/// </summary>
public sealed record CurrentConversationCatalog(
    string AccountId,
    IReadOnlyList<LockedActivityConversation> Items,
    string? SnapshotRevision,
    string? NextCursor,
    string? RequestCursor,
    string Authority,
    LockedActivityConversation? Selected = null)
{
    /// <summary>
    /// A catalog read back from the current sync records. A requested sync state is held as
    /// RequestedSyncBlocked, any other as UnscopedSyncBlocked. The account is the one account all
    /// rows share, or null when they span several or there are none.
    /// </summary>
    internal CurrentConversationCatalog(
        string ownerNamespace, string snapshotOrCanonicalGeneration, string scope,
        IReadOnlyList<LockedActivityConversation> conversations, string? nextCursor, string? authority,
        BlockedSyncState? syncBlocked, bool requested)
        : this(conversations.Select(x => x.ScopeAccountId).Distinct(StringComparer.Ordinal).Count() == 1
                ? conversations[0].ScopeAccountId! : null!,
            conversations, snapshotOrCanonicalGeneration, nextCursor, null, authority!)
    {
        OwnerNamespace = ownerNamespace;
        Scope = scope;
        UnscopedSyncBlocked = requested ? null : syncBlocked;
        RequestedSyncBlocked = requested ? syncBlocked : null;
    }

    /// <summary>The rows of the catalog; the same list as Items.</summary>
    [JsonIgnore]
    public IReadOnlyList<LockedActivityConversation> Conversations { get => Items; init => Items = value; }

    /// <summary>The snapshot revision, or the canonical generation the rows were saved under.</summary>
    [JsonIgnore]
    public string? SnapshotOrCanonicalGeneration { get => SnapshotRevision; init => SnapshotRevision = value; }

    /// <summary>The cache namespace of the owner the rows were saved for.</summary>
    public string? OwnerNamespace { get; init; }

    /// <summary>"discovery" for the unscoped catalog or "scoped" for one scoped sync.</summary>
    public string? Scope { get; init; }

    public BlockedSyncState? UnscopedSyncBlocked { get; init; }

    public BlockedSyncState? RequestedSyncBlocked { get; init; }
}
