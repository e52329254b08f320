/*
 * Client for an attachment HTTP API that downloads stored attachments and drives chunked uploads
 * through create, put-chunk, complete and delete. Each public method checks the caller's
 * organization context and permissions, validates its inputs, then calls SendAsync. SendAsync
 * authorizes the request, attaches headers, applies the optional network-readiness gate and turns
 * every status of 400 or above into an exception. JSON replies pass through JsonResponseAsync,
 * which checks status, content type, size, schema, organization and authorization revision before
 * the Validate overloads check the returned records. Uploads run in order: each call takes the
 * strong ETag from the previous document as If-Match, and transport failures on mutations become
 * LockedOutcomeUnknownException carrying the idempotency key so the caller can replay. Downloads
 * return the live response stream wrapped in BoundedReadStream, which enforces the declared length
 * and, for whole-file reads, the SHA-256 digest.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// Instance state is only the HttpClient and the optional readiness delegate; every helper and
/// validator is static, so calls share no per-request fields.
/// </summary>
public sealed class LockedAttachmentService
{
    /// <summary>
    /// 26,214,400 is 25 × 1024 × 1024 bytes. The cap applies to attachment records, upload requests
    /// and upload records, and to the Content-Length of download responses, partial ones included.
    /// </summary>
    public const long MaximumAttachmentBytes = 26_214_400;
    /// <summary>
    /// 8 MiB per uploaded chunk; a server-reported MaxChunkBytes must also fall between 65536 and
    /// this value.
    /// </summary>
    public const int MaximumChunkBytes = 8 * 1024 * 1024;
    private readonly HttpClient _client;
    /// <summary>
    /// When present and returning false, SendAsync throws IOException before sending; on mutations
    /// OutcomeUnknown treats that IOException as an unknown outcome.
    /// </summary>
    private readonly Func<bool>? _networkReady;

    public LockedAttachmentService(HttpClient client, Func<bool>? networkReady = null)
    {
        var origin = client.BaseAddress;
        if (origin is null || origin.UserInfo.Length != 0 ||
            origin.Scheme != Uri.UriSchemeHttps && !(origin.Scheme == Uri.UriSchemeHttp && origin.IsLoopback))
        {
            throw new InvalidOperationException("Product API origin must be HTTPS or loopback HTTP.");
        }
        _client = client;
        _networkReady = networkReady;
    }

    public async Task<LockedAttachmentDocument> ReadAsync(
        LockedOrganizationContext context,
        string attachmentId,
        CancellationToken cancellationToken)
    {
        // Reading metadata needs both read and content-disclosure permissions, which is stricter
        // than the three alternative routes allowed for downloading content.
        RequireDisclose(context);
        using var response = await SendAsync(
            context,
            HttpMethod.Get,
            $"/api/v2/attachments/{Segment(attachmentId)}",
            null,
            null,
            cancellationToken,
            contentType: "application/json");
        var envelope = await JsonResponseAsync<AttachmentEnvelope>(
            response,
            "attachment.v1",
            context,
            cancellationToken);
        // Pinning the returned id to the requested one rejects a reply describing a different
        // attachment.
        Validate(envelope.Data.Attachment, attachmentId);
        // Returned documents pair the record with a strong ETag; a missing or weak ETag fails the
        // whole read.
        return new(envelope.Data.Attachment, RequireStrongETag(response.Headers.ETag?.ToString()));
    }

    public async Task<LockedAttachmentContent> ReadContentAsync(
        LockedOrganizationContext context,
        LockedAttachment attachment,
        LockedAttachmentByteRange? range,
        CancellationToken cancellationToken)
    {
        // Any one of three permission routes is enough, so a user who can send SMS or compose
        // email can fetch content without disclosure rights.
        RequireContentAuthority(context);
        // Passing the record's own id checks only its shape, not its identity.
        Validate(attachment, attachment.AttachmentId);
        if (attachment.State != "available")
        {
            throw new ContractViolationException("Only an available attachment can be downloaded.");
        }
        // Four rejections: both bounds null, a negative start, a suffix form (no start) whose end
        // is not positive, and a closed range ending before it starts. For example Start 100/End
        // 50 fails, Start null/End 500 passes, and Start 10/End null passes.
        if (range is { Start: null, End: null } ||
            range?.Start is < 0 ||
            range is { Start: null, End: <= 0 } ||
            range is { Start: not null, End: not null } && range.End < range.Start)
        {
            throw new ContractViolationException("Attachment byte range is invalid.");
        }
        // The header value is whatever the range's ToString produces; SendAsync places Range among
        // the request headers.
        Dictionary<string, string>? headers = range is null ? null
            : new() { ["Range"] = range.ToString() };
        // No using here because the response must stay open for the returned stream.
        // ResponseHeadersRead means the body is not buffered, so every header check below runs
        // before any content is read.
        var response = await SendAsync(
            context,
            HttpMethod.Get,
            $"/api/v2/attachments/{Segment(attachment.AttachmentId)}/content",
            headers,
            null,
            cancellationToken,
            HttpCompletionOption.ResponseHeadersRead,
            contentType: "application/json");
        // Any throw before the return disposes the response in the catch below, because nothing
        // else owns it yet.
        try
        {
            // Permitted success statuses are 200 or 206; unexpected success statuses are rejected.
            if (response.StatusCode is not HttpStatusCode.OK and not HttpStatusCode.PartialContent)
            {
                await ThrowErrorAsync(response, cancellationToken);
            }
            // A whole-file read must get 200 and a ranged read must get 206. A ranged request
            // answered with a full 200 body, or the reverse, is rejected.
            if (range is null != (response.StatusCode == HttpStatusCode.OK))
            {
                throw new ContractViolationException("Attachment range response status is inconsistent.");
            }
            // BoundedReadStream depends on an exact length, so a chunked response without
            // Content-Length is refused.
            if (response.Content.Headers.ContentLength is not { } length)
            {
                throw new ContractViolationException("Attachment Content-Length is required.");
            }
            if (length is < 0 or > MaximumAttachmentBytes)
            {
                throw new ContractViolationException("Attachment response exceeds the locked byte bound.");
            }
            var type = response.Content.Headers.ContentType?.MediaType;
            // MediaType excludes parameters such as charset, so it is matched against the same
            // pattern and 127-character limit as attachment records.
            if (type is null || type.Length > 127 || !MediaType.IsMatch(type))
            {
                throw new ContractViolationException("Attachment response media type is unsafe.");
            }
            // Only whole-file reads compare length with SizeBytes. A ranged read's length is the
            // slice size, so only the media type is compared there.
            if (type != attachment.MediaType || (range is null && length != attachment.SizeBytes))
            {
                throw new ContractViolationException("Attachment response metadata changed.");
            }
            var disposition = response.Content.Headers.ContentDisposition?.ToString();
            // The formatted header must begin with "attachment;". An inline disposition, or a bare
            // "attachment" with no parameters, fails.
            if (disposition is null || !disposition.StartsWith("attachment;", StringComparison.OrdinalIgnoreCase))
            {
                throw new ContractViolationException("Attachment response is not forced-download content.");
            }
            // Both Cache-Control no-store and an X-Content-Type-Options value of nosniff
            // (case-insensitive) must be present.
            if (response.Headers.CacheControl?.NoStore != true ||
                !response.Headers.TryGetValues("X-Content-Type-Options", out var sniffing) ||
                !sniffing.Contains("nosniff", StringComparer.OrdinalIgnoreCase))
            {
                throw new ContractViolationException("Attachment response security headers are invalid.");
            }
            var returnedRange = response.Content.Headers.ContentRange?.ToString();
            // For ranged reads the header must have the form "bytes first-last/total", for example
            // "bytes 0-499/1234".
            if (range is not null && (returnedRange is null || !ContentRange.IsMatch(returnedRange)))
            {
                throw new ContractViolationException("Attachment Content-Range is invalid.");
            }
            // A digest is only expected for whole-file reads, because the stored SHA-256 covers
            // the whole file; ranged slices are checked for length alone.
            var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // The response goes into the result together with its wrapped stream, so it is left
            // undisposed on success.
            return new(
                response,
                new BoundedReadStream(stream, length, range is null ? attachment.Sha256 : null),
                length,
                type,
                disposition,
                returnedRange);
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    public async Task<LockedAttachmentUploadDocument> CreateUploadAsync(
        LockedOrganizationContext context,
        LockedAttachmentUploadCreate request,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        // Authority is checked against the channel of the requested target before the request body
        // is validated.
        RequireUploadAuthority(context, request.Target.Channel);
        Validate(request);
        // Only transport failures and timeouts, as judged by OutcomeUnknown, are rewrapped;
        // contract, session and server-error exceptions propagate unchanged.
        try
        {
            using var response = await SendAsync(
                context,
                HttpMethod.Post,
                "/api/v2/attachment-uploads",
                MutationHeaders(idempotencyKey),
                JsonBody(request),
                cancellationToken);
            var envelope = await JsonResponseAsync<UploadEnvelope>(
                response,
                "attachment_upload_created.v1",
                context,
                cancellationToken);
            // Passing request.Target makes the server echo the exact target; Validate also
            // requires the owner to be the context's user.
            Validate(envelope.Data.Upload, context, request.Target);
            return new(envelope.Data.Upload, RequireStrongETag(response.Headers.ETag?.ToString()));
        }
        catch (Exception error) when (OutcomeUnknown(error, cancellationToken))
        {
            // No upload id exists yet, so the record carries the channel, the idempotency key and
            // a null ETag for replay.
            throw new LockedOutcomeUnknownException(
                new("attachment.upload.create", request.Target.Channel, idempotencyKey, null),
                error);
        }
    }
    public async Task<LockedAttachmentUploadDocument> ReadUploadAsync(
        LockedOrganizationContext context,
        string uploadId,
        string channel,
        CancellationToken cancellationToken)
    {
        // With no prior document, the caller supplies the channel for the permission check, and
        // the reply must match it below.
        RequireUploadAuthority(context, channel);
        using var response = await SendAsync(
            context,
            HttpMethod.Get,
            $"/api/v2/attachment-uploads/{Segment(uploadId)}",
            null,
            null,
            cancellationToken,
            contentType: "application/json");
        var envelope = await JsonResponseAsync<UploadEnvelope>(
            response,
            "attachment_upload.v1",
            context,
            cancellationToken);
        // The target is not pinned here; the upload id and channel are compared explicitly
        // instead.
        Validate(envelope.Data.Upload, context, null);
        if (envelope.Data.Upload.UploadId != uploadId ||
            envelope.Data.Upload.Target.Channel != channel)
        {
            throw new ContractViolationException("Attachment upload identity or channel changed.");
        }
        return new(envelope.Data.Upload, RequireStrongETag(response.Headers.ETag?.ToString()));
    }

    public async Task<LockedAttachmentUploadDocument> PutContentAsync(
        LockedOrganizationContext context,
        LockedAttachmentUpload current,
        string etag,
        ReadOnlyMemory<byte> bytes,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        RequireUploadAuthority(context, current.Target.Channel);
        Validate(current, context, null);
        // The validated ETag is reused as If-Match and stored in any outcome-unknown record.
        etag = RequireStrongETag(etag);
        RequireKey(idempotencyKey);
        // The chunk must be non-empty, within both the server's MaxChunkBytes and the local cap,
        // and fit the file. Offset + length ≤ SizeBytes is written as a subtraction, so with size
        // 100 and offset 90, a 10-byte chunk passes (90 > 90 is false) and an 11-byte chunk fails
        // (90 > 89).
        if (bytes.Length is 0 || bytes.Length > current.MaxChunkBytes ||
            bytes.Length > MaximumChunkBytes ||
            current.NextByteOffset > current.SizeBytes - bytes.Length)
        {
            throw new ContractViolationException("Attachment chunk violates the locked size or progress bound.");
        }
        // The range end is inclusive, so offset 0 with 65536 bytes gives end 65535.
        var end = current.NextByteOffset + bytes.Length - 1;
        // The digest covers only this chunk. It is base64 rather than the hex used for whole-file
        // digests, and it is wrapped in colons in the header below.
        var digest = Convert.ToBase64String(SHA256.HashData(bytes.Span));
        var headers = MutationHeaders(idempotencyKey, etag);
        // Example: a 65536-byte first chunk of a 200000-byte file sends "bytes 0-65535/200000".
        headers["Content-Range"] = $"bytes {current.NextByteOffset}-{end}/{current.SizeBytes}";
        // SendAsync parses this value and throws unless it equals the body's length exactly.
        headers["Content-Length"] = bytes.Length.ToString(CultureInfo.InvariantCulture);
        headers["Content-Digest"] = $"sha-256=:{digest}:";
        try
        {
            using var response = await SendAsync(
                context,
                HttpMethod.Put,
                $"/api/v2/attachment-uploads/{Segment(current.UploadId)}/content",
                headers,
                bytes.ToArray(),
                cancellationToken,
                contentType: "application/octet-stream");
            var envelope = await JsonResponseAsync<UploadEnvelope>(
                response,
                "attachment_upload_chunk_accepted.v1",
                context,
                cancellationToken);
            Validate(envelope.Data.Upload, context, current.Target);
            // The receipt must report accepted bytes equal to end + 1, for example 65536 after the
            // first chunk above. Because Validate also forces NextByteOffset to equal
            // AcceptedByteCount, the returned document carries the correct offset for the next
            // chunk.
            if (envelope.Data.Upload.UploadId != current.UploadId ||
                envelope.Data.Upload.AcceptedByteCount != end + 1)
            {
                throw new ContractViolationException("Attachment chunk receipt is inconsistent.");
            }
            // The new ETag must be the If-Match for the next PutContentAsync or
            // CompleteUploadAsync.
            return new(envelope.Data.Upload, RequireStrongETag(response.Headers.ETag?.ToString()));
        }
        catch (Exception error) when (OutcomeUnknown(error, cancellationToken))
        {
            throw new LockedOutcomeUnknownException(
                new("attachment.upload.content.put", current.UploadId, idempotencyKey, etag),
                error);
        }
    }

    public async Task<LockedAttachmentUploadCompletion> CompleteUploadAsync(
        LockedOrganizationContext context,
        LockedAttachmentUpload current,
        string etag,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        RequireUploadAuthority(context, current.Target.Channel);
        Validate(current, context, null);
        // Completion is judged from the caller's document, so it must be the latest one returned
        // by PutContentAsync.
        if (current.AcceptedByteCount != current.SizeBytes)
        {
            throw new ContractViolationException("An incomplete attachment upload cannot be completed.");
        }
        etag = RequireStrongETag(etag);
        RequireKey(idempotencyKey);
        try
        {
            using var response = await SendAsync(
                context,
                HttpMethod.Post,
                $"/api/v2/attachment-uploads/{Segment(current.UploadId)}/complete",
                MutationHeaders(idempotencyKey, etag),
                JsonBody(new { sizeBytes = current.SizeBytes, sha256 = current.DeclaredSha256 }),
                cancellationToken);
            var envelope = await JsonResponseAsync<CompletionEnvelope>(
                response,
                "attachment_upload_completed.v1",
                context,
                cancellationToken);
            Validate(envelope.Data.Upload, context, current.Target);
            // The attachment record is checked against the id the upload reports, then
            // cross-checked below.
            Validate(envelope.Data.Attachment, envelope.Data.Upload.AttachmentId);
            if (envelope.Data.Upload.UploadId != current.UploadId ||
                envelope.Data.Upload.AttachmentId != envelope.Data.Attachment.AttachmentId ||
                envelope.Data.Upload.VerifiedSha256 != current.DeclaredSha256)
            {
                throw new ContractViolationException("Attachment completion receipt is inconsistent.");
            }
            return new(
                envelope.Data.Upload,
                envelope.Data.Attachment,
                RequireStrongETag(response.Headers.ETag?.ToString()));
        }
        catch (Exception error) when (OutcomeUnknown(error, cancellationToken))
        {
            throw new LockedOutcomeUnknownException(
                new("attachment.upload.complete", current.UploadId, idempotencyKey, etag),
                error);
        }
    }

    public async Task<LockedAttachmentUploadTombstone> DeleteUploadAsync(
        LockedOrganizationContext context,
        LockedAttachmentUpload current,
        string etag,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        RequireUploadAuthority(context, current.Target.Channel);
        Validate(current, context, null);
        etag = RequireStrongETag(etag);
        RequireKey(idempotencyKey);
        try
        {
            using var response = await SendAsync(
                context,
                HttpMethod.Delete,
                $"/api/v2/attachment-uploads/{Segment(current.UploadId)}",
                MutationHeaders(idempotencyKey, etag),
                null,
                cancellationToken,
                contentType: "application/json");
            var envelope = await JsonResponseAsync<TombstoneEnvelope>(
                response,
                "attachment_upload_deleted.v1",
                context,
                cancellationToken);
            var data = envelope.Data.Tombstone;
            // The tombstone must name this upload and the revision the caller held. DeletedAt must
            // be set, and ExpiresAt must be exactly 24 hours after DeletedAt.
            if (data.ResourceType != "attachment_upload" || data.ResourceId != current.UploadId ||
                data.DeletedRevision != current.Revision || data.DeletedAt == default ||
                data.ExpiresAt - data.DeletedAt != TimeSpan.FromHours(24))
            {
                throw new ContractViolationException("Attachment upload tombstone is inconsistent.");
            }
            return data;
        }
        catch (Exception error) when (OutcomeUnknown(error, cancellationToken))
        {
            throw new LockedOutcomeUnknownException(
                new("attachment.upload.delete", current.UploadId, idempotencyKey, etag),
                error);
        }
    }

    /// <summary>
    /// Returns any status below 400 without judging it; callers check the exact success status.
    /// Throws on bad headers, a failed readiness gate, or an error status, and disposes the
    /// response on the error path.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        LockedOrganizationContext context,
        HttpMethod method,
        string route,
        IReadOnlyDictionary<string, string>? headers,
        byte[]? body,
        CancellationToken token,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead,
        string contentType = "application/json")
    {
        // Every request rechecks the context, so an expired context stops even a call that passed
        // an earlier check.
        RequireContext(context);
        // Disposing the request also disposes its content; the returned response does not depend
        // on it.
        using var request = new HttpRequestMessage(method, route);
        context.Bearer.Authorize(request);
        // no-store is also sent on the request itself, not only demanded of responses.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        }
        // Content-Length must be plain digits (NumberStyles.None allows no sign or spaces), and it
        // must equal the body length. Content-Range and Content-Digest are content headers, so
        // they fail when there is no body. Every other name goes onto the request headers.
        foreach (var header in headers ?? new Dictionary<string, string>())
        {
            if (header.Key == "Content-Length")
            {
                if (request.Content is not null && long.TryParse(
                        header.Value,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out var exactLength) &&
                    exactLength == body?.Length)
                {
                    request.Content.Headers.ContentLength = exactLength;
                    continue;
                }
                throw new ContractViolationException("Attachment Content-Length is invalid.");
            }
            if ((header.Key == "Content-Range" || header.Key == "Content-Digest"
                    ? request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value) != true
                    : !request.Headers.TryAddWithoutValidation(header.Key, header.Value)))
            {
                throw new ContractViolationException($"Attachment {header.Key} is invalid.");
            }
        }
        // The gate is consulted last, after the request is fully built; a null delegate means no
        // gate.
        if (_networkReady?.Invoke() == false)
        {
            throw new IOException("A current live attachment admission is required.");
        }
        var response = await _client.SendAsync(request, completion, token);
        // ThrowErrorAsync always throws, so this branch never returns; the response is disposed
        // before the exception leaves.
        if ((int)response.StatusCode >= 400)
        {
            try
            {
                await ThrowErrorAsync(response, token);
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }
        return response;
    }

    private static async Task<T> JsonResponseAsync<T>(
        HttpResponseMessage response,
        string schema,
        LockedOrganizationContext context,
        CancellationToken token) where T : ScopedEnvelope
    {
        // Creation expects 201 and completion expects 202; every other schema, such as
        // "attachment_upload_chunk_accepted.v1", expects 200.
        HttpStatusCode expected = schema switch
        {
            "attachment_upload_created.v1" => HttpStatusCode.Created,
            "attachment_upload_completed.v1" => HttpStatusCode.Accepted,
            _ => HttpStatusCode.OK
        };
        if (response.StatusCode != expected)
        {
            throw new ContractViolationException("Attachment success status is invalid.");
        }
        // The formatted header is compared as an exact string, so a missing charset or a
        // differently written one fails.
        if (response.Content.Headers.ContentType?.ToString() != "application/json; charset=utf-8")
        {
            throw new ContractViolationException("Attachment JSON content type is invalid.");
        }
        // The 4 MiB limit is applied after the body has been buffered.
        var bytes = await response.Content.ReadAsByteArrayAsync(token);
        if (bytes.Length > 4 * 1024 * 1024)
        {
            throw new ContractViolationException("Attachment JSON response is too large.");
        }
        // Unknown JSON properties raise JsonException under the options below. A literal null body
        // deserializes to null and becomes the "absent" violation.
        var envelope = JsonSerializer.Deserialize<T>(bytes, JsonOptions) ??
            throw new ContractViolationException("Attachment response is absent.");
        // The revision is compared as an invariant decimal string, so revision 42 must arrive as
        // "42". A mismatch is treated as a session problem rather than a contract violation.
        if (!envelope.Success || envelope.Meta.Schema != schema ||
            envelope.Meta.OrganizationId != context.OrganizationId ||
            envelope.Meta.AuthorizationRevision != context.AuthorizationRevision.ToString(CultureInfo.InvariantCulture))
        {
            throw new SessionGateException("Stale or cross-Organization attachment response was rejected.");
        }
        return envelope;
    }

    /// <summary>
    /// Always throws. LockedOperationException raised inside the try is not a JsonException, so it
    /// passes the catch untouched; only unparsable JSON becomes a contract violation.
    /// </summary>
    private static async Task ThrowErrorAsync(HttpResponseMessage response, CancellationToken token)
    {
        var bytes = await response.Content.ReadAsByteArrayAsync(token);
        if (bytes.Length > 1024 * 1024)
        {
            throw new ContractViolationException("Attachment error response is too large.");
        }
        try
        {
            var envelope = JsonSerializer.Deserialize<ErrorEnvelope>(bytes, JsonOptions);
            throw new LockedOperationException(
                response.StatusCode,
                new(envelope.Error.Code, envelope.Error.Message, envelope.Error.Retryable, envelope.Error.Details), null);
        }
        catch (JsonException)
        {
            throw new ContractViolationException("Attachment error response is invalid.");
        }
    }

    /// <summary>
    /// A null expectedId skips the identity check. SizeBytes may be 0 here, whereas upload requests
    /// and upload records need at least 1.
    /// </summary>
    private static void Validate(LockedAttachment value, string? expectedId)
    {
        if (!ValidId(value.AttachmentId) ||
            expectedId is not null && value.AttachmentId != expectedId ||
            string.IsNullOrWhiteSpace(value.FileName) || value.FileName.Length > 255 ||
            !MediaType.IsMatch(value.MediaType) ||
            value.MediaType.Length > 127 ||
            value.SizeBytes is < 0 or > MaximumAttachmentBytes ||
            !Sha256.IsMatch(value.Sha256) ||
            value.State is not ("scanning" or "available" or "quarantined" or "rejected"))
        {
            throw new ContractViolationException("Attachment DTO is invalid.");
        }
    }

    /// <summary>
    /// Rules for a new upload: a valid target, a file name of 1–255 non-blank characters, a
    /// lowercase media type, a size from 1 byte up to the cap, and a 64-character lowercase hex
    /// SHA-256.
    /// </summary>
    private static void Validate(LockedAttachmentUploadCreate value)
    {
        ValidateTarget(value.Target);
        if (string.IsNullOrWhiteSpace(value.FileName) || value.FileName.Length > 255 ||
            !MediaType.IsMatch(value.MediaType) ||
            value.MediaType.Length > 127 ||
            value.SizeBytes is < 1 or > MaximumAttachmentBytes ||
            !Sha256.IsMatch(value.Sha256))
        {
            throw new ContractViolationException("Attachment upload request is invalid.");
        }
    }

    /// <summary>
    /// Besides shape, it enforces ownership by the context user, a positive decimal Revision,
    /// NextByteOffset equal to AcceptedByteCount within 0..SizeBytes, a chunk limit of 65536–8 MiB,
    /// and a reservation lasting exactly 24 hours.
    /// </summary>
    private static void Validate(LockedAttachmentUpload value, LockedOrganizationContext context,
        LockedAttachmentUploadTarget? expectedTarget)
    {
        ValidateTarget(value.Target);
        if (!ValidId(value.UploadId) || value.OwnerUserId != context.UserId ||
            expectedTarget is not null && value.Target != expectedTarget ||
            !ulong.TryParse(value.Revision, NumberStyles.None, CultureInfo.InvariantCulture, out var revision) ||
            revision == 0 ||
            string.IsNullOrWhiteSpace(value.FileName) || value.FileName.Length > 255 ||
            !MediaType.IsMatch(value.MediaType) ||
            value.SizeBytes is < 1 or > MaximumAttachmentBytes ||
            !Sha256.IsMatch(value.DeclaredSha256) ||
            value.AcceptedByteCount != value.NextByteOffset ||
            value.AcceptedByteCount < 0 || value.AcceptedByteCount > value.SizeBytes ||
            value.MaxChunkBytes is < 65536 or > MaximumChunkBytes ||
            value.ReservationExpiresAt - value.CreatedAt != TimeSpan.FromHours(24) ||
            value.State is not ("reserved" or "uploaded" or "scanning" or "rejected" or
                "uploading" or "available" or "cancelled" or "quarantined" or "expired"))
        {
            throw new ContractViolationException("Attachment upload DTO is invalid.");
        }
        // True only when none of the four verification and availability fields is set.
        var unverified = value.VerifiedSha256 is null && value.AttachmentId is null &&
            value.AvailableAt is null && value.UnattachedExpiresAt is null;
        // Reserved and uploading uploads must not yet carry any verification result.
        if (value.State is "reserved" or "uploading" && !unverified)
        {
            throw new ContractViolationException("Attachment upload verification state is inconsistent.");
        }
        // Uploaded and scanning states need a verified digest equal to the declared one and a
        // valid attachment id, but no availability timestamps yet.
        if (value.State is "uploaded" or "scanning" &&
            (value.VerifiedSha256 != value.DeclaredSha256 || !ValidId(value.AttachmentId) ||
             value.AvailableAt is not null || value.UnattachedExpiresAt is not null))
        {
            throw new ContractViolationException("Attachment upload scanning state is inconsistent.");
        }
        // In every state, a present verified digest must equal the declared one and come with a
        // valid attachment id.
        if (value.VerifiedSha256 is not null &&
            (value.VerifiedSha256 != value.DeclaredSha256 || !ValidId(value.AttachmentId)))
        {
            throw new ContractViolationException("Attachment upload digest or attachment identity is inconsistent.");
        }
        // With UnattachedExpiresAt null, the lifted subtraction yields null, which never equals 24
        // hours, so an available upload needs both timestamps exactly 24 hours apart.
        if (value.State == "available" &&
            (!value.AvailableAt.HasValue ||
                value.UnattachedExpiresAt - value.AvailableAt != TimeSpan.FromHours(24)))
        {
            throw new ContractViolationException("Available attachment expiry is inconsistent.");
        }
    }

    private static void ValidateTarget(LockedAttachmentUploadTarget target)
    {
        // An SMS target must have no draft id. An email target may omit the draft id or give a
        // valid one. Any other channel value is rejected.
        if ((target.Channel == "sms" && target.EmailDraftId is null) ||
            (target.Channel == "email" && (target.EmailDraftId is null || ValidId(target.EmailDraftId))))
        {
            return;
        }
        throw new ContractViolationException("Attachment upload target is invalid.");
    }

    private static void RequireContext(LockedOrganizationContext context)
    {
        // The context must be unexpired and have an organization id, a session id and a non-zero
        // authorization revision.
        if (context.ExpiresAt <= DateTimeOffset.UtcNow ||
            string.IsNullOrWhiteSpace(context.OrganizationId) ||
            context.AuthorizationRevision == 0 || string.IsNullOrWhiteSpace(context.SessionId))
        {
            throw new SessionGateException("Current locked Organization authorization is required.");
        }
    }

    private static void RequireDisclose(LockedOrganizationContext context)
    {
        RequireContext(context);
        if (!context.Permissions.Contains("communications_read") ||
            !context.Permissions.Contains("communications_disclose_content"))
        {
            throw new SessionGateException("Current Organization content-disclosure permission is required.");
        }
    }

    private static void RequireContentAuthority(LockedOrganizationContext context)
    {
        RequireContext(context);
        // Three alternative routes: read plus disclose, SMS sending, or the mail_compose
        // capability plus email sending.
        if (context.Permissions.Contains("communications_read") &&
            context.Permissions.Contains("communications_disclose_content"))
        {
            return;
        }
        if (context.Permissions.Contains("communications_send_sms"))
        {
            return;
        }
        if (context.Capabilities.Contains("mail_compose") &&
            context.Permissions.Contains("communications_send_email"))
        {
            return;
        }
        throw new SessionGateException("Current Organization attachment-content authority is required.");
    }

    private static void RequireUploadAuthority(LockedOrganizationContext context, string channel)
    {
        RequireContext(context);
        // Unlike downloads, upload authority depends on the target channel, and email also needs
        // the mail_compose capability.
        if (channel == "sms" && context.Permissions.Contains("communications_send_sms"))
        {
            return;
        }
        if (channel == "email" && context.Capabilities.Contains("mail_compose") &&
            context.Permissions.Contains("communications_send_email"))
        {
            return;
        }
        throw new SessionGateException("Current Organization channel upload authority is required.");
    }

    private static string Segment(string? value)
    {
        // Allowed identifier characters are all unreserved in URIs, so the escaping leaves a valid
        // id unchanged.
        if (!ValidId(value))
        {
            throw new ContractViolationException("Attachment identifier is invalid.");
        }
        return Uri.EscapeDataString(value!);
    }

    private static bool ValidId(string? value) => !string.IsNullOrWhiteSpace(value) && Identifier.IsMatch(value);

    private static void RequireKey(string? value)
    {
        // Null is treated as empty, which fails the 16-character minimum.
        if (!Idempotency.IsMatch(value ?? ""))
        {
            throw new ContractViolationException("Attachment idempotency key is invalid.");
        }
    }

    private static string RequireStrongETag(string? value)
    {
        // The value must be a non-empty quoted string with no inner quotes or line breaks, for
        // example "\"r7\"".
        if (value is null || !StrongTag.IsMatch(value) || value.StartsWith("W/", StringComparison.OrdinalIgnoreCase))
        {
            throw new ContractViolationException("A strong attachment ETag is required.");
        }
        return value;
    }

    private static Dictionary<string, string> MutationHeaders(string key, string? etag = null)
    {
        RequireKey(key);
        // The ETag is validated again here, so every If-Match sent is strong.
        return etag is null
            ? new Dictionary<string, string> { ["Idempotency-Key"] = key }
            : new Dictionary<string, string> { ["Idempotency-Key"] = key, ["If-Match"] = RequireStrongETag(etag) };
    }

    /// <summary>
    /// Web defaults give camelCase names, and null members are omitted, so the completion body is
    /// sent as sizeBytes and sha256.
    /// </summary>
    private static byte[] JsonBody<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);

    /// <summary>
    /// HttpClient reports timeouts as TaskCanceledException; unless the caller's own token fired, a
    /// timeout counts as an unknown outcome, as do transport and IO errors.
    /// </summary>
    private static bool OutcomeUnknown(Exception error, CancellationToken caller) =>
        error is HttpRequestException or IOException ||
        error is TaskCanceledException && !caller.IsCancellationRequested;

    /// <summary>
    /// 1–255 characters, each a letter, digit, underscore or hyphen; used for every id placed in a
    /// route or compared in a record.
    /// </summary>
    private static readonly Regex Identifier = new("^[A-Za-z0-9_-]{1,255}$", RegexOptions.CultureInvariant);
    private static readonly Regex MediaType = new("^[a-z0-9.+-]+/[a-z0-9.+-]+$", RegexOptions.CultureInvariant);
    private static readonly Regex Sha256 = new("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    private static readonly Regex Idempotency = new("^[A-Za-z0-9_-]{16,128}$", RegexOptions.CultureInvariant);
    private static readonly Regex StrongTag = new("^\"[^\"\\r\\n]+\"$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures first, last and total; only the match itself is used.
    /// </summary>
    private static readonly Regex ContentRange = new("^bytes ([0-9]+)-([0-9]+)/([0-9]+)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Disallowing unmapped members makes any unexpected JSON property a deserialization failure.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// The shared base lets JsonResponseAsync check Success and Meta for any reply type.
    /// </summary>
    private abstract record ScopedEnvelope(bool Success, EnvelopeMeta Meta);
    private sealed record EnvelopeMeta(
        string RequestId,
        string Schema,
        string OrganizationId,
        string AuthorizationRevision);
    private sealed record AttachmentData(LockedAttachment Attachment);
    private sealed record AttachmentEnvelope(bool Success, AttachmentData Data, EnvelopeMeta Meta)
        : ScopedEnvelope(Success, Meta);
    private sealed record UploadData(LockedAttachmentUpload Upload);
    private sealed record UploadEnvelope(bool Success, UploadData Data, EnvelopeMeta Meta)
        : ScopedEnvelope(Success, Meta);
    private sealed record CompletionData(LockedAttachmentUpload Upload, LockedAttachment Attachment);
    private sealed record CompletionEnvelope(bool Success, CompletionData Data, EnvelopeMeta Meta)
        : ScopedEnvelope(Success, Meta);
    private sealed record TombstoneData(LockedAttachmentUploadTombstone Tombstone);
    private sealed record TombstoneEnvelope(bool Success, TombstoneData Data, EnvelopeMeta Meta)
        : ScopedEnvelope(Success, Meta);
    private sealed record ErrorData(string Code, string Message, bool Retryable, JsonElement? Details);
    /// <summary>
    /// Not a ScopedEnvelope, so error replies skip the organization and schema checks.
    /// </summary>
    private sealed record ErrorEnvelope(bool Success, ErrorData Error, EnvelopeMeta Meta);
    /// <summary>
    /// Wraps the response stream and counts bytes as they are read. It throws once more bytes than
    /// expected arrive, or if the stream ends early, and when a digest is expected it checks
    /// SHA-256 at the moment the count reaches the expected length.
    /// </summary>
    private sealed class BoundedReadStream(Stream inner, long expectedLength, string? expectedSha256) : Stream
    {
        private readonly Stream _inner = inner;
        private readonly long _expectedLength = expectedLength;
        private readonly string? _expectedSha256 = expectedSha256;
        /// <summary>
        /// A hasher exists only for whole-file reads.
        /// </summary>
        private readonly IncrementalHash? _hash = expectedSha256 is null ? null : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private long _read;
        private bool _digestVerified;
        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _expectedLength;
        /// <summary>
        /// Position reports the bytes delivered so far and cannot be set.
        /// </summary>
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = _inner.Read(buffer, offset, count);
            if (read > 0)
            {
                // Only the bytes actually read are hashed, never the unused tail of the buffer.
                _hash?.AppendData(buffer, offset, read);
            }
            Count(read);
            return read;
        }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            var read = await _inner.ReadAsync(buffer, token);
            if (read > 0)
            {
                // Slicing to the bytes read keeps the unused tail of the buffer out of the hash.
                _hash?.AppendData(buffer.Span[..read]);
            }
            Count(read);
            return read;
        }
        private void Count(int n)
        {
            _read += n;
            // With an expected 1000 bytes, reads of 600 and then 400 pass. A zero-byte read after
            // 600 throws as early end, and a read that pushes the total past 1000 throws even
            // though the bytes are already in the caller's buffer.
            if (_read > _expectedLength || n == 0 && _read != _expectedLength)
            {
                throw new ContractViolationException("Attachment stream length is inconsistent.");
            }
            // The digest is checked once, on the read that reaches the exact length, before any
            // final zero-byte read.
            if (_read == _expectedLength && !_digestVerified && _hash is not null)
            {
                _digestVerified = true;
                // Lowercase hex matches the format required by the Sha256 pattern for stored
                // digests.
                if (Convert.ToHexString(_hash.GetHashAndReset()).ToLowerInvariant() != _expectedSha256)
                {
                    throw new ContractViolationException("Attachment stream digest is inconsistent.");
                }
            }
        }
        /// <summary>
        /// The stream is read-only and forward-only, so flushing, seeking, resizing and writing all
        /// throw.
        /// </summary>
        public override void Flush() => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
        /// <summary>
        /// Disposing the wrapper releases the hasher and the response stream together.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _hash?.Dispose();
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// The async path releases the same resources, awaiting the inner stream's own asynchronous
        /// disposal.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            _hash?.Dispose();
            await _inner.DisposeAsync();
            GC.SuppressFinalize(this);
        }
    }
}
