/*
 * Immutable records carry email draft data: an update payload with body, recipients, attachments
 * and template and signature selections, a send request, a stored draft, and a draft paired with
 * an optional ETag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Api;

public sealed record LockedEmailDraftUpdate(
    string SendingIdentityId,
    string Subject,
    LockedEmailComposeBody Body,
    IReadOnlyList<LockedEmailDraftRecipient> Recipients,
    IReadOnlyList<string> AttachmentIds,
    LockedEmailDraftSelection TemplateSelection,
    LockedEmailDraftSelection SignatureSelection);

public sealed record LockedEmailComposeBody(string Format, string Html, string PlainText);

public sealed record LockedEmailDraftSend(string? CollisionResolution, string? ReviewedLaterCommunicationId);

/// <summary>
/// Value and Collision stay raw JsonElement, so their shape is not fixed here; Collision is null
/// unless supplied.
/// </summary>
public sealed record LockedEmailDraft(
    string EmailDraftId,
    string OrganizationId,
    string CommunicationAccountId,
    string OwnerUserId,
    string Revision,
    LockedEmailDraftIntent Intent,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    JsonElement Value,
    JsonElement? Collision = null);

/// <summary>
/// ETag is nullable, so a draft may come without one.
/// </summary>
public sealed record LockedEmailDraftResource(LockedEmailDraft Draft, string? ETag);
