using System.Net;
using System.Text.Json;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// The only fields of an error's "details" object that callers may show or act on. The rest of
/// the error body never leaves the transport. CurrentRevision is the revision a conflict found;
/// ReviewCommunicationId and ReviewOccurredAt name the later communication a send must review.
/// </summary>
public sealed record BottleSafeErrorDetails(
    long? CurrentRevision,
    string? ReviewCommunicationId,
    DateTimeOffset? ReviewOccurredAt)
{
    /// <summary>
    /// Reads {"currentRevision": n, "reviewCommunicationId": "...", "reviewOccurredAt": "..."};
    /// a field of the wrong type reads as absent. Null when none of them is present.
    /// </summary>
    public static BottleSafeErrorDetails? From(JsonElement details)
    {
        if (details.ValueKind != JsonValueKind.Object) return null;
        long? revision = details.TryGetProperty("currentRevision", out var revisionValue)
            && revisionValue.ValueKind == JsonValueKind.Number
            && revisionValue.TryGetInt64(out var parsedRevision) ? parsedRevision : null;
        string? reviewId = details.TryGetProperty("reviewCommunicationId", out var idValue)
            && idValue.ValueKind == JsonValueKind.String
            && idValue.GetString() is { Length: > 0 } id ? id : null;
        DateTimeOffset? reviewAt = details.TryGetProperty("reviewOccurredAt", out var atValue)
            && atValue.ValueKind == JsonValueKind.String
            && atValue.TryGetDateTimeOffset(out var parsedAt) ? parsedAt : null;
        return revision is null && reviewId is null && reviewAt is null
            ? null
            : new BottleSafeErrorDetails(revision, reviewId, reviewAt);
    }
}

/// <summary>
/// The server answered with a non-success status. Code is the body's error.code, or
/// "http_error" when the body carries none; the server's message is not kept.
/// </summary>
public sealed class BottleHttpException(
    HttpStatusCode statusCode,
    string code,
    TimeSpan? retryAfter = null,
    BottleSafeErrorDetails? details = null)
    : Exception($"Bottle answered {(int)statusCode} ({code}).")
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public string Code { get; } = code;
    /// <summary>The Retry-After the server sent, if any.</summary>
    public TimeSpan? RetryAfter { get; } = retryAfter;
    public BottleSafeErrorDetails? Details { get; } = details;
}

/// <summary>
/// No HTTP answer was had (network, timeout, closed stream) or a cached fallback was missing.
/// OutcomeUnknown is true when a mutation may have reached the server: its retry must reuse the
/// same idempotency key.
/// </summary>
public sealed class BottleTransportException(string code, bool outcomeUnknown, Exception? innerException = null)
    : Exception($"Bottle transport failed ({code}).", innerException)
{
    public string Code { get; } = code;
    public bool OutcomeUnknown { get; } = outcomeUnknown;
}
