// Stand-in: chunked attachment uploads (/api/v2/attachment-uploads): reserve, send the bytes in
// Content-Range chunks with a Content-Digest, complete (the bytes become an attachment) or delete.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BottleServer;

internal sealed class StoredUpload
{
    public required string UploadId { get; init; }
    public required string OrganizationId { get; init; }
    public required string OwnerUserId { get; init; }
    public required string Channel { get; init; }
    public string? EmailDraftId { get; init; }
    public required string FileName { get; init; }
    public required string MediaType { get; init; }
    public required byte[] Bytes { get; init; }
    public required string DeclaredSha256 { get; init; }
    public long Accepted { get; set; }
    public string State { get; set; } = "reserved";
    public string? AttachmentId { get; set; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? AvailableAt { get; set; }
    public ulong Revision { get; set; } = 1;
}

public sealed partial class StandInState
{
    internal Dictionary<string, StoredUpload> Uploads { get; } = new(StringComparer.Ordinal);
}

internal static class Uploads
{
    private const int MaxChunkBytes = 1024 * 1024;
    private const long MaxBytes = 26_214_400;
    private static readonly Regex Range = new("^bytes ([0-9]+)-([0-9]+)/([0-9]+)$", RegexOptions.CultureInvariant);
    private static readonly Regex Sha = new("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    private static readonly Regex MediaType = new("^[a-z0-9.+-]+/[a-z0-9.+-]+$", RegexOptions.CultureInvariant);

    public static void Map(WebApplication app, StandInState state)
    {
        app.MapPost("/api/v2/attachment-uploads", (HttpContext http) => Direct.Serve(http, state, Create));
        app.MapGet("/api/v2/attachment-uploads/{uploadId}", (HttpContext http, string uploadId) => Direct.Serve(http, state, call =>
            Direct.Json(call, 200, "attachment_upload.v1", new { upload = View(Upload(call, uploadId)) }, ETag(Upload(call, uploadId)))));
        app.MapPut("/api/v2/attachment-uploads/{uploadId}/content", (HttpContext http, string uploadId) => Direct.Serve(http, state, call => PutContent(call, uploadId)));
        app.MapPost("/api/v2/attachment-uploads/{uploadId}/complete", (HttpContext http, string uploadId) => Direct.Serve(http, state, call => Complete(call, uploadId)));
        app.MapDelete("/api/v2/attachment-uploads/{uploadId}", (HttpContext http, string uploadId) => Direct.Serve(http, state, call => Delete(call, uploadId)));
    }

    private static string ETag(StoredUpload upload) => StandInState.Tag("upl", upload.UploadId, upload.Revision);

    private static object View(StoredUpload x) => new
    {
        uploadId = x.UploadId, revision = Views.Text(x.Revision), ownerUserId = x.OwnerUserId,
        target = new { channel = x.Channel, emailDraftId = x.EmailDraftId },
        fileName = x.FileName, mediaType = x.MediaType, sizeBytes = (long)x.Bytes.Length, declaredSha256 = x.DeclaredSha256,
        acceptedByteCount = x.Accepted, nextByteOffset = x.Accepted, maxChunkBytes = MaxChunkBytes, state = x.State,
        verifiedSha256 = x.AttachmentId is null ? null : x.DeclaredSha256, attachmentId = x.AttachmentId,
        createdAt = x.CreatedAt, reservationExpiresAt = x.CreatedAt.AddHours(24),
        availableAt = x.AvailableAt, unattachedExpiresAt = x.AvailableAt?.AddHours(24),
    };

    private static void RequireChannel(DirectCall call, string channel)
    {
        var session = call.Session;
        var allowed = channel switch
        {
            "sms" => session.Permissions.Contains("communications_send_sms"),
            "email" => session.Permissions.Contains("communications_send_email") && session.Capabilities.Contains("mail_compose"),
            _ => throw new LockedError(422, "validation_failed", "channel is sms or email."),
        };
        if (!allowed) throw new LockedError(403, "permission_denied", "The user may not upload for this channel.");
    }

    private static StoredUpload Upload(DirectCall call, string uploadId) =>
        call.State.Uploads.TryGetValue(uploadId, out var upload) && upload.OrganizationId == call.Session.ActiveOrganizationId && upload.OwnerUserId == call.Session.User.UserId
            ? upload : throw new LockedError(404, "resource_not_found", "No such upload.");

    private static DirectResult Create(DirectCall call)
    {
        call.RequireIdempotencyKey();
        var body = call.JsonBody();
        var target = body.GetProperty("target");
        var channel = target.GetProperty("channel").GetString() ?? "";
        RequireChannel(call, channel);
        string? draftId = target.TryGetProperty("emailDraftId", out var draft) && draft.ValueKind == JsonValueKind.String ? draft.GetString() : null;
        if (draftId is not null && (channel != "email" || !call.State.Drafts.TryGetValue(draftId, out var stored) || stored.OwnerUserId != call.Session.User.UserId))
            throw new LockedError(422, "validation_failed", "The target draft is not the user's.");
        var size = body.GetProperty("sizeBytes").GetInt64();
        var fileName = body.GetProperty("fileName").GetString() ?? "";
        var mediaType = body.GetProperty("mediaType").GetString() ?? "";
        var sha = body.GetProperty("sha256").GetString() ?? "";
        if (size is < 1 or > MaxBytes || fileName.Trim().Length == 0 || fileName.Length > 255 || !MediaType.IsMatch(mediaType) || !Sha.IsMatch(sha))
            throw new LockedError(422, "validation_failed", "The upload is not valid.");
        var upload = new StoredUpload
        {
            UploadId = StandInState.NewId("upl_"), OrganizationId = call.Session.ActiveOrganizationId!, OwnerUserId = call.Session.User.UserId,
            Channel = channel, EmailDraftId = draftId, FileName = fileName, MediaType = mediaType, Bytes = new byte[size],
            DeclaredSha256 = sha, CreatedAt = call.State.Now,
        };
        call.State.Uploads[upload.UploadId] = upload;
        return Direct.Json(call, 201, "attachment_upload_created.v1", new { upload = View(upload) }, ETag(upload));
    }

    private static DirectResult PutContent(DirectCall call, string uploadId)
    {
        call.RequireIdempotencyKey();
        var upload = Upload(call, uploadId);
        call.RequireIfMatch(ETag(upload));
        if (upload.State is not ("reserved" or "uploading")) throw new LockedError(409, "state_conflict", "The upload takes no more bytes.");
        var range = Range.Match(call.Http.Request.Headers.ContentRange.ToString());
        if (!range.Success) throw new LockedError(400, "invalid_request", "Content-Range is required.");
        var start = long.Parse(range.Groups[1].Value, CultureInfo.InvariantCulture);
        var end = long.Parse(range.Groups[2].Value, CultureInfo.InvariantCulture);
        var total = long.Parse(range.Groups[3].Value, CultureInfo.InvariantCulture);
        var chunk = call.RawBody;
        if (total != upload.Bytes.Length || start != upload.Accepted || end - start + 1 != chunk.Length || chunk.Length is 0 or > MaxChunkBytes || end >= total)
            throw new LockedError(416, "range_not_satisfiable", "The chunk does not continue the upload.");
        var digest = call.Http.Request.Headers["Content-Digest"].ToString();
        if (digest != "sha-256=:" + Convert.ToBase64String(SHA256.HashData(chunk)) + ":")
            throw new LockedError(422, "validation_failed", "Content-Digest does not match the chunk.");
        chunk.CopyTo(upload.Bytes, start);
        upload.Accepted = end + 1;
        upload.State = "uploading";
        upload.Revision++;
        return Direct.Json(call, 200, "attachment_upload_chunk_accepted.v1", new { upload = View(upload) }, ETag(upload));
    }

    private static DirectResult Complete(DirectCall call, string uploadId)
    {
        call.RequireIdempotencyKey();
        var upload = Upload(call, uploadId);
        call.RequireIfMatch(ETag(upload));
        var body = call.JsonBody();
        if (upload.Accepted != upload.Bytes.Length) throw new LockedError(409, "state_conflict", "Not every byte has arrived.");
        var actual = Convert.ToHexString(SHA256.HashData(upload.Bytes)).ToLowerInvariant();
        if (body.GetProperty("sizeBytes").GetInt64() != upload.Bytes.Length || body.GetProperty("sha256").GetString() != upload.DeclaredSha256 || actual != upload.DeclaredSha256)
            throw new LockedError(422, "validation_failed", "The bytes do not match the declared digest.");
        var attachment = call.State.StoreAttachment(upload.OrganizationId, upload.FileName, upload.MediaType, upload.Bytes);
        upload.AttachmentId = attachment.AttachmentId;
        upload.AvailableAt = call.State.Now;
        upload.State = "available";
        upload.Revision++;
        return Direct.Json(call, 202, "attachment_upload_completed.v1", new { upload = View(upload), attachment = Content.Attachment(attachment) }, ETag(upload));
    }

    private static DirectResult Delete(DirectCall call, string uploadId)
    {
        call.RequireIdempotencyKey();
        var upload = Upload(call, uploadId);
        call.RequireIfMatch(ETag(upload));
        call.State.Uploads.Remove(upload.UploadId);
        var now = call.State.Now;
        return Direct.Json(call, 200, "attachment_upload_deleted.v1", new
        {
            tombstone = new { resourceType = "attachment_upload", resourceId = upload.UploadId, deletedRevision = Views.Text(upload.Revision), deletedAt = now, expiresAt = now.AddHours(24) },
        }, null);
    }
}
