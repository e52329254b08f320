// Stand-in: content disclosure (a message's full content, a call's recording and transcript), the
// recording bytes, and the inbound attachments (metadata and forced-download bytes, with Range).
using System.Net.Http.Headers;
using System.Text.Json;

namespace BottleServer;

internal static class Content
{
    public const string EmailFormat = "sanitized_html";
    public const string SanitizerVersion = "bottle_email_html_sanitizer.v1";
    public const string LinkPolicy = "non_executable_display_text_only";

    public static void Register(Dictionary<string, LockedHandler> handlers)
    {
        handlers["communication.disclose"] = Disclose;
        handlers["communication.recording.disclose"] = DiscloseRecording;
        handlers["communication.transcript.disclose"] = DiscloseTranscript;
        handlers["recording.content.read"] = RecordingContent;
    }

    public static object Attachment(StoredAttachment attachment) => new
    {
        attachmentId = attachment.AttachmentId, fileName = attachment.FileName, mediaType = attachment.ContentType,
        sizeBytes = (long)attachment.Bytes.Length, sha256 = attachment.Sha256, state = "available",
    };

    /// <summary>A communication's full content, as disclosed and as the cache window carries it.</summary>
    public static Dictionary<string, object?> Body(StandInState state, StoredCommunication c)
    {
        var content = new Dictionary<string, object?> { ["text"] = c.Text, ["plainText"] = c.Text };
        if (c.Channel == "email")
        {
            content["format"] = EmailFormat;
            content["sanitizerVersion"] = SanitizerVersion;
            content["linkPolicy"] = LinkPolicy;
        }
        else content["format"] = "plain_text";
        return new Dictionary<string, object?>
        {
            ["communicationId"] = c.CommunicationId,
            ["communicationRevision"] = Views.Text(c.Revision),
            ["channel"] = c.Channel,
            ["kind"] = c.Kind,
            ["content"] = content,
            ["attachments"] = c.AttachmentIds.Select(x => Attachment(state.Attachments[x])).ToArray(),
        };
    }

    private static LockedReply Disclose(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read", "communications_disclose_content");
        var communication = Views.Communication(call, call.Path["communicationId"]);
        return new LockedReply(200, new { disclosure = Body(call.State, communication) }, call.Session);
    }

    private static LockedReply DiscloseRecording(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read", "communications_disclose_recording");
        var communication = Views.Communication(call, call.Path["communicationId"]);
        var recording = communication.Recording ?? throw new LockedError(404, "resource_not_found", "The communication has no recording.");
        return new LockedReply(200, new
        {
            recording = new
            {
                communicationId = communication.CommunicationId, recordingId = recording.RecordingId, mediaType = recording.ContentType,
                sizeBytes = (long)recording.Bytes.Length,
                contentPath = $"/api/v2/recordings/{recording.RecordingId}/content",
            },
        }, call.Session);
    }

    private static LockedReply DiscloseTranscript(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read", "communications_disclose_transcript");
        var communication = Views.Communication(call, call.Path["communicationId"]);
        if (communication.Channel != "voice") throw new LockedError(404, "resource_not_found", "Only calls have transcripts.");
        return new LockedReply(200, new
        {
            transcript = new
            {
                communicationId = communication.CommunicationId,
                state = communication.Transcript is null ? "unavailable" : "available",
                text = communication.Transcript,
            },
        }, call.Session);
    }

    private static LockedReply RecordingContent(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read", "communications_disclose_recording");
        var organization = Views.Organization(call);
        if (!call.State.Recordings.TryGetValue(call.Path["recordingId"], out var recording) ||
            !call.State.Communications.Values.Any(x => x.Recording?.RecordingId == recording.RecordingId && x.OrganizationId == organization))
            throw new LockedError(404, "resource_not_found", "No such recording.");
        return new LockedReply(200, Raw: new RawContent(recording.ContentType, recording.Bytes));
    }

    /// <summary>GET /api/v2/attachments/{id} and /content, which LockedAttachmentService calls directly.</summary>
    public static void MapAttachments(WebApplication app, StandInState state)
    {
        app.MapGet("/api/v2/attachments/{attachmentId}", (HttpContext http, string attachmentId) => Direct.Serve(http, state, call =>
        {
            var attachment = Readable(call, attachmentId, disclose: true);
            return Direct.Json(call, 200, "attachment.v1", new { attachment = Attachment(attachment) }, StandInState.Tag("att", attachment.AttachmentId, 1));
        }));
        app.MapGet("/api/v2/attachments/{attachmentId}/content", (HttpContext http, string attachmentId) => Direct.Serve(http, state, call =>
        {
            var attachment = Readable(call, attachmentId, disclose: false);
            var bytes = attachment.Bytes;
            long start = 0, end = bytes.Length - 1;
            var ranged = http.Request.Headers.Range.Count > 0;
            if (ranged)
            {
                if (!RangeHeaderValue.TryParse(http.Request.Headers.Range.ToString(), out var range) || range.Unit != "bytes" || range.Ranges.Count != 1)
                    return Direct.Error(call, 416, "range_not_satisfiable", "One byte range is required.");
                var item = range.Ranges.Single();
                if (item.From is null) { start = Math.Max(0, bytes.Length - item.To!.Value); }
                else { start = item.From.Value; end = Math.Min(item.To ?? end, end); }
                if (start > end || start >= bytes.Length) return Direct.Error(call, 416, "range_not_satisfiable", "The range is outside the attachment.");
            }
            http.Response.StatusCode = ranged ? 206 : 200;
            http.Response.ContentType = attachment.ContentType;
            http.Response.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileNameStar = attachment.FileName }.ToString();
            http.Response.Headers.XContentTypeOptions = "nosniff";
            if (ranged) http.Response.Headers.ContentRange = $"bytes {start}-{end}/{bytes.Length}";
            var slice = bytes.AsMemory((int)start, (int)(end - start + 1));
            http.Response.ContentLength = slice.Length;
            return Direct.Bytes(slice);
        }));
    }

    private static StoredAttachment Readable(DirectCall call, string attachmentId, bool disclose)
    {
        var session = call.Session;
        var content = session.Permissions.Contains("communications_read") && session.Permissions.Contains("communications_disclose_content");
        if (!content && (disclose || !session.Permissions.Contains("communications_send_sms") && !session.Permissions.Contains("communications_send_email")))
            throw new LockedError(403, "permission_denied", "The user may not read attachments.");
        return call.State.Attachments.TryGetValue(attachmentId, out var attachment) && attachment.OrganizationId == session.ActiveOrganizationId
            ? attachment : throw new LockedError(404, "resource_not_found", "No such attachment.");
    }
}
