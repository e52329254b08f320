using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// A direct recipient carries UserId and no CrewId, a crew recipient the reverse; ThreadId is set
/// once a conversation with the recipient exists.
/// </summary>
public sealed record InternalChatRecipient(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("userId")] string? UserId,
    [property: JsonPropertyName("crewId")] string? CrewId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("subtitle")] string Subtitle,
    [property: JsonPropertyName("avatarUrl")] string? AvatarUrl,
    [property: JsonPropertyName("threadId")] string? ThreadId);

/// <summary>
/// Page-number paging shared by recipient and message pages; HasNextPage must equal
/// Page &lt; TotalPages.
/// </summary>
public sealed record InternalChatPagination(
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("perPage")] int PerPage,
    [property: JsonPropertyName("totalItems")] int TotalItems,
    [property: JsonPropertyName("totalPages")] int TotalPages,
    [property: JsonPropertyName("hasNextPage")] bool HasNextPage);

/// <summary>
/// A crew thread names its crew; a direct thread has none. UnreadCount is the viewer's own.
/// </summary>
public sealed record InternalChatThread(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("crewId")] string? CrewId,
    [property: JsonPropertyName("participants")] IReadOnlyList<InternalChatParticipant> Participants,
    [property: JsonPropertyName("unreadCount")] int UnreadCount);

/// <summary>
/// Presence is one of "available", "away", "busy" or "offline".
/// </summary>
public sealed record InternalChatParticipant(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("avatarUrl")] string? AvatarUrl,
    [property: JsonPropertyName("presence")] string Presence);

/// <summary>
/// The embedded Sender repeats SenderUserId; each reader appears at most once in ReadReceipts.
/// </summary>
public sealed record InternalChatMessage(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("threadId")] string ThreadId,
    [property: JsonPropertyName("senderUserId")] string SenderUserId,
    [property: JsonPropertyName("sender")] InternalChatSender Sender,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("readReceipts")] IReadOnlyList<InternalChatReadReceipt> ReadReceipts,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

public sealed record InternalChatSender(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("avatarUrl")] string? AvatarUrl);

public sealed record InternalChatReadReceipt(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("readAt")] DateTimeOffset ReadAt);

/// <summary>
/// The mark-read request has no fields: the route names the thread and the server marks every
/// message the viewer can see, so the body serializes as an empty object.
/// </summary>
public sealed record MarkInternalChatReadRequest();
