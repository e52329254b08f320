/*
 * Turns Core records into row objects whose display strings are computed once in their
 * constructors, and adds the shell's three send paths. Each send first checks its prerequisites
 * and otherwise returns without doing anything. It then reuses or creates an idempotency key
 * before calling the service. Draft and internal-chat sends store an intent in a workspace before
 * sending and clear it only after the service call returns, so a retry after an unknown outcome
 * reuses the same key. Status strings report each outcome, and property-change notifications let
 * bindings re-read the send flags.
 */
using System.ComponentModel;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.App.ViewModels;

/// <summary>
/// All labels are fixed when the row is built, so a changed contact needs a new row to show new
/// values.
/// </summary>
public sealed class NativeContactRowViewModel
{
    public NativeContactRowViewModel(NativeContact source)
    {
        Source = source;
        DisplayName = source.DisplayName;
        Company = source.Company ?? "No Company";
        Endpoints = source.Endpoints.Count == 0 ? "No active endpoint" : string.Join(" · ", source.Endpoints.Select(value => value.DisplayValue));
        // Checks run in order: Unsubscribed wins over Spam, and Spam over Archived, so a contact
        // flagged both spam and archived shows "Spam".
        State = source.States.Unsubscribed ? "Unsubscribed" : source.States.Spam ? "Spam" : source.States.Archived ? "Archived" : "Active";
        // Takes the first letter of at most two space-separated words, so "ada mae lovelace" gives
        // "AM". A name made only of spaces yields an empty string.
        Initials = string.Concat(source.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(value => char.ToUpperInvariant(value[0])));
    }

    public NativeContact Source { get; }
    public string DisplayName { get; }
    public string Company { get; }
    public string Endpoints { get; }
    public string State { get; }
    public string Initials { get; }
}

public sealed class NativeCrewRowViewModel
{
    public NativeCrewRowViewModel(NativeCrew source)
    {
        Source = source;
        DisplayName = source.DisplayName;
        // Crew initials come from the icon label, not from the display name as contact initials
        // do.
        Initials = source.Icon.Label;
        Preview = source.LatestActivity?.SafePreview ?? "No messages yet";
        MemberLabel = $"{source.MemberCount} members";
        // A count of 3 gives "3 unread", and zero gives "Read".
        UnreadLabel = source.ReadState.UnreadCount == 0 ? "Read" : $"{source.ReadState.UnreadCount} unread";
    }

    public NativeCrew Source { get; }
    public string DisplayName { get; }
    public string Initials { get; }
    public string Preview { get; }
    public string MemberLabel { get; }
    public string UnreadLabel { get; }
}

public sealed class InternalChatRecipientRowViewModel
{
    public InternalChatRecipientRowViewModel(InternalChatRecipient source)
    {
        Source = source;
        Name = source.Name;
        Subtitle = source.Subtitle;
    }

    public InternalChatRecipient Source { get; }
    public string Name { get; }
    public string Subtitle { get; }
}

public sealed class InternalChatMessageRowViewModel
{
    public InternalChatMessageRowViewModel(InternalChatMessage source, string currentUserId)
    {
        Source = source;
        Sender = source.Sender.Name;
        Body = source.Body;
        // Converts to local time, then applies the "g" pattern, which formats short date and short
        // time in the current culture.
        OccurredAt = source.CreatedAt.ToLocalTime().ToString("g");
        // An exact string match between the sender id and the caller-supplied user id decides the
        // direction.
        Direction = source.SenderUserId == currentUserId ? "Sent" : "Received";
        // Only the number of receipts is shown, not who read the message.
        ReadLabel = source.ReadReceipts.Count == 0 ? "Unread by team" : $"Read by {source.ReadReceipts.Count}";
    }

    public InternalChatMessage Source { get; }
    public string Sender { get; }
    public string Body { get; }
    public string OccurredAt { get; }
    public string Direction { get; }
    public string ReadLabel { get; }
}

