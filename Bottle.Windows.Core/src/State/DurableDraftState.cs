/*
 * Declares two immutable records that System.Text.Json serializes under fixed camelCase names, so
 * renaming a C# property leaves stored JSON readable while changing an attribute string breaks it.
 * Records compare by value, and updates are made with `with` copies.
 */
namespace Bottle.Windows.Core.State;

using System.Text.Json.Serialization;

/// <summary>
/// Holds every input for creating one draft, plus two key strings and an UpdatedAt timestamp; all
/// fields are non-nullable.
/// </summary>
public sealed record DraftCreateIntent(
    [property: JsonPropertyName("mailboxId")] string MailboxId,
    [property: JsonPropertyName("fromEndpointId")] string FromEndpointId,
    [property: JsonPropertyName("recipientAddress")] string RecipientAddress,
    [property: JsonPropertyName("toEndpointId")] string ToEndpointId,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("plainText")] string PlainText,
    [property: JsonPropertyName("resolveKey")] string ResolveKey,
    [property: JsonPropertyName("createKey")] string CreateKey,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

/// <summary>
/// Tracks one attachment's transfer for a draft. Phase is a free-form string with no enum check
/// here, and AttachmentId is the only nullable field, so it may be absent in JSON.
/// </summary>
public sealed record DraftAttachmentTransferState(
    [property: JsonPropertyName("draftId")] string DraftId,
    [property: JsonPropertyName("documentToken")] string DocumentToken,
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("declaredContentType")] string DeclaredContentType,
    [property: JsonPropertyName("sizeBytes")] long SizeBytes,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("ordinal")] int Ordinal,
    [property: JsonPropertyName("expectedDraftRevision")] long ExpectedDraftRevision,
    [property: JsonPropertyName("stageKey")] string StageKey,
    [property: JsonPropertyName("uploadKey")] string UploadKey,
    [property: JsonPropertyName("finalizeKey")] string FinalizeKey,
    [property: JsonPropertyName("removeKey")] string RemoveKey,
    [property: JsonPropertyName("attachmentId")] string? AttachmentId,
    [property: JsonPropertyName("phase")] string Phase,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);
