using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// One notification-center entry. State is "read" or "unread" and ReadAt is present exactly when
/// the entry is read; NotificationCenterContract.Validate enforces both.
/// </summary>
public sealed record NotificationCenterItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("occurredAt")] DateTimeOffset OccurredAt,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("readAt")] DateTimeOffset? ReadAt,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("target")] NotificationTarget Target,
    [property: JsonPropertyName("presentation")] NotificationPresentation Presentation);

/// <summary>
/// A null AccountId means the preference covers every authorized account of the channel.
/// </summary>
public sealed record NotificationPreference(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("accountId")] string? AccountId,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("suppressUntil")] DateTimeOffset? SuppressUntil,
    [property: JsonPropertyName("revision")] long Revision);

/// <summary>
/// One row of a full preference replacement; channel plus account identifies the row, so a
/// request may hold each pair once.
/// </summary>
public sealed record ReplaceNotificationPreference(
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("accountId")] string? AccountId,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("suppressUntil")] DateTimeOffset? SuppressUntil);

public sealed record NotificationCount([property: JsonPropertyName("unreadCount")] int UnreadCount);

/// <summary>
/// Where an accepted notification leads inside its organization: the identifiers copied from its
/// validated target, any of which may be absent for a given channel.
/// </summary>
public sealed record NativeNotificationRoute(
    string NotificationId,
    string OrganizationId,
    string? ContactId,
    string? ActivityId,
    string? MailboxId,
    string? ThreadId,
    string? CommunicationId,
    string? FolderKey);
