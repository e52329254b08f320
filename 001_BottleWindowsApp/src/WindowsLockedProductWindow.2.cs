using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Bottle.Windows.App.Services;
using WinUIApplication = Microsoft.UI.Xaml.Application;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Numerics;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window
{
    /// <summary>
    /// Fields below are shared across the partial class files; most are touched only on the UI
    /// thread, and several request counters and epochs exist so an awaited call that returns late
    /// can tell it has been superseded.
    /// </summary>
    private readonly WindowsLockedProductApiRuntime _runtime;
    /// <summary>
    /// Linked to the runtime lifetime, so either closing this window or ending the runtime cancels
    /// every call made with this token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime;
    private readonly Func<CancellationToken, Task> _logout;
    private readonly Func<Task> _revoked;
    private readonly Func<Task> _refreshSession;
    private string _nativeCaptionStatus = "Waiting for loaded native chrome";
    private readonly TextBlock _settingsVersions = new()
    {
        FontSize = 12,
        Opacity = 0.7,
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true,
    };
    private readonly WindowsDisclosureJournal _disclosureJournal = new();
    private WindowsWorkspaceResources? _workspaceResources;

    private readonly ListView _activityConversations = new()
    {
        Header = "Authorized conversations",
        DisplayMemberPath = "DisplayName",
        MaxHeight = 220,
    };
    private readonly ListView _activityItems = new()
    {
        Header = "Conversation activity",
        DisplayMemberPath = "Preview",
        MaxHeight = 220,
    };
    private readonly TextBlock _activityStatus = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ComboBox _accounts = new()
    {
        Header = "Mail account",
        DisplayMemberPath = "DisplayName",
    };
    private readonly ComboBox _folders = new()
    {
        Header = "Folder",
        DisplayMemberPath = "FolderKey"
    };
    private readonly ListView _threads = new()
    {
        DisplayMemberPath = "Subject"
    };
    private readonly ListView _messages = new()
    {
        DisplayMemberPath = "Preview",
    };
    private readonly TextBlock _disclosedContent = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ListView _attachments = new()
    {
        Header = "Disclosed attachments",
        DisplayMemberPath = "FileName",
        MaxHeight = 140,
    };
    private readonly TextBlock _mailStatus = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _settingsStatus = new() { TextWrapping = TextWrapping.Wrap };
    private readonly CheckBox _assignments = new() { Content = "Assignments" };
    private readonly CheckBox _deliveryFailures = new() { Content = "Delivery failures" };
    private readonly CheckBox _internalChat = new() { Content = "Internal chat" };
    private readonly CheckBox _mentions = new() { Content = "Mentions" };
    private readonly CheckBox _newCommunications = new() { Content = "New communications" };
    private readonly ListView _templates = new()
    {
        Header = "Templates",
        DisplayMemberPath = "Name",
        MaxHeight = 180,
    };
    private readonly ListView _signatures = new()
    {
        Header = "Signatures",
        DisplayMemberPath = "Name",
        MaxHeight = 180,
    };
    /// <summary>
    /// _loaded stays false until the first foreground preparation finishes; OnActivated uses it to
    /// decide whether to show the verification status.
    /// </summary>
    private bool _loaded, _activitySelectedPage, _accountSelectionEnabled, _folderSelectionEnabled, _messagesSelectable;
    private bool _observationForeground, _observationPointer, _visitBaselineEstablished;
    /// <summary>
    /// An empty string and null are different states here, so keep the empty initial value rather
    /// than replacing it with null.
    /// </summary>
    private string? _mailOpenKey = "";
    private long _openingAttemptSequence, _openingPassSequence;
    /// <summary>
    /// Constructed with no key provider; the explicit cast picks the constructor overload that
    /// takes a Func&lt;string&gt;.
    /// </summary>
    private readonly MessageVisibilityObservations _observations = new((Func<string>?)null);
    private DispatcherTimer? _observationTimer;
    /// <summary>
    /// Maps realized list rows to the item key they show and whether that row is ready to be
    /// observed.
    /// </summary>
    private readonly Dictionary<ListViewItem, (string Key, bool Ready)> _observationRows = new();
    private readonly ConversationOpeningClock _openingClock = new();
    /// <summary>
    /// Allows one refresh at a time; a second caller waits instead of running in parallel.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private bool _refreshRunning, _responsePublished;
    private Guid _activityNavigationToken;
    private WindowsMessageComposerController _composer = null!;
    private LockedActivityConversation? _activitySelection;
    private LockedRevisioned<LockedActivityConversation>? _selectedActivityConversation;
    private LockedActivityConversation? _displayedActivityConversation;
    private LockedConversationVisit? _conversationVisit;
    private LockedOrganizationContext? _visitContext;
    private bool _catalogPaging, _catalogRestoring, _responseRestoring, _catalogAwaitFirstView;
    private double _catalogGestureOffset;
    private int? _catalogPageDirection;
    private ScrollViewer? _catalogScroll, _responseScroll;
    private string? _currentCatalogCursor;
    private readonly List<string?> _catalogPrevious = new();
    private readonly List<CatalogRenderedPage> _catalogRenderedPages = new();
    private bool _catalogPreviousTrimmed;
    private ConversationActivityPage? _currentCatalogPage;
    private ConversationResponsePage? _currentResponse;
    private string? _renderedResponseCursor, _visibleResponseCursor, _nextResponseCursor;
    private DropDownButton _activityScope = new()
    {
        Content = "Conversation account",
        HorizontalContentAlignment = HorizontalAlignment.Left,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    private Flyout _activityScopeChoices = new();
    private StackPanel _activityScopeMenu = new() { Spacing = 4 };
    /// <summary>
    /// Each counter is bumped when a load starts, and a load whose captured value no longer matches
    /// the field drops its result.
    /// </summary>
    private long _activityScopeRequest, _catalogRequest, _responseRequest, _attachmentRequest;
    private bool _selectingNotification;
    private ConversationHistoryWindow _activityHistory = new();
    /// <summary>
    /// Ordinal comparison, so keys that differ only by case or culture rules are kept as separate
    /// bodies.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _currentWindowBodies = new(StringComparer.Ordinal);
    private string? _activityNewerCursor, _activityOlderCursor, _historyMessageId;
    /// <summary>
    /// Scope and account searches compare this field by reference-free string equality, so null
    /// must stay distinct from any account id.
    /// </summary>
    private string? _activityScopeAccount; // null means account-agnostic all-account conversation scope.
    private bool _currentWindowHistory, _messagesShowList = true;
    private readonly ConversationOpeningClock _mailOpeningClock = new();
    private readonly MessageVisibilityObservations _mailObservations = new((Func<string>?)null);
    private string? _visitOpenKey = "", _mailVisibleMessageId;
    /// <summary>
    /// Allows at most three received-media operations to run at once.
    /// </summary>
    private readonly SemaphoreSlim _receivedMediaGate = new(3, 3);
    private int _visitOpenAttempt;
    private int _activityEpoch, _mailEpoch;
    private readonly ListView _searchResults = new()
    {
        IsItemClickEnabled = true,
        SelectionMode = ListViewSelectionMode.None,
        MaxHeight = 360,
    };
    private readonly TextBlock _searchStatus = new() { TextWrapping = TextWrapping.Wrap };
    private string _searchQuery = "", _searchScope, _searchScopeId, _searchResultSortMode;
    private string? _searchCursor, _searchScopeAccount, _searchResultSortCursor;
    private readonly HashSet<string> _searchCursors = new(StringComparer.Ordinal), _searchResultIds = new(StringComparer.Ordinal);
    private bool _searchResultSortLast;
    private MenuFlyout? _searchFilterMenu;
    private SemaphoreSlim? _savedSearchGate;
    private readonly Dictionary<string, FrameworkElement> _pages = new();
    private readonly TextBlock _workspaceStatus = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Starts on the "all" page key.
    /// </summary>
    private string _workspacePageKey = "all", _workspacaSearch;
    private bool _workspaceStatusView;

    public WindowsLockedProductWindow(
        WindowsLockedProductApiRuntime runtime,
        Func<CancellationToken, Task> logout,
        Func<Task> revoked,
        Func<Task> refreshSession)
    {
        _runtime = runtime;
        // A linked source lets this window cancel its own work without cancelling the runtime
        // token.
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(runtime.LifetimeToken);
        _logout = logout;
        _revoked = revoked;
        _refreshSession = refreshSession;
        Title = "Bottle";
        _accounts.SelectionChanged += OnAccountSelected;
        _folders.SelectionChanged += OnFolderSelected;
        _threads.SelectionChanged += OnThreadSelected;
        _activityConversations.SelectionChanged += OnActivityConversationSelected;
        _templates.SelectionChanged += OnTemplateSelected;
        _signatures.SelectionChanged += OnSignatureSelected;
        // Unsubscribes from runtime events that outlive the window, so no handler touches controls
        // after close; cancellation comes last so handlers are already detached when pending work
        // observes it.
        Closed += (_, _) =>
        {
            runtime.ConversationCache.PageCommitted -= OnCachePageCommitted;
            runtime.AuthoritativeRefreshRequested -= OnAuthoritativeRefresh;
            runtime.ReadinessChanged -= OnReadinessChanged;
            runtime.ConfirmedWithdrawal -= OnConfirmedWithdrawal;
            _observationTimer?.Stop();
            _lifetime.Cancel();
        };
    }

    internal void InitializeWorkspace()
    {
        // Single() throws unless exactly one WindowsWorkspaceResources dictionary is merged, and
        // the call is wrapped so that failure is reported as the workspace-resources sign-in
        // stage.
        _workspaceResources = WindowsSignInFailure.At(WindowsSignInFailureStage.WorkspaceResources,
            () => WinUIApplication.Current.Resources.MergedDictionaries
                .OfType<WindowsWorkspaceResources>().Single());
        // The workspace must be built before history wiring and observation start, because those
        // attach to controls it creates.
        BuildWorkspace();
        WindowsSignInFailure.At(WindowsSignInFailureStage.WorkspaceHistory, () =>
        {
            WireActivityHistory();
            StartMessageObservation();
            return true;
        });
        // Runtime events are subscribed only after the UI exists, so a handler never runs against
        // an unbuilt workspace; the Closed handler removes the same four subscriptions.
        Activated += OnActivated;
        _runtime.AuthoritativeRefreshRequested += OnAuthoritativeRefresh;
        _runtime.ReadinessChanged += OnReadinessChanged;
        _runtime.ConfirmedWithdrawal += OnConfirmedWithdrawal;
        _runtime.ConversationCache.PageCommitted += OnCachePageCommitted;
    }

    public async Task PrepareForegroundAsync()
    {
        // A window closed during the await must not mark itself loaded or start a catalog load.
        await _runtime.PrepareForegroundAsync();
        if (_lifetime.IsCancellationRequested) return;
        // Set before the load, so activation no longer shows the verification message even if the
        // load then fails.
        _loaded = true;
        try
        {
            await LoadActivityAsync();
        }
        catch (Exception exception)
        {
            // A failed first load is reported in the activity status with a retry hint instead of
            // being rethrown to the caller.
            await HandleAsync(exception, _activityStatus,
                "Current conversations could not be loaded. Retry Refresh.");
        }
    }

    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // Any state other than Deactivated counts as foreground for visibility observation.
        _observationForeground = args.WindowActivationState != WindowActivationState.Deactivated;
        UpdateObservationVisibility();
        // The verification message is shown only before the first load and only while the window
        // is being activated.
        if (_loaded || args.WindowActivationState == WindowActivationState.Deactivated) return;
        if (!_runtime.CanPresentConversations)
            _activityStatus.Text = "Verifying your Organization…";
    }
}
