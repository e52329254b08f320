/*
 * Builds and runs a directory pane with a contacts list and editor, an internal chat view of
 * threads, recipients and messages, and company controls set up by BuildCompaniesTab. The
 * constructor creates every control, wires selection and click handlers, attaches scroll paging to
 * each list, subscribes to runtime readiness and withdrawal events, and ties DetachRuntime to the
 * cancellation token. RefreshAsync restores a saved pending mutation and draft, then loads
 * contacts and companies when contacts_read is granted and chat data when CanChat holds.
 * Generation counters, selections and the token are captured before awaits and rechecked after
 * them, so results that arrive after the user has moved on are dropped. Withdrawal notices hide
 * the affected chat messages until a fresh read readmits or removes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.App.Services;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Bottle.Windows.App.Views;

public sealed partial class LockedDirectoryPane : UserControl
{
    /// <summary>
    /// Takes the runtime that supplies the API clients and context, an error callback, the token
    /// whose cancellation detaches the pane, and a callback that takes a company recipient.
    /// Controls are created first, then wiring and layout, and runtime events are subscribed last,
    /// once every control their handlers touch exists.
    /// </summary>
    public LockedDirectoryPane(WindowsLockedProductApiRuntime runtime, Func<Exception, Task> error,
        CancellationToken cancellationToken, Func<LockedCompanyRecipient, Task> composeCompany)
    {
        _companies = new ListView { DisplayMemberPath = "DisplayName", MaxHeight = 260d };
        _companyEndpoints = new ListView { MaxHeight = 220d };
        _companyQuery = new TextBox { Header = "Search Companies", MaxLength = 200 };
        _companyTitle = new TextBlock { Text = "Select a Company", FontSize = 20d, TextWrapping = TextWrapping.Wrap };
        _endpointKind = new ComboBox
        {
            Header = "Handle type",
            ItemsSource = new[] { "phone", "sms_short_code", "email" },
            SelectedIndex = 0
        };
        _endpointValue = new TextBox { Header = "Phone number, short code or email", MaxLength = 320 };
        _endpointLabel = new TextBox { Header = "Label", MaxLength = 48 };
        _endpointPrimary = new CheckBox { Content = "Primary handle of this type" };
        _saveEndpoint = new Button { Content = "Save handle" };
        _unlinkEndpoint = new Button { Content = "Unlink selected handle" };
        _composeEndpoint = new Button { Content = "Message selected handle" };
        _newEndpoint = new Button { Content = "New handle" };
        _tabs = new Pivot();
        _contacts = new ListView { SelectionMode = ListViewSelectionMode.Single };
        _threads = new ListView { SelectionMode = ListViewSelectionMode.Single };
        _recipients = new ComboBox { Header = "Person or Crew", HorizontalAlignment = HorizontalAlignment.Stretch };
        _query = new TextBox { PlaceholderText = "Search contacts", MaxLength = 200 };
        _recipientQuery = new TextBox { PlaceholderText = "Find a person or Crew", MaxLength = 200 };
        _name = new TextBox { Header = "Display name", MaxLength = 200 };
        _given = new TextBox { Header = "First name", MaxLength = 100 };
        _family = new TextBox { Header = "Last name", MaxLength = 100 };
        _business = new TextBox { Header = "Business", MaxLength = 200 };
        _department = new TextBox { Header = "Department", MaxLength = 160 };
        _website = new TextBox { Header = "Website (https://)", MaxLength = 2048 };
        _notes = new TextBox
        {
            Header = "Contact notes",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxLength = 16000,
            MinHeight = 80d
        };
        _endpoints = new TextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        _contactStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _chatTitle = new TextBlock { Text = "Choose a conversation", FontSize = 20d, TextWrapping = TextWrapping.Wrap };
        _messages = new ListView { SelectionMode = ListViewSelectionMode.None };
        _body = new TextBox
        {
            Header = "Internal message",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxLength = 16000,
            MinHeight = 72d,
            MaxHeight = 160d
        };
        _save = new Button { Content = "Save contact" };
        _newContact = new Button { Content = "New contact" };
        _newChat = new Button { Content = "New conversation" };
        _send = new Button { Content = "Send" };
        _read = new Button { Content = "Mark read" };
        _editor = new StackPanel { Spacing = 10d };
        // Rows of the open conversation are kept apart from the painted items in _messages, so a
        // row can be hidden on screen without being lost.
        _messageRows = new List<LockedChatMessage>();
        // Ordinal comparers make cursor and message id lookups exact and culture-independent.
        _messageCursors = new HashSet<string>(StringComparer.Ordinal);
        // An id mapped to null is withheld until it is revalidated. A number records the command
        // epoch captured before the read that admitted it. An id with no entry is not treated as
        // pending.
        _messagePaintAdmissions = new Dictionary<string, long?>(StringComparer.Ordinal);
        // Each list has its own PageState instance, so paging one list never moves another list's
        // cursor.
        _contactPages = new PageState();
        _threadPages = new PageState();
        _recipientPages = new PageState();
        _companyPages = new PageState();
        _recipientsQuery = "";

        _runtime = runtime;
        _error = error;
        _ct = cancellationToken;
        _composeCompany = composeCompany;
        // The company mutation service runs through the runtime's own executor.
        _companyService = new LockedContactCatalogMutationService(runtime.Executor);

        AutomationProperties.SetName(_contacts, "Contacts");
        AutomationProperties.SetName(_threads, "Crew and direct conversations");
        AutomationProperties.SetName(_messages, "Internal messages");
        AutomationProperties.SetName(_query, "Search contacts");
        AutomationProperties.SetName(_recipientQuery, "Search people and Crews");
        // A polite live setting lets screen readers announce status text without interrupting the
        // user.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);

        _contacts.DisplayMemberPath = "DisplayName";
        _threads.DisplayMemberPath = "Title";
        _recipients.DisplayMemberPath = "DisplayName";

        _contacts.SelectionChanged += OnContactSelectionChanged;
        _threads.SelectionChanged += OnThreadSelectionChanged;
        _newContact.Click += OnNewContactClick;
        _newChat.Click += OnNewChatClick;
        _save.Click += OnSaveContactClick;
        _send.Click += OnSendClick;
        _read.Click += OnMarkReadClick;

        ScrollPageView.Attach(_contacts, false, CanPageContacts, LoadMoreContactsAsync, ContactPageGeneration);
        ScrollPageView.Attach(_threads, false, CanPageThreads, LoadMoreThreadsAsync, ThreadPageGeneration);
        ScrollPageView.Attach(_recipients, false, CanPageRecipients, LoadMoreRecipientsAsync, RecipientPageGeneration);
        // The messages list is the only one attached with true, and its loader fetches older
        // messages.
        ScrollPageView.Attach(_messages, true, CanPageMessages, LoadOlderMessagesAsync, MessagePageGeneration);

        _editor.Children.Add(_contactStatus);
        foreach (TextBox field in ContactFields())
            _editor.Children.Add(field);
        _editor.Children.Add(_endpoints);
        _editor.Children.Add(Row(new UIElement[] { _save, Action("Reload contact", ReloadContactAsync) }));

        Grid contactList = new();
        contactList.RowDefinitions.Add(AutoRow());
        contactList.RowDefinitions.Add(AutoRow());
        contactList.RowDefinitions.Add(new RowDefinition());
        contactList.Children.Add(At(Row(new UIElement[] { _query, Action("Search", LoadContactsAsync) }), 0));
        contactList.Children.Add(At(_newContact, 1));
        contactList.Children.Add(At(_contacts, 2));

        Grid threadList = new();
        threadList.RowDefinitions.Add(AutoRow());
        threadList.RowDefinitions.Add(AutoRow());
        threadList.RowDefinitions.Add(AutoRow());
        threadList.RowDefinitions.Add(new RowDefinition());
        threadList.Children.Add(At(Row(new UIElement[] { _recipientQuery, Action("Find", LoadRecipientsAsync) }), 0));
        threadList.Children.Add(At(_recipients, 1));
        threadList.Children.Add(At(_newChat, 2));
        threadList.Children.Add(At(_threads, 3));

        Grid chat = new();
        chat.RowDefinitions.Add(AutoRow());
        chat.RowDefinitions.Add(new RowDefinition());
        chat.RowDefinitions.Add(AutoRow());
        chat.RowDefinitions.Add(AutoRow());
        chat.Children.Add(At(Row(new UIElement[] { _chatTitle, _read }), 0));
        chat.Children.Add(At(_messages, 1));
        chat.Children.Add(At(_body, 2));
        chat.Children.Add(At(_send, 3));

        _tabs.Items.Add(new PivotItem
        {
            Header = "Contacts",
            Content = Split(contactList, new ScrollViewer { Content = _editor })
        });
        // OpenThreadAsync selects tab index 1, which is this Crew tab, so the order in which tabs
        // are added matters.
        _tabs.Items.Add(new PivotItem { Header = "Crew", Content = Split(threadList, chat) });
        BuildCompaniesTab();

        Grid root = new() { Padding = new Thickness(12d) };
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(AutoRow());
        root.Children.Add(At(_tabs, 0));
        root.Children.Add(At(_status, 1));
        Content = root;

        // The editor starts with no contact selected, and UpdateEnabled sets control states before
        // any data loads.
        ShowContact(null);
        UpdateEnabled();
        _runtime.ReadinessChanged += OnReadinessChanged;
        _runtime.ConfirmedWithdrawal += OnSharedChatWithdrawal;
        // On cancellation DetachRuntime runs. Every async path here also checks _ct after its
        // awaits.
        _ct.Register(DetachRuntime);
    }

    /// <summary>
    /// Runtime events may arrive off the UI thread. The work is queued on the dispatcher because it
    /// touches controls and shared row state. PendingWithdrawalAsync takes both kinds of notice: a
    /// resource hint is revalidated, a message withdrawal removes the rows.
    /// </summary>
    private void OnSharedChatWithdrawal(SharedSyncWithdrawalNotice notice) =>
        DispatcherQueue.TryEnqueue(() => _ = PendingWithdrawalAsync(notice));

    /// <summary>
    /// A message counts as pending only when its id is present with a null epoch, the mark
    /// ProtectAndRevalidateChatHintAsync sets while a row is hidden. Absent ids and recorded epochs
    /// both count as admitted.
    /// </summary>
    private bool PendingChatAdmission(string id) =>
        _messagePaintAdmissions.TryGetValue(id, out long? epoch) && !epoch.HasValue;

    private bool HasPendingChatAdmission()
    {
        // The thread is copied to a local so the lambda compares against one snapshot. Only rows
        // of the open thread count, so leftover rows from another thread are ignored.
        LockedChatThreadRead? thread = _thread;
        return thread is not null && _messageRows.Any(row =>
            row.ThreadId == thread.Thread.ThreadId && PendingChatAdmission(row.MessageId));
    }

    /// <summary>
    /// For a resource hint about one chat message, the matching rows of the open thread are hidden
    /// at once. Each one is then reread and readmitted, removed if the server reports it gone, or
    /// left hidden if the read fails. Notices for another shared owner, for other resource kinds or
    /// with a nonpositive epoch are ignored, as are notices that arrive with no open thread or a
    /// hidden message list.
    /// </summary>
    private async Task ProtectAndRevalidateChatHintAsync(SharedSyncWithdrawalNotice notice)
    {
        if (_ct.IsCancellationRequested || !_runtime.IsCurrentSharedOwner(notice.OwnerFingerprint) ||
            notice.TargetKind != "resource" || notice.ResourceType != "internal_chat_message" ||
            notice.LocalInvalidationEpoch <= 0L || _thread is null || _messages.Visibility != Visibility.Visible)
            return;
        string threadId = _thread.Thread.ThreadId;
        // Every await is checked against this value, so a reload or thread switch that changes
        // _chatGeneration makes later results stale.
        int generation = _chatGeneration;
        LockedChatMessage[] affected = _messageRows
            .Where(row => row.ThreadId == threadId && row.MessageId == notice.ResourceId).ToArray();
        if (affected.Length == 0) return;
        foreach (LockedChatMessage message in affected)
        {
            // Null marks the row as withheld. The row itself stays in _messageRows so a successful
            // read can replace it in place.
            _messagePaintAdmissions[message.MessageId] = null;
            // Painted panels are tagged with their message id. ToArray copies the matches before
            // removal, so Items is not changed while it is being enumerated.
            foreach (StackPanel panel in _messages.Items.OfType<StackPanel>()
                         .Where(panel => panel.Tag as string == message.MessageId).ToArray())
                _messages.Items.Remove(panel);
        }
        UpdateEnabled();
        foreach (LockedChatMessage message in affected)
        {
            // The epoch is captured before each read, so the recorded admission is the one in
            // force when the read began. If it cannot be captured, this message and all later ones
            // stay hidden.
            long readEpoch;
            try
            {
                readEpoch = _runtime.CaptureCurrentCommandEpoch();
            }
            catch (IOException)
            {
                break;
            }
            // Cancellation, a change to _chatGeneration or a different open thread each make the
            // work stale.
            bool Current() => !_ct.IsCancellationRequested && generation == _chatGeneration &&
                _thread?.Thread.ThreadId == threadId;
            // A stale state before a read stops the whole loop instead of reading the remaining
            // messages.
            if (!Current()) return;
            try
            {
                LockedChatMessage refreshed = await _runtime.InternalChat.ReadMessageAsync(_runtime.Context, threadId,
                    message.MessageId, _ct);
                if (!Current()) continue;
                // The row is looked up again by id because the list may have changed during the
                // await. If it is gone, there is nothing to readmit.
                int index = _messageRows.FindIndex(row => row.MessageId == message.MessageId);
                if (index < 0) continue;
                _messageRows[index] = refreshed;
                // Storing a number ends the pending state for this id, and then the conversation
                // is repainted.
                _messagePaintAdmissions[message.MessageId] = readEpoch;
                RenderCurrentChatMessages();
                UpdateEnabled();
            }
            catch (LockedOperationException missing) when (missing.Status == HttpStatusCode.NotFound &&
                                                          missing.Error.Code == "resource_not_found")
            {
                // This is the not-found branch with code resource_not_found, which means the
                // message no longer exists. Its row and admission entry are dropped, and so is the
                // anchor if it pointed at the message. Its panels were already removed above.
                if (!Current()) continue;
                _messageRows.RemoveAll(row => row.MessageId == message.MessageId);
                _messagePaintAdmissions.Remove(message.MessageId);
                if (_currentMessageAnchor == message.MessageId) _currentMessageAnchor = null;
                UpdateEnabled();
            }
            catch (OperationCanceledException) when (_ct.IsCancellationRequested)
            {
                // Only cancellation of the pane's own token ends the loop quietly. Any other
                // cancellation falls through to the general handler.
                break;
            }
            catch (Exception failure)
            {
                // Any other failure leaves the row hidden with a null admission. Unauthorized and
                // forbidden answers also ask the runtime to confirm authority, passing Current as
                // the staleness test.
                if (!Current()) continue;
                _status.Text = "This message could not be refreshed. Try again.";
                if (failure is LockedOperationException
                    {
                        Status: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    })
                    _runtime.RequestCurrentAuthorityConfirmation(Current);
            }
        }
    }

    public async Task RefreshAsync()
    {
        // Overlapping refreshes and refreshes during another operation are skipped. The flags are
        // cleared in finally, so a failure cannot leave the pane stuck.
        if (_refreshing || _busy || _ct.IsCancellationRequested) return;
        _refreshing = true;
        UpdateEnabled();
        DirectoryUserDraft? draft = null;
        try
        {
            Ready(true);
            // The pending envelope is read only until _restored is set. After that, later
            // refreshes keep the _pending already held.
            if (!_restored)
            {
                PendingEnvelope? envelope = await LoadPendingEnvelopeAsync(_runtime.Context, _ct);
                Ready(true);
                _pending = envelope?.Mutation;
                draft = envelope?.UserDraft;
                _restored = true;
            }
            // The selected company is refreshed only when no pending mutation is waiting.
            if (_runtime.Context.Permissions.Contains("contacts_read"))
            {
                await LoadContactsAsync();
                await LoadCompaniesAsync();
                if (_company is not null && _pending is null) await RefreshSelectedCompanyAsync();
            }
            if (CanChat)
            {
                await LoadRecipientsAsync();
                await LoadThreadsAsync();
                // Messages reload only when a thread is open and nothing set _busy during the
                // loads above.
                if (_thread is not null && !_busy) await LoadMessagesAsync(true, null, null, false);
            }
            // The draft exists only in this local. If the restore fails, _restored is cleared so
            // the next refresh reads the envelope again and retries.
            if (draft is not null)
            {
                try
                {
                    await RestoreDraftAsync(draft);
                }
                catch
                {
                    _restored = false;
                    throw;
                }
            }
            PresentPending();
        }
        catch (OperationCanceledException) when (_ct.IsCancellationRequested)
        {
        }
        catch (Exception failure)
        {
            // Clearing _restored also covers a load failure after a draft was read, so that draft
            // is fetched again rather than lost.
            if (draft is not null) _restored = false;
            // Only cancellation of the pane's own token is silent. Every other failure is
            // reported, including an unrelated cancellation.
            await FailAsync(failure);
        }
        finally
        {
            _refreshing = false;
            UpdateEnabled();
        }
    }

    /// <summary>
    /// Snapshots the tab, the chat and contact generations, the selections, the open company
    /// dialog, the creation flags and the unsent body text. The returned predicate stays true only
    /// while none of these has changed and the pane is not cancelled. For example, typing one
    /// character into the message box makes it return false. OpenThreadAsync accepts such a
    /// predicate as admittedCurrent.
    /// </summary>
    public Func<bool> CaptureNotificationNavigation()
    {
        int chat = _chatGeneration;
        int contact = _contactGeneration;
        int tab = _tabs.SelectedIndex;
        string? thread = _thread?.Thread.ThreadId;
        string? selectedContact = _contact?.Contact.ContactId;
        string? recipient = (_recipients.SelectedItem as LockedChatRecipient)?.Id;
        string? recipientKind = (_recipients.SelectedItem as LockedChatRecipient)?.Kind;
        string? company = _company?.Company.ContactCompanyId;
        string? endpoint = _selectedEndpoint?.ContactEndpointId;
        // The dialog is compared by reference, so any replacement dialog counts as a change.
        ContentDialog? companyDialog = _companyDialog;
        bool creatingChat = _creatingChat;
        bool creatingContact = _creatingContact;
        string text = _body.Text;
        return () => !_ct.IsCancellationRequested && chat == _chatGeneration && contact == _contactGeneration &&
                     tab == _tabs.SelectedIndex && thread == _thread?.Thread.ThreadId &&
                     selectedContact == _contact?.Contact.ContactId &&
                     recipient == (_recipients.SelectedItem as LockedChatRecipient)?.Id &&
                     recipientKind == (_recipients.SelectedItem as LockedChatRecipient)?.Kind &&
                     company == _company?.Company.ContactCompanyId &&
                     endpoint == _selectedEndpoint?.ContactEndpointId &&
                     ReferenceEquals(companyDialog, _companyDialog) && creatingChat == _creatingChat &&
                     creatingContact == _creatingContact && text == _body.Text;
    }

    /// <summary>
    /// Opens a thread through RunAsync. It reports success only if, afterwards, the predicate (when
    /// given) still passes, restoration is done, the runtime can read current windows, the thread
    /// is still open and, when messageId is given, that message is present and not awaiting
    /// revalidation.
    /// </summary>
    public async Task<bool> OpenThreadAsync(string threadId, Func<bool>? admittedCurrent = null,
        string? messageId = null)
    {
        bool opened = false;
        await RunAsync(async () =>
        {
            // With no predicate the comparison is null == false, which is false, so callers
            // without one always go ahead.
            if (admittedCurrent?.Invoke() == false) return;
            // An unconfirmed mutation blocks every thread switch, with or without a predicate.
            if (_pending is not null)
            {
                _status.Text = "Resolve the unconfirmed change before opening another conversation.";
                return;
            }
            // Only callers that pass a predicate are refused when unsent text exists. Direct opens
            // skip this check.
            if (admittedCurrent is not null && _body.Text.Length > 0)
            {
                _status.Text = "Your unsent message is retained. Finish it before opening another conversation.";
                return;
            }
            opened = await SelectThreadAsync(threadId, admittedCurrent, messageId);
            // The pane switches to the Crew tab only if the navigation is still current after
            // selection. Without a predicate, the switch always happens.
            if (opened && (admittedCurrent?.Invoke() ?? true)) _tabs.SelectedIndex = 1;
        }, admittedCurrent);
        return opened && (admittedCurrent?.Invoke() ?? true) && !_ct.IsCancellationRequested && _restored &&
               _runtime.CanReadCurrentWindows && _thread?.Thread.ThreadId == threadId &&
               (messageId is null || _messageRows.Any(row =>
                   row.MessageId == messageId && !PendingChatAdmission(row.MessageId)));
    }

    private Task LoadContactsAsync()
    {
        // The query is stored in _contactsQuery, and the page loader reads that field rather than
        // the text box, so any later page load uses the query from this search.
        _contactsQuery = Empty(_query.Text);
        return LoadContactPageAsync(true);
    }

    /// <summary>
    /// Passes the generic directory loader the contacts page state and list, a fetcher that returns
    /// items, snapshot revision and next cursor, and ContactId as each row's key. Each request asks
    /// for 20 contacts starting from the given cursor.
    /// </summary>
    private Task LoadContactPageAsync(bool refresh) =>
        LoadDirectoryPageAsync<LockedContactSummary>(_contactPages, _contacts, refresh, async cursor =>
        {
            LockedContactPage page = await _runtime.Contacts.ListAsync(_runtime.Context, _contactsQuery, "include",
                cursor, 20, _ct);
            return (page.Contacts, page.Page.SnapshotRevision, page.Page.NextCursor);
        }, contact => contact.ContactId);
}
