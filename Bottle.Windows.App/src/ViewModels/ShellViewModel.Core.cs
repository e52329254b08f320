using System.ComponentModel;
using System.Runtime.CompilerServices;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.App.ViewModels;

public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// A fresh idempotency key per operation; the purpose prefix keeps keys readable in support
    /// logs, and the random part keeps them unique.
    /// </summary>
    private static string Key(string purpose) => "windows_" + purpose + "_" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Shows a draft returned by Bottle: its attachments, subject and body, and every availability
    /// that depends on it.
    /// </summary>
    private void ApplyDraft(DraftMutationResult draft)
    {
        DraftAttachments.Clear();
        foreach (var attachment in draft.Draft.Attachments ?? Array.Empty<OutboundDraftAttachment>())
        {
            if (attachment.UploadState != "removed")
            {
                DraftAttachments.Add(new DraftAttachmentRowViewModel(attachment));
            }
        }
        ComposeSubject = draft.Draft.Subject;
        ComposeBody = draft.Draft.Content.PlainText;
        OnPropertyChanged(nameof(HasDraft));
        OnPropertyChanged(nameof(CanEditDraftEnvelope));
        NotifyDraftMutationAvailability();
    }

    /// <summary>
    /// Drops the open draft and every flag tied to it, so nothing of one thread's draft is shown or
    /// sent under another selection.
    /// </summary>
    private void ClearDraftWorkspace()
    {
        _draft = null;
        _collision = null;
        _draftDiscardRequiresRefresh = false;
        _draftAttachmentRemovalRequiresRefresh = false;
        _draftAttachmentRemovalPending = false;
        _draftAttachmentRemovalBusy.Clear();
        DraftAttachments.Clear();
        ComposeRecipient = string.Empty;
        ComposeSubject = string.Empty;
        ComposeBody = string.Empty;
        OnPropertyChanged(nameof(HasDraft));
        OnPropertyChanged(nameof(CanEditDraftEnvelope));
        NotifyDraftMutationAvailability();
    }

    private void NotifyDraftMutationAvailability()
    {
        OnPropertyChanged(nameof(CanSaveDraft));
        OnPropertyChanged(nameof(CanAttach));
        OnPropertyChanged(nameof(CanDiscardDraft));
        OnPropertyChanged(nameof(CanSendCurrentDraft));
        OnPropertyChanged(nameof(CanSendAfterReview));
    }

    /// <summary>
    /// Carries one recorded attachment transfer to its end: stage, upload the exact selected
    /// document, finalize. Each step uses the key recorded for it and the phase reached is
    /// remembered, so an interrupted transfer resumes at the same step with the same keys.
    /// </summary>
    private async Task ResumeAttachmentAsync(DraftAttachmentTransferState transfer, CancellationToken cancellationToken)
    {
        if (_mailService is null || _organizationContext is null || _draftStore is null) { return; }
        var context = _organizationContext;
        var workspace = _mailService.DraftWorkspace;
        ActionStatus = "Uploading the selected attachment to this private draft…";
        if (transfer.AttachmentId is null)
        {
            var staged = await _mailService.StageAttachmentAsync(context, transfer.DraftId,
                new StageDraftAttachmentRequest(transfer.DeclaredContentType, transfer.ExpectedDraftRevision,
                    transfer.FileName, transfer.Ordinal, transfer.Sha256, transfer.SizeBytes),
                transfer.StageKey, cancellationToken);
            transfer = transfer with { AttachmentId = staged.AttachmentId, Phase = "staged", UpdatedAt = DateTimeOffset.UtcNow };
            await workspace.RememberAttachmentAsync(context, transfer, cancellationToken);
        }
        if (transfer.Phase is "selected" or "staged")
        {
            await _draftStore.UploadAsync(context, transfer.DraftId, transfer.AttachmentId, transfer.DocumentToken,
                transfer.SizeBytes, transfer.Sha256, transfer.DeclaredContentType, transfer.FileName,
                transfer.UploadKey, cancellationToken);
            transfer = transfer with { Phase = "uploaded", UpdatedAt = DateTimeOffset.UtcNow };
            await workspace.RememberAttachmentAsync(context, transfer, cancellationToken);
        }
        var finalized = await _mailService.FinalizeAttachmentAsync(context, transfer.DraftId, transfer.AttachmentId,
            transfer.FinalizeKey, cancellationToken);
        if (finalized.UploadState != "finalized")
            throw new ContractViolationException("Attachment finalize receipt was not final.");
        // The document token is released only once Bottle holds the finalized copy.
        _draftStore.Release(transfer.DocumentToken);
        await workspace.ClearAttachmentAsync(context, transfer.DraftId, cancellationToken);
        var updated = await _mailService.GetDraftAsync(context, transfer.DraftId, cancellationToken);
        if (updated is not null && _draft?.Draft.Id == updated.Draft.Id)
        {
            _draft = updated;
            ApplyDraft(_draft);
        }
        ActionStatus = "Attachment uploaded; Bottle inspects it before it can be sent.";
    }

    /// <summary>
    /// Loads the sender identities of the selected email thread's mailbox. A failure leaves the
    /// picker empty and is reported, without failing the rest of the selection load.
    /// </summary>
    private async Task LoadFromIdentitiesAsync(ActivityConversation conversation)
    {
        FromIdentities.Clear();
        SelectedFromIdentity = null;
        if (!CanCompose || _mailService is null || _organizationContext is null || _selectedEmailThread is null) { return; }
        try
        {
            var identities = await _mailService.ListFromIdentitiesAsync(_organizationContext,
                _selectedEmailThread.MailboxId, CancellationToken.None);
            // A slow answer for an earlier selection is dropped.
            if (Selected?.Source.Id != conversation.Id) { return; }
            foreach (var identity in identities) { FromIdentities.Add(identity); }
            SelectedFromIdentity = FromIdentities.FirstOrDefault();
        }
        catch (Exception)
        {
            ActionStatus = "Sender identities are unavailable. Retry after reconnecting.";
        }
    }
}
