/*
 * Immutable records that hold the state of a locked attachment upload, either alone with an ETag
 * or, on completion, together with the resulting attachment and an ETag.
 */
using System.Text.Json;

namespace Bottle.Windows.Core.Api;

public sealed record LockedAttachmentUpload(
    string UploadId,
    string Revision,
    string OwnerUserId,
    LockedAttachmentUploadTarget Target,
    string FileName,
    string MediaType,
    long SizeBytes,
    string DeclaredSha256,
    long AcceptedByteCount,
    long NextByteOffset,
    int MaxChunkBytes,
    string State,
    string? VerifiedSha256,
    string? AttachmentId,
    DateTimeOffset CreatedAt,
    DateTimeOffset ReservationExpiresAt,
    DateTimeOffset? AvailableAt,
    DateTimeOffset? UnattachedExpiresAt);

public sealed record LockedAttachmentUploadDocument(
    LockedAttachmentUpload Upload,
    string ETag);

/// <summary>
/// Unlike the document record, this one also carries the LockedAttachment that goes with the
/// upload.
/// </summary>
public sealed record LockedAttachmentUploadCompletion(
    LockedAttachmentUpload Upload,
    LockedAttachment Attachment,
    string ETag);
