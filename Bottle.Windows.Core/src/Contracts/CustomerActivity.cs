/*
 * Carries one customer activity entry as an immutable record. Each property's JSON name is fixed
 * by its attribute, so the wire names stay camelCase whatever naming policy the serializer options
 * set.
 */
namespace Bottle.Windows.Core.Contracts;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Source and ReplyTarget are kept as raw JsonElement values, so their shape is never bound to a
/// type here; only ReplyTarget is nullable, and it reads as null when the JSON omits it.
/// </summary>
public sealed record CustomerActivity(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("organizationId")] string OrganizationId,
	[property: JsonPropertyName("contactId")] string ContactId,
	[property: JsonPropertyName("communicationId")] string CommunicationId,
	[property: JsonPropertyName("channel")] string Channel,
	[property: JsonPropertyName("kind")] string Kind,
	[property: JsonPropertyName("direction")] string Direction,
	[property: JsonPropertyName("occurredAt")] DateTimeOffset OccurredAt,
	[property: JsonPropertyName("safePreview")] string SafePreview,
	[property: JsonPropertyName("subject")] string Subject,
	[property: JsonPropertyName("route")] CommunicationRoute Route,
	[property: JsonPropertyName("summary")] ActivitySummary Summary,
	[property: JsonPropertyName("source")] JsonElement Source,
	[property: JsonPropertyName("replyTarget")] JsonElement? ReplyTarget,
	[property: JsonPropertyName("readState")] ActivityReadState ReadState);
