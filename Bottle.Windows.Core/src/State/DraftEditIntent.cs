/*
 * Immutable record describing one edit to a draft, whose fields System.Text.Json writes under
 * fixed camelCase names such as draftId.
 */
using System;
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace Bottle.Windows.Core.State;

/// <summary>
/// The property: target puts each JSON name on the generated property, not on the constructor
/// parameter.
/// </summary>
public sealed record DraftEditIntent(
    [property: JsonPropertyName("draftId")] string DraftId,
    [property: JsonPropertyName("expectedRevision")] long ExpectedRevision,
    [property: JsonPropertyName("etag")] string ETag,
    [property: JsonPropertyName("plainText")] string PlainText,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);
