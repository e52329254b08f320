/*
 * Describes one mailbox and the access flags that come with it as an immutable record, with each
 * JSON property name pinned by its attribute.
 */
namespace Bottle.Windows.Core.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// Kind, Role and Status are plain strings, so any value in the JSON is taken as is; the four
/// booleans fall back to false when absent.
/// </summary>
public sealed record Mailbox(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("organizationId")] string OrganizationId,
	[property: JsonPropertyName("accountId")] string AccountId,
	[property: JsonPropertyName("kind")] string Kind,
	[property: JsonPropertyName("displayName")] string DisplayName,
	[property: JsonPropertyName("primaryAddress")] string PrimaryAddress,
	[property: JsonPropertyName("primaryEndpointId")] string PrimaryEndpointId,
	[property: JsonPropertyName("role")] string Role,
	[property: JsonPropertyName("canRead")] bool CanRead,
	[property: JsonPropertyName("canSend")] bool CanSend,
	[property: JsonPropertyName("canSendAs")] bool CanSendAs,
	[property: JsonPropertyName("notificationEligible")] bool NotificationEligible,
	[property: JsonPropertyName("status")] string Status);
