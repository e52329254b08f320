/*
 * Attaching a document, saving a draft (create or update) and discarding it for the shell view
 * model. Each operation first records an intent carrying idempotency keys from Key in the mail
 * service's draft workspace, then calls the server. On a later attempt, a recorded intent is
 * reused while its fields still match, so a retry after an interrupted or unknown outcome repeats
 * the same keyed request. Records are cleared only after the server call returns. The catch blocks
 * turn failures into ActionStatus messages.
 */
using System.ComponentModel;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Bottle.Windows.App.Services;
using Bottle.Windows.Core;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.State;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Dispatching;

namespace Bottle.Windows.App.ViewModels;

/// <summary>View model that orchestrates desktop shell state and commands.</summary>
public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// A pending transfer restored for the current draft takes priority over the selected document.
    /// With none, a new transfer state in the "selected" stage is built with its own stage, upload,
    /// finalize and remove keys, and stored before the transfer resumes.
    /// </summary>
    public async Task AttachDocumentAsync(DraftDocumentReference document, CancellationToken cancellationToken)
    {
        if (!CanAttach || _mailService is null || _organizationContext is null || _draft is null || _draftStore is null) { return; }
        var workspace = _mailService.DraftWorkspace;
        // This becomes true once the document's token is tied to a stored transfer record. The
        // catch block releases the token only while it is still false, so a recorded transfer
        // keeps its token for a later retry.
        var retained = false;
        try
        {
            DraftAttachmentTransferState transfer;
            if (!workspace.TryRestoreAttachment(_organizationContext, _draft.Draft.Id, out var pending) || pending is null)
            {
                transfer = new DraftAttachmentTransferState(_draft.Draft.Id, document.Token, document.FileName,
                    document.DeclaredContentType, document.SizeBytes, document.Sha256, _draft.Draft.AttachmentIds.Count,
                    _draft.Draft.Revision, Key("attachment_stage"), Key("attachment_upload"), Key("attachment_finalize"),
                    Key("attachment_remove"), null, "selected", DateTimeOffset.UtcNow);
                await workspace.RememberAttachmentAsync(_organizationContext, transfer, cancellationToken);
                retained = true;
            }
            else
            {
                // A different file cannot replace an unfinished transfer. The reselected file must
                // match the pending one by hash, size and name.
                if (pending.Sha256 != document.Sha256 || pending.SizeBytes != document.SizeBytes || pending.FileName != document.FileName)
                {
                    _draftStore.Release(document.Token);
                    throw new InvalidOperationException("Retry the pending attachment before selecting another file.");
                }
                transfer = pending;
                // When the same file is reselected under a new token, the pending transfer keeps
                // its original token. The duplicate token is released instead.
                if (document.Token != transfer.DocumentToken) { _draftStore.Release(document.Token); }
                retained = true;
            }
            await ResumeAttachmentAsync(transfer, cancellationToken);
        }
        catch
        {
            if (!retained) { _draftStore.Release(document.Token); }
            ActionStatus = "Attachment transfer is paused. Select the same file or reopen this draft to retry safely.";
        }
        // This is raised on every path that passes the guard, including failures, because
        // attachment state can change whether the draft may be sent.
        OnPropertyChanged(nameof(CanSendCurrentDraft));
    }

    /// <summary>
    /// An existing draft is updated through a stored edit intent. Otherwise a draft is created from
    /// a stored create intent, whose recipient is resolved once and persisted.
    /// </summary>
    public async Task SaveDraftAsync(string plainText, CancellationToken cancellationToken, FromIdentity? selectedFrom,
        string recipientAddress, string subject)
    {
        if (!CanSaveDraft || _mailService is null || _composeCoordinator is null || _organizationContext is null) { return; }
        // 1 marks an HTTP rejection and 2 a contract violation. The awaited cleanup for these runs
        // after the catch blocks.
        var failure = 0;
        try
        {
            if (_draft is not null)
            {
                var workspace = _mailService.DraftWorkspace;
                // A stored edit is reused only if it targets the same revision and text. For
                // example, an intent recorded at revision 4 while the draft is now at revision 5
                // is replaced, with a fresh key.
                if (!workspace.TryRestoreEdit(_organizationContext, _draft.Draft.Id, out var intent) || intent is null ||
                    intent.ExpectedRevision != _draft.Draft.Revision || intent.PlainText != plainText)
                {
                    intent = new DraftEditIntent(_draft.Draft.Id, _draft.Draft.Revision, _draft.ETag, plainText,
                        Key("draft_update"), DateTimeOffset.UtcNow);
                    await workspace.RememberEditAsync(_organizationContext, intent, cancellationToken);
                }
                // The request is built from the intent's values, not the current fields, so a
                // retry sends the same revision, text, ETag and key.
                _draft = await _composeCoordinator.UpdateAsync(intent.DraftId,
                    new UpdateDraftRequest(intent.ExpectedRevision, new PlainTextContent(intent.PlainText),
                        _draft.Draft.SignatureReference, _draft.Draft.TemplateReference, intent.IdempotencyKey),
                    intent.ETag, cancellationToken);
                // The edit intent is cleared only after the update returns. A failed or unknown
                // update leaves it for the next save.
                await workspace.ClearEditAsync(_organizationContext, intent.DraftId, cancellationToken);
                ApplyDraft(_draft);
                ActionStatus = "Draft changes saved privately by Bottle.";
                return;
            }
            // With no explicit From, the first available identity is used. If there is no identity
            // at all, nothing happens.
            if ((selectedFrom ?? FromIdentities.FirstOrDefault()) is not { } from) { return; }
            var workspace2 = _mailService.DraftWorkspace;
            if (!workspace2.TryRestoreCreate(_organizationContext, out var create) || create is null)
            {
                create = new DraftCreateIntent(from.MailboxId, from.FromEndpointId, recipientAddress, null, subject,
                    plainText, Key("recipient"), Key("draft"), DateTimeOffset.UtcNow);
                await workspace2.RememberCreateAsync(_organizationContext, create, cancellationToken);
            }
            else if (create.MailboxId != from.MailboxId || create.FromEndpointId != from.FromEndpointId ||
                create.RecipientAddress != recipientAddress || create.Subject != subject || create.PlainText != plainText)
            {
                ActionStatus = "A prior draft outcome is unresolved. Restore its original fields and save again.";
                return;
            }
            // The resolved endpoint is written back into the intent. A retry after a later failure
            // then skips resolution and keeps the same recipient.
            if (create.ToEndpointId is null)
            {
                var resolved = await _mailService.ResolveRecipientAsync(_organizationContext,
                    new ResolveEmailRecipientRequest(create.MailboxId, create.RecipientAddress, create.ResolveKey), cancellationToken);
                create = create with { ToEndpointId = resolved.Id, UpdatedAt = DateTimeOffset.UtcNow };
                await workspace2.RememberCreateAsync(_organizationContext, create, cancellationToken);
            }
            _draft = await _composeCoordinator.CreateAsync(new CreateDraftRequest(create.MailboxId, null, create.FromEndpointId,
                create.ToEndpointId, create.Subject, new PlainTextContent(create.PlainText), Array.Empty<string>(), null, null,
                1, create.CreateKey, true), cancellationToken);
            // The create intent is cleared only once the create call has returned a draft.
            await workspace2.ClearCreateAsync(_organizationContext, cancellationToken);
            _collision = null;
            ApplyDraft(_draft);
            ActionStatus = "Draft saved privately. Ready to send.";
            OnPropertyChanged(nameof(CanSendCurrentDraft));
            OnPropertyChanged(nameof(CanSendAfterReview));
        }
        catch (BottleTransportException exception)
        {
            // Transport failures keep the stored intent. Saving again with unchanged fields
            // therefore repeats the same keyed request.
            ActionStatus = exception.OutcomeUnknown
                ? "Draft outcome is unknown. Save again with unchanged fields to recover safely."
                : "Bottle is offline. Save again with unchanged fields after reconnecting.";
        }
        catch (BottleHttpException) { failure = 1; }
        catch (ContractViolationException) { failure = 2; }
        catch
        {
            ActionStatus = "Draft was not created. Review recipient, From, and permissions.";
        }
        // Rejections and contract violations clear the stored create intent, so the next save
        // builds a new one with new keys.
        switch (failure)
        {
            case 1: await _mailService.DraftWorkspace.ClearCreateAsync(_organizationContext, cancellationToken);
                ActionStatus = "Draft was rejected. Review recipient, From, and permissions."; break;
            case 2: await _mailService.DraftWorkspace.ClearCreateAsync(_organizationContext, cancellationToken);
                ActionStatus = "Draft fields do not satisfy the Bottle compose contract."; break;
        }
    }

    /// <summary>
    /// The discard intent is reused only when both the revision and the ETag still match the loaded
    /// draft. Otherwise a new key is recorded before the call.
    /// </summary>
    public async Task DiscardDraftAsync(CancellationToken cancellationToken)
    {
        if (!CanDiscardDraft || _draft is null || _composeCoordinator is null || _mailService is null || _organizationContext is null) { return; }
        var workspace = _mailService.DraftWorkspace;
        var draftId = _draft.Draft.Id;
        var staleRevision = false;
        try
        {
            if (!workspace.TryRestoreDiscard(_organizationContext, draftId, out var intent) || intent is null ||
                intent.ExpectedRevision != _draft.Draft.Revision || intent.ETag != _draft.ETag)
            {
                intent = new DraftDiscardIntent(draftId, _draft.Draft.Revision, _draft.ETag, Key("draft_discard"),
                    DateTimeOffset.UtcNow);
                await workspace.RememberDiscardAsync(_organizationContext, intent, cancellationToken);
            }
            await _composeCoordinator.DiscardAsync(intent.DraftId, new DiscardDraftRequest(intent.ExpectedRevision, intent.IdempotencyKey),
                intent.ETag, cancellationToken);
            // After a successful discard, the attachment document token is released and every
            // per-draft workspace record is cleared. The discard intent is cleared last, so a
            // failure in an earlier clear leaves it in place for a retry with the same key.
            if (_draftStore is not null && workspace.TryRestoreAttachment(_organizationContext, draftId, out var attachment) &&
                attachment is not null)
            {
                _draftStore.Release(attachment.DocumentToken);
            }
            await workspace.ClearAttachmentAsync(_organizationContext, draftId, cancellationToken);
            await workspace.ClearAttachmentRemovalAsync(_organizationContext, draftId, cancellationToken);
            await workspace.ClearEditAsync(_organizationContext, draftId, cancellationToken);
            await workspace.ClearSendAsync(_organizationContext, draftId, cancellationToken);
            await workspace.ClearDraftAsync(_organizationContext, draftId, cancellationToken);
            await workspace.ClearDiscardAsync(_organizationContext, draftId, cancellationToken);
            ClearDraftWorkspace();
            ActionStatus = "Private Bottle draft discarded.";
        }
        catch (BottleHttpException exception) when (exception.Code == "stale_revision") { staleRevision = true; }
        catch (BottleTransportException exception)
        {
            ActionStatus = exception.OutcomeUnknown
                ? "Discard outcome is unknown. Retry to recover with the same protected key."
                : "Bottle is offline. Retry discard after reconnecting.";
        }
        catch
        {
            ActionStatus = "Discard did not complete locally. Retry to recover its protected outcome.";
        }
        // Only the stale-revision case continues. It marks the draft as needing a refresh,
        // notifies CanDiscardDraft and drops the stored discard intent.
        if (!staleRevision) { return; }
        _draftDiscardRequiresRefresh = true;
        OnPropertyChanged(nameof(CanDiscardDraft));
        try
        {
            await workspace.ClearDiscardAsync(_organizationContext, draftId, cancellationToken);
            ActionStatus = "Draft changed on the server. Refresh it before discarding.";
        }
        catch
        {
            ActionStatus = "Draft changed, and its protected retry state could not be cleared.";
        }
    }
}
