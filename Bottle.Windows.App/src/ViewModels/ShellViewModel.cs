/*
 * Backs a shell window's directory and internal chat panes, plus inbox and contact-association
 * state exposed as derived flags. Contacts and Crew are fetched for the current DirectoryQuery
 * into observable collections, and a successful Crew load also rebuilds the chat recipient picker.
 * Opening a Crew row or a recipient either resolves an existing thread and loads its first message
 * page, or records a pending recipient whose first message will create the conversation. The
 * open-thread id, title, pending recipient, page counter, cursor and has-more flag are shared
 * fields; OpenThreadAsync, SetPendingRecipient and PurgeDirectoryUi each reset them together and
 * raise notifications for the dependent flags. Session-gate exceptions caught here purge every
 * directory and chat row, while other failures only change status text and keep what is already
 * visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Bottle.Windows.Core.Session;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.App.Services;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.App.ViewModels;

public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Rebuilt in full by LoadContactsAsync after each successful fetch and emptied by
    /// PurgeDirectoryUi.
    /// </summary>
    public ObservableCollection<NativeContactRowViewModel> ContactRows { get; } = new();
    public ObservableCollection<NativeCrewRowViewModel> CrewRows { get; } = new();
    /// <summary>
    /// Filled by LoadInternalRecipientsAsync, which runs only after a successful Crew load.
    /// </summary>
    public ObservableCollection<InternalChatRecipientRowViewModel> InternalRecipients { get; } = new();
    /// <summary>
    /// The first page comes from OpenThreadAsync, and older pages are inserted at the front in page
    /// order, so the list is never appended to by paging.
    /// </summary>
    public ObservableCollection<InternalChatMessageRowViewModel> InternalMessages { get; } = new();
    /// <summary>
    /// True only when the directory service is wired and an authorized organization context exists.
    /// </summary>
    public bool CanUseNativeDirectory => _directory is not null && _organizationContext is not null;
    public bool ContactMutationAvailable => false;
    public string ContactMutationReason =>
        "Contact editing is unavailable until Bottle publishes the closed mutation response fixture.";
    public bool HasInternalThread => _internalThreadId is not null;
    /// <summary>
    /// Composing is allowed for an open thread, or for a pending recipient whose first message is
    /// meant to create the conversation.
    /// </summary>
    public bool CanComposeInternalChat => HasInternalThread || _pendingInternalRecipientId is not null;
    /// <summary>
    /// Needs both an open thread and a non-null server cursor from the last page read.
    /// </summary>
    public bool CanLoadOlderInternalMessages => HasInternalThread && _internalMessagesHaveMore;
    public string InternalThreadTitle => _internalThreadTitle ?? "Crew conversation";
    /// <summary>
    /// Changing the query only raises a notification; nothing reloads here, and the load methods
    /// read the value when they are next called.
    /// </summary>
    public string DirectoryQuery
    {
        get => _directoryQuery;
        set
        {
            if (_directoryQuery == value)
            {
                return;
            }

            _directoryQuery = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Only this view model writes the status; the setter skips notification when the text is
    /// unchanged.
    /// </summary>
    public string DirectoryStatus
    {
        get => _directoryStatus;
        private set
        {
            if (_directoryStatus == value)
            {
                return;
            }

            _directoryStatus = value;
            OnPropertyChanged();
        }
    }
    public string InternalChatBody
    {
        get => _internalChatBody;
        set
        {
            if (_internalChatBody == value)
            {
                return;
            }

            _internalChatBody = value;
            OnPropertyChanged();
        }
    }
    public string InternalChatStatus
    {
        get => _internalChatStatus;
        private set
        {
            if (_internalChatStatus == value)
            {
                return;
            }

            _internalChatStatus = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// With preserveVisible true (the live-invalidation path) the loading text is not shown and a
    /// failed fetch keeps the old rows and status; with false, a failure always replaces the
    /// status. For example, 5 visible rows plus a network error under preserveVisible true leaves
    /// both rows and status as they were.
    /// </summary>
    public async Task LoadContactsAsync(bool preserveVisible, CancellationToken cancellationToken)
    {
        // Without a contact source or authorized context, rows are dropped rather than left from
        // an earlier session.
        if (_contacts is null || _organizationContext is null)
        {
            ContactRows.Clear();
            DirectoryStatus = "Contacts require an authorized Bottle product session.";
            return;
        }

        if (!preserveVisible)
        {
            DirectoryStatus = "Loading Contacts…";
        }
        try
        {
            IReadOnlyList<NativeContact> rows = await _contacts.ListAsync(DirectoryQuery, cancellationToken);
            // Clearing only after the awaited fetch succeeds means a failed request never empties
            // the list.
            ContactRows.Clear();
            foreach (NativeContact row in rows)
            {
                ContactRows.Add(new NativeContactRowViewModel(row));
            }
            DirectoryStatus = ContactRows.Count == 0
                ? "No authorized Contacts match this search."
                : "Current Organization Contacts.";
        }
        catch (SessionGateException)
        {
            // A session-gate failure clears contacts, Crew, recipients and any open chat, not just
            // the contact list.
            PurgeDirectoryUi("Contact authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            // The error status is suppressed only when rows are being preserved and at least one
            // row is still shown.
            if (!preserveVisible || ContactRows.Count == 0)
            {
                DirectoryStatus = "Contacts are unavailable. Retry after reconnecting.";
            }
        }
    }

    /// <summary>
    /// Follows the same preserve rules as LoadContactsAsync, then refreshes the recipient picker
    /// with the same query.
    /// </summary>
    public async Task LoadCrewsAsync(bool preserveVisible, CancellationToken cancellationToken)
    {
        if (_crews is null || _organizationContext is null)
        {
            CrewRows.Clear();
            DirectoryStatus = "Crew requires an authorized Bottle product session.";
            return;
        }

        if (!preserveVisible)
        {
            DirectoryStatus = "Loading Crew…";
        }
        try
        {
            IReadOnlyList<NativeCrew> rows = await _crews.ListAsync(DirectoryQuery, cancellationToken);
            CrewRows.Clear();
            foreach (NativeCrew row in rows)
            {
                CrewRows.Add(new NativeCrewRowViewModel(row));
            }
            DirectoryStatus = CrewRows.Count == 0
                ? "No current Crew memberships match this search."
                : "Current Organization Crew.";
            // The recipient refresh has its own handlers so a picker failure does not mark Crew
            // itself as unavailable; a session-gate failure there still purges everything.
            try
            {
                await LoadInternalRecipientsAsync(cancellationToken);
            }
            catch (SessionGateException) { PurgeDirectoryUi("Crew authorization changed. Sign in again."); }
            catch (Exception)
            {
                // Stale recipients are removed so the picker never offers rows from an earlier
                // query.
                InternalRecipients.Clear();
                InternalChatStatus = "The recipient picker is unavailable; current Crew remains readable.";
            }
        }
        catch (SessionGateException) { PurgeDirectoryUi("Crew authorization changed. Sign in again."); }
        catch (Exception)
        {
            if (!preserveVisible || CrewRows.Count == 0) { DirectoryStatus = "Crew is unavailable. Retry after reconnecting."; }
        }
    }

    /// <summary>
    /// A row that already carries a target thread id opens it directly; otherwise the thread is
    /// looked up, and if none is found the Crew becomes the pending recipient.
    /// </summary>
    public async Task OpenCrewAsync(NativeCrewRowViewModel row, CancellationToken cancellationToken)
    {
        if (_directory is null || _internalChat is null || _organizationContext is null)
        {
            return;
        }
        try
        {
            string threadId;
            if (row.Source.Target is not null)
            {
                threadId = row.Source.Target.ThreadId;
            }
            else
            {
                // Only the page returned for a null cursor is searched. SingleOrDefault throws
                // when two crew threads share this CrewId, which lands in the generic handler
                // below.
                LockedChatThread? existing = (await _internalChat.ListThreadsAsync(_organizationContext, null, cancellationToken)).Items
                    .SingleOrDefault(value => value.Kind == "crew" && value.CrewId == row.Source.Id);
                if (existing is null)
                {
                    SetPendingRecipient("crew", row.Source.Id, row.Source.DisplayName);
                    return;
                }
                threadId = existing.ThreadId;
            }
            // The row's display name, not the thread's own title, becomes the conversation title.
            await OpenThreadAsync(threadId, row.Source.DisplayName, cancellationToken);
        }
        catch (BottleTransportException error) when (error.OutcomeUnknown)
        {
            // The when filter routes only unknown-outcome transport errors here; other transport
            // errors fall through to the generic handler.
            InternalChatStatus = "Thread outcome is unknown. Open this Crew again to retry the exact operation safely.";
        }
        catch (SessionGateException) { PurgeDirectoryUi("Crew authorization changed. Sign in again."); }
        catch (Exception) { InternalChatStatus = "Crew conversation is unavailable."; }
    }

    /// <summary>
    /// Direct recipients match a direct thread by participant user id; Crew recipients match a crew
    /// thread by CrewId. A found thread opens under its own title, and a missing one becomes a
    /// pending recipient of kind "user" or "crew".
    /// </summary>
    public async Task OpenRecipientAsync(InternalChatRecipientRowViewModel row, CancellationToken cancellationToken)
    {
        if (_internalChat is null || _organizationContext is null)
        {
            return;
        }
        try
        {
            LockedCursorPage<LockedChatThread> page = await _internalChat.ListThreadsAsync(_organizationContext, null, cancellationToken);
            // The null-forgiving reads rely on LoadInternalRecipientsAsync setting UserId for
            // "direct" rows and CrewId for Crew rows.
            string targetId = row.Source.Type == "direct" ? row.Source.UserId! : row.Source.CrewId!;
            LockedChatThread? existing = page.Items.SingleOrDefault(value => row.Source.Type == "direct"
                ? value.Kind == "direct" && value.Participants.Any(p => p.UserId == targetId)
                : value.Kind == "crew" && value.CrewId == targetId);
            if (existing is null)
            {
                SetPendingRecipient(row.Source.Type == "direct" ? "user" : "crew", targetId, row.Source.Name);
                return;
            }
            await OpenThreadAsync(existing.ThreadId, existing.Title, cancellationToken);
        }
        catch (BottleTransportException error) when (error.OutcomeUnknown)
        {
            InternalChatStatus = "Thread outcome is unknown. Select the same recipient to retry with the original key.";
        }
        catch (SessionGateException) { PurgeDirectoryUi("Crew authorization changed. Sign in again."); }
        catch (Exception) { InternalChatStatus = "Internal conversation is unavailable."; }
    }

    /// <summary>
    /// Fetches the page after the stored cursor and merges it in front of the visible messages,
    /// skipping ids already shown.
    /// </summary>
    public async Task LoadOlderInternalMessagesAsync(CancellationToken cancellationToken)
    {
        if (!CanLoadOlderInternalMessages || _internalChat is null || _organizationContext is null || _internalThreadId is null)
        {
            return;
        }
        try
        {
            // The page number is computed up front but stored only after the merge succeeds.
            int nextPage = _internalMessagePage + 1;
            // The thread id and cursor are captured before the await so the result can be matched
            // against the state that requested it.
            string threadId = _internalThreadId;
            string? cursor = _internalMessageCursor;
            LockedCursorPage<LockedChatMessage> page = await _internalChat.ListMessagesAsync(
                _organizationContext,
                threadId,
                cursor,
                cancellationToken);
            // If another thread was opened, another page was merged, or the session was purged
            // during the await, the result is discarded.
            if (_internalThreadId != threadId || _internalMessageCursor != cursor || _organizationContext is null)
            {
                return;
            }
            // Ids are compared ordinally. For example, visible [m5, m6] plus page [m3, m4, m5]
            // gives [m3, m4, m5, m6]: m3 goes to index 0, m4 to index 1, and m5 is skipped.
            HashSet<string> known = InternalMessages.Select(item => item.Source.Id).ToHashSet(StringComparer.Ordinal);
            int insertAt = 0;
            foreach (LockedChatMessage message in page.Items)
            {
                InternalChatMessage legacy = ToLegacy(message);
                if (known.Add(legacy.Id))
                {
                    InternalMessages.Insert(insertAt++, new InternalChatMessageRowViewModel(legacy, _organizationContext.Session.UserId));
                }
            }
            // The counter and cursor advance even when every message on the page was a duplicate.
            _internalMessagePage = nextPage;
            _internalMessageCursor = page.NextCursor;
            _internalMessagesHaveMore = page.NextCursor is not null;
            OnPropertyChanged(nameof(CanLoadOlderInternalMessages));
        }
        catch (Exception) { InternalChatStatus = "Older messages could not be loaded; current messages were preserved."; }
    }

    /// <summary>
    /// Purge invalidations clear everything at once. "contacts" reloads contacts,
    /// "internal_threads" reloads Crew and reopens the current thread, and any other resource is
    /// invalidated and persisted in the directory store.
    /// </summary>
    public async Task ApplyDirectoryInvalidationAsync(CommunicationsInvalidation invalidation, CancellationToken cancellationToken)
    {
        if (_directory is null || _organizationContext is null) { return; }
        if (invalidation.Purge) { PurgeDirectoryUi("Authorization changed. Sign in again."); return; }
        try
        {
            if (invalidation.Resource is not "internal_threads" and not "contacts")
            {
                // Both load methods handle their own exceptions, so the catches below mostly see
                // failures from this call and from reopening the thread.
                await _directory.InvalidateAndPersistAsync(_organizationContext, invalidation.Resource, cancellationToken);
            }
            if (invalidation.Resource == "contacts")
            {
                await LoadContactsAsync(true, cancellationToken);
            }
            if (invalidation.Resource == "internal_threads")
            {
                await LoadCrewsAsync(true, cancellationToken);
                // Only an open thread is reloaded; a pending recipient is left as it is.
                if (_internalThreadId is not null) { await ReloadInternalMessagesAsync(cancellationToken); }
            }
        }
        catch (SessionGateException) { PurgeDirectoryUi("Authorization changed. Sign in again."); }
        catch (Exception) { InternalChatStatus = "A live update could not be refreshed; current authorized rows were preserved."; }
    }

    /// <summary>
    /// Reads only the page returned for a null cursor, and exceptions propagate to LoadCrewsAsync.
    /// The list is cleared only after the fetch succeeds.
    /// </summary>
    private async Task LoadInternalRecipientsAsync(CancellationToken cancellationToken)
    {
        if (_internalChat is null || _organizationContext is null) { return; }
        LockedCursorPage<LockedChatRecipient> page = await _internalChat.ListRecipientsAsync(_organizationContext, DirectoryQuery, null, cancellationToken);
        InternalRecipients.Clear();
        foreach (LockedChatRecipient recipient in page.Items)
        {
            // Kind "user" becomes a "direct" row carrying UserId and labelled Teammate; every
            // other kind becomes a "crew" row, and CrewId is set only when the kind is exactly
            // "crew".
            InternalRecipients.Add(new InternalChatRecipientRowViewModel(new InternalChatRecipient(
                recipient.Kind == "user" ? "direct" : "crew",
                recipient.Kind == "user" ? recipient.Id : null,
                recipient.Kind == "crew" ? recipient.Id : null,
                recipient.DisplayName,
                recipient.Kind == "user" ? "Teammate" : "Crew",
                null,
                null)));
        }
    }

    /// <summary>
    /// Fetches the first message page before touching any state, so a failed open leaves the
    /// previous thread, messages and pending recipient unchanged.
    /// </summary>
    private async Task OpenThreadAsync(string threadId, string title, CancellationToken cancellationToken)
    {
        if (_internalChat is null || _organizationContext is null) { return; }
        LockedCursorPage<LockedChatMessage> opened =
            await _internalChat.ListMessagesAsync(_organizationContext, threadId, null, cancellationToken);
        _internalThreadId = threadId;
        // Opening a real thread cancels any pending recipient, so CanComposeInternalChat now
        // depends on HasInternalThread.
        _pendingInternalRecipientKind = null;
        _pendingInternalRecipientId = null;
        _internalThreadTitle = title;
        InternalMessages.Clear();
        foreach (LockedChatMessage message in opened.Items)
        {
            InternalMessages.Add(new InternalChatMessageRowViewModel(ToLegacy(message), _organizationContext.Session.UserId));
        }
        // Page 1 marks the first page; LoadOlderInternalMessagesAsync counts up from here.
        _internalMessagePage = 1;
        _internalMessageCursor = opened.NextCursor;
        _internalMessagesHaveMore = opened.NextCursor is not null;
        InternalChatStatus = opened.Items.Count == 0
            ? "No messages in this authorized conversation."
            : "Current authorized conversation. Read-state update awaits its exact ETag.";
        // Computed properties raise no notification of their own, so each dependent one is raised
        // here after the fields change.
        OnPropertyChanged(nameof(HasInternalThread));
        OnPropertyChanged(nameof(CanComposeInternalChat));
        OnPropertyChanged(nameof(InternalThreadTitle));
        OnPropertyChanged(nameof(CanLoadOlderInternalMessages));
    }

    /// <summary>
    /// Reopens the current thread from its first page, so any older pages that were loaded are
    /// dropped.
    /// </summary>
    private async Task ReloadInternalMessagesAsync(CancellationToken cancellationToken)
    {
        if (_internalThreadId is null) { return; }
        string threadId = _internalThreadId;
        // Falls back to the same default title that InternalThreadTitle shows.
        string title = _internalThreadTitle ?? "Crew conversation";
        await OpenThreadAsync(threadId, title, cancellationToken);
    }

    /// <summary>
    /// Clearing the thread id makes HasInternalThread false, while the pending id keeps
    /// CanComposeInternalChat true. With a null cursor and has-more false, older-page loading turns
    /// off.
    /// </summary>
    private void SetPendingRecipient(string kind, string id, string title)
    {
        _internalThreadId = null;
        _pendingInternalRecipientKind = kind;
        _pendingInternalRecipientId = id;
        _internalThreadTitle = title;
        InternalMessages.Clear();
        _internalMessageCursor = null;
        _internalMessagesHaveMore = false;
        InternalChatStatus = "Enter the required initial message to create this conversation.";
        OnPropertyChanged(nameof(HasInternalThread));
        OnPropertyChanged(nameof(CanComposeInternalChat));
        OnPropertyChanged(nameof(InternalThreadTitle));
        OnPropertyChanged(nameof(CanLoadOlderInternalMessages));
    }

    /// <summary>
    /// Resets every directory and chat field to its empty state and writes the same reason to both
    /// status lines. DirectoryQuery and InternalChatBody are kept.
    /// </summary>
    private void PurgeDirectoryUi(string reason)
    {
        ContactRows.Clear();
        CrewRows.Clear();
        InternalRecipients.Clear();
        InternalMessages.Clear();
        _internalThreadId = null;
        _pendingInternalRecipientKind = null;
        _pendingInternalRecipientId = null;
        _internalThreadTitle = null;
        _internalMessagePage = 0;
        _internalMessageCursor = null;
        _internalMessagesHaveMore = false;
        DirectoryStatus = reason;
        InternalChatStatus = reason;
        OnPropertyChanged(nameof(HasInternalThread));
        OnPropertyChanged(nameof(CanComposeInternalChat));
        OnPropertyChanged(nameof(InternalThreadTitle));
        OnPropertyChanged(nameof(CanLoadOlderInternalMessages));
    }
    /// <summary>
    /// Reshapes a thread message into the row model's message type: the sender's user id fills both
    /// the author field and the sender record, read receipts are always empty, and SentAt fills
    /// both timestamp fields.
    /// </summary>
    private static InternalChatMessage ToLegacy(LockedChatMessage value) =>
        new(
            value.MessageId,
            value.ThreadId,
            value.Sender.UserId,
            new InternalChatSender(value.Sender.UserId, value.Sender.DisplayName, null),
            value.Text,
            Array.Empty<InternalChatReadReceipt>(),
            value.SentAt,
            value.SentAt);
    public ObservableCollection<MailboxRowViewModel> InboxMailboxes { get; } = new();
    public ObservableCollection<MailboxFolderRowViewModel> InboxFolders { get; } = new();
    /// <summary>
    /// Read-only list with no initializer, so it must be assigned during construction.
    /// </summary>
    public IReadOnlyList<InboxQueueFilterRowViewModel> InboxQueueFilters { get; }
    public ObservableCollection<InboxThreadRowViewModel> InboxThreads { get; } = new();
    public ObservableCollection<InboxMessageRowViewModel> InboxMessages { get; } = new();
    public ObservableCollection<InboxSearchResultRowViewModel> InboxSearchResults { get; } = new();
    public ObservableCollection<MailAttachmentRowViewModel> InboxAttachments { get; } = new();
    public ObservableCollection<AssociationContactRowViewModel> AssociationContacts { get; } = new();
    /// <summary>
    /// Inbox use needs the read service, the mail service and an authorized context together.
    /// </summary>
    public bool CanUseInbox => _reads is not null && _mailService is not null && _organizationContext is not null;
    /// <summary>
    /// More threads can be paged only with a mailbox, a folder and a non-null thread cursor all
    /// present.
    /// </summary>
    public bool CanLoadMoreInbox => _selectedInboxMailbox is not null && _selectedInboxFolder is not null && _inboxCursor is not null;
    public bool HasSelectedInboxThread => _selectedInboxThread is not null;
    public bool HasSelectedInboxMessage => _selectedInboxMessage is not null;
    /// <summary>
    /// A disclosure target is either a selected message or a selected search result whose channel
    /// is "email".
    /// </summary>
    public bool HasInboxDisclosureTarget =>
        _selectedInboxMessage is not null ||
        _selectedInboxSearchResult?.Source.Channel == "email";
    public bool CanLoadMoreInboxSearch => _inboxSearchCursor is not null;
    public bool CanLoadMoreInboxMessages =>
        _selectedInboxThread is not null && _inboxMessageCursor is not null;
    public InboxThreadRowViewModel? SelectedInboxThread => _selectedInboxThread;
    public InboxMessageRowViewModel? SelectedInboxMessage => _selectedInboxMessage;
    public InboxSearchResultRowViewModel? SelectedInboxSearchResult => _selectedInboxSearchResult;
    public MailboxFolderRowViewModel? SelectedInboxFolder => _selectedInboxFolder;
    public InboxQueueFilterRowViewModel? SelectedInboxQueueFilter => _selectedInboxQueueFilter;
    /// <summary>
    /// For example, mailbox "Sales" with no folder selected shows "Sales · Folders".
    /// </summary>
    public string InboxTitle =>
        _selectedInboxMailbox is null
            ? "Inbox"
            : $"{_selectedInboxMailbox.DisplayName} · {_selectedInboxFolder?.DisplayName ?? "Folders"}";
    /// <summary>
    /// Shows all five counters in a fixed order, or a fallback text when no counts have been
    /// loaded.
    /// </summary>
    public string InboxCounts =>
        _inboxCounts is null
            ? "Counts unavailable"
            : $"{_inboxCounts.All} total · {_inboxCounts.Unread} unread · {_inboxCounts.NeedsReply} need reply · {_inboxCounts.Open} open · {_inboxCounts.Complete} complete";
    public string AssociationContactQuery
    {
        get => _associationContactQuery;
        set
        {
            if (_associationContactQuery == value)
            {
                return;
            }

            _associationContactQuery = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Compared by reference, so selecting an equal but different row instance still counts as a
    /// change and re-evaluates CanAssociateSelectedInboxEmail.
    /// </summary>
    public AssociationContactRowViewModel? SelectedAssociationContact
    {
        get => _selectedAssociationContact;
        set
        {
            if (ReferenceEquals(_selectedAssociationContact, value))
            {
                return;
            }

            _selectedAssociationContact = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanAssociateSelectedInboxEmail));
        }
    }
    public string AssociationStatus
    {
        get => _associationStatus;
        private set
        {
            if (_associationStatus == value)
            {
                return;
            }

            _associationStatus = value;
            OnPropertyChanged();
        }
    }
    public string ContactCreateName
    {
        get => _contactCreateName;
        set => SetContactCreateField(ref _contactCreateName, value, nameof(ContactCreateName));
    }
    public string ContactCreateFirstName
    {
        get => _contactCreateFirstName;
        set => SetContactCreateField(ref _contactCreateFirstName, value, nameof(ContactCreateFirstName));
    }
    public string ContactCreateLastName
    {
        get => _contactCreateLastName;
        set => SetContactCreateField(ref _contactCreateLastName, value, nameof(ContactCreateLastName));
    }
    public string ContactCreateCompany
    {
        get => _contactCreateCompany;
        set => SetContactCreateField(ref _contactCreateCompany, value, nameof(ContactCreateCompany));
    }
    /// <summary>
    /// Shows the target's display email, or a prompt when no association target exists.
    /// </summary>
    public string SelectedInboundSenderEmail =>
        AssociationTarget()?.DisplayEmail ?? "Select an unmatched inbound email.";
    /// <summary>
    /// Requires the directory service, the "communication:reassign" permission in the session and a
    /// current association target.
    /// </summary>
    public bool CanSearchAssociationContacts =>
        _directory is not null &&
        _organizationContext is not null &&
        _organizationContext.Session.PermissionSet.Contains("communication:reassign") &&
        AssociationTarget() is not null;
    /// <summary>
    /// The contact must be neither archived nor spam and must belong to the current organization.
    /// The target must have no pending create intent and no request in flight. The null-forgiving
    /// context read relies on CanSearchAssociationContacts having already checked it.
    /// </summary>
    public bool CanAssociateSelectedInboxEmail =>
        CanSearchAssociationContacts &&
        SelectedAssociationContact is { } contact &&
        contact.Source?.States is { Archived: false, Spam: false } &&
        _organizationContext!.OrganizationId == contact.Source.OrganizationId &&
        AssociationTarget() is { } target &&
        !_contactCreateIntents.ContainsKey(target.CommunicationId) &&
        !_contactAssociationBusy.Contains(target.CommunicationId);
    /// <summary>
    /// Creating is blocked while an association intent exists or a request is in flight. When a
    /// create intent already exists, a retry is allowed only if both the expected association
    /// revision and the form input equal the recorded intent; for example, changing the last name
    /// after an unknown outcome disables the retry.
    /// </summary>
    public bool CanCreateContactForSelectedInboxEmail =>
        _mailService is not null &&
        _organizationContext is not null &&
        _organizationContext.Session.PermissionSet.Contains("communication:reassign") &&
        AssociationTarget() is { } target &&
        !_contactAssociationIntents.ContainsKey(target.CommunicationId) &&
        !_contactAssociationBusy.Contains(target.CommunicationId) &&
        CurrentContactCreateInput(target) is { } input &&
        (!_contactCreateIntents.TryGetValue(target.CommunicationId, out ContactCreateMutationIntent? intent) ||
         intent.ExpectedAssociationRevision == target.ExpectedAssociationRevision && intent.Contact == input);
    private string? _directoryQuery;
    private string? _directoryStatus;
    private string? _internalThreadId;
    private string? _internalThreadTitle;
    private string? _pendingInternalRecipientKind;
    private string? _pendingInternalRecipientId;
    /// <summary>
    /// 0 after a purge, 1 after a thread opens, then incremented once per older page merged.
    /// </summary>
    private int _internalMessagePage;
    /// <summary>
    /// Cursor for the next older page; null means the server reported no more.
    /// </summary>
    private string? _internalMessageCursor;
    private bool _internalMessagesHaveMore;
    private string? _internalChatBody;
    private string? _internalChatStatus;
    private Mailbox? _selectedInboxMailbox;
    private MailboxFolderRowViewModel? _selectedInboxFolder;
    private InboxQueueFilterRowViewModel? _selectedInboxQueueFilter;
    private InboxThreadRowViewModel? _selectedInboxThread;
    private InboxMessageRowViewModel? _selectedInboxMessage;
    private InboxSearchResultRowViewModel? _selectedInboxSearchResult;
    private DateTimeOffset? _inboxSnapshotAt;
    private string? _inboxCursor;
    private int _inboxLoadGeneration;
    private DateTimeOffset? _inboxMessageSnapshotAt;
    private string? _inboxMessageCursor;
    private int _inboxMessageLoadGeneration;
    private DateTimeOffset? _inboxSearchSnapshotAt;
    private string? _inboxSearchCursor;
    private string? _inboxSearchQuery;
    private int _inboxSearchLoadGeneration;
    private bool _inboxRouteRestoreAttempted;
    private string? _inboxStatus;
    private ThreadFilterCounts? _inboxCounts;
    private string? _inboxDisclosurePlainText;
    private string? _inboxDisclosureHtml;
    private string? _associationContactQuery;
    private string? _associationStatus;
    private AssociationContactRowViewModel? _selectedAssociationContact;
    /// <summary>
    /// Intents are keyed by communication id with ordinal comparison, so ids that differ only in
    /// case are tracked separately.
    /// </summary>
    private readonly Dictionary<string, ContactAssociationMutationIntent> _contactAssociationIntents = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ContactCreateMutationIntent> _contactCreateIntents = new(StringComparer.Ordinal);
    /// <summary>
    /// Communication ids with an association or create request in flight; either action is refused
    /// for them.
    /// </summary>
    private readonly HashSet<string> _contactAssociationBusy = new(StringComparer.Ordinal);
    private string? _contactCreateFormCommunicationId;
    private string? _contactCreateName;
    private string? _contactCreateFirstName;
    private string? _contactCreateLastName;
    private string? _contactCreateCompany;
    private IWindowsComposeCoordinator? _composeCoordinator;
    private MailProductService? _mailService;
    private VoiceProductService? _voiceService;
    private ThreadDigestService? _threadDigestService;
    private INotificationCenterService? _notificationCenter;
    private AuthorizedOrganizationContext? _organizationContext;
    private WindowsDraftDocumentStore? _draftStore;

    private readonly IShellConversationDataSource _dataSource;
    private ConversationRowViewModel? _selected;
    private int _selectionGeneration;
    private string _loadState = "Loading…";
    private ActivityRowViewModel? _selectedActivity;
    private EmailThreadRow? _selectedEmailThread;
    private string? _disclosurePlainText;
    private string? _disclosureHtml;
    private string? _actionStatus;
    private DraftMutationResult? _draft;
    private BottleSafeErrorDetails? _collision;
    private bool _draftDiscardRequiresRefresh;
    private bool _draftAttachmentRemovalRequiresRefresh;
    private bool _draftAttachmentRemovalPending;
    private readonly HashSet<string> _draftAttachmentRemovalBusy = new(StringComparer.Ordinal);
    private readonly Dictionary<string, WorkStateMutationIntent> _workStateIntents = new(StringComparer.Ordinal);
    private readonly HashSet<string> _workStateBusy = new(StringComparer.Ordinal);
    private readonly Dictionary<string, FolderPlacementMutationIntent> _folderPlacementIntents =
        new(StringComparer.Ordinal);
    private readonly HashSet<string> _folderPlacementBusy = new(StringComparer.Ordinal);
    private string? _transcriptText;
    private string? _transcriptStatus;
    private ThreadDigestResult? _threadDigest;
    private string? _threadDigestText;
    private string? _threadDigestStatus;
    private string? _threadDigestDisclosure;
    private Task? _selectionTask;
    private int _notificationUnreadCount;
    private string? _notificationStatus;
    private string? _notificationPreferenceStatus;
    private bool _notificationPreferenceBusy;
    private bool _notificationPreferencesRequireReload;
    private string? _composeRecipient;
    private string? _composeSubject;
    private string? _composeBody;
    private FromIdentity? _selectedFromIdentity;
    private readonly NotificationLaunchCoordinator? _notificationLaunch;
    private readonly NativeDirectoryService? _directory;
    private readonly LockedInternalChatService? _internalChat;
    private readonly LockedContactShellSource? _contacts;
    private readonly LockedCrewShellSource? _crews;
    private readonly CommunicationsReadService? _reads;
    private readonly DurableInternalChatWorkspace? _internalChatWorkspace;
    /// <summary>
    /// The only service field here without a nullable annotation.
    /// </summary>
    private readonly DurableInboxRouteStore _inboxRoutes;
    private readonly NativeSmsInitiationService? _smsInitiation;
    private readonly NativeSmsMessagingService? _smsMessaging;
    private readonly ComposePresenceConvergence? _composePresence;
    private string? _composePresenceStatus;
    private SmsNumberRowViewModel? _selectedSmsNumber;
    private SmsContactRowViewModel? _selectedSmsContact;
    private string? _smsContactSearch;
    private string? _smsStatus;
    private bool _smsInitiationBusy;
    private string? _smsMessageStatus;
    private string? _smsReplyBody;
    private bool _smsReplyBusy;
    private bool _smsMessagesCurrent;
    private string? _diagnosticsCopyStatus;
    private readonly List<CustomerActivity> _timelineActivities = new();
    private TimelineFilterRowViewModel? _selectedTimelineFilter;
}
