/*
 * Declares three immutable records for pending draft operations, serialized with System.Text.Json
 * under fixed camelCase names; the property: target puts each name on the generated property, so
 * renaming a C# member leaves the JSON unchanged.
 */
using System;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.State;

/// <summary>
/// Carries separate expected revisions for the draft and its thread.
/// </summary>
public sealed record DraftSendIntent(
    [property: JsonPropertyName("draftId")] string DraftId,
    [property: JsonPropertyName("expectedDraftRevision")] long ExpectedDraftRevision,
    [property: JsonPropertyName("expectedThreadRevision")] long ExpectedThreadRevision,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

/// <summary>
/// Pairs a single expected revision with an ETag string.
/// </summary>
public sealed record DraftDiscardIntent(
    [property: JsonPropertyName("draftId")] string DraftId,
    [property: JsonPropertyName("expectedRevision")] long ExpectedRevision,
    [property: JsonPropertyName("etag")] string ETag,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

/// <summary>
/// Carries no revision or ETag, only the draft, attachment and idempotency key.
/// </summary>
public sealed record DraftAttachmentRemovalIntent(
    [property: JsonPropertyName("draftId")] string DraftId,
    [property: JsonPropertyName("attachmentId")] string AttachmentId,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);
