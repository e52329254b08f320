namespace Bottle.Windows.Core.Api;

/// <summary>One page of items with its snapshot revision and the cursor of the next page.</summary>
public sealed record LockedCursorPage<T>(IReadOnlyList<T> Items, string SnapshotRevision, string? NextCursor);
/// <summary>
/// Kind and Id together identify a recipient; DisplayName is only for showing it.
/// </summary>
public sealed record LockedChatRecipient(string Kind, string Id, string DisplayName);
public sealed record LockedChatParticipant(string UserId, string DisplayName);

/// <summary>
/// LatestMessageAt is null when a thread has no message time to report.
/// </summary>
public sealed record LockedChatThread(
    string ThreadId,
    string Revision,
    string Kind,
    string? CrewId,
    string? Title,
    IReadOnlyList<LockedChatParticipant> Participants,
    DateTimeOffset? LatestMessageAt,
    int UnreadCount);
