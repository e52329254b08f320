/*
 * Declares immutable records that mirror the JSON of semantic push payloads: a fixture holds a
 * schema version and a list of deliveries, and each delivery nests a target, a deep link and a
 * journal entry. System.Text.Json builds each record through its primary constructor and uses the
 * camelCase names set per property.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Only Kind is non-nullable; the identifier fields are nullable, so the JSON may send null for any
/// of them.
/// </summary>
public sealed record SemanticPushDeepLink(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("activityId")] string? ActivityId,
    [property: JsonPropertyName("communicationId")] string? CommunicationId,
    [property: JsonPropertyName("contactId")] string? ContactId,
    [property: JsonPropertyName("conversationId")] string? ConversationId,
    [property: JsonPropertyName("folderKey")] string? FolderKey,
    [property: JsonPropertyName("mailboxId")] string? MailboxId,
    [property: JsonPropertyName("threadId")] string? ThreadId
);

public sealed record SemanticPushJournal(
    [property: JsonPropertyName("eventId")] string EventId,
    [property: JsonPropertyName("changeSequence")] long ChangeSequence
);

/// <summary>
/// OccurredAt and ExpiresAt are kept as raw strings, and nothing here parses them as times. The
/// property: target puts JsonPropertyName on the generated property, where the serializer reads it.
/// </summary>
public sealed record SemanticPushDelivery(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("capability")] string Capability,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("authorizationRevision")] long AuthorizationRevision,
    [property: JsonPropertyName("notificationId")] string NotificationId,
    [property: JsonPropertyName("notificationRevision")] long NotificationRevision,
    [property: JsonPropertyName("event")] string Event,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("collapseKey")] string CollapseKey,
    [property: JsonPropertyName("occurredAt")] string OccurredAt,
    [property: JsonPropertyName("expiresAt")] string ExpiresAt,
    [property: JsonPropertyName("target")] SemanticPushTarget Target,
    [property: JsonPropertyName("deepLink")] SemanticPushDeepLink DeepLink,
    [property: JsonPropertyName("presentationKey")] string PresentationKey,
    [property: JsonPropertyName("journal")] SemanticPushJournal Journal,
    [property: JsonPropertyName("pushId")] string PushId
);

/// <summary>
/// Exposing Deliveries as IReadOnlyList gives callers no way to add or remove entries through this
/// record.
/// </summary>
public sealed record SemanticPushFixture(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("deliveries")] IReadOnlyList<SemanticPushDelivery> Deliveries
);
