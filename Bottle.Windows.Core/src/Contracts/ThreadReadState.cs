/*
 * Immutable snapshot of a thread's read position, mapped to camelCase JSON names through
 * System.Text.Json property attributes.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// LastReadSequence and all read-by fields are nullable, while UnreadCount and LatestSequence
/// always hold values.
/// </summary>
public sealed record ThreadReadState(
    [property: JsonPropertyName("unreadCount")] int UnreadCount,
    [property: JsonPropertyName("lastReadSequence")] long? LastReadSequence,
    [property: JsonPropertyName("latestSequence")] long LatestSequence,
    [property: JsonPropertyName("readByUserId")] string? ReadByUserId,
    [property: JsonPropertyName("readBy")] DisplayIdentity? ReadBy,
    [property: JsonPropertyName("readAt")] DateTimeOffset? ReadAt);
