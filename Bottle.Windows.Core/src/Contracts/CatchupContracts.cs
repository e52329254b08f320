/*
 * Two records are mapped to JSON keys for completing a catch-up. The request names the catch-up
 * and attempt, the eligibility epoch, cache generation and authorization revision, and the
 * sequence that changes were applied through. The reply gives the accepted sequence, eligibility,
 * high watermark, an optional next sequence and a sync token.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

public sealed record CatchupCompletionRequest(
    [property: JsonPropertyName("catchupId")]
    string CatchupId,
    [property: JsonPropertyName("attemptId")]
    string AttemptId,
    [property: JsonPropertyName("eligibilityEpoch")]
    long EligibilityEpoch,
    [property: JsonPropertyName("syncToken")]
    string SyncToken,
    [property: JsonPropertyName("cacheGeneration")]
    string CacheGeneration,
    [property: JsonPropertyName("authorizationRevision")]
    long AuthorizationRevision,
    [property: JsonPropertyName("appliedThroughSequence")]
    long AppliedThroughSequence)
{
    /// <summary>
    /// The text leaves out the epoch, cache generation and revision, and masks SyncToken, so
    /// printing or logging this record never shows the token.
    /// </summary>
    public override string ToString() =>
        $"CatchupCompletionRequest {{ CatchupId = {CatchupId}, AttemptId = {AttemptId}, SyncToken = [redacted], AppliedThroughSequence = {AppliedThroughSequence} }}";
}

public sealed record CatchupCompletion(
    [property: JsonPropertyName("acceptedSequence")]
    long AcceptedSequence,
    [property: JsonPropertyName("eligible")]
    bool Eligible,
    [property: JsonPropertyName("highWatermark")]
    long HighWatermark,
    [property: JsonPropertyName("nextAfterSequence")]
    long? NextAfterSequence,
    [property: JsonPropertyName("syncToken")]
    string SyncToken)
{
    /// <summary>
    /// NextAfterSequence is left out of this text, and SyncToken is masked the same way as in the
    /// request.
    /// </summary>
    public override string ToString() =>
        $"CatchupCompletion {{ AcceptedSequence = {AcceptedSequence}, Eligible = {Eligible}, HighWatermark = {HighWatermark}, SyncToken = [redacted] }}";
}
