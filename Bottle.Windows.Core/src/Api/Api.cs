/*
 * Immutable positional records that carry an attachment's metadata, pair it with an entity tag,
 * and describe an upload request for a target channel.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Api;

public sealed record LockedAttachment(
    string AttachmentId,
    string FileName,
    string MediaType,
    long SizeBytes,
    string Sha256,
    string State);

public sealed record LockedAttachmentDocument(
    LockedAttachment Attachment,
    string ETag);

/// <summary>
/// EmailDraftId defaults to null, so a target can name only a channel.
/// </summary>
public sealed record LockedAttachmentUploadTarget(
    string Channel,
    string? EmailDraftId = null);

public sealed record LockedAttachmentUploadCreate(
    LockedAttachmentUploadTarget Target,
    string FileName,
    string MediaType,
    long SizeBytes,
    string Sha256);
