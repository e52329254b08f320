// Repeats the field block of WindowsLockedProductWindow.cs (the built copy); moved here from WindowsLockedProductWindow.Lifecycle.cs.
    /// <summary>
    /// Fields below are shared across the partial class files; most are touched only on the UI
    /// thread, and several request counters and epochs exist so an awaited call that returns late
    /// can tell it has been superseded.
    /// </summary>
    private readonly WindowsLockedProductApiRuntime _runtime;
    // Token source for the window's lifetime: ShowProfileAsync passes its token to the profile
    // update and, once it is cancelled, ends quietly and leaves Busy as it is.
    private readonly CancellationTokenSource _lifetime;
    // These callbacks have no initializer; being readonly, they can only be assigned during
    // construction.
    private readonly Func<CancellationToken, Task> _logout;
    private readonly Func<Task> _revoked;
    private readonly Func<Task> _refreshSession;
    private string _nativeCaptionStatus = "Waiting for loaded native chrome";
    // ShowSettingsAsync rewrites this text with the app version, build number and API version
    // before each showing of the dialog; text selection lets the user copy them.
    private readonly TextBlock _settingsVersions = new()
    {
        FontSize = 12,
        Opacity = 0.7,
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true,
    };
    private readonly WindowsDisclosureJournal _disclosureJournal = new();
    private WindowsWorkspaceResources? _workspaceResources;

    // DisplayMemberPath binds by property name, so the items must expose DisplayName; an item
    // without it shows an empty row and raises no error.
    private readonly ListView _activityConversations = new()
    {
        Header = "Authorized conversations",
        DisplayMemberPath = "DisplayName",
        MaxHeight = 220,
    };
    // Items must expose Preview for their row text, for the same reason.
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
    // Rows show each thread's Subject; _messages below shows each message's Preview.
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
    private bool _loaded, _activitySelectedPage, _accountSelectionEnabled, _folderSelectionEnabled, _messagesSelectable;
    private bool _observationForeground, _observationPointer, _visitBaselineEstablished;
    private string? _mailOpenKey = "";
    // The cast gives the null literal a type, so the constructor overload taking a Func<string> is
    // the one chosen.
    private readonly MessageVisibilityObservations _observations = new((Func<string>?)null);
    private DispatcherTimer? _observationTimer;
    // Per realized row container, the key of the message it shows and whether that row counts as
    // ready.
    private readonly Dictionary<ListViewItem, (string Key, bool Ready)> _observationRows = new();
    private readonly ConversationOpeningClock _openingClock = new();
    // A count of one lets a single holder in at a time, so refreshes that await the gate run one
    // after another.
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private Guid _activityNavigationToken;
    // The null-forgiving initializer only silences the compiler; the field stays null until
    // assigned, and any use before that throws NullReferenceException.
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
    // Entries are nullable, so a null cursor can be stored and restored like any other.
    private readonly List<string?> _catalogPrevious = new();
    private readonly List<CatalogRenderedPage> _catalogRenderedPages = new();
    private bool _catalogPreviousTrimmed;
    private DropDownButton _activityScope = new()
    {
        Content = "Conversation account",
        HorizontalContentAlignment = HorizontalAlignment.Left,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    private Flyout _activityScopeChoices = new();
    private StackPanel _activityScopeMenu = new() { Spacing = 4 };
    // These counters are long, so incrementing them once per request will not overflow in
    // practice.
    private long _activityScopeRequest, _catalogRequest, _responseRequest, _attachmentRequest;
    private bool _selectingNotification;
    private ConversationHistoryWindow _activityHistory = new();
    // Ordinal keys: lookups are case-sensitive and do not depend on culture.
    private readonly Dictionary<string, JsonElement> _currentWindowBodies = new(StringComparer.Ordinal);
    private string? _activityNewerCursor, _activityOlderCursor, _historyMessageId;
    private string? _activityScopeAccount; // null means account-agnostic all-account conversation scope.
    private bool _currentWindowHistory, _messagesShowList = true;
    private readonly ConversationOpeningClock _mailOpeningClock = new();
    private readonly MessageVisibilityObservations _mailObservations = new((Func<string>?)null);
    private string? _visitOpenKey = "", _mailVisibleMessageId;
    // A count of three lets up to three media loads hold the gate at once; a fourth waits until
    // one of them releases.
    private readonly SemaphoreSlim _receivedMediaGate = new(3, 3);
    private int _activityEpoch, _mailEpoch;
    // With selection off and item clicks on, a result responds through ItemClick, and no result
    // ever stays selected.
    private readonly ListView _searchResults = new()
    {
        IsItemClickEnabled = true,
        SelectionMode = ListViewSelectionMode.None,
        MaxHeight = 360,
    };
    private readonly TextBlock _searchStatus = new() { TextWrapping = TextWrapping.Wrap };
    // _searchQuery starts empty; _searchScope, _searchScopeId and _searchResultSortMode have no
    // initializer, so they are null until assigned despite their non-nullable type.
    private string _searchQuery = "", _searchScope, _searchScopeId, _searchResultSortMode;
    private string? _searchCursor, _searchScopeAccount, _searchResultSortCursor;
    // Both sets compare ordinally, so cursors and result ids that differ only in case count as
    // distinct.
    private readonly HashSet<string> _searchCursors = new(StringComparer.Ordinal), _searchResultIds = new(StringComparer.Ordinal);
    // ShowSettingsAsync reads the "settings" entry with the indexer, which throws
    // KeyNotFoundException if that page was never added.
    private readonly Dictionary<string, FrameworkElement> _pages = new();
    private readonly TextBlock _workspaceStatus = new() { TextWrapping = TextWrapping.Wrap };
    // _workspacaSearch has no initializer and so is null until assigned.
    private string _workspacePageKey = "all", _workspacaSearch;
