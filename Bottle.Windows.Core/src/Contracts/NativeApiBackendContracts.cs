/*
 * Describes the JSON shapes exchanged with the backend for native SMS: a request to create a
 * conversation, a message record, and the delivery status nested inside each message. The
 * JsonPropertyName attributes pin each property to its camelCase wire name, so renaming a C#
 * property does not change the JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// The request carries both a ContactId and a full NativeSmsManualContact, so both are serialized
/// in the same payload.
/// </summary>
public sealed record CreateNativeSmsConversationRequest(
    [property: JsonPropertyName("numberId")] string NumberId,
    [property: JsonPropertyName("contactId")] string ContactId,
    [property: JsonPropertyName("contact")] NativeSmsManualContact Contact,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);

/// <summary>
/// CarrierTimestamp is nullable, so a JSON null or absent value deserializes to null rather than
/// failing.
/// </summary>
public sealed record NativeSmsDeliveryStatus(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("carrierId")] string CarrierId,
    [property: JsonPropertyName("carrierMessageId")] string CarrierMessageId,
    [property: JsonPropertyName("carrierTimestamp")] DateTimeOffset? CarrierTimestamp);

/// <summary>
/// Media stays as untyped JsonElement items, so its inner shape is never checked here. CreatedAt
/// and UpdatedAt are non-nullable, so a JSON null for either makes deserialization throw.
/// </summary>
public sealed record NativeSmsMessage(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("conversationId")] string ConversationId,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("destination")] string Destination,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("direction")] string Direction,
    [property: JsonPropertyName("read")] bool Read,
    [property: JsonPropertyName("readByUserId")] string ReadByUserId,
    [property: JsonPropertyName("readAt")] DateTimeOffset? ReadAt,
    [property: JsonPropertyName("sentByUserId")] string SentByUserId,
    [property: JsonPropertyName("note")] bool Note,
    [property: JsonPropertyName("draft")] bool Draft,
    [property: JsonPropertyName("call")] bool Call,
    [property: JsonPropertyName("failed")] bool Failed,
    [property: JsonPropertyName("media")] IReadOnlyList<JsonElement> Media,
    [property: JsonPropertyName("deliveryStatus")] NativeSmsDeliveryStatus DeliveryStatus,
    [property: JsonPropertyName("carrierMessageId")] string CarrierMessageId,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);
