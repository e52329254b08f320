/*
 * Static guards check draft compose requests before they are sent and draft responses after they
 * return, throwing ContractViolationException at the first broken rule. Each request check first
 * runs RequireKey on its idempotency key and then tests its own fields. Response checks compare
 * the result with the draft id, or with the organization and user it was fetched for.
 */
namespace Bottle.Windows.Core.Contracts;

public static class ComposeContract
{
    public static void Validate(CreateDraftRequest request)
    {
        RequireKey(request.IdempotencyKey);
        // Subject must be 1 to 998 characters, body text at most 200,000, and AttachmentIds must
        // be empty. A null ThreadId needs NewThread true and BaseThreadRevision exactly 1, so a
        // null revision fails there. A set ThreadId forbids NewThread true.
        if (request.MailboxId.Length == 0 || request.FromEndpointId.Length == 0 || request.ToEndpointId.Length == 0 ||
            request.Subject.Length is < 1 or > 998 || request.Content.PlainText.Length > 200_000 || request.AttachmentIds.Count != 0 ||
            request.BaseThreadRevision is < 1 ||
            (request.ThreadId is null && (request.NewThread != true || request.BaseThreadRevision is not 1L)) ||
            (request.ThreadId is not null && request.NewThread == true))
            throw new ContractViolationException("Draft create request is invalid.");
    }

    public static void Validate(UpdateDraftRequest request)
    {
        RequireKey(request.IdempotencyKey);
        if (request.ExpectedRevision < 1 || request.Content.PlainText.Length > 200_000)
            throw new ContractViolationException("Draft update request is invalid.");
    }

    public static void Validate(DiscardDraftRequest request)
    {
        RequireKey(request.IdempotencyKey);
        if (request.ExpectedRevision < 1)
            throw new ContractViolationException("Draft discard request is invalid.");
    }

    public static void Validate(DiscardedDraft result, string draftId)
    {
        if (result.Id != draftId || result.State != "discarded" || result.DiscardedAt == default)
            throw new ContractViolationException("Draft discard response is inconsistent.");
        if (result.ThreadId is not null) ClientDeviceContract.RequireIdentifier(result.ThreadId, "thread");
    }

    public static void Validate(SendDraftRequest request)
    {
        RequireKey(request.IdempotencyKey);
        // The thread revision may be 0 while the draft revision must be at least 1. An override
        // must carry the decision send_anyway and a non-empty reviewed communication id.
        if (request.ExpectedDraftRevision < 1 || request.ExpectedThreadRevision < 0)
            throw new ContractViolationException("Draft send request is invalid.");
        if (request.CollisionOverride is not null &&
            (request.CollisionOverride.Decision != "send_anyway" || request.CollisionOverride.ReviewedCommunicationId.Length == 0))
            throw new ContractViolationException("Draft collision override is invalid.");
    }

    public static void Validate(EmailDraft draft, string organizationId, string userId)
    {
        // A null BaseThreadRevision passes this check, and each attachment is checked against this
        // draft's own id.
        if (draft.OrganizationId != organizationId || draft.OwnerUserId != userId || draft.Revision < 1 ||
            draft.BaseThreadRevision is < 0)
            throw new ContractViolationException("Draft response crossed private ownership scope.");
        if (draft.Attachments is not null) foreach (var attachment in draft.Attachments) MailProductContract.Validate(attachment, draft.Id);
    }

    static void RequireKey(string key)
    {
        // Keys must be 8 to 200 characters with no whitespace anywhere, so "abcd 1234" is rejected
        // even though it has nine characters.
        if (key.Length is < 8 or > 200 || key.Any(char.IsWhiteSpace))
            throw new ContractViolationException("Invalid idempotency key.");
    }
}
