/*
 * Immutable chat message record compared by value; ETag defaults to null when not supplied.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedChatMessage(
    string MessageId,
    string ThreadId,
    string Revision,
    LockedChatParticipant Sender,
    string Text,
    IReadOnlyList<string> MentionUserIds,
    DateTimeOffset SentAt,
    string? ETag = null);