public sealed class MailboxRowViewModel
{
    public MailboxRowViewModel(Mailbox source)
    {
        Source = source;
        DisplayName = source.DisplayName;
        Address = source.PrimaryAddress;
        // Only the exact lowercase value "shared" counts as shared. Any other kind, including
        // other casing, reads as personal.
        Kind = source.Kind == "shared" ? "Shared mailbox" : "Personal mailbox";
    }

    public Mailbox Source { get; }
    public string DisplayName { get; }
    public string Address { get; }
    public string Kind { get; }
}

public sealed class MailboxFolderRowViewModel
{
    public MailboxFolderRowViewModel(MailboxFolder source)
    {
        Source = source;
        Key = source.Key;
        DisplayName = source.DisplayName;
        // A folder with 12 items and 3 unread reads "Inbox · 12 · 3 unread". With none unread, it
        // drops to "Inbox · 12".
        DisplayLabel = source.UnreadCount == 0
            ? $"{source.DisplayName} · {source.Count}"
            : $"{source.DisplayName} · {source.Count} · {source.UnreadCount} unread";
    }

    public MailboxFolder Source { get; }
    public string Key { get; }
    public string DisplayName { get; }
    public string DisplayLabel { get; }
}

public sealed class InboxQueueFilterRowViewModel
{
    /// <summary>
    /// The constructor is private, so All, Unread and NeedsReply are the only instances and can be
    /// compared by reference.
    /// </summary>
    private InboxQueueFilterRowViewModel(EmailThreadQueueFilter filter, string displayName)
    {
        Filter = filter;
        DisplayName = displayName;
    }

    public EmailThreadQueueFilter Filter { get; }
    public string DisplayName { get; }

    public static InboxQueueFilterRowViewModel All { get; } = new(
        EmailThreadQueueFilter.All,
        "All");

    public static InboxQueueFilterRowViewModel Unread { get; } = new(
        EmailThreadQueueFilter.Unread,
        "Unread");

    public static InboxQueueFilterRowViewModel NeedsReply { get; } = new(
        EmailThreadQueueFilter.NeedsReply,
        "Needs reply");

    /// <summary>
    /// Static initializers run in text order, so Options must stay below the three properties it
    /// lists or it would capture nulls.
    /// </summary>
    public static IReadOnlyList<InboxQueueFilterRowViewModel> Options { get; } =
    [
        All,
        Unread,
        NeedsReply
    ];
}

