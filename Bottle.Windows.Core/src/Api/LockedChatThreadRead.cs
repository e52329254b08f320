/*
 * A thread read always carries an ETag, but its read-state ETag is optional.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedChatThreadRead(
    LockedChatThread Thread,
    string ETag,
    string? ReadStateETag);

/// <summary>
/// ThroughMessageId is nullable; every other member is non-nullable.
/// </summary>
public sealed record LockedChatReadState(
    string ThreadId,
    string OwnerUserId,
    string? ThroughMessageId,
    int UnreadCount,
    DateTimeOffset ChangedAt,
    string ETag);
