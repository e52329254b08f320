/*
 * Defines immutable records that map JSON payloads to typed values, with each property bound to a
 * camelCase JSON name by JsonPropertyName. ObjectEnvelope wraps any payload type with a success
 * flag and optional paging metadata, which is null when absent. LatestActivity nests a
 * CommunicationRoute, so the two deserialize together. Nullable properties accept JSON null or a
 * missing field; non-nullable strings are not checked for presence.
 */
using System;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

// ── Generic envelope ─────────────────────────────────────────────────────────

public sealed record ObjectEnvelope<T>(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("data")] T Data,
    [property: JsonPropertyName("meta")] PageMeta? Meta = null);

// ── Activity subject ─────────────────────────────────────────────────────────

public sealed record ActivitySubject(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("contactId")] string? ContactId,
    [property: JsonPropertyName("endpointId")] string? EndpointId,
    [property: JsonPropertyName("displayName")] string? DisplayName);

// ── Communication route response ─────────────────────────────────────────────

public sealed record CommunicationRoute(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("accountId")] string? AccountId,
    [property: JsonPropertyName("addressId")] string? AddressId,
    [property: JsonPropertyName("mailboxId")] string? MailboxId,
    [property: JsonPropertyName("displayLabel")] string? DisplayLabel,
    [property: JsonPropertyName("state")] string State);

// ── Unread ───────────────────────────────────────────────────────────────────

public sealed record LatestActivity(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("direction")] string Direction,
    [property: JsonPropertyName("occurredAt")] DateTimeOffset OccurredAt,
    [property: JsonPropertyName("safePreview")] string? SafePreview,
    [property: JsonPropertyName("route")] CommunicationRoute Route);

/// <summary>
/// The three read fields are nullable so a payload without read details still deserializes.
/// System.Text.Json fills a missing constructor parameter with its default. For example, a body
/// holding only unreadCount 3 and latestSequence 10 gives LastReadSequence, ReadByUserId and ReadAt
/// as null. A missing unreadCount becomes 0.
/// </summary>
public sealed record ConversationReadState(
    [property: JsonPropertyName("unreadCount")] int UnreadCount,
    [property: JsonPropertyName("latestSequence")] long LatestSequence,
    [property: JsonPropertyName("lastReadSequence")] long? LastReadSequence,
    [property: JsonPropertyName("readByUserId")] string? ReadByUserId,
    [property: JsonPropertyName("readAt")] DateTimeOffset? ReadAt);

// ── Routing ───────────────────────────────────────────────────────────────────

public sealed record ActivityTarget(
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("accountId")] string? AccountId,
    [property: JsonPropertyName("threadId")] string? ThreadId,
    [property: JsonPropertyName("communicationId")] string? CommunicationId);
