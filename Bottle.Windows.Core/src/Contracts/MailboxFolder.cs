/*
 * Holds a folder's key, display name, scope, total and unread counts as an immutable record bound
 * to fixed JSON property names.
 */
namespace Bottle.Windows.Core.Contracts;

using System.Text.Json.Serialization;

public sealed record MailboxFolder(
	[property: JsonPropertyName("key")] string Key,
	[property: JsonPropertyName("displayName")] string DisplayName,
	[property: JsonPropertyName("scope")] string Scope,
	[property: JsonPropertyName("count")] int Count,
	[property: JsonPropertyName("unreadCount")] int UnreadCount);
