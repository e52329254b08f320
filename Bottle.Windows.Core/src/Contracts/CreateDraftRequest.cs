/*
 * Request bodies for draft operations (create, update, discard, send) serialized with
 * System.Text.Json, each property pinned to an explicit camelCase JSON name so renaming a C#
 * property does not change the wire format. Every request carries an idempotency key, and all but
 * create carry the revision numbers the caller last saw.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// BaseThreadRevision and NewThread are nullable and NewThread defaults to null, so a caller may
/// leave both unset; whether nulls are written or omitted depends on the serializer options used.
/// </summary>
public sealed record CreateDraftRequest(
    [property: JsonPropertyName("mailboxId")] string MailboxId,
    [property: JsonPropertyName("threadId")] string ThreadId,
    [property: JsonPropertyName("fromEndpointId")] string FromEndpointId,
    [property: JsonPropertyName("toEndpointId")] string ToEndpointId,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("content")] PlainTextContent Content,
    [property: JsonPropertyName("attachmentIds")] IReadOnlyList<string> AttachmentIds,
    [property: JsonPropertyName("signatureReference")] DraftReference SignatureReference,
    [property: JsonPropertyName("templateReference")] DraftReference TemplateReference,
    [property: JsonPropertyName("baseThreadRevision")] long? BaseThreadRevision,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: JsonPropertyName("newThread")] bool? NewThread = null);
public sealed record UpdateDraftRequest(
    [property: JsonPropertyName("expectedRevision")] long ExpectedRevision,
    [property: JsonPropertyName("content")] PlainTextContent Content,
    [property: JsonPropertyName("signatureReference")] DraftReference SignatureReference,
    [property: JsonPropertyName("templateReference")] DraftReference TemplateReference,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);
public sealed record DiscardDraftRequest(
    [property: JsonPropertyName("expectedRevision")] long ExpectedRevision,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);
/// <summary>
/// CollisionOverride is optional and defaults to null when not passed.
/// </summary>
public sealed record SendDraftRequest(
    [property: JsonPropertyName("expectedDraftRevision")] long ExpectedDraftRevision,
    [property: JsonPropertyName("expectedThreadRevision")] long ExpectedThreadRevision,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: JsonPropertyName("collisionOverride")] DraftCollisionOverride? CollisionOverride = null);
/// <summary>
/// ReviewedOccurredAt keeps its UTC offset, and System.Text.Json writes it as an ISO 8601 string by
/// default.
/// </summary>
public sealed record DraftCollisionOverride(
    [property: JsonPropertyName("decision")] string Decision,
    [property: JsonPropertyName("reviewedCommunicationId")] string ReviewedCommunicationId,
    [property: JsonPropertyName("reviewedOccurredAt")] DateTimeOffset ReviewedOccurredAt);
