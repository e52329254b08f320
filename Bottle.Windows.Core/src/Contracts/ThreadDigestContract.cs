/*
 * Defines immutable records for a thread digest contract, with each property mapped to an explicit
 * camelCase JSON name so that serialization does not depend on C# member names.
 */
using System;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

public sealed record ThreadDigestCommand(
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);

/// <summary>
/// Identifies a source by type, ID and revision, and carries a sha256 string alongside them.
/// </summary>
public sealed record ThreadDigestSource(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("sha256")] string Sha256);

/// <summary>
/// FirstSequence and LastSequence are nullable, while the item count and the UTF-8 input byte count
/// are always present.
/// </summary>
public sealed record ThreadDigestWindow(
    [property: JsonPropertyName("policyVersion")] string PolicyVersion,
    [property: JsonPropertyName("complete")] bool Complete,
    [property: JsonPropertyName("firstSequence")] long? FirstSequence,
    [property: JsonPropertyName("lastSequence")] long? LastSequence,
    [property: JsonPropertyName("itemCount")] int ItemCount,
    [property: JsonPropertyName("inputUtf8Bytes")] int InputUtf8Bytes);

public sealed record ThreadDigestCopy(
    [property: JsonPropertyName("headline")] string Headline,
    [property: JsonPropertyName("currentState")] string CurrentState);

/// <summary>
/// DueAt is nullable, so a suggestion can carry no due time.
/// </summary>
public sealed record ThreadDigestWorkflowSuggestions(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("nextAction")] string NextAction,
    [property: JsonPropertyName("dueAt")] DateTimeOffset? DueAt);
