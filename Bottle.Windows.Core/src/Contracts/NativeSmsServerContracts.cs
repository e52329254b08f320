/*
 * Records that System.Text.Json maps to and from a native SMS server's JSON, with each property
 * bound to its camelCase key by JsonPropertyName. Single conversations arrive wrapped as success
 * plus data.conversation, while lists arrive as a page of items alongside pagination counts.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// LastMessageAt is nullable, so a JSON null is accepted when a conversation has no messages yet.
/// </summary>
public sealed record NativeSmsConversation(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("numberId")] string NumberId,
    [property: JsonPropertyName("contactId")] string ContactId,
    [property: JsonPropertyName("contact")] NativeSmsContact Contact,
    [property: JsonPropertyName("number")] NativeSmsNumber Number,
    [property: JsonPropertyName("unreadCount")] int UnreadCount,
    [property: JsonPropertyName("archived")] bool Archived,
    [property: JsonPropertyName("spam")] bool Spam,
    [property: JsonPropertyName("pinned")] bool Pinned,
    [property: JsonPropertyName("lastMessageAt")] DateTimeOffset? LastMessageAt,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

public sealed record NativeSmsPagination(
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("perPage")] int PerPage,
    [property: JsonPropertyName("totalItems")] int TotalItems,
    [property: JsonPropertyName("totalPages")] int TotalPages,
    [property: JsonPropertyName("hasNextPage")] bool HasNextPage)
{
    /// <summary>
    /// Shared single-page value: page 1 of 1, one item per page, one item in total, and no next
    /// page.
    /// </summary>
    internal static NativeSmsPagination One { get; } = new(1, 1, 1, 1, false);
}

/// <summary>
/// Generic page shape that any item type can reuse, with items under data and counts under
/// pagination.
/// </summary>
public sealed record NativeSmsPage<T>(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("data")] IReadOnlyList<T> Data,
    [property: JsonPropertyName("pagination")] NativeSmsPagination Pagination);

public sealed record NativeSmsConversationData(
    [property: JsonPropertyName("conversation")] NativeSmsConversation Conversation);

public sealed record NativeSmsConversationEnvelope(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("data")] NativeSmsConversationData Data);

/// <summary>
/// Only the phone number is required, and a null name is allowed.
/// </summary>
public sealed record NativeSmsManualContact(
    [property: JsonPropertyName("phoneNumber")] string PhoneNumber,
    [property: JsonPropertyName("name")] string? Name);
