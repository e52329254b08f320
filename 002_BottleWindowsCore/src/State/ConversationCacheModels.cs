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
    [property: JsonIgnore] bool LocalWitnessKnown = true);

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
    LockedActivityConversation? Selected = null);
