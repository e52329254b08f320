/*
 * Wraps the email compose service so that each call runs against the single organization context
 * supplied at construction. Create and update first await the service call, then hand the
 * resulting draft to the optional mail product service, so only a draft the service has returned
 * gets remembered. Send and discard forward straight to the service and record nothing.
 */
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.App.Services;

public sealed class WindowsComposeCoordinator : IWindowsComposeCoordinator
{
    private readonly EmailComposeService _service;
    private readonly AuthorizedOrganizationContext _context;
    private readonly MailProductService? _mail;

    public WindowsComposeCoordinator(EmailComposeService service, AuthorizedOrganizationContext context, MailProductService? mail = null)
    {
        _service = service;
        _context = context;
        _mail = mail;
    }

    public async Task<DraftMutationResult> CreateAsync(CreateDraftRequest request, CancellationToken cancellationToken)
    {
        var result = await _service.CreateAsync(_context, request, cancellationToken);
        // With no mail service the result is returned unrecorded; if RememberDraftAsync throws,
        // the exception propagates even though the service call already completed.
        if (_mail is not null)
        {
            await _mail.RememberDraftAsync(_context, result, cancellationToken);
        }
        return result;
    }

    public async Task<DraftMutationResult> UpdateAsync(string draftId, UpdateDraftRequest request, string etag, CancellationToken cancellationToken)
    {
        var result = await _service.UpdateAsync(_context, draftId, request, etag, cancellationToken);
        if (_mail is not null)
        {
            await _mail.RememberDraftAsync(_context, result, cancellationToken);
        }
        return result;
    }

    public Task<SendOperation> SendAsync(string draftId, SendDraftRequest request, CancellationToken cancellationToken)
        => _service.SendAsync(_context, draftId, request, cancellationToken);

    public Task<DiscardedDraft> DiscardAsync(string draftId, DiscardDraftRequest request, string etag, CancellationToken cancellationToken)
        => _service.DiscardAsync(_context, draftId, request, etag, cancellationToken);
}
