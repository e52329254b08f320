/*
 * Checks mail content and draft-attachment messages against a fixed contract and throws
 * ContractViolationException at the first breach. The public Validate overloads,
 * RequireIdempotencyKey and RequireInboundAttachmentAction are the entry points. Inbound
 * attachment lists go through ValidAttachments into Valid, which cross-checks the scan, release
 * and preview states against the URLs present, and against the Availability value recomputed by
 * ExpectedAvailability. Sanitized HTML is screened by substring checks and then by
 * ContainsUnsafeHtml. The only shared state is the static readonly state lists, the media-type
 * regex and the size limits.
 */
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Wire shape of a draft attachment as returned for a draft, with JSON names fixed by the
/// attributes; Validate(OutboundDraftAttachment, string) checks it.
/// </summary>
public sealed record OutboundDraftAttachment(
    [property: JsonPropertyName("attachmentId")] string AttachmentId,
    [property: JsonPropertyName("declaredContentType")] string DeclaredContentType,
    [property: JsonPropertyName("detectedContentType")] string? DetectedContentType,
    [property: JsonPropertyName("draftId")] string DraftId,
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("ordinal")] int Ordinal,
    [property: JsonPropertyName("presentationState")] string PresentationState,
    [property: JsonPropertyName("releaseState")] string ReleaseState,
    [property: JsonPropertyName("replayed")] bool Replayed,
    [property: JsonPropertyName("scanState")] string ScanState,
    [property: JsonPropertyName("sha256")] string? Sha256,
    [property: JsonPropertyName("sizeBytes")] long SizeBytes,
    [property: JsonPropertyName("uploadState")] string UploadState,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

