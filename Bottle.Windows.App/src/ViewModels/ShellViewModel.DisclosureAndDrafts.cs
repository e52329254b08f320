/*
 * Discloses the selected conversation's content and manages draft changes for the shell view
 * model. Email bodies and SMS history are fetched for the current selection, and
 * `_selectionGeneration` is captured before each await so that late results for an earlier
 * selection are dropped. Attachment removal records an intent with an idempotency key in the draft
 * workspace before calling the service, and clears it only after a final receipt or a rejection.
 * Loading a draft reconciles any leftover removal, edit or transfer intents with the server's copy
 * of the draft. Internal-thread intents are likewise recorded before use so that a retry can reuse
 * their key.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.App.ViewModels;

public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Shows the full email for the selected activity and replaces the disclosure text, HTML and
    /// attachment rows on success or on any failure.
    /// </summary>
    public async Task LoadDisclosedBodyAsync(CancellationToken cancellationToken)
    {
        // Returns silently when disclosure is not allowed or the mail service or organization
        // context is missing.
        if (!(CanDisclose && _mailService is not null && _organizationContext is not null)) return;
        var conversation = SelectedActivity;
        // The property pattern also rejects a null selection, so only email sources go on.
        if (conversation is not { Source.Channel: "email" }) return;
        // The generation and id are captured before the await so that each branch can check
        // whether the selection has moved on.
        var generation = _selectionGeneration;
        var communicationId = conversation.Source.CommunicationId;
        try
        {
            var content = await _mailService.GetContentAsync(_organizationContext, communicationId, cancellationToken).ConfigureAwait(true);
            if (!IsCurrentEmailDisclosure(generation, communicationId)) return;
            DisclosurePlainText = content.PlainText;
            DisclosureHtml = content.SanitizedHtml;
            Attachments.Clear();
            foreach (var attachment in content.Attachments) Attachments.Add(new MailAttachmentRowViewModel(attachment));
            // When SanitizedHtml is null, only plain text was disclosed, and the status says so.
            ActionStatus = content.SanitizedHtml is null ? "Full email disclosed as plain text." : "Server-sanitized rich email disclosed; remote content remains blocked.";
        }
        catch (MailContentUnavailableException ex) when (ex.Availability == "quarantined")
        {
            // Only an Availability of "quarantined" lands here; any other
            // MailContentUnavailableException reaches the general catch.
            if (!IsCurrentEmailDisclosure(generation, communicationId)) return;
            DisclosureHtml = null;
            DisclosurePlainText = "Email content is quarantined and cannot be disclosed.";
            Attachments.Clear();
            ActionStatus = "Disclosure blocked by Bottle security policy.";
        }
        catch (SessionGateException)
        {
            if (!IsCurrentEmailDisclosure(generation, communicationId)) return;
            DisclosureHtml = null; DisclosurePlainText = "Email disclosure authorization changed. Sign in again."; Attachments.Clear(); ActionStatus = "Disclosure authorization was revoked.";
        }
        catch (Exception)
        {
            // The general catch also takes OperationCanceledException, so a cancelled load still
            // shows the unavailable text if the selection has not changed.
            if (!IsCurrentEmailDisclosure(generation, communicationId)) return;
            DisclosureHtml = null; DisclosurePlainText = "Email disclosure is unavailable. Retry after reconnecting."; Attachments.Clear(); ActionStatus = "Disclosure failed closed.";
        }
    }
    /// <summary>
    /// Loads up to 100 messages for an SMS conversation and restores any reply whose send outcome
    /// is unknown.
    /// </summary>
    private async Task LoadDisclosedMessagesAsync(ActivityConversation conversation, int generation, CancellationToken cancellationToken)
    {
        if (conversation.Target.Channel != "sms" || _smsMessaging is null || _organizationContext is null) { ClearSmsMessages("Select a text conversation to disclose its messages."); return; }
        // Sending is disabled and announced before the await, so no reply can be sent while the
        // history is loading.
        var threadId = conversation.Target.ThreadId; _smsMessagesCurrent = false; OnPropertyChanged(nameof(CanSendSmsReply)); SmsMessageStatus = "Loading full text history from Bottle…";
        try
        {
            // Requests page 1 with a page size of 100 and fresh connectivity.
            var result = await _smsMessaging.ListAsync(_organizationContext, threadId, 1, 100, ReadConnectivity.Fresh, cancellationToken).ConfigureAwait(true);
            // Both the generation and the selected id must still match before the result is used.
            if (generation != _selectionGeneration || Selected?.Id != conversation.Id) return;
            // Results from the protected cache leave the messages marked as not current, which
            // keeps sending disabled.
            _smsMessagesCurrent = !result.FromProtectedCache; SmsMessages.Clear();
            // Rows are added in the reverse of the order in which the page returns them.
            foreach (var message in Enumerable.Reverse(result.Value.Data)) SmsMessages.Add(new SmsMessageRowViewModel(message));
            // A restored reply intent puts its body back into the reply box, so an unchanged retry
            // can reuse its key.
            if (_smsMessaging.Workspace.TryRestore(_organizationContext, threadId, out var intent) && intent is not null) { SmsReplyBody = intent.Body; SmsMessageStatus = "A prior reply outcome is unknown. Retry the unchanged text to reuse its key."; }
            else { SmsReplyBody = string.Empty; SmsMessageStatus = result.FromProtectedCache ? "Offline protected copy. Sending is unavailable until Bottle reconnects." : result.Value.Pagination.HasNextPage ? "Showing the 100 most recent text messages." : "Full text history loaded from current Bottle state."; }
            OnPropertyChanged(nameof(CanSendSmsReply));
        }
        catch (SessionGateException) { if (generation == _selectionGeneration && Selected?.Id == conversation.Id) ClearSmsMessages("Text disclosure authorization changed. Sign in again."); }
        catch (Exception) { if (generation == _selectionGeneration && Selected?.Id == conversation.Id) ClearSmsMessages("Text history is unavailable. Retry after reconnecting."); }
    }

    /// <summary>
    /// Removes one draft attachment and records an intent first, so a retry after an unknown
    /// outcome reuses the same idempotency key.
    /// </summary>
    public async Task RemoveAttachmentAsync(DraftAttachmentRowViewModel row, CancellationToken cancellationToken)
    {
        // `_draftAttachmentRemovalBusy.Add` returns false for an id that is already being removed,
        // so a duplicate request exits here; the finally block frees the id only for calls that
        // got past this guard.
        if (_mailService is null || _organizationContext is null || _draft is null || !row.CanRemove || _draftAttachmentRemovalRequiresRefresh || !_draftAttachmentRemovalBusy.Add(row.Source.AttachmentId)) return;
        var workspace = _mailService.DraftWorkspace;
        var draftId = _draft.Draft.Id;
        var attachmentIdentifier = row.Source.AttachmentId;
        try
        {
            DraftAttachmentRemovalIntent? removal;
            // Only one removal intent is kept per draft. A pending intent for a different
            // attachment blocks this request until that one is retried.
            if (workspace.TryRestoreAttachmentRemoval(_organizationContext, draftId, out removal) && removal is not null)
            {
                if (removal.AttachmentId != attachmentIdentifier)
                {
                    _draftAttachmentRemovalPending = true;
                    NotifyDraftMutationAvailability();
                    ActionStatus = "Retry the pending attachment removal before removing another file.";
                    return;
                }
            }
            else
            {
                string key;
                DraftAttachmentTransferState? restoredAttachment;
                // A restored transfer record for the same attachment supplies its RemoveKey;
                // otherwise a fresh key is made.
                if (workspace.TryRestoreAttachment(_organizationContext, draftId, out restoredAttachment)
                    && restoredAttachment?.AttachmentId == attachmentIdentifier)
                    key = restoredAttachment.RemoveKey;
                else key = Key("attachment_remove");
                removal = new DraftAttachmentRemovalIntent(draftId, attachmentIdentifier, key, DateTimeOffset.UtcNow);
                // The intent is recorded before the server call, so it is still there if the
                // outcome cannot be confirmed.
                await workspace.RememberAttachmentRemovalAsync(_organizationContext, removal, cancellationToken).ConfigureAwait(true);
            }
            _draftAttachmentRemovalPending = true;
            NotifyDraftMutationAvailability();
            var document = await _mailService.RemoveAttachmentAsync(
                _organizationContext,
                removal.DraftId,
                removal.AttachmentId,
                removal.IdempotencyKey,
                cancellationToken).ConfigureAwait(true);
            // Any state other than "removed" throws. The general catch then leaves the intent in
            // place for a retry.
            if (document.UploadState != "removed")
                throw new ContractViolationException("Attachment removal receipt was not final.");
            // The local document token is released, and the transfer record cleared, only when the
            // record belongs to the removed attachment.
            if (workspace.TryRestoreAttachment(_organizationContext, draftId, out var protectedAttachment)
                && protectedAttachment?.AttachmentId == attachmentIdentifier)
            {
                _draftStore?.Release(protectedAttachment.DocumentToken);
                await workspace.ClearAttachmentAsync(_organizationContext, draftId, cancellationToken).ConfigureAwait(true);
            }
            // The intent is cleared only after a confirmed removal.
            await workspace.ClearAttachmentRemovalAsync(_organizationContext, draftId, cancellationToken).ConfigureAwait(true);
            _draftAttachmentRemovalPending = false;
            try
            {
                // If this refresh fails with a transport error, the row is removed locally. The
                // refresh flag then blocks further removals at the guard above until the draft is
                // loaded again.
                _draft = await _mailService.GetDraftAsync(_organizationContext, draftId, cancellationToken).ConfigureAwait(true);
                _draftAttachmentRemovalRequiresRefresh = false;
                ApplyDraft(_draft);
                ActionStatus = "Attachment removed from this private draft.";
            }
            catch (BottleTransportException)
            {
                DraftAttachments.Remove(row);
                _draftAttachmentRemovalRequiresRefresh = true;
                NotifyDraftMutationAvailability();
                ActionStatus = "Attachment removed. Refresh the draft before making another change.";
            }
        }
        catch (BottleTransportException ex)
        {
            // The intent is kept here. OutcomeUnknown only chooses which message the user sees.
            ActionStatus = ex.OutcomeUnknown
                ? "Attachment removal outcome is unknown. Retry with the same protected key."
                : "Bottle is offline. Retry attachment removal after reconnecting.";
        }
        catch (BottleHttpException)
        {
            // The server rejected the request, so the intent is dropped and a later removal gets a
            // new key.
            await workspace.ClearAttachmentRemovalAsync(_organizationContext, draftId, cancellationToken).ConfigureAwait(true);
            _draftAttachmentRemovalPending = false;
            NotifyDraftMutationAvailability();
            ActionStatus = "Attachment removal was rejected. Refresh the draft before retrying.";
        }
        catch (SessionGateException)
        {
            // A session gate failure discards all draft workspace state.
            ClearDraftWorkspace(); ActionStatus = "Draft access changed. Private draft state was cleared.";
        }
        catch (Exception)
        {
            ActionStatus = "Attachment removal did not complete locally. Retry its protected outcome.";
        }
        finally { _draftAttachmentRemovalBusy.Remove(attachmentIdentifier); }
    }

    /// <summary>
    /// Fetches a draft, resets its mutation flags, and reconciles leftover workspace intents
    /// against the server copy.
    /// </summary>
    private async Task LoadDraftAsync(string draftId, CancellationToken cancellationToken)
    {
        if (_mailService is null || _organizationContext is null) return;
        try
        {
            _draft = await _mailService.GetDraftAsync(_organizationContext, draftId, cancellationToken).ConfigureAwait(true);
            _draftDiscardRequiresRefresh = false;
            _draftAttachmentRemovalRequiresRefresh = false;
            _draftAttachmentRemovalPending = false;
            ApplyDraft(_draft);
            var restoredStaleRemoval = false;
            DraftAttachmentRemovalIntent? staleRemoval;
            // If the attachment is still present, the removal stays pending for the user to retry.
            // If it is gone, the removal took effect, so its stored token and transfer record are
            // cleaned up.
            if (_mailService.DraftWorkspace.TryRestoreAttachmentRemoval(_organizationContext, draftId, out staleRemoval) && staleRemoval is not null)
            {
                // Null Attachments counts as empty, so the removal is treated as completed.
                restoredStaleRemoval = (_draft.Draft.Attachments ?? Array.Empty<OutboundDraftAttachment>()).Any(attachment => attachment.AttachmentId == staleRemoval.AttachmentId);
                if (restoredStaleRemoval)
                {
                    _draftAttachmentRemovalPending = true;
                    NotifyDraftMutationAvailability();
                }
                else if (_draftStore is not null
                    && _mailService.DraftWorkspace.TryRestoreAttachment(_organizationContext, draftId, out var protectedAttachment)
                    && protectedAttachment?.AttachmentId == staleRemoval.AttachmentId)
                {
                    _draftStore.Release(protectedAttachment.DocumentToken);
                    await _mailService.DraftWorkspace.ClearAttachmentAsync(_organizationContext, draftId, cancellationToken).ConfigureAwait(true);
                }
                if (!restoredStaleRemoval)
                {
                    await _mailService.DraftWorkspace.ClearAttachmentRemovalAsync(_organizationContext, draftId, cancellationToken).ConfigureAwait(true);
                    _draftAttachmentRemovalPending = false;
                }
            }
            // A saved edit is reapplied only when its ExpectedRevision equals the draft's current
            // revision; otherwise it is ignored.
            if (_mailService.DraftWorkspace.TryRestoreEdit(_organizationContext, draftId, out var restoredEdit) && restoredEdit is not null
                && restoredEdit.ExpectedRevision == _draft.Draft.Revision)
            {
                ComposeBody = restoredEdit.PlainText;
                ActionStatus = "Recovered a protected unsaved draft edit. Save to retry with its original key.";
            }
            else ActionStatus = "Private Bottle draft restored.";
            // A pending transfer is not resumed while a removal is still pending.
            if (!restoredStaleRemoval && _mailService.DraftWorkspace.TryRestoreAttachment(_organizationContext, draftId, out var pending) && pending is not null)
            {
                try { await ResumeAttachmentAsync(pending, cancellationToken).ConfigureAwait(true); }
                catch (BottleTransportException) { ActionStatus = "Draft restored; its attachment transfer will resume after reconnecting."; }
            }
            // This status overrides the edit or transfer message set above.
            if (restoredStaleRemoval) ActionStatus = "Recovered a pending attachment removal. Select Remove to retry safely.";
        }
        catch (BottleTransportException) { ActionStatus = "Draft is not cached on this device and Bottle is offline."; }
        catch (Exception) { ClearDraftWorkspace(); ActionStatus = "Draft is unavailable or no longer authorized."; }
    }
    /// <summary>
    /// Returns a recorded thread intent or creates one. A recorded intent without an initial
    /// message is discarded and replaced with a new key; one with a message is returned as is,
    /// whatever initialMessage is passed.
    /// </summary>
    private async Task<InternalThreadIntent> PrepareInternalThreadIntentAsync(string kind, string id, string? initialMessage, CancellationToken cancellationToken)
    {
        // Throws instead of returning null when the context or workspace is missing.
        if (_organizationContext is null || _internalChatWorkspace is null) throw new InvalidOperationException("Internal-chat workspace is unavailable.");
        InternalThreadIntent? existing;
        if (_internalChatWorkspace.TryRestoreThread(_organizationContext, kind, id, out existing) && existing is not null)
        {
            if (existing.InitialMessage is not null) return existing;
            await _internalChatWorkspace.ClearThreadAsync(_organizationContext, kind, id, cancellationToken).ConfigureAwait(true);
        }
        var intent = new InternalThreadIntent(kind, id, Key("internal_thread"), DateTimeOffset.UtcNow, initialMessage);
        // The intent is recorded before it is returned, so a later call with the same kind and id
        // can find it.
        await _internalChatWorkspace.RememberThreadAsync(_organizationContext, intent, cancellationToken).ConfigureAwait(true);
        return intent;
    }
}
