/*
 * Immutable records for a conversation visit, a message read receipt and a cursor-paged activity
 * result tagged with a snapshot revision.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedConversationVisit(
    string VisitId, string ActivityConversationProjectionId,
    string ContactConversationId, string? FirstUnreadCommunicationId,
    DateTimeOffset ExpiresAt);

public sealed record LockedMessageReadReceipt(string UserId, string DisplayName, DateTimeOffset ReadAt);

/// <summary>
/// Optional members default to no item snapshots and a reader anchor that is not invalidated, so
/// callers may omit them.
/// </summary>
public sealed record LockedActivityPage<T>(
    IReadOnlyList<T> Items, string SnapshotRevision, string? NextCursor, string? OlderCursor,
    string? NewerCursor, IReadOnlyDictionary<string, string>? ItemSnapshots = null,
    bool ReaderAnchorInvalidated = false);