public static class MailProductContract
{
    private static readonly string[] ScanStates = ["not_required", "pending", "clean", "quarantined", "rejected", "failed"];
    private static readonly string[] AvailabilityStates =
        ["scanning", "previewable", "downloadOnly", "previewFailed", "quarantined", "rejected", "unavailable"];
    /// <summary>
    /// No IgnoreCase is set, so only lowercase types pass: "image/png" matches, "Image/PNG" fails.
    /// Each side allows 1 to 127 characters.
    /// </summary>
    private static readonly Regex MediaType = new(
        "^[a-z0-9][a-z0-9!#$&^_.+-]{0,126}/[a-z0-9][a-z0-9!#$&^_.+-]{0,126}$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// 20 MiB, or 20,971,520 bytes, is the per-attachment limit. The 25 MiB limit below caps the
    /// sum over one message, so two 15 MiB attachments each pass but fail together.
    /// </summary>
    private const long MaximumAttachmentBytes = 20L * 1024 * 1024;
    private const long MaximumAttachmentManifestBytes = 25L * 1024 * 1024;

    /// <summary>
    /// The content must belong to the requested communicationId, must claim the full source exists
    /// but is not exposed raw, and must have remote content blocked. Every failure raises the same
    /// message.
    /// </summary>
    public static void Validate(MailContent value, string communicationId)
    {
        if (string.IsNullOrEmpty(value.Id) || value.Id.Length > 500 ||
            string.IsNullOrEmpty(value.CommunicationId) || value.CommunicationId.Length > 500 ||
            value.CommunicationId != communicationId || value.ContentRevision < 1 ||
            value.PlainText is null || value.PlainText.Length > 2_000_000 ||
            value.Disclosure is null || value.Disclosure.SourceType != "email" ||
            !value.Disclosure.FullSourceAvailable || value.Disclosure.RawSourceAvailableToUser ||
            !value.RemoteContentBlocked || value.Attachments is null ||
            !ValidAttachments(value.Attachments, communicationId))
            throw new ContractViolationException("Mail disclosure is invalid.");
        // A null SanitizedHtml passes; only HTML that is present is screened.
        if (value.SanitizedHtml is { } html)
        {
            // The event-handler pattern needs whitespace before "on", so " onclick=" is caught.
            if (html.Length > 4_000_000 ||
                html.Contains("<script", StringComparison.OrdinalIgnoreCase) ||
                html.Contains("javascript:", StringComparison.OrdinalIgnoreCase) ||
                Regex.IsMatch(html, @"\son[a-z]+\s*=", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
                ContainsUnsafeHtml(html))
                throw new ContractViolationException("Sanitized HTML violated the safe projection.");
        }
    }

    public static void Validate(StageDraftAttachmentRequest value)
    {
        // Ordinals 0 to 24 give 25 slots, which matches the 25-item cap on inbound lists.
        // Uri.IsHexDigit accepts both cases, so the hash may mix upper and lower hex.
        if (value.ExpectedDraftRevision < 1 || value.Ordinal is < 0 or > 24 ||
            value.SizeBytes is < 0 or > MaximumAttachmentBytes || value.FileName.Length is < 1 or > 255 ||
            value.DeclaredContentType.Length is < 3 or > 255 || value.Sha256.Length != 64 ||
            value.Sha256.Any(character => !Uri.IsHexDigit(character)))
            throw new ContractViolationException("Draft attachment stage request is invalid.");
    }

    public static void Validate(OutboundDraftAttachment value, string draftId)
    {
        // A null Sha256 fails, because null?.Length is null and so differs from 64. This response
        // set uses "pending" for presentation and has no "not_required" scan state, unlike inbound
        // attachments.
        if (value.DraftId != draftId || value.AttachmentId.Length == 0 ||
            value.Ordinal is < 0 or > 24 || value.SizeBytes is < 0 or > MaximumAttachmentBytes ||
            value.Sha256?.Length != 64 ||
            value.UploadState is not ("staged" or "uploaded" or "finalized" or "removed") ||
            value.ScanState is not ("pending" or "clean" or "quarantined" or "rejected" or "failed") ||
            value.ReleaseState is not ("blocked" or "released") ||
            value.PresentationState is not (
                "pending" or
                "previewable" or
                "quarantined" or
                "unavailable" or
                "downloadOnly" or
                "previewFailed" or
                "rejected"))
            throw new ContractViolationException("Draft attachment response is invalid.");
    }

    public static void RequireIdempotencyKey(string key)
    {
        // Keys must be 8 to 200 characters of ASCII letters, digits, '-', '_', '.' or ':'. For
        // example, "abc-123:x" passes and "short" fails.
        if (key.Length is < 8 or > 200 ||
            key.Any(character =>
                !char.IsAsciiLetterOrDigit(character) &&
                character is not ('-' or '_' or '.' or ':')))
            throw new ContractViolationException("Idempotency key is invalid.");
    }

    /// <summary>
    /// The attachment is checked against its own CommunicationId, so this tests internal
    /// consistency only. A null URL for the requested action means the action is refused.
    /// </summary>
    public static string RequireInboundAttachmentAction(MailAttachment attachment, bool preview)
    {
        if (!Valid(attachment, attachment.CommunicationId))
            throw new ContractViolationException("Inbound attachment is invalid.");
        return (preview ? attachment.PreviewUrl : attachment.DownloadUrl) is { } action
            ? action
            : throw new ContractViolationException("Attachment action is not currently authorized.");
    }

    private static bool ValidAttachments(IReadOnlyList<MailAttachment> items, string communicationId)
    {
        // Lists with more than 25 items fail before any item is checked.
        if (items.Count > 25) return false;
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        var previous = -1;
        long totalSizeBytes = 0;
        foreach (var item in items)
        {
            // Ids must be unique and ordinals strictly increasing but not contiguous, so 0, 2, 5
            // passes and 0, 0 fails.
            if (!Valid(item, communicationId) || !identifiers.Add(item.Id) || item.Ordinal <= previous) return false;
            totalSizeBytes += item.SizeBytes;
            // The total is checked after each addition, so the loop stops as soon as the 25 MiB
            // limit is passed.
            if (totalSizeBytes > MaximumAttachmentManifestBytes) return false;
            previous = item.Ordinal;
        }
        return true;
    }

    private static bool Valid(MailAttachment item, string communicationId)
    {
        // File-name length is counted in runes, so a surrogate pair counts as one toward the 255
        // limit.
        if (string.IsNullOrEmpty(item.Id) || item.Id.Length > 500 ||
            string.IsNullOrEmpty(item.CommunicationId) || item.CommunicationId.Length > 500 ||
            item.CommunicationId != communicationId ||
            string.IsNullOrEmpty(item.FileName) ||
            item.FileName.EnumerateRunes().Count() > 255 ||
            item.FileName.Any(char.IsControl) ||
            item.Disposition is not ("attachment" or "inline") ||
            !ValidMediaType(item.DeclaredContentType) ||
            (item.DetectedContentType is not null && !ValidMediaType(item.DetectedContentType)) ||
            item.Ordinal < 0 || item.SizeBytes is < 0 or > MaximumAttachmentBytes ||
            !ScanStates.Contains(item.ScanState) ||
            item.ReleaseState is not ("blocked" or "downloadable" or "internal_only") ||
            item.PreviewState is not ("unavailable" or "pending" or "available" or "failed") ||
            !AvailabilityStates.Contains(item.Availability))
            return false;
        // With communication "c1" and id "a1", the expected download URL is
        // "/api/v2/communications/c1/attachments/a1/content".
        var contentPath = "/api/v2/communications/" + item.CommunicationId +
            "/attachments/" + item.Id;
        var downloadable = item.ReleaseState == "downloadable" &&
            item.ScanState is "clean" or "not_required";
        // A download URL is allowed only when the attachment is released and its scan is clean or
        // not required. A preview URL also needs an available preview and a download URL alongside
        // it.
        if (item.DownloadUrl is not null && !downloadable) return false;
        if (item.PreviewUrl is not null && (!downloadable || item.PreviewState != "available")) return false;
        if (item.PreviewUrl is not null && item.DownloadUrl is null) return false;
        if (item.DownloadUrl is not null && item.DownloadUrl != contentPath + "/content") return false;
        if (item.PreviewUrl is not null && item.PreviewUrl != contentPath + "/preview") return false;
        // The stated Availability must equal the value derived from the other fields, so any
        // mismatch fails.
        return item.Availability == ExpectedAvailability(item);
    }

    /// <summary>
    /// Scan state is tested first, so a failed scan reports "previewFailed" whatever the release
    /// state. A clean, downloadable item with a download URL and a "pending" preview yields
    /// "downloadOnly".
    /// </summary>
    private static string ExpectedAvailability(MailAttachment item)
    {
        if (item.ScanState == "pending") return "scanning";
        if (item.ScanState == "quarantined") return "quarantined";
        if (item.ScanState == "rejected") return "rejected";
        if (item.ScanState == "failed") return "previewFailed";
        if (item.ScanState is not ("clean" or "not_required") ||
            item.ReleaseState != "downloadable" || item.DownloadUrl is null)
            return "unavailable";
        if (item.PreviewState == "available" && item.PreviewUrl is not null) return "previewable";
        return item.PreviewState == "failed" ? "previewFailed" : "downloadOnly";
    }

    /// <summary>
    /// A null value fails, which makes DeclaredContentType mandatory.
    /// </summary>
    private static bool ValidMediaType(string? value) =>
        value is not null && MediaType.IsMatch(value);

    /// <summary>
    /// Flags embedding and form tags, srcdoc or formaction attributes, autofocus, download or
    /// contenteditable attributes, and URL attributes with a script, data, file or blob scheme. For
    /// example, `href = "data:` matches, with or without a quote.
    /// </summary>
    private static bool ContainsUnsafeHtml(string html)
    {
        const string attribute = @"(?:href|src|action|formaction)";
        const string dangerous = @"(?:javascript|vbscript|data|file|blob)";
        return Regex.IsMatch(
            html,
            @"<\s*(?:iframe|object|embed|form|input|button|textarea|select|base|meta)\b" +
            @"|\s(?:srcdoc|formaction)\s*=" +
            @"|\s(?:autofocus|download|contenteditable)(?:\s|=|>)" +
            @"|" + attribute + @"\s*=\s*['""']?\s*" + dangerous + @"\s*:",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
