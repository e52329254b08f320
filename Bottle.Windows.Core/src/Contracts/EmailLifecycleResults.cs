/*
 * Data records for an email thread's read receipt, work state and folder, each property bound to a
 * camelCase JSON name through System.Text.Json attributes. The two request records each carry an
 * expected revision and an idempotency key, and both result records report a revision number.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Pairs a reader identity and read time with a thread position given as both a communication id
/// and a sequence number.
/// </summary>
public sealed record EmailThreadReadReceipt(
    [property: JsonPropertyName("threadId")] string ThreadId,
    [property: JsonPropertyName("throughCommunicationId")] string ThroughCommunicationId,
    [property: JsonPropertyName("throughSequence")] long ThroughSequence,
    [property: JsonPropertyName("readByUserId")] string ReadByUserId,
    [property: JsonPropertyName("readBy")] DisplayIdentity ReadBy,
    [property: JsonPropertyName("readAt")] DateTimeOffset ReadAt,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

/// <summary>
/// State is plain text, so the type does not limit which values are sent.
/// </summary>
public sealed record SetEmailWorkStateRequest(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("expectedRevision")] long ExpectedRevision,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);

/// <summary>
/// UpdatedBy is optional, so code constructing this result may leave it null.
/// </summary>
public sealed record EmailWorkStateResult(
    [property: JsonPropertyName("threadId")] string ThreadId,
    [property: JsonPropertyName("mailboxId")] string MailboxId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("needsReply")] bool NeedsReply,
    [property: JsonPropertyName("needsReplyBasisCommunicationId")] string NeedsReplyBasisCommunicationId,
    [property: JsonPropertyName("updatedByUserId")] string UpdatedByUserId,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("updatedBy")] DisplayIdentity? UpdatedBy = null);

/// <summary>
/// Reason is nullable here, unlike anything in the work-state request.
/// </summary>
public sealed record SetEmailFolderRequest(
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("expectedRevision")] long ExpectedRevision,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);

/// <summary>
/// Carries no updater identity, unlike the work-state result.
/// </summary>
public sealed record EmailFolderResult(
    [property: JsonPropertyName("threadId")] string ThreadId,
    [property: JsonPropertyName("mailboxId")] string MailboxId,
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);
