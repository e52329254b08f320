/*
 * Immutable per-draft metadata made of identifiers, a revision, the subject, recipient and
 * attachment counts, and timestamps.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedEmailDraftSummary(
    string EmailDraftId,
    string CommunicationAccountId,
    string OwnerUserId,
    string Revision,
    string Subject,
    int RecipientCount,
    int AttachmentCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
