using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>Internal operator/admin comment staged within one mailbox-resident work surface.</summary>
public sealed record EmailInternalNote(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("threadId")] string ThreadId,
    [property: JsonPropertyName("mailboxId")] string MailboxId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("authoredByUserId")] string AuthoredByUserId,
    [property: JsonPropertyName("authoredBy")] DisplayIdentity AuthoredBy,
    [property: JsonPropertyName("plainText")] string PlainText,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

/// <summary>Request body for email pin/unpin operations on an owner-visible thread or draft.</summary>
public sealed record PinMutationRequest(
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);

/// <summary>Confirmation of a thread or draft pin mutation.</summary>
public sealed record EmailPinResult(
    [property: JsonPropertyName("threadId")] string ThreadId,
    [property: JsonPropertyName("mailboxId")] string MailboxId,
    [property: JsonPropertyName("targetKind")] string TargetKind,
    [property: JsonPropertyName("targetId")] string TargetId,
    [property: JsonPropertyName("pinned")] bool Pinned,
    [property: JsonPropertyName("pinnedByUserId")] string? PinnedByUserId,
    [property: JsonPropertyName("pinnedAt")] DateTimeOffset? PinnedAt);

/// <summary>Metadata-ready provider-neutral request to stage one owner draft attachment.</summary>
public sealed record StageDraftAttachmentRequest(
    [property: JsonPropertyName("declaredContentType")] string DeclaredContentType,
    [property: JsonPropertyName("expectedDraftRevision")] long ExpectedDraftRevision,
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("ordinal")] int Ordinal,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("sizeBytes")] long SizeBytes);

/// <summary>Request body for one plain-text internal note on a mail thread.</summary>
public sealed record CreateInternalNoteRequest(
    [property: JsonPropertyName("plainText")] string PlainText,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);
