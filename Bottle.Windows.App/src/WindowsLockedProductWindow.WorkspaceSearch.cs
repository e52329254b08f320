/*
 * Builds the workspace's message search box with its results flyout, the workspace pages and
 * navigation, and the context menu for conversation rows. Search state is kept valid by a request
 * counter. Each submit or cancel bumps _searchRequest, and a captured _searchCurrent predicate
 * also checks cancellation, work scope, account and command epoch, so an async page load can tell
 * it has gone stale and drop its output. Results arrive 20 at a time through cursors. The snapshot
 * revision and the set of used cursors are checked to catch a result set that changes between
 * pages. BuildWorkspace creates the navigation, composer and directory panes, registers pages
 * through AddPage, selects the first item and adds keyboard shortcuts.
 */
using Bottle.Windows.App.Services;
using Bottle.Windows.App.Views;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;
using Microsoft.UI.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window
{
    /// <summary>
    /// Creates the search box and the flyout that shows results under it. _searchStatus and
    /// _searchResults must already exist, because they are placed into the flyout panel here rather
    /// than created.
    /// </summary>
    private FrameworkElement BuildWorkspaceSearch()
    {
        _workspaceSearch = new AutoSuggestBox
        {
            PlaceholderText = "Search messages",
            QueryIcon = new SymbolIcon(Symbol.Find),
            MinWidth = 180,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(_workspaceSearch, "Search messages");
        AutomationProperties.SetName(_searchResults, "Message search results");
        StackPanel panel = new()
        {
            Spacing = 8,
            Width = 420,
            MaxWidth = 520,
        };
        panel.Children.Add(_searchStatus);
        panel.Children.Add(_searchResults);
        _searchFlyout = new Flyout
        {
            Content = panel,
            Placement = FlyoutPlacementMode.Bottom,
        };
        // Picking a suggestion opens that result directly. Pressing Enter or the query icon runs a
        // full search on the current text.
        _workspaceSearch.QuerySubmitted += async (_, args) =>
        {
            if (args.ChosenSuggestion is LockedCommunicationSearchResult result)
            {
                _workspaceSearch.Text = result.Snippet;
                await OpenWorkspaceSearchResultAsync(result);
            }
            else await SubmitWorkspaceSearchAsync();
        };
        // Only typing reruns the search. Setting Text from code, as when a chosen result's snippet
        // is written in, reports a different reason, so it does not cancel the result being
        // opened.
        _workspaceSearch.TextChanged += async (_, args) =>
        {
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
                await SubmitWorkspaceSearchAsync();
        };
        // The flyout is already closing, so the search is cleared without asking it to hide again.
        _searchFlyout.Closed += (_, _) => CancelWorkspaceSearch(false);
        // The rows are ListViewItems tagged with their result; the handler finds the row either
        // way ItemClick reports it.
        _searchResults.ItemClick += WorkspaceSearchResult_Click;
        // The scroll loader only fires while the current search is still valid and has a next
        // page, and is passed the request number so stale loads can be recognised.
        ScrollPageView.Attach(_searchResults, false, () => _searchCurrent?.Invoke() == true && _searchCursor is not null,
            () => LoadWorkspaceSearchPageAsync(_searchCursor), () => _searchRequest);
        // PageDown loads the next page. LoadWorkspaceSearchPageAsync repeats the validity and busy
        // checks, so extra presses while a page is loading do nothing.
        _searchResults.KeyDown += async (_, args) =>
        {
            if (args.Key == VirtualKey.PageDown && _searchCursor is not null)
                await LoadWorkspaceSearchPageAsync(_searchCursor);
        };
        // Held in a local so the same delegate instance can be removed from ConfirmedWithdrawal
        // when the window closes.
        Action<SharedSyncWithdrawalNotice> withdrawal = notice => OnConfirmedWithdrawal(notice);
        _runtime.ReadinessChanged += () => ApplyRuntimeReadiness();
        _runtime.ConfirmedWithdrawal += withdrawal;
        // Opening a result switches to All itself (_searchOwnNavigation); that switch keeps the search.
        _navigation.SelectionChanged += (_, _) => { if (!_searchOwnNavigation) CancelWorkspaceSearch(false); };
        Closed += (_, _) => { _runtime.ConfirmedWithdrawal -= withdrawal; CancelWorkspaceSearch(false); };
        // Only the box is returned; the flyout is shown against it with ShowAt.
        return _workspaceSearch;
    }

    /// <summary>
    /// Clears all search state. Incrementing _searchRequest first makes every _searchCurrent
    /// closure captured earlier return false, so in-flight loads discard their results.
    /// </summary>
    private void CancelWorkspaceSearch(bool hide = true)
    {
        _searchRequest++;
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        _searchCancellation = null;
        _searchCurrent = null;
        _searchCursor = null;
        _searchSnapshot = null;
        // Both flags are reset here because the old load's finally block no longer matches the
        // bumped request number and will leave _searchPaging alone.
        _searchPaging = _searchOpening = false;
        _searchResults.Items.Clear();
        // Leaves the list enabled for the next search whatever state it was left in.
        _searchResults.IsEnabled = true;
        _searchCursors.Clear();
        _searchResultIds.Clear();
        _searchStatus.Text = "";
        if (hide) _searchFlyout?.Hide();
    }

    /// <summary>
    /// Runs a new search from the first page, always discarding the previous one first. An empty or
    /// all-space query stops after that clearing.
    /// </summary>
    private async Task SubmitWorkspaceSearchAsync()
    {
        CancelWorkspaceSearch(false);
        string query = _workspaceSearch.Text.Trim();
        if (query.Length == 0) return;
        // The flyout is shown before validation so the length and connection messages are visible.
        _searchFlyout.ShowAt(_workspaceSearch);
        if (query.Length > 500)
        {
            _searchStatus.Text = "Use 500 characters or fewer.";
            return;
        }
        // Search needs readable current windows, a live window lifetime, and either an activity
        // account or all-conversation scope.
        if (!_runtime.CanReadCurrentWindows || _lifetime.IsCancellationRequested
            || _activityScopeAccount is null && !_runtime.HasAllConversationScope)
        {
            _searchStatus.Text = "Search requires a current connection and an authorized conversation account.";
            return;
        }
        try
        {
            // The epoch, account, scope and request number are captured now and compared on each
            // check. For example, if the account changes after submitting, account no longer
            // equals _activityScopeAccount, so current() is false and later pages are ignored.
            var admission = _runtime.CaptureCurrentCommandEpoch();
            var account = _activityScopeAccount;
            string scope = _runtime.CurrentWorkScope;
            long request = _searchRequest;
            // Linked to the window lifetime, so closing the window also cancels an in-flight
            // search.
            _searchCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            var token = _searchCancellation.Token;
            _searchQuery = query;
            _searchCurrent = () => request == _searchRequest && !token.IsCancellationRequested
                && !_lifetime.IsCancellationRequested && scope == _runtime.CurrentWorkScope
                && account == _activityScopeAccount && _runtime.IsCurrentCommandEpoch(admission);
            await LoadWorkspaceSearchPageAsync(null);
        }
        catch (Exception error) { await HandleAsync(error, _searchStatus, "Search could not be completed. Your unsent work is retained."); }
    }

    /// <summary>
    /// Loads one page of results; a null cursor means the first page. It returns at once if a page
    /// is already loading, a result is being opened, the search is stale, or no token source
    /// exists.
    /// </summary>
    private async Task LoadWorkspaceSearchPageAsync(string? cursor)
    {
        if (_searchPaging || _searchOpening || _searchCurrent is not { } current || !current() || _searchCancellation is not { } searchCancellation) return;
        // Captured so the finally block only clears the busy flag for its own request.
        long request = _searchRequest;
        var token = searchCancellation.Token;
        var context = _runtime.Context;
        string? account = _activityScopeAccount;
        _searchPaging = true;
        _searchStatus.Text = "Searching…";
        try
        {
            var page = await new LockedCommunicationDiscoveryService(_runtime.Executor).SearchAsync(context, _searchQuery, account, null, cursor, 20, token);
            // The search may have been cancelled or superseded while awaiting, so results are
            // dropped before touching the list.
            if (!current()) return;
            // Checks the page for consistency. The limit must be 20 with no more than 20 results,
            // and the snapshot must match the first page's. The next cursor must not repeat this
            // cursor or any earlier one. For example, if page one returns next "A" and the request
            // with "A" returns "A" again, the search stops with an error instead of looping.
            if (page.Limit != 20 || page.Results.Count > 20 || _searchSnapshot is { } snapshot && page.SnapshotRevision != snapshot
                || page.NextCursor is { } next && (next == cursor || _searchCursors.Contains(next)))
                throw new IOException("Search results changed. Submit the search again.");
            _searchSnapshot = page.SnapshotRevision;
            // The first page's null cursor is never recorded; only cursors actually sent are.
            if (cursor is not null) _searchCursors.Add(cursor);
            foreach (var result in page.Results)
            {
                if (!current()) return;
                // Results already shown from an earlier page are skipped by communication id.
                if (!_searchResultIds.Add(result.Target.CommunicationId)) continue;
                var content = new StackPanel { Spacing = 4, Padding = new Thickness(4, 6, 4, 6) };
                content.Children.Add(new TextBlock { Text = result.Snippet, TextWrapping = TextWrapping.Wrap, MaxLines = 3 });
                content.Children.Add(new TextBlock { Text = $"{result.ResultType} · {result.OccurredAt.ToLocalTime():g}", FontSize = 12 });
                _searchResults.Items.Add(new ListViewItem
                {
                    Content = content,
                    Tag = result,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                });
            }
            _searchCursor = page.NextCursor;
            // Zero rows gives "No messages found." Otherwise a null cursor means "End of results."
            // and any cursor invites scrolling.
            _searchStatus.Text = _searchResults.Items.Count == 0 ? "No messages found."
                : _searchCursor is null ? "End of results." : "Scroll for more results.";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (Exception error) { if (current()) await HandleAsync(error, _searchStatus, "Search could not be completed. Submit it again to retry."); }
        finally { if (request == _searchRequest) _searchPaging = false; }
    }

    /// <summary>
    /// A null lease is never current; otherwise the runtime decides whether the lease's cache epoch
    /// is still current.
    /// </summary>
    private bool CurrentAdmission(ConversationCacheLease? lease) => lease is not null && _runtime.CurrentCacheEpoch(lease);

    private LockedActivityItem? SelectedActivity => (_activityItems.SelectedItem as ListViewItem)?.Tag as LockedActivityItem;
    private LockedEmailMessageSummary? SelectedMailMessage => (_messages.SelectedItem as ListViewItem)?.Tag as LockedEmailMessageSummary;

    /// <summary>
    /// Builds the conversation menu. It walks up from the element under the pointer to the nearest
    /// ListViewItem, stopping at the list itself. When no row is found, as when the menu is opened
    /// from the keyboard, it falls back to the selected conversation.
    /// </summary>
    private void ConversationContextRequested(UIElement sender, Microsoft.UI.Xaml.Input.ContextRequestedEventArgs args)
    {
        DependencyObject? source = args.OriginalSource as DependencyObject;
        while (source is not null && source is not ListViewItem && source != _activityConversations)
            source = VisualTreeHelper.GetParent(source);
        ListViewItem? item = source as ListViewItem;
        LockedActivityConversation? conversation = item?.Content as LockedActivityConversation
            ?? _activityConversations.SelectedItem as LockedActivityConversation;
        // No menu is shown while another conversation action is running.
        if (conversation is null || _conversationActionBusy) return;
        MenuFlyout menu = new();
        void Add(string title, Func<Task> action)
        {
            MenuFlyoutItem child = new() { Text = title };
            child.Click += async (_, _) => await action();
            menu.Items.Add(child);
        }

        if (!conversation.IsUnresolvedParty)
        {
            var parties = conversation.EditableParties;
            // With more than one editable party, Edit becomes a submenu with one entry per party;
            // otherwise a single Edit edits the conversation.
            if (parties is { Count: > 1 })
            {
                MenuFlyoutSubItem editParty = new() { Text = "Edit" };
                foreach (var choice in parties)
                {
                    MenuFlyoutItem child = new() { Text = choice.DisplayName };
                    child.Click += async (_, _) => await EditConversationPartyAsync(conversation, choice);
                    editParty.Items.Add(child);
                }
                menu.Items.Add(editParty);
            }
            else if (!conversation.IsUnresolvedParty) Add("Edit", () => EditConversationPartyAsync(conversation));
        }
        // Toggles the pin. The new value is true only when no thread is pinned, and the current
        // pinned count is passed along.
        Add(conversation.PinnedThreadCount > 0 ? "Unpin" : "Pin",
            () => SetConversationFlagAsync(conversation, "pinned", conversation.PinnedThreadCount == 0, conversation.PinnedThreadCount));
        // Archive and Spam always set their flag to true; this menu offers no undo for them.
        foreach ((string title, string flag) in new[] { ("Archive", "archived"), ("Spam", "spam") })
            Add(title, () => SetConversationFlagAsync(conversation, flag, true));
        Add("Export", () => ExportConversationAsync(conversation));
        // Marked handled before showing, so the event does not go on to open another menu.
        args.Handled = true;
        // A pointer request carries a position. A keyboard request may not, and then the menu uses
        // the list's default placement.
        if (args.TryGetPosition(_activityConversations, out global::Windows.Foundation.Point point))
            menu.ShowAt(_activityConversations, point);
        else menu.ShowAt(_activityConversations);
    }

    /// <summary>
    /// Builds the workspace shell. The navigation, composer, directory, messages surface, inline
    /// workspace and chrome are each built inside WindowsSignInFailure.At with their own stage.
    /// </summary>
    private void BuildWorkspace()
    {
        _navigation = WindowsSignInFailure.At(WindowsSignInFailureStage.WorkspaceNavigation,
            () => _workspaceResources.CreateElement<NavigationView>("WorkspaceNavigation"));
        _composer = WindowsSignInFailure.At(WindowsSignInFailureStage.WorkspaceComposer, () => new LockedComposePane(
            _runtime, this, error => HandleWorkspaceErrorAsync(error, WorkspaceFailureStage.Composer), _lifetime.Token,
            RequestSmsSessionConfirmation, ReplyToActivityAsync, NoteAsync));
        _directory = WindowsSignInFailure.At(WindowsSignInFailureStage.WorkspaceDirectory, () => new LockedDirectoryPane(
            _runtime, error => HandleWorkspaceErrorAsync(error, WorkspaceFailureStage.Directory), _lifetime.Token,
            async recipient => { await _composer.OpenCompanyAsync(recipient); ShowInlineComposer(); }));
        _activityConversations.ContextRequested += ConversationContextRequested;
        _activityConversations.Header = null;
        // DisplayMemberPath is cleared so rows render through their template or ListViewItem
        // content instead of a bound property.
        _activityConversations.DisplayMemberPath = "";
        _activityConversations.ItemTemplate = _workspaceResources.GetTemplate("ConversationRow");
        _activityItems.Header = null;
        _activityItems.DisplayMemberPath = "";
        _messages.DisplayMemberPath = "";
        // Unlimited height lets these lists fill their page; the email lists are capped instead.
        _activityConversations.MaxHeight = double.PositiveInfinity;
        _activityItems.MaxHeight = double.PositiveInfinity;
        _threads.MaxHeight = 380;
        _messages.MaxHeight = 520;
        AutomationProperties.SetName(_activityConversations, "Conversations");
        AutomationProperties.SetName(_activityItems, "Conversation messages");
        AutomationProperties.SetName(_threads, "Email conversations");
        AutomationProperties.SetName(_messages, "Email messages");
        // Polite live regions let screen readers announce status text changes without
        // interrupting.
        foreach (TextBlock status in new[] { _workspaceStatus, _activityStatus, _mailStatus, _settingsStatus })
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);

        // Keep dependent pages isolated from unrelated sign-in/workspace construction faults.
        var messages = WindowsSignInFailure.At(WindowsSignInFailureStage.WorkspaceMessages, BuildMessagesSurface);
        Button disclose = new() { Content = "Read full message" };
        disclose.Click += OnDiscloseMessage;
        Button saveAttachment = new() { Content = "Save attachment" };
        saveAttachment.Click += (_, _) => SaveSelectedAttachment();
        StackPanel email = Panel(Heading("Inbox"),
            Buttons(Action("Refresh", LoadMailAsync), Action("New email", () => OpenComposerAsync("email"))),
            _accounts, _folders, _threads, _messages,
            Action("Jump to latest", JumpToLatestMailAsync),
            Buttons(Action("Reply", () => ReplyToMailAsync("reply")), Action("Reply all", () => ReplyToMailAsync("reply_all")),
                Action("Forward", () => ReplyToMailAsync("forward")), disclose),
            _disclosedContent, _attachments, saveAttachment, _mailStatus);
        // Threads and messages page through their own cursor getters and loaders.
        WireMailScroll(_threads, false, () => _mailThreadCursor, LoadMoreMailThreadsAsync);
        WireMailScroll(_messages, true, () => _mailOlderCursor, LoadOlderMailMessagesAsync);
        Button savePreferences = new() { Content = "Save notification preferences" };
        savePreferences.Click += OnSavePreferences;
        Button signOut = new() { Content = "Sign out" };
        signOut.Click += OnSignOut;
        StackPanel settings = Panel(new TextBlock { Text = "Notifications", FontSize = 20 },
            _assignments, _deliveryFailures, _internalChat, _mentions, _newCommunications, savePreferences, _settingsStatus,
            signOut, _settingsVersions);

        // Registration order sets menu order. Settings gets no item, so MenuItems[0] below is All.
        AddPage("all", "All", Symbol.AllApps, messages, scroll: false);
        AddPage("inbox", "Inbox", Symbol.Mail, email);
        AddPage("people", "Contacts", Symbol.People, _directory, scroll: false);
        AddPage("settings", "Settings", Symbol.Setting, settings, navigation: false);
        _navigation.SelectionChanged += async (_, args) =>
        {
            // Only items tagged with a page key switch pages. Any failure goes to the workspace
            // error handler so the handler never throws.
            if (args.SelectedItem is not NavigationViewItem { Tag: string page }) return;
            try { await ShowWorkspacePageAsync(page); }
            catch (Exception error) { await HandleWorkspaceErrorAsync(error); }
        };

        WindowsSignInFailure.At(WindowsSignInFailureStage.WorkspaceInline, () => { BuildInlineWorkspace(); return true; });
        // Set after the SelectionChanged handler is attached, so the initial page goes through the
        // same switching path.
        _navigation.SelectedItem = _navigation.MenuItems[0];
        // F5 refreshes and Ctrl+N opens an SMS composer. They are attached to the navigation view
        // so they work while focus is inside it.
        var refreshShortcut = new KeyboardAccelerator { Key = VirtualKey.F5 };
        refreshShortcut.Invoked += async (_, args) => { args.Handled = true; await RefreshWorkspaceAsync(); };
        var newShortcut = new KeyboardAccelerator { Key = VirtualKey.N, Modifiers = VirtualKeyModifiers.Control };
        newShortcut.Invoked += async (_, args) => { args.Handled = true; await OpenComposerAsync("sms"); };
        _navigation.KeyboardAccelerators.Add(refreshShortcut);
        _navigation.KeyboardAccelerators.Add(newShortcut);
        WindowsSignInFailure.At(WindowsSignInFailureStage.WorkspaceChrome, () => { BuildWindowChrome(); return true; });
    }

    private void AddPage(string key, string title, Symbol symbol, FrameworkElement content, bool scroll = true, bool navigation = true)
    {
        // Registering the same key again replaces the earlier page. Scrolling pages disable
        // horizontal scrolling so content wraps to the window width.
        _pages[key] = scroll ? new ScrollViewer
        {
            Content = content,
            Padding = new Thickness(24),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        } : content;
        // Settings is registered as a page but gets no navigation item: the settings dialog shows
        // it.
        if (!navigation) return;
        _navigation.MenuItems.Add(new NavigationViewItem
        {
            Content = title,
            Tag = key,
            Icon = new SymbolIcon(symbol),
        });
    }

    /// <summary>
    /// Builds a large semibold page title, used for the Inbox heading.
    /// </summary>
    private static TextBlock Heading(string text) => new() { Text = text, FontSize = 28, FontWeight = FontWeights.SemiBold };
}
