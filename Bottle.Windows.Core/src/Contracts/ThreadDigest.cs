/*
 * Immutable records that serialize to JSON under the lowercase-first names in their attributes,
 * carrying commitments, source byte ranges and failure codes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

public sealed record ThreadDigestCommitment(
    [property: JsonPropertyName("party")] string Party,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("dueAt")] DateTimeOffset? DueAt);

/// <summary>
/// StartByte and EndByte are plain ints and Supports is a list of strings. The record does not
/// check how these values relate.
/// </summary>
public sealed record ThreadDigestProvenanceAnchor(
    [property: JsonPropertyName("sourcePartId")] string SourcePartId,
    [property: JsonPropertyName("startByte")] int StartByte,
    [property: JsonPropertyName("endByte")] int EndByte,
    [property: JsonPropertyName("supports")] IReadOnlyList<string> Supports);

/// <summary>
/// Pairs a failure code with a flag saying whether a retry is allowed.
/// </summary>
public sealed record ThreadDigestFailure(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("retryable")] bool Retryable);
