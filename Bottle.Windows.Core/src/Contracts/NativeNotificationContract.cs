/*
 * Declares JSON records for a native notification: the target it refers to, plus the title and
 * body it shows.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Each attribute fixes the JSON name, so renaming a parameter leaves the wire format unchanged;
/// only MailboxId and CommunicationId are nullable.
/// </summary>
public sealed record NotificationTarget(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("webPath")] string WebPath,
    [property: JsonPropertyName("contactId")] string ContactId,
    [property: JsonPropertyName("activityId")] string ActivityId,
    [property: JsonPropertyName("mailboxId")] string? MailboxId,
    [property: JsonPropertyName("threadId")] string ThreadId,
    [property: JsonPropertyName("communicationId")] string? CommunicationId,
    [property: JsonPropertyName("folderKey")] string FolderKey);

public sealed record NotificationPresentation([property: JsonPropertyName("title")] string Title, [property: JsonPropertyName("body")] string Body);
