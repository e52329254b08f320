/*
 * Runs the Inbox side of the shell view model: it loads mailbox folders, then thread pages, then
 * the message history of a selected thread, and it saves or restores the chosen mailbox, folder,
 * queue filter, thread and message through a durable route store. Each async load raises its own
 * generation counter before awaiting and checks that counter afterwards, so a response that a
 * newer load has overtaken is dropped. A session gate failure purges all Inbox state. The same
 * selection decides whether the chosen message can be linked to an existing Contact or used to
 * create one, and the create form is reseeded per message from any unresolved create intent. The
 * constructor seeds every collection and status string, and the properties at the end derive
 * live-mode abilities from the injected services and the organization context.
 */
using Bottle.Windows.App.Services;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bottle.Windows.App.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Loads one page of the selected thread's history into InboxMessages. When append is false, it
    /// replaces the history starting without a cursor. When append is true, it continues from the
    /// stored cursor and snapshot.
    /// </summary>
    private async Task LoadInboxMessagePageAsync(bool append, CancellationToken cancellationToken)
    {
        // Nothing happens, not even a status change, when a service, the context or the thread is
        // missing. The same applies to an append when no cursor is stored, which means the last
        // page was already reached.
        if (_reads is null || _organizationContext is null || _selectedInboxThread is null
            || append && _inboxMessageCursor is null)
        {
            return;
        }

        // Taking a new generation before awaiting means that a later call, or
        // ClearInboxMessageHistory (which also increments this counter), makes this call's result
        // stale.
        var generation = ++_inboxMessageLoadGeneration;
        var thread = _selectedInboxThread.Source;
        // A fresh load sends a null cursor and snapshot so the server starts a new view. An append
        // resends the stored snapshot so that later pages come from the same view as the first
        // one.
        var cursor = append ? _inboxMessageCursor : null;
        var snapshotAt = append ? _inboxMessageSnapshotAt : null;
        InboxStatus = append
            ? "Loading more thread messages…"
            : "Loading thread history…";
        try
        {
            var page = await _reads.ListEmailThreadMessagesAsync(
                _organizationContext,
                thread,
                cursor,
                snapshotAt,
                ReadConnectivity.NetworkPreferred, cancellationToken: cancellationToken);
            // Both checks are needed. The generation catches a newer message load, and the thread
            // id catches a thread change made while awaiting.
            if (generation != _inboxMessageLoadGeneration
                || _selectedInboxThread?.Source.Id != thread.Id)
            {
                return;
            }

            // The id is captured before the clear below, so a reload of the same thread keeps the
            // same message selected if it is still present.
            var priorSelectionId = _selectedInboxMessage?.Source.Id;
            if (!append)
            {
                InboxMessages.Clear();
                _selectedInboxMessage = null;
                ClearDisclosure();
            }

            // Ids are compared ordinally against the rows already shown and against earlier rows
            // in this page. Any repeat throws, and the general catch below turns that into the
            // unavailable status.
            var seen = InboxMessages.Select(value => value.Source.Id)
                .ToHashSet(StringComparer.Ordinal);
            foreach (var value in page.Value.Data)
            {
                if (!seen.Add(value.Id))
                {
                    throw new ContractViolationException(
                        "Email thread continuation duplicated a message.");
                }

                InboxMessages.Add(new InboxMessageRowViewModel(value));
            }

            // Selection falls back in order: the prior message, then the thread's latest
            // communication, then the last row; an empty history leaves it null. For example, a
            // fresh load of rows A, B and C with LatestCommunicationId B selects B.
            // SingleOrDefault cannot throw here because the loop above keeps ids unique.
            _selectedInboxMessage = priorSelectionId is not null
                ? InboxMessages.SingleOrDefault(
                    value => value.Source.Id == priorSelectionId)
                : InboxMessages.LastOrDefault(
                    value => value.Source.Id == thread.LatestCommunicationId);
            _selectedInboxMessage ??= InboxMessages.LastOrDefault();
            // Only the first snapshot is kept. Later pages never replace it, and only
            // ClearInboxMessageHistory resets it.
            _inboxMessageSnapshotAt = _inboxMessageSnapshotAt ?? page.Value.Pagination.SnapshotAt;
            // A null next cursor marks the end of the history, so the guard above then refuses
            // further appends.
            _inboxMessageCursor = page.Value.Pagination.NextCursor;
            // Checks run in order: a cached result wins over everything else, then an empty
            // history, then whether more pages remain.
            InboxStatus = page.FromProtectedCache ? "Offline protected thread history."
                : InboxMessages.Count == 0 ? "This thread has no authorized messages."
                : _inboxMessageCursor is null ? "Current server thread history."
                : "Thread history loaded; more messages are available.";
            // The selection field was assigned directly, bypassing any property setter, so the
            // dependent notifications are raised here by hand.
            OnPropertyChanged(nameof(SelectedInboxMessage));
            OnPropertyChanged(nameof(HasSelectedInboxMessage));
            OnPropertyChanged(nameof(CanLoadMoreInboxMessages));
            NotifyContactAssociationState();
        }
        catch (Bottle.Windows.Core.Session.SessionGateException)
        {
            PurgeInboxUi("Inbox authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            if (generation == _inboxMessageLoadGeneration)
            {
                InboxStatus = "Thread history is unavailable. Retry after reconnecting.";
            }
        }
    }

    /// <summary>
    /// Loads the selected mailbox's folders and chooses a folder and queue filter, taken from
    /// restoreRoute when one is given. It then loads the thread list, and finally either saves the
    /// new route or continues restoring the saved thread and message.
    /// </summary>
    private async Task LoadInboxFoldersAsync(
        CancellationToken cancellationToken,
        AuthorizedInboxRoute? restoreRoute = null)
    {
        if (_reads is null || _organizationContext is null || _selectedInboxMailbox is null)
        {
            return;
        }

        // PurgeInboxUi also increments this counter, so a purge during the await makes this load
        // discard its result.
        var generation = ++_inboxLoadGeneration;
        var mailbox = _selectedInboxMailbox;
        InboxStatus = "Loading authorized mailbox folders…";
        try
        {
            var folders = await _reads.ListMailboxFoldersAsync(
                _organizationContext,
                mailbox,
                ReadConnectivity.NetworkPreferred, cancellationToken: cancellationToken);
            // Comparing the mailbox id as well catches a mailbox switch made while the folders
            // were loading.
            if (generation != _inboxLoadGeneration
                || _selectedInboxMailbox?.Id != mailbox.Id)
            {
                return;
            }

            InboxFolders.Clear();
            foreach (var value in folders.Value.Data)
            {
                InboxFolders.Add(new MailboxFolderRowViewModel(value));
            }

            // The saved folder is used when it is still listed; otherwise the folder keyed "inbox"
            // is used. If neither exists, Single throws and the catch below clears the folder
            // list.
            _selectedInboxFolder = InboxFolders.SingleOrDefault(
                value => value.Key == restoreRoute?.FolderKey)
                ?? InboxFolders.Single(value => value.Key == "inbox");
            // With no route, the filter resets to All. With a route, the saved string must match
            // exactly one option through QueueFilterName; otherwise Single throws into the catch
            // below.
            _selectedInboxQueueFilter = restoreRoute is null
                ? InboxQueueFilterRowViewModel.All
                : InboxQueueFilters.Single(
                    value => QueueFilterName(value.Filter) == restoreRoute.QueueFilter);
            OnPropertyChanged(nameof(SelectedInboxFolder));
            OnPropertyChanged(nameof(SelectedInboxQueueFilter));
            OnPropertyChanged(nameof(InboxTitle));
            InboxStatus = folders.FromProtectedCache
                ? "Offline protected mailbox folders."
                : "Current server mailbox folders.";
            // The thread list is loaded before restoring because RestoreInboxTargetAsync looks up
            // the saved thread in InboxThreads.
            await LoadInboxPageAsync(false, cancellationToken);
            // A fresh selection is saved at once. A restore saves only after its thread and
            // message checks pass.
            if (restoreRoute is null)
            {
                await RememberInboxRouteAsync(cancellationToken);
                return;
            }

            await RestoreInboxTargetAsync(restoreRoute, cancellationToken);
        }
        catch (Bottle.Windows.Core.Session.SessionGateException)
        {
            PurgeInboxUi("Inbox authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            // While this load is still current, the folder list and selection are emptied so the
            // UI does not show folders from an earlier mailbox.
            if (generation == _inboxLoadGeneration)
            {
                InboxFolders.Clear();
                _selectedInboxFolder = null;
                OnPropertyChanged(nameof(SelectedInboxFolder));
                OnPropertyChanged(nameof(InboxTitle));
                InboxStatus = "Mailbox folders are unavailable. Retry after reconnecting.";
            }
        }
    }

    /// <summary>
    /// Restores a saved route against the mailboxes already in InboxMailboxes. If the saved mailbox
    /// is not present, the route is forgotten so it is not retried. Otherwise the folder load takes
    /// over and finishes the restore.
    /// </summary>
    private async Task RestoreInboxRouteAsync(
        AuthorizedInboxRoute route,
        CancellationToken cancellationToken)
    {
        var mailbox = InboxMailboxes.SingleOrDefault(value => value.Source.Id == route.MailboxId);
        if (mailbox is null || _inboxRoutes is null || _organizationContext is null)
        {
            // Forgetting needs both the store and the context. Without them, only the status is
            // set.
            if (_inboxRoutes is not null && _organizationContext is not null)
            {
                await _inboxRoutes.ForgetAsync(_organizationContext, cancellationToken);
            }

            InboxStatus = "The saved Inbox route is no longer authorized.";
            return;
        }

        _selectedInboxMailbox = mailbox.Source;
        await LoadInboxFoldersAsync(cancellationToken, route);
    }

    /// <summary>
    /// Second half of a restore, run after the folders and thread list have loaded. Each piece of
    /// the route that has vanished makes the store forget the whole route, and the method stops
    /// with a status naming what was lost. For example, if the saved thread still exists but its
    /// message does not, the thread stays open, the route is forgotten, and the status reports the
    /// missing message.
    /// </summary>
    private async Task RestoreInboxTargetAsync(
        AuthorizedInboxRoute route,
        CancellationToken cancellationToken)
    {
        if (route.ThreadId is null)
        {
            await RememberInboxRouteAsync(cancellationToken);
            InboxStatus = "Restored the exact authorized mailbox and folder.";
            return;
        }

        // The saved thread is searched for among the rows that LoadInboxPageAsync placed in
        // InboxThreads just before this call.
        var thread = InboxThreads.SingleOrDefault(value => value.Source.Id == route.ThreadId);
        if (thread is null)
        {
            if (_inboxRoutes is not null && _organizationContext is not null)
            {
                await _inboxRoutes.ForgetAsync(_organizationContext, cancellationToken);
            }

            InboxStatus = "The saved Inbox thread is no longer in the authorized route.";
            return;
        }

        await OpenInboxThreadAsync(thread, cancellationToken);
        if (route.CommunicationId is not null)
        {
            // The message lookup relies on InboxMessages as OpenInboxThreadAsync left it.
            var message = InboxMessages.SingleOrDefault(
                value => value.Source.Id == route.CommunicationId);
            if (message is null)
            {
                if (_inboxRoutes is not null && _organizationContext is not null)
                {
                    await _inboxRoutes.ForgetAsync(_organizationContext, cancellationToken);
                }

                InboxStatus = "The saved Inbox message is no longer in the authorized route.";
                return;
            }

            await SelectInboxMessageAsync(message, cancellationToken);
        }

        // The route is saved again after restoring, so the store matches what is actually selected
        // now.
        await RememberInboxRouteAsync(cancellationToken);
        InboxStatus = "Restored the exact authorized Inbox route.";
    }

    /// <summary>
    /// Saves the current route for the organization. A mailbox and folder are required; the thread
    /// and message ids may be null.
    /// </summary>
    private async Task RememberInboxRouteAsync(CancellationToken cancellationToken)
    {
        if (_inboxRoutes is null || _organizationContext is null
            || _selectedInboxMailbox is null || _selectedInboxFolder is null)
        {
            return;
        }

        await _inboxRoutes.RememberAsync(
            _organizationContext,
            new AuthorizedInboxRoute(
                _selectedInboxMailbox.Id,
                _selectedInboxFolder.Key,
                QueueFilterName(_selectedInboxQueueFilter.Filter),
                _selectedInboxThread?.Source.Id,
                _selectedInboxMessage?.Source.Id),
            cancellationToken);
    }

    /// <summary>
    /// Maps the queue filter to the strings kept in a saved route. LoadInboxFoldersAsync matches
    /// restored routes through this same function, so both directions stay consistent. Any other
    /// enum value throws.
    /// </summary>
    private static string QueueFilterName(EmailThreadQueueFilter filter) => filter switch
    {
        EmailThreadQueueFilter.All => "all",
        EmailThreadQueueFilter.Unread => "unread",
        EmailThreadQueueFilter.NeedsReply => "needsReply",
        _ => throw new ContractViolationException("Inbox queue filter is unsupported."),
    };

    /// <summary>
    /// Raises the folder and search generations so in-flight loads drop their results, and
    /// ClearInboxMessageHistory raises the message generation. It then empties the mailboxes, the
    /// search state, any pending contact association and create intents, and every selection.
    /// </summary>
    private void PurgeInboxUi(string reason)
    {
        _inboxLoadGeneration++;
        _inboxSearchLoadGeneration++;
        InboxMailboxes.Clear();
        InboxSearchResults.Clear();
        _selectedInboxSearchResult = null;
        _inboxSearchSnapshotAt = null;
        _inboxSearchCursor = null;
        _inboxSearchQuery = null;
        _contactAssociationIntents.Clear();
        _contactCreateIntents.Clear();
        ClearInboxSelection();
        OnPropertyChanged(nameof(SelectedInboxSearchResult));
        OnPropertyChanged(nameof(CanLoadMoreInboxSearch));
        OnPropertyChanged(nameof(HasInboxDisclosureTarget));
        InboxStatus = reason;
    }

    /// <summary>
    /// Resets everything below the mailbox. The queue filter returns to All rather than null,
    /// because RememberInboxRouteAsync reads its Filter.
    /// </summary>
    private void ClearInboxSelection()
    {
        _selectedInboxMailbox = null;
        _selectedInboxFolder = null;
        _selectedInboxQueueFilter = InboxQueueFilterRowViewModel.All;
        _selectedInboxThread = null;
        _selectedEmailThread = null;
        _inboxSnapshotAt = null;
        _inboxCursor = null;
        _inboxCounts = null;
        InboxFolders.Clear();
        InboxThreads.Clear();
        ClearInboxMessageHistory();
        OnPropertyChanged(nameof(InboxTitle));
        OnPropertyChanged(nameof(SelectedInboxFolder));
        OnPropertyChanged(nameof(SelectedInboxQueueFilter));
        OnPropertyChanged(nameof(InboxCounts));
        OnPropertyChanged(nameof(CanLoadMoreInbox));
        OnPropertyChanged(nameof(HasSelectedInboxThread));
        OnPropertyChanged(nameof(SelectedInboxThread));
        OnPropertyChanged(nameof(CanMutateSelectedEmail));
        NotifySelectedWorkState();
    }

    /// <summary>
    /// Raising the generation first means an in-flight LoadInboxMessagePageAsync discards its page
    /// instead of refilling the list that is cleared here.
    /// </summary>
    private void ClearInboxMessageHistory()
    {
        _inboxMessageLoadGeneration++;
        _selectedInboxMessage = null;
        _inboxMessageSnapshotAt = null;
        _inboxMessageCursor = null;
        InboxMessages.Clear();
        ClearAssociationPicker(
            "Select an unmatched inbound email to find an existing Contact.");
        ClearDisclosure();
        OnPropertyChanged(nameof(SelectedInboxMessage));
        OnPropertyChanged(nameof(HasSelectedInboxMessage));
        OnPropertyChanged(nameof(HasInboxDisclosureTarget));
        OnPropertyChanged(nameof(CanLoadMoreInboxMessages));
        NotifyContactAssociationState();
    }

    /// <summary>
    /// Returns a target only for a selected inbound message sent from the thread correspondent's
    /// own endpoint. The thread and correspondent must both be without a linked Contact, the
    /// correspondent must be unlinked, suggested or ambiguous, and its revision must be at least 1.
    /// Any other case gives null, which the association and create abilities depend on.
    /// </summary>
    private ContactAssociationTarget? AssociationTarget()
    {
        var thread = _selectedInboxThread?.Source;
        var message = _selectedInboxMessage?.Source;
        var correspondent = thread?.Correspondent;
        if (thread is null || message is null || correspondent is null
            || thread.ContactId is not null
            || correspondent.ContactId is not null
            || correspondent.AssociationState is not ("unlinked" or "suggested"
                or "ambiguous")
            || correspondent.AssociationRevision < 1
            || message.Direction != "inbound"
            || message.SenderEndpointId != correspondent.EndpointId)
        {
            return null;
        }

        return new ContactAssociationTarget(
            message.Id,
            correspondent.EndpointId,
            correspondent.AssociationRevision,
            correspondent.NormalizedValue,
            correspondent.DisplayValue);
    }

    private void ClearAssociationPicker(string status)
    {
        AssociationContacts.Clear();
        SelectedAssociationContact = null;
        AssociationStatus = status;
    }

    /// <summary>
    /// The form is synced first, so the ability properties that follow are re-read after any
    /// reseeding.
    /// </summary>
    private void NotifyContactAssociationState()
    {
        SyncContactCreateForm();
        OnPropertyChanged(nameof(CanSearchAssociationContacts));
        OnPropertyChanged(nameof(CanAssociateSelectedInboxEmail));
        OnPropertyChanged(nameof(CanCreateContactForSelectedInboxEmail));
        OnPropertyChanged(nameof(SelectedInboundSenderEmail));
    }

    /// <summary>
    /// Shared setter for the create form fields. An equal value is ignored. A changed value
    /// notifies the field and the create ability. If an unresolved create intent exists for the
    /// current target message and the edited input no longer equals its recorded contact, the user
    /// is warned to restore those exact values.
    /// </summary>
    private void SetContactCreateField(ref string field, string value, string propertyName)
    {
        if (field == value)
        {
            return;
        }

        field = value;
        OnPropertyChanged(propertyName);
        OnPropertyChanged(nameof(CanCreateContactForSelectedInboxEmail));
        var target = AssociationTarget();
        if (target is not null
            && _contactCreateIntents.TryGetValue(
                target.CommunicationId,
                out var intent)
            && CurrentContactCreateInput(target) != intent.Contact)
        {
            AssociationStatus =
                "A prior create outcome is unresolved. Restore the exact manual values before retrying.";
        }
    }

    /// <summary>
    /// Builds the create input, or returns null when a limit is broken. The name is trimmed and
    /// must have 1 to 300 characters. Optional fields become null when blank and are otherwise
    /// trimmed, with first and last names up to 200 characters and company up to 300. For example,
    /// a name of "  Ann  " becomes "Ann" (length 3), and a first name of "   " becomes null. The
    /// email always comes from the target.
    /// </summary>
    private CreateCommunicationContactInput? CurrentContactCreateInput(
        ContactAssociationTarget target)
    {
        var name = ContactCreateName.Trim();
        var first = NullIfBlank(ContactCreateFirstName);
        var last = NullIfBlank(ContactCreateLastName);
        var company = NullIfBlank(ContactCreateCompany);
        if (name.Length is < 1 or > 300
            || first is not null && first.Length > 200
            || last is not null && last.Length > 200
            || company is not null && company.Length > 300)
        {
            return null;
        }

        return new CreateCommunicationContactInput(
            name,
            first,
            last,
            company,
            target.NormalizedEmail,
            null);
    }

    /// <summary>
    /// The form is reseeded only when the target message id changes, including changes to or from
    /// null. The fields are restored from an unresolved intent for that message, or emptied
    /// otherwise.
    /// </summary>
    private void SyncContactCreateForm()
    {
        var targetMessageId = AssociationTarget()?.CommunicationId;
        if (_contactCreateFormCommunicationId == targetMessageId)
        {
            return;
        }

        _contactCreateFormCommunicationId = targetMessageId;
        CreateCommunicationContactInput? restored = targetMessageId is not null
            && _contactCreateIntents.TryGetValue(targetMessageId, out var intent)
                ? intent.Contact
                : null;
        // The backing fields are assigned directly, bypassing SetContactCreateField and its
        // mismatch warning, and the notifications follow below.
        _contactCreateName = restored?.Name ?? string.Empty;
        _contactCreateFirstName = restored?.FirstName ?? string.Empty;
        _contactCreateLastName = restored?.LastName ?? string.Empty;
        _contactCreateCompany = restored?.Company ?? string.Empty;
        OnPropertyChanged(nameof(ContactCreateName));
        OnPropertyChanged(nameof(ContactCreateFirstName));
        OnPropertyChanged(nameof(ContactCreateLastName));
        OnPropertyChanged(nameof(ContactCreateCompany));
    }

    private static string? NullIfBlank(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Resets the disclosed content to its placeholder text and removes the listed attachments.
    /// </summary>
    private void ClearDisclosure()
    {
        InboxDisclosureHtml = null;
        InboxDisclosurePlainText = "Disclose this exact email to view its full content.";
        InboxAttachments.Clear();
    }

    /// <summary>
    /// Every dependency is optional. A missing data source falls back to the fixture source, and a
    /// missing mail service or context leaves IsLive false. Every collection and status is seeded
    /// here so the bindings never read null.
    /// </summary>
    public ShellViewModel(IShellConversationDataSource? dataSource = null,
        IWindowsComposeCoordinator? compose = null,
        MailProductService? mail = null,
        VoiceProductService? voice = null,
        ThreadDigestService? threadDigests = null,
        INotificationCenterService? notificationService = null,
        AuthorizedOrganizationContext? context = null,
        WindowsDraftDocumentStore? documents = null,
        CommunicationsReadService? reads = null,
        NativeDirectoryService? directory = null,
        LockedInternalChatService? internalChat = null,
        LockedContactShellSource? contacts = null,
        LockedCrewShellSource? crews = null,
        DurableInternalChatWorkspace? internalChatWorkspace = null,
        DurableInboxRouteStore? inboxRoutes = null,
        NativeSmsInitiationService? smsInitiation = null,
        NativeSmsMessagingService? smsMessaging = null,
        ComposePresenceConvergence? composePresence = null)
    {
        _composeCoordinator = compose;
        _mailService = mail;
        _voiceService = voice;
        _threadDigestService = threadDigests;
        _notificationCenter = notificationService;
        _organizationContext = context;
        _draftStore = documents;
        ContactRows = [];
        CrewRows = [];
        InternalRecipients = [];
        InternalMessages = [];
        _directoryQuery = string.Empty;
        _directoryStatus = "Select Contacts or Crew.";
        _internalChatBody = string.Empty;
        _internalChatStatus = "Select a Crew or teammate.";
        // The filter starts at All, matching the reset in ClearInboxSelection.
        _selectedInboxQueueFilter = InboxQueueFilterRowViewModel.All;
        _inboxStatus = "Select an authorized mailbox.";
        _inboxDisclosurePlainText = "Disclose this exact email to view its full content.";
        _associationContactQuery = string.Empty;
        _associationStatus = "Select an unmatched inbound email to find an existing Contact.";
        _contactAssociationIntents = [];
        _contactCreateIntents = [];
        _contactAssociationBusy = [];
        _contactCreateName = string.Empty;
        _contactCreateFirstName = string.Empty;
        _contactCreateLastName = string.Empty;
        _contactCreateCompany = string.Empty;
        InboxMailboxes = [];
        InboxFolders = [];
        // Uses the shared options list that restored queue filter names are matched against.
        InboxQueueFilters = InboxQueueFilterRowViewModel.Options;
        InboxThreads = [];
        InboxMessages = [];
        InboxSearchResults = [];
        InboxAttachments = [];
        AssociationContacts = [];
        _dataSource = dataSource ?? new FixtureShellConversationDataSource();
        _loadState = "Loading";
        _disclosurePlainText = "Select an email, then disclose its full content.";
        _actionStatus = "Live actions require an authorized Bottle session.";
        _draftAttachmentRemovalBusy = [];
        _workStateIntents = [];
        _workStateBusy = [];
        _folderPlacementIntents = [];
        _folderPlacementBusy = [];
        _transcriptText = "Select a call, then disclose its transcript.";
        _transcriptStatus = "No transcript has been disclosed.";
        _threadDigestText = "Select an email thread, then refresh its existing AI digest.";
        _threadDigestStatus = "No thread digest has been loaded.";
        _threadDigestDisclosure = "AI-generated digest; review the authorized thread source.";
        // Starts as an already completed task, so the field is never null.
        _selectionTask = Task.CompletedTask;
        _notificationStatus = "Notifications require an authorized Bottle session.";
        _notificationPreferenceStatus = "Load your current Bottle notification preferences.";
        _composeRecipient = string.Empty;
        _composeSubject = string.Empty;
        _composeBody = string.Empty;
        _notificationLaunch = new NotificationLaunchCoordinator();
        _reads = reads;
        _smsInitiation = smsInitiation;
        _smsMessaging = smsMessaging;
        _composePresence = composePresence;
        _composePresenceStatus = string.Empty;
        _directory = directory;
        _internalChat = internalChat;
        _contacts = contacts;
        _crews = crews;
        _internalChatWorkspace = internalChatWorkspace;
        _inboxRoutes = inboxRoutes;
        _smsContactSearch = string.Empty;
        _smsStatus = "Load an authorized texting number to start a conversation.";
        _smsMessageStatus = "Select a text conversation to disclose its messages.";
        _smsReplyBody = string.Empty;
        _diagnosticsCopyStatus = "Diagnostics have not been copied.";
        _timelineActivities = [];
        _selectedTimelineFilter = TimelineFilterRowViewModel.All;
        Conversations = [];
        Activity = [];
        TimelineFilters = TimelineFilterRowViewModel.Options;
        Attachments = [];
        DraftAttachments = [];
        FromIdentities = [];
        Notifications = [];
        NotificationPreferences = [];
        SmsNumbers = [];
        SmsContacts = [];
        SmsMessages = [];
        BuildDiagnostics = WindowsProductBuildMetadata.Read(null);
    }

    public ObservableCollection<ConversationRowViewModel> Conversations { get; }
    public ObservableCollection<ActivityRowViewModel> Activity { get; }
    public IReadOnlyList<TimelineFilterRowViewModel> TimelineFilters { get; }

    public TimelineFilterRowViewModel SelectedTimelineFilter => _selectedTimelineFilter;
    public ObservableCollection<MailAttachmentRowViewModel> Attachments { get; }
    public ObservableCollection<DraftAttachmentRowViewModel> DraftAttachments { get; }
    public ObservableCollection<FromIdentity> FromIdentities { get; }
    public ObservableCollection<NotificationRowViewModel> Notifications { get; }
    public ObservableCollection<NotificationPreferenceRowViewModel> NotificationPreferences
    { get; }
    public ObservableCollection<SmsNumberRowViewModel> SmsNumbers { get; }
    public ObservableCollection<SmsContactRowViewModel> SmsContacts { get; }
    public ObservableCollection<SmsMessageRowViewModel> SmsMessages { get; }
    public ProductBuildDiagnostics BuildDiagnostics { get; }
    /// <summary>
    /// Live mode needs both the mail service and an authorized context; CanDisclose and CanCompose
    /// depend on this check before dereferencing _organizationContext.
    /// </summary>
    public bool IsLive => _mailService is not null && _organizationContext is not null;
    public bool CanUseSmsInitiation => _smsInitiation is not null && _organizationContext is not null;
    /// <summary>
    /// A number must be selected, with a non-null source that is not silenced. The comparison with
    /// true treats a missing contact as ineligible.
    /// </summary>
    public bool CanStartSmsConversation =>
        CanUseSmsInitiation
        && !_smsInitiationBusy
        && _selectedSmsNumber?.Source is { Silenced: false }
        && _selectedSmsContact?.IsEligible == true;
    public bool CanUseSmsMessaging =>
        _smsMessaging is not null && _organizationContext is not null;
    public bool IsSmsSelected => Selected?.Source.Target.Channel == "sms";
    public Visibility SmsConversationVisibility =>
        IsSmsSelected ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// A reply also needs the message list to be current, no reply already in flight, and a body
    /// that is not blank.
    /// </summary>
    public bool CanSendSmsReply =>
        CanUseSmsMessaging && IsSmsSelected
        && _smsMessagesCurrent && !_smsReplyBusy
        && !string.IsNullOrWhiteSpace(_smsReplyBody);
    public string ComposePresenceStatus
    {
        get => _composePresenceStatus;
        // The visibility property derives from this value, so it is notified too. An empty status
        // hides the presence line.
        private set
        {
            if (_composePresenceStatus == value)
            {
                return;
            }

            _composePresenceStatus = value;
            OnPropertyChanged(nameof(ComposePresenceStatus));
            OnPropertyChanged(nameof(ComposePresenceVisibility));
        }
    }
    public Visibility ComposePresenceVisibility =>
        string.IsNullOrEmpty(ComposePresenceStatus)
            ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Fixture mode is chosen whenever IsLive is false, that is, when the mail service or the
    /// context is missing.
    /// </summary>
    public string SessionLabel =>
        IsLive ? "Authorized Bottle session · live server state" :
        "Review fixture · no live mutations";
    public string DiagnosticsCopyStatus
    {
        get => _diagnosticsCopyStatus;
        private set
        {
            if (_diagnosticsCopyStatus == value)
            {
                return;
            }

            _diagnosticsCopyStatus = value;
            OnPropertyChanged(nameof(DiagnosticsCopyStatus));
        }
    }
    /// <summary>
    /// The null-forgiving operator depends on IsLive having already confirmed that _organizationContext is set.
    /// </summary>
    public bool CanDisclose => IsLive && _organizationContext!.Session.Capabilities
        .Contains("mail-content.v1");
    /// <summary>
    /// Composing also needs a compose coordinator, the mail-compose capability and the mail:send
    /// permission. IsLive is checked first, so the context is non-null before it is dereferenced.
    /// </summary>
    public bool CanCompose => IsLive && _composeCoordinator is not null && _organizationContext!.Session.Capabilities
        .Contains("mail-compose.v1") && _organizationContext!.Session.PermissionSet.Contains("mail:send");
}
