using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// One email thread as the mail list renders it.
/// </summary>
public sealed record EmailThreadRow(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("draftId")] string DraftId,
    [property: JsonPropertyName("mailboxId")] string MailboxId,
    [property: JsonPropertyName("contactId")] string ContactId,
    [property: JsonPropertyName("contact")] ThreadContact Contact,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("latestCommunicationId")] string LatestCommunicationId,
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("readState")] ThreadReadState ReadState,
    [property: JsonPropertyName("workState")] ThreadWorkState WorkState,
    [property: JsonPropertyName("folderRevision")] long BaseRevision,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("correspondent")] EmailCorrespondent? Correspondent = null);
