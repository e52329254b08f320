/*
 * Immutable records that System.Text.Json maps to and from camelCase JSON objects. The
 * JsonPropertyName attributes fix each wire key, so renaming a C# property leaves the JSON format
 * unchanged. EmailDraft nests DraftContent for its body.
 */
namespace Bottle.Windows.Core.Contracts;

using System.Text.Json.Serialization;

public sealed record DraftContent(
    [property: JsonPropertyName("plainText")] string PlainText,
    [property: JsonPropertyName("sanitizedHtml")] string SanitizedHtml);

/// <summary>
/// Record equality compares AttachmentIds and Attachments by list reference, so two drafts holding
/// equal ids in separate lists are not equal. Attachments defaults to null, and a missing
/// "attachments" key also yields null. BaseThreadRevision is nullable, unlike Revision.
/// </summary>
public sealed record EmailDraft(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("mailboxId")] string MailboxId,
    [property: JsonPropertyName("threadId")] string ThreadId,
    [property: JsonPropertyName("ownerUserId")] string OwnerUserId,
    [property: JsonPropertyName("fromEndpointId")] string FromEndpointId,
    [property: JsonPropertyName("toEndpointId")] string ToEndpointId,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("content")] DraftContent Content,
    [property: JsonPropertyName("attachmentIds")] IReadOnlyList<string> AttachmentIds,
    [property: JsonPropertyName("signatureReference")] DraftReference? SignatureReference,
    [property: JsonPropertyName("templateReference")] DraftReference? TemplateReference,
    [property: JsonPropertyName("baseThreadRevision")] long? BaseThreadRevision,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("attachments")] IReadOnlyList<OutboundDraftAttachment>? Attachments = null);

/// <summary>
/// Kind and State are plain strings, so any value deserializes without enum validation.
/// </summary>
public sealed record SendOperation(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("communicationId")] string CommunicationId,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt);

/// <summary>
/// State is a free string here as well.
/// </summary>
public sealed record DiscardedDraft(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("threadId")] string ThreadId,
    [property: JsonPropertyName("discardedAt")] DateTimeOffset DiscardedAt);
