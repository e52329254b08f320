/*
 * Records mapped to and from camelCase JSON through System.Text.Json name attributes. The thread
 * list envelope bundles rows, pagination, per-filter counts and page metadata; the search target
 * holds optional identifiers.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// The property: target is required because attributes on positional record parameters otherwise
/// apply to the constructor parameter, not the generated property.
/// </summary>
public sealed record ThreadListEnvelope(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("data")] IReadOnlyList<EmailThreadRow> Data,
    [property: JsonPropertyName("pagination")] Pagination Pagination,
    [property: JsonPropertyName("filterCounts")] ThreadFilterCounts FilterCounts,
    [property: JsonPropertyName("meta")] PageMeta Meta);

/// <summary>
/// A count missing from the JSON is left at 0.
/// </summary>
public sealed record ThreadFilterCounts(
    [property: JsonPropertyName("all")] int All,
    [property: JsonPropertyName("unread")] int Unread,
    [property: JsonPropertyName("needsReply")] int NeedsReply,
    [property: JsonPropertyName("open")] int Open,
    [property: JsonPropertyName("complete")] int Complete);

/// <summary>
/// Every identifier is nullable, so callers must null-check each one before using it.
/// </summary>
public sealed record CommunicationSearchTarget(
    [property: JsonPropertyName("webPath")] string? WebPath,
    [property: JsonPropertyName("mailboxId")] string? MailboxId,
    [property: JsonPropertyName("threadId")] string? ThreadId,
    [property: JsonPropertyName("communicationId")] string? CommunicationId,
    [property: JsonPropertyName("activityId")] string? ActivityId,
    [property: JsonPropertyName("contactId")] string? ContactId,
    [property: JsonPropertyName("folderKey")] string? FolderKey);
