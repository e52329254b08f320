/*
 * Holds one communication search hit as an immutable record whose properties System.Text.Json
 * reads and writes under fixed camelCase field names.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property rather than on the
/// constructor parameter. When deserializing, System.Text.Json fills each constructor parameter
/// from the JSON field named on its matching property, so changing an attribute changes which field
/// supplies that value.
/// </summary>
public sealed record CommunicationSearchResult(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("resultType")] string ResultType,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("direction")] string Direction,
    [property: JsonPropertyName("communicationId")] string CommunicationId,
    [property: JsonPropertyName("mailboxId")] string MailboxId,
    [property: JsonPropertyName("threadId")] string ThreadId,
    [property: JsonPropertyName("contactId")] string ContactId,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("safeSnippet")] string SafeSnippet,
    [property: JsonPropertyName("safePreview")] string SafePreview,
    [property: JsonPropertyName("occurredAt")] DateTimeOffset OccurredAt,
    [property: JsonPropertyName("unread")] bool Unread,
    [property: JsonPropertyName("needsReply")] bool NeedsReply,
    [property: JsonPropertyName("folderKey")] string FolderKey,
    [property: JsonPropertyName("webPath")] string WebPath,
    [property: JsonPropertyName("target")] CommunicationSearchTarget Target);
