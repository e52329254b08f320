/*
 * Immutable record of a thread's work state and reply flag, mapped to camelCase JSON names through
 * System.Text.Json property attributes.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Only NeedsReplyBasisCommunicationId is nullable; UpdatedBy nests a DisplayIdentity, and Revision
/// is a 64-bit integer.
/// </summary>
public sealed record ThreadWorkState(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("needsReply")] bool NeedsReply,
    [property: JsonPropertyName("needsReplyBasisCommunicationId")] string? NeedsReplyBasisCommunicationId,
    [property: JsonPropertyName("updatedByUserId")] string UpdatedByUserId,
    [property: JsonPropertyName("updatedBy")] DisplayIdentity UpdatedBy,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("revision")] long Revision);
