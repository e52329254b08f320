/*
 * Immutable records describe a communication's message content as System.Text.Json reads or writes
 * it. Each positional parameter is bound to a camelCase JSON name through JsonPropertyName on its
 * generated property, and MailContent nests a list of MailAttachment and one MailDisclosure.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Attachment metadata carries its own id plus the owning communication id. File name, both content
/// types and both URLs are nullable. The scan, release, preview and availability states are plain
/// strings, so this record enforces no fixed set of values.
/// </summary>
public sealed record MailAttachment(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("communicationId")] string CommunicationId,
    [property: JsonPropertyName("fileName")] string? FileName,
    [property: JsonPropertyName("disposition")] string Disposition,
    [property: JsonPropertyName("ordinal")] int Ordinal,
    [property: JsonPropertyName("declaredContentType")] string? DeclaredContentType,
    [property: JsonPropertyName("detectedContentType")] string? DetectedContentType,
    [property: JsonPropertyName("sizeBytes")] long SizeBytes,
    [property: JsonPropertyName("scanState")] string ScanState,
    [property: JsonPropertyName("releaseState")] string ReleaseState,
    [property: JsonPropertyName("previewState")] string PreviewState,
    [property: JsonPropertyName("availability")] string Availability,
    [property: JsonPropertyName("downloadUrl")] string? DownloadUrl,
    [property: JsonPropertyName("previewUrl")] string? PreviewUrl);

/// <summary>
/// SourceType is a free string, and the two flags separately report whether the full source exists
/// and whether the raw source may be shown to the user.
/// </summary>
public sealed record MailDisclosure(
    [property: JsonPropertyName("sourceType")] string SourceType,
    [property: JsonPropertyName("fullSourceAvailable")] bool FullSourceAvailable,
    [property: JsonPropertyName("rawSourceAvailableToUser")] bool RawSourceAvailableToUser);

/// <summary>
/// ContentRevision is a long kept beside the id pair. PlainText is non-nullable while SanitizedHtml
/// may be null, and Disclosure is a single nested object rather than a list.
/// </summary>
public sealed record MailContent(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("communicationId")] string CommunicationId,
    [property: JsonPropertyName("contentRevision")] long ContentRevision,
    [property: JsonPropertyName("plainText")] string PlainText,
    [property: JsonPropertyName("sanitizedHtml")] string? SanitizedHtml,
    [property: JsonPropertyName("remoteContentBlocked")] bool RemoteContentBlocked,
    [property: JsonPropertyName("attachments")] IReadOnlyList<MailAttachment> Attachments,
    [property: JsonPropertyName("disclosure")] MailDisclosure Disclosure);