public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    public async Task SendDraftAsync(bool afterCollisionReview, CancellationToken cancellationToken)
    {
        // Without a draft or any required service, the call returns silently and raises no
        // notifications.
        if (_draft is null || _composeCoordinator is null || _mailService is null || _organizationContext is null) return;

        var workspace = _mailService.DraftWorkspace;
        // A stored intent is reused only if it targets the draft's current revision. After an edit
        // the revision differs, so a new intent with a fresh key replaces it.
        if (!workspace.TryRestoreSend(_organizationContext, _draft.Draft.Id, out var intent) ||
            intent is null ||
            intent.ExpectedDraftRevision != _draft.Draft.Revision)
        {
            // A missing base thread revision falls back to 1. The intent is remembered before
            // sending, so its key survives a failed or unknown outcome.
            intent = new DraftSendIntent(_draft.Draft.Id, _draft.Draft.Revision, _draft.Draft.BaseThreadRevision ?? 1, Key("send"), DateTimeOffset.UtcNow);
            await workspace.RememberSendAsync(_organizationContext, intent, cancellationToken);
        }

        // Send anyway is attached only when the caller says review happened and the earlier
        // collision details carry both a review id and a time.
        var collisionOverride = afterCollisionReview &&
                                _collision?.ReviewCommunicationId is not null &&
                                _collision.ReviewOccurredAt.HasValue
            ? new DraftCollisionOverride("send_anyway", _collision.ReviewCommunicationId, _collision.ReviewOccurredAt.Value)
            : null;
        var request = new SendDraftRequest(intent.ExpectedDraftRevision, intent.ExpectedThreadRevision, intent.IdempotencyKey, collisionOverride);
        try
        {
            var draftId = _draft.Draft.Id;
            await _composeCoordinator.SendAsync(draftId, request, cancellationToken);
            // The send intent is cleared before the draft, and both only after SendAsync returns
            // without throwing.
            await workspace.ClearSendAsync(_organizationContext, draftId, cancellationToken);
            await workspace.ClearDraftAsync(_organizationContext, draftId, cancellationToken);
            ClearDraftWorkspace();
            ActionStatus = "Email queued by Bottle.";
        }
        catch (BottleHttpException ex) when (ex.Code == "collision_review_required")
        {
            // Keeps the details so a later call with afterCollisionReview set can build the
            // override. Without a review id, no override is possible, hence the refresh message.
            _collision = ex.Details;
            ActionStatus = ex.Details?.ReviewCommunicationId is null
                ? "A newer reply exists. Refresh before sending."
                : "A newer reply exists. Review it before choosing Send anyway.";
        }
        catch (BottleTransportException ex) when (ex.OutcomeUnknown)
        {
            // The stored intent is left in place, so retrying an unchanged revision reuses the
            // same idempotency key.
            ActionStatus = "Send outcome is unknown. Refresh the draft; Bottle will not resend automatically.";
        }
        catch (Exception)
        {
            ActionStatus = "Email was not queued.";
        }
        // Every path past the guard ends here, so the send flags are re-evaluated after success
        // and after each handled failure.
        OnPropertyChanged(nameof(CanSendCurrentDraft));
        OnPropertyChanged(nameof(CanSendAfterReview));
    }

    /// <summary>
    /// Creates a thread carrying its first message when no thread is open yet; otherwise it sends
    /// into the open thread.
    /// </summary>
    public async Task SendInternalChatMessageAsync(CancellationToken cancellationToken)
    {
        // Needs either an open thread or a pending recipient, plus a body that is not blank.
        if (_internalChat is null ||
            _organizationContext is null ||
            _internalChatWorkspace is null ||
            (_internalThreadId is null && _pendingInternalRecipientId is null) ||
            string.IsNullOrWhiteSpace(InternalChatBody))
        {
            return;
        }

        try
        {
            if (_internalThreadId is null)
            {
                var recipientKind = _pendingInternalRecipientKind;
                var recipientId = _pendingInternalRecipientId;
                // A recipient kind of "user" maps to a direct thread; any other kind maps to crew.
                var threadIntent = await PrepareInternalThreadIntentAsync(
                    recipientKind == "user" ? "direct" : "crew",
                    recipientId,
                    InternalChatBody.Trim(),
                    cancellationToken);
                // A prepared intent whose initial message differs from the trimmed body is
                // refused, so its key is never paired with different text.
                if (threadIntent.InitialMessage != InternalChatBody.Trim())
                {
                    InternalChatStatus = "A prior creation outcome is unresolved. Restore its exact initial message.";
                    return;
                }

                var creation = await _internalChat.CreateThreadAsync(
                    _organizationContext,
                    recipientKind,
                    recipientId,
                    threadIntent.InitialMessage,
                    Array.Empty<string>(),
                    threadIntent.IdempotencyKey,
                    cancellationToken);
                // The pending intent is cleared only after creation succeeds, then the new thread
                // is opened.
                await _internalChatWorkspace.ClearThreadAsync(_organizationContext, threadIntent.TargetKind, recipientId, cancellationToken);
                _pendingInternalRecipientKind = null;
                _pendingInternalRecipientId = null;
                InternalChatBody = string.Empty;
                await OpenThreadAsync(creation.Thread.ThreadId, creation.Thread.Title, cancellationToken);
                OnPropertyChanged(nameof(CanComposeInternalChat));
                return;
            }

            InternalMessageIntent messageIntent;
            // This follows the same reuse rule as thread creation: restore an intent keyed by
            // thread, refuse a mismatched body, or store a new intent before sending.
            if (!_internalChatWorkspace.TryRestoreMessage(_organizationContext, _internalThreadId, out var restored) || restored is null)
            {
                messageIntent = new InternalMessageIntent(_internalThreadId, InternalChatBody.Trim(), Key("internal_message"), DateTimeOffset.UtcNow);
                await _internalChatWorkspace.RememberMessageAsync(_organizationContext, messageIntent, cancellationToken);
            }
            else if (restored.Body != InternalChatBody.Trim())
            {
                InternalChatStatus = "A prior send outcome is unresolved. Restore its exact text before retrying.";
                return;
            }
            else
            {
                messageIntent = restored;
            }

            await _internalChat.SendAsync(
                _organizationContext,
                messageIntent.ThreadId,
                messageIntent.Body,
                Array.Empty<string>(),
                messageIntent.IdempotencyKey,
                cancellationToken);
            await _internalChatWorkspace.ClearMessageAsync(_organizationContext, messageIntent.ThreadId, cancellationToken);
            InternalChatBody = string.Empty;
            await ReloadInternalMessagesAsync(cancellationToken);
            InternalChatStatus = "Message delivered to the Bottle team conversation.";
        }
        catch (BottleTransportException ex) when (ex.OutcomeUnknown)
        {
            // The intent stays stored, so sending the unchanged text again reuses the same key.
            InternalChatStatus = "Send outcome is unknown. Retry unchanged to reuse the exact operation key.";
        }
        catch (LockedOutcomeUnknownException)
        {
            InternalChatStatus = "Send outcome is unknown. Retry unchanged to reuse the exact operation key.";
        }
        catch (SessionGateException)
        {
            // A session gate failure resets the directory UI with a sign-in prompt instead of
            // setting a chat status.
            PurgeDirectoryUi("Internal-chat authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            InternalChatStatus = "Message was not sent.";
        }
    }

    public async Task SendSmsReplyAsync(CancellationToken cancellationToken)
    {
        if (!CanSendSmsReply || _smsMessaging is null || _organizationContext is null || Selected is null)
        {
            return;
        }

        // Snapshots the thread, selection id and generation before awaiting, so a result that
        // arrives after the user moves on can be ignored.
        var threadId = Selected.Source.Target.ThreadId;
        var selectedId = Selected.Id;
        var generation = _selectionGeneration;
        var bodyText = SmsReplyBody;
        // Reuses a restored key when one exists, otherwise a fresh one. The restored intent's body
        // is not compared with the current text.
        var idempotencyKey = _smsMessaging.Workspace.TryRestore(_organizationContext, threadId, out var intent) && intent is not null
            ? intent.IdempotencyKey
            : Key("sms_reply");
        // The busy flag is set before the first await and reset in finally, so CanSendSmsReply is
        // lowered for the whole send.
        _smsReplyBusy = true;
        OnPropertyChanged(nameof(CanSendSmsReply));
        SmsMessageStatus = "Sending text and confirming Bottle readback…";
        try
        {
            var confirmation = await _smsMessaging.SendTextAndConfirmAsync(_organizationContext, threadId, bodyText, idempotencyKey, cancellationToken);
            // If the selection changed during the send, it returns without clearing the body or
            // reloading; finally still resets the busy flag.
            if (generation != _selectionGeneration || Selected?.Id != selectedId)
            {
                return;
            }

            SmsReplyBody = string.Empty;
            // Reloads messages for the still-current selection so the confirmed text appears.
            await LoadDisclosedMessagesAsync(Selected.Source, _selectionGeneration, cancellationToken);
            SmsMessageStatus = confirmation.IdempotentReplay
                ? "The prior text was confirmed from Bottle without a duplicate send."
                : "Text sent and confirmed from current Bottle state.";
            ActionStatus = "Text reply confirmed by authoritative Bottle readback.";
        }
        catch (SessionGateException)
        {
            ClearSmsMessages("Text reply authorization changed. Sign in again.");
        }
        catch (ContractViolationException)
        {
            // A contract violation means the readback did not confirm the send, so the text is
            // kept for a refresh and retry.
            SmsMessageStatus = "Reply was not confirmed. Preserve the unchanged text and refresh before retrying.";
        }
        catch (Exception)
        {
            // Any other failure is reported as unknown. Retrying the same text reuses the same key
            // when the workspace still holds the intent.
            SmsMessageStatus = "Reply outcome is unknown. Retry the unchanged text to reuse its private key.";
        }
        finally
        {
            _smsReplyBusy = false;
            OnPropertyChanged(nameof(CanSendSmsReply));
        }
    }
}
