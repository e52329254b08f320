/*
 * Immutable records for realtime message frames, each property bound by JsonPropertyName to a
 * camelCase wire field so System.Text.Json maps it whatever naming policy the serializer uses. The
 * records hold no behavior and share no state; they only give the payloads their shape.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Nothing here checks Type, so the record does not itself tell frame kinds apart. Purge and
/// EligibilityEpoch travel alongside the list of scopes they apply to.
/// </summary>
public sealed record RevokedScopeFrame(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("receiverId")] string ReceiverId,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("eligibilityEpoch")] long EligibilityEpoch,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("purge")] bool Purge,
    [property: JsonPropertyName("scopes")] IReadOnlyList<SyncScope> Scopes);

/// <summary>
/// RequestedAt is nullable, so a frame without that field still deserializes, with the value left
/// null.
/// </summary>
public sealed record RealtimeReconnectFrame(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("receiverId")] string ReceiverId,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("requestedAt")] DateTimeOffset? RequestedAt);

/// <summary>
/// Data stays a raw JsonElement, leaving its shape to whoever reads the event. If the field is
/// missing, Data is a default element whose ValueKind is Undefined. ChangeSequence and the optional
/// ids come back null when absent.
/// </summary>
public sealed record StableRealtimeEvent(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("changeSequence")] long? ChangeSequence,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("numberId")] string NumberId,
    [property: JsonPropertyName("conversationId")] string? ConversationId,
    [property: JsonPropertyName("threadId")] string? ThreadId,
    [property: JsonPropertyName("mailboxId")] string? MailboxId,
    [property: JsonPropertyName("activityConversationId")] string? ActivityConversationId,
    [property: JsonPropertyName("data")] JsonElement Data,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt);

/// <summary>
/// ExpiresAt is an absolute point in time, not a duration.
/// </summary>
public sealed record ComposePresenceComposer(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);
