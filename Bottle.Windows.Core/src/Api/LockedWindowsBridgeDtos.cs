/*
 * Records shaped for JSON exchange of notification preferences: one carries a stored preference
 * set's identifiers, revision and update time alongside five on/off flags, and the other holds
 * only those flags. Each property is pinned to a camelCase JSON key with JsonPropertyName, so
 * renaming a C# property leaves the wire names unchanged.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Api;

public sealed record LockedNotificationPreferences(
    [property: JsonPropertyName("notificationPreferencesId")] string NotificationPreferencesId,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("ownerUserId")] string OwnerUserId,
    [property: JsonPropertyName("revision")] string Revision,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("assignments")] bool Assignments,
    [property: JsonPropertyName("deliveryFailures")] bool DeliveryFailures,
    [property: JsonPropertyName("internalChat")] bool InternalChat,
    [property: JsonPropertyName("mentions")] bool Mentions,
    [property: JsonPropertyName("newCommunications")] bool NewCommunications);

/// <summary>
/// Repeats the five flags under the same JSON keys as the full record but has no identifier, owner,
/// revision or timestamp fields, so a body built from it sends only flag values.
/// </summary>
public sealed record LockedNotificationPreferenceReplacement(
    [property: JsonPropertyName("assignments")] bool Assignments,
    [property: JsonPropertyName("deliveryFailures")] bool DeliveryFailures,
    [property: JsonPropertyName("internalChat")] bool InternalChat,
    [property: JsonPropertyName("mentions")] bool Mentions,
    [property: JsonPropertyName("newCommunications")] bool NewCommunications);
