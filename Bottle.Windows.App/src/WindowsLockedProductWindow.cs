/*
 * Builds the window's custom chrome from resource templates: a shell whose title bar holds the
 * navigation view, a compose button beside the search box, a settings button and an account button
 * with its flyout. Size, theme, activation and high-contrast events each re-run the same helpers,
 * which recolour the caption buttons, register the search row and header actions as click-through
 * regions, and set the minimum window size. The settings dialog borrows the shared "settings" page
 * for as long as it is open, then refreshes the workspace when it closes. The account flyout fills
 * in the identity and then the profile, using request counters and the runtime's command epoch so
 * that stale answers are dropped.
 */
using Bottle.Windows.Core.Api;
using Windows.Storage;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Bottle.Windows.App.Services;
using Bottle.Windows.App.ViewModels;
using Bottle.Windows.Core.State;
using Bottle.Windows.App.Views;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;

namespace Bottle.Windows.App;

/// <summary>
/// The launch window: conversation history, messages, search, and the account controls.
/// </summary>
public sealed partial class WindowsLockedProductWindow : Window
{
    /// <summary>
    /// Holds a short description of the caption state: either the applied theme and foreground
    /// colour, or the HResult of the native call that failed.
    /// </summary>
    private string _nativeCaptionStatus;
    /// <summary>
    /// Non-null only while the settings dialog is shown. It stops a second dialog from opening and
    /// tells the version refresh whether its text is still wanted.
    /// </summary>
    private ContentDialog _settingsDialog;

    /// <summary>
    /// One version line that is filled in asynchronously; its layout properties are set again each
    /// time the settings dialog opens.
    /// </summary>
    private readonly TextBlock _settingsVersions = new();
    private readonly WindowsLockedProductApiRuntime _runtime;
    private readonly WindowsDisclosureJournal _disclosureJournal = new();
    /// <summary>
    /// Sign-out callback, called with the window lifetime token after the account flyout hides.
    /// </summary>
    private readonly Func<CancellationToken, Task> _logout;
    private readonly Func<Task> _revoked;
    private readonly Func<Task> _refreshSession;
    /// <summary>
    /// Cancelled for the window's lifetime; profile reads, display-state reads and the version
    /// refresh all stop applying results once it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    // ---- native activity inbox ----
    private readonly ListView _activityConversations = new() { SelectionMode = ListViewSelectionMode.Single };
    private readonly ListView _activityItems = new();
    private readonly TextBlock _activityStatus = new() { FontWeight = FontWeights.SemiBold };
    private LockedRevisioned<LockedActivityConversation> _selectedActivityConversation;
    private readonly ComboBox
        _accounts = new() { DisplayMemberPath = "DisplayName" },
        _folders = new() { DisplayMemberPath = "FolderKey" };
    private readonly ListView
        _threads = new() { SelectionMode = ListViewSelectionMode.Single, DisplayMemberPath = "Subject" },
        _messages = new() { SelectionMode = ListViewSelectionMode.Single };
    private readonly TextBlock _disclosedContent = LockedMailPresentation.Create();
    private readonly ListView _attachments = new()
    {
        DisplayMemberPath = "FileName",
    };

    private readonly TextBlock _mailStatus = new() { FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _settingsStatus = new() { FontWeight = FontWeights.SemiBold };
    private readonly CheckBox
        _assignments = new() { Content = "Work assignments and reminders" },
        _deliveryFailures = new() { Content = "Message delivery problems" },
        _internalChat = new() { Content = "New internal conversation activity" },
        _mentions = new() { Content = "Mentions and replies to me" },
        _newCommunications = new() { Content = "All other new communications" };
    private readonly ListView
        _templates = new() { SelectionMode = ListViewSelectionMode.Single },
        _signatures = new() { SelectionMode = ListViewSelectionMode.Single };
    private LockedNotificationSettingsViewData _preferences;
    private bool _loaded;
    private int _activityEpoch;
    private int _mailEpoch;
    private bool _selectingNotification;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private bool _refreshRequested;


    /// <summary>
    /// Source of the templated elements and styles (shell, icons, dividers, avatars) that are
    /// looked up by key.
    /// </summary>
    private WindowsWorkspaceResources _workspaceResources;
    private string _currentCatalogCursor;
    private string _catalogRequestCursor;
    private string _catalogSnapshot;
    private string _activityScopeAccount;
    private readonly List<string> _catalogPrevious = [];
    private bool _catalogPreviousTrimmed;
    private bool _catalogPaging;
    private bool _catalogRestoring;
    private readonly List<CatalogRenderedPage> _catalogRenderedPages = [];
    private int? _catalogPageDirection;
    private double _catalogGestureOffset;
    private ScrollViewer _catalogScroll;
    private long _catalogRequest;
    private readonly DropDownButton _activityScope = new() { Width = 220, HorizontalAlignment = HorizontalAlignment.Stretch, Visibility = Visibility.Collapsed };
    private readonly Flyout _activityScopeChoices = new();
    private readonly StackPanel _activityScopeMenu = new();
    private Func<Task> _accountChoicesLoad;
    private Func<bool> _accountChoicesCurrent;
    private string _accountChoicesCursor;
    private long _activityScopeRequest;
    private LockedActivityConversation _activitySelection;
    private ConversationHistoryWindow _activityHistory = new();
    private bool _currentWindowHistory;
    private bool _activityPageGesture;
    private readonly Dictionary<string, System.Text.Json.JsonElement> _currentWindowBodies = new();
    private LockedActivityConversation _displayedActivityConversation;
    private ScrollViewer _activityScroll;
    private Button _activityJump;
    private Guid _activityNavigationToken;
    private bool _activityHistoryLoading;
    private bool _activityRestoring;
    private bool _followActivityLatest;
    private int _activityScrollDirection;
    private double _activityGestureOffset;
    private long _activityHistoryRetryAt;
    private LockedConversationVisit _mailVisit;
    private LockedRevisioned<LockedActivityConversation> _mailVisitProjection;
    private LockedOrganizationContext _mailVisitContext;
    private string _mailVisitThreadId;
    private ConversationOpeningClock _mailOpeningClock = new();
    private MessageVisibilityObservations _mailObservations = new((Func<string>?)null);
    private bool _mailVisitOpened, _mailVisitPositioned;
    private bool _mailObservationSubmitting, _refreshingMailSelection;
    private string _mailOpenKey;
    private MessageVisibilityObservations _observations = new((Func<string>?)null);
    private readonly Dictionary<ListViewItem, (string CommunicationId, bool Visible)> _observationRows = new();
    private Microsoft.UI.Dispatching.DispatcherQueueTimer _observationTimer;
    private string _observationGeneration;
    private bool _observationForeground, _observationSubmitting;
    private LockedConversationVisit _conversationVisit;
    private LockedOrganizationContext _visitContext;
    private ConversationOpeningClock _openingClock = new();
    private bool _visitOpened;
    private bool _visitPositioned;
    private bool _openingSubmitting;
    private string _visitOpenKey;
    private Grid _messageSurface;
    private Grid _messageListPane;
    private Grid _messageDetail;
    private FrameworkElement _messageDivider;
    private Button _messageBack;
    private FrameworkElement _messageEmpty;
    private FrameworkElement _messageHistoryNavigation;
    private ContentControl _workspacePage;
    private Grid _workspaceSurface;
    private Border _inlineCompose;
    private ScrollViewer _inlineComposeScroll;
    /// <summary>
    /// Set to true by the account flyout's Messages shortcut just before the message layout is
    /// recomputed, so the list pane is shown.
    /// </summary>
    private bool _messagesShowList = true;
    private readonly SemaphoreSlim _receivedMediaGate = new(1);
    /// <summary>
    /// Focused by Ctrl+F and F6; its size changes also recompute the caption click-through regions.
    /// </summary>
    private AutoSuggestBox _workspaceSearch;
    private readonly ListView _searchResults = new()
    {
        SelectionMode = ListViewSelectionMode.None,
        IsItemClickEnabled = true,
        MaxHeight = 320,
        MinWidth = 340,
    };
    private readonly TextBlock _searchStatus = new();
    /// <summary>
    /// While this flyout is open, F6 moves focus from element to element instead of returning to
    /// the search box.
    /// </summary>
    private Flyout _searchFlyout;
    private CancellationTokenSource _searchCancellation;
    private Func<bool> _searchCurrent;
    private long _searchRequest;
    private string _searchQuery, _searchCursor;
    private ulong? _searchSnapshot;
    private bool _searchPaging, _searchOpening, _searchOwnNavigation;
    private readonly HashSet<string> _searchCursors = [], _searchResultIds = [];
    private ConversationCacheLease _catalogReadAdmission, _catalogPaintAdmission;
    private ConversationCacheLease _messageReadAdmission, _messagePaintAdmission;
    private ConversationCacheLease _mailReadAdmission, _mailPaintAdmission;
    private ContentDialog _protectedDialog;
    private bool _protectedDialogLocalOnly;
    private string _activityOlderCursor;
    private string _activityNewerCursor;
    private string _activitySnapshot;
    private string _mailThreadCursor;
    private string _mailThreadSnapshot;
    private string _mailOlderCursor;
    private string _mailMessageSnapshot;
    private NavigationView _navigation;
    /// <summary>
    /// Pages by key; the "settings" entry is lent to the settings dialog and removed from it again
    /// when the dialog closes.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _pages = [];
    private LockedComposePane _composer;
    private LockedDirectoryPane _directory;
    private readonly TextBlock _workspaceStatus = new() { FontWeight = FontWeights.SemiBold };
    private bool _conversationActionBusy;
    /// <summary>
    /// Key of the current workspace page; the Messages shortcut in the account flyout selects
    /// "all".
    /// </summary>
    private string _workspacePageKey = "all";

    // ---- custom app window ----
    // One app-owned top container: the compose button beside the search field,
    // and right-side settings and account controls.
    private void BuildWindowChrome()
    {
        // The shell comes from the "BottleChrome" template, and its named parts are found with
        // FindName and cast to their expected types; the navigation view is placed in
        // NavigationHost.
        FrameworkElement shell = _workspaceResources.CreateElement<Grid>("BottleChrome");
        var host = (ContentControl)shell.FindName("NavigationHost");
        host.Content = _navigation;
        // The search box must exist by this point, because the accelerators and the SizeChanged
        // subscription below use _workspaceSearch directly.
        FrameworkElement search = BuildWorkspaceSearch();
        var titleBar = (TitleBar)shell.FindName("BottleTitleBar");
        // Ctrl+F anywhere in the shell moves focus to the search box, and the key is marked
        // handled so no other accelerator acts on it.
        KeyboardAccelerator find = new() { Key = VirtualKey.F, Modifiers = VirtualKeyModifiers.Control };
        find.Invoked += (_, __) => { _workspaceSearch.Focus(FocusState.Programmatic); __.Handled = true; };
        shell.KeyboardAccelerators.Add(find);
        // Registers two F6 accelerators, plain F6 going forward and Shift+F6 going backward; each
        // lambda captures its own copy of the loop variable.
        foreach (bool backwards in new[] { false, true })
        {
            KeyboardAccelerator traverse = new()
            {
                Key = VirtualKey.F6,
                Modifiers = backwards ? VirtualKeyModifiers.Shift : VirtualKeyModifiers.None,
            };
            traverse.Invoked += (_, args) =>
            {
                // With the search flyout open, F6 steps focus to the next or previous element so
                // the user can reach its results, instead of jumping back to the box.
                if (_searchFlyout?.IsOpen == true)
                {
                    FocusManager.TryMoveFocus(backwards
                        ? FocusNavigationDirection.Previous
                        : FocusNavigationDirection.Next);
                    args.Handled = true;
                    return;
                }
                // Focus is sent to the search box only when an automation peer exists for it;
                // otherwise the key stays unhandled and other handlers can take it.
                if (Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.FromElement(_workspaceSearch) != null)
                {
                    _workspaceSearch.Focus(FocusState.Keyboard);
                    args.Handled = true;
                }
            };
            shell.KeyboardAccelerators.Add(traverse);
        }
        var actions = (StackPanel)shell.FindName("HeaderActions");
        // One header style is shared by the compose, settings and account buttons so all three
        // look alike.
        Style HeaderButton = _workspaceResources.GetStyle("HeaderButtonStyle");

        // The compose button opens the composer in "sms" mode.
        Button compose = Action("New conversation", () => OpenComposerAsync("sms"), false, true);
        compose.Content = _workspaceResources.CreateElement<SymbolIcon>("HeaderComposeIcon");
        compose.Style = HeaderButton;
        AutomationProperties.SetName(compose, "New conversation");
        ToolTipService.SetToolTip(compose, "New conversation (Ctrl+N)");

        // The compose button sits in the auto-width column and the search box fills the star
        // column, so the search box takes whatever width is left.
        var searchRow = new Grid { ColumnSpacing = 6 };
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        searchRow.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(search, 1);
        searchRow.Children.Add(compose);
        searchRow.Children.Add(search);
        ((ContentControl)shell.FindName("SearchHost")).Content = searchRow;

        var settingsButton = new Button
        {
            Content = (UIElement)_workspaceResources.CreateElement<SymbolIcon>("HeaderSettingsIcon"),
            Style = HeaderButton,
        };
        AutomationProperties.SetName(settingsButton, "Settings");
        ToolTipService.SetToolTip(settingsButton, "Settings");
        // The handler is an async void lambda, so any exception from the dialog is caught here
        // rather than raised on the dispatcher.
        settingsButton.Click += async (_, __) => { try { await ShowSettingsAsync(); } catch { } };
        actions.Children.Add(settingsButton);
        actions.Children.Add(BuildAccountFlyout(HeaderButton));
        // Restores the saved appearance: "dark" and "light" force that theme, and any other value
        // or a missing one follows the system.
        string appearance = ApplicationData.Current.LocalSettings.Values["Bottle.Appearance"] as string;
        shell.RequestedTheme = appearance == "dark" ? ElementTheme.Dark : appearance == "light" ? ElementTheme.Light : ElementTheme.Default;

        // These locals are captured by the local functions below, so attachment state and the
        // accessibility subscription belong to this window instance.
        bool chromeAttached = false;
        object accessibility = null;
        // Every activation runs Reattach; the one-time setup inside it is guarded by
        // chromeAttached.
        Activated += Reattach;
        shell.ActualThemeChanged += (_, __) => SetCaptionButtonColors();
        // Any size change of the title bar, actions, search row or search box moves their screen
        // rectangles, so the click-through regions are computed again.
        titleBar.SizeChanged += (_, __) => ApplyCaptionAdjacency(shell);
        actions.SizeChanged += (_, __) => ApplyCaptionAdjacency(shell);
        searchRow.SizeChanged += (_, __) => ApplyCaptionAdjacency(shell);
        _workspaceSearch.SizeChanged += (_, __) => ApplyCaptionAdjacency(shell);
        // Closing the window removes the activation and high-contrast handlers.
        Closed += (_, __) => Detach();
        // The minimum size needs the XamlRoot's rasterization scale, which becomes available once
        // the shell is loaded; after that each resize applies it again.
        shell.Loaded += (_, __) => { ApplyCaptionAdjacency(shell); ApplyMinimumSize(); };
        shell.SizeChanged += (_, __) => { ApplyCaptionAdjacency(shell); ApplyMinimumSize(); };
        // Content is assigned last, because SetCaptionButtonColors and ApplyCaptionAdjacency both
        // read the shell back through Content or its XamlRoot.
        Content = shell;

        // The first activation extends the shell into the title bar; every activation then refreshes
        // the caption colours and the interactive regions beside the caption buttons.
        void Reattach(object sender, WindowActivatedEventArgs args)
        {
            try
            {
                // Content is extended into the title bar and the template's TitleBar is set as the
                // drag area only on the first activation.
                if (!chromeAttached)
                {
                    ExtendsContentIntoTitleBar = true;
                    SetTitleBar(titleBar);
                    chromeAttached = true;
                }
                // A single AccessibilitySettings instance is kept so that its HighContrastChanged
                // subscription stays alive and Detach can remove it.
                if (accessibility is null)
                {
                    var settings = new global::Windows.UI.ViewManagement.AccessibilitySettings();
                    settings.HighContrastChanged += OnHighContrastChanged;
                    accessibility = settings;
                }
            }
            catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException || exception.HResult == unchecked((int)0x80070490))
            {
                _nativeCaptionStatus = $"Native caption unavailable (0x{exception.HResult:X8})";
                return;
            }
            // Runs on every activation that succeeds, so colours and regions follow any change
            // made while the window was inactive.
            SetCaptionButtonColors();
            ApplyCaptionAdjacency(shell);
        }

        // High-contrast changes may arrive off the UI thread, so the colours are queued to the
        // dispatcher.
        void OnHighContrastChanged(global::Windows.UI.ViewManagement.AccessibilitySettings sender, object args) =>
            DispatcherQueue.TryEnqueue(SetCaptionButtonColors);

        // The accessibility settings outlive the window, so the handler is removed on close.
        void Detach()
        {
            // Clears accessibility so that a later Reattach would subscribe again instead of
            // keeping a handler that was removed.
            Activated -= Reattach;
            if (accessibility is global::Windows.UI.ViewManagement.AccessibilitySettings settings)
                settings.HighContrastChanged -= OnHighContrastChanged;
            accessibility = null;
        }
    }

    /// <summary>
    /// The caption buttons sit on the dark branded bar, so they are drawn light; in high contrast
    /// they take the title bar's system brushes and the contrast wordmark replaces the logo.
    /// Nothing is set before content extends into the title bar.
    /// </summary>
    private void SetCaptionButtonColors()
    {
        // Does nothing until the shell is the content and content extends into the title bar,
        // because the caption colours only take effect after that.
        if (Content is not FrameworkElement shell || !ExtendsContentIntoTitleBar) return;
        try
        {
            // A new AccessibilitySettings is read on each call to get the current high-contrast
            // state.
            bool high = new global::Windows.UI.ViewManagement.AccessibilitySettings().HighContrast;
            // Exactly one of the two wordmarks is visible: the contrast wordmark in high contrast
            // and the normal one otherwise.
            if (shell.FindName("BottleWordmark") is FrameworkElement wordmark)
                wordmark.Visibility = high ? Visibility.Collapsed : Visibility.Visible;
            if (shell.FindName("BottleContrastWordmark") is FrameworkElement contrastWordmark)
                contrastWordmark.Visibility = high ? Visibility.Visible : Visibility.Collapsed;
            var caption = AppWindow.TitleBar;
            var titleBar = shell.FindName("BottleTitleBar") as TitleBar;
            caption.PreferredTheme = high ? TitleBarTheme.UseDefaultAppMode : TitleBarTheme.Dark;
            // In high contrast the foreground comes from the title bar's Foreground when that is a
            // solid brush; in every other case it is white.
            var foreground = high && titleBar?.Foreground is SolidColorBrush foregroundBrush ? foregroundBrush.Color : Colors.White;
            caption.ButtonForegroundColor = caption.ButtonInactiveForegroundColor =
                caption.ButtonHoverForegroundColor = caption.ButtonPressedForegroundColor = foreground;
            // Hover and pressed backgrounds use the title bar's solid Background in high contrast,
            // and a fixed colour otherwise.
            var action = high && titleBar?.Background is SolidColorBrush actionBrush ? actionBrush.Color : global::Windows.UI.Color.FromArgb(0xFF, 0x17, 0x45, 0x2A);
            caption.ButtonHoverBackgroundColor = caption.ButtonPressedBackgroundColor = action;
            // The normal and inactive button backgrounds are transparent so the branded bar shows
            // behind the caption buttons.
            caption.ButtonBackgroundColor = caption.ButtonInactiveBackgroundColor = Colors.Transparent;
            _nativeCaptionStatus = $"{caption.PreferredTheme}; foreground {caption.ButtonForegroundColor}";
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException || exception.HResult == unchecked((int)0x80070490))
        {
            _nativeCaptionStatus = $"Native caption unavailable (0x{exception.HResult:X8})";
        }
    }

    /// <summary>
    /// Keeps the header actions clear of the caption buttons and registers the search row and the
    /// header actions as pass-through regions, so clicks on them are not taken as title-bar drags.
    /// RightInset is in physical pixels and margins in effective pixels, so it is divided by the
    /// scale.
    /// </summary>
    private void ApplyCaptionAdjacency(FrameworkElement shell)
    {
        // Regions are meaningless before the title bar is extended, and the scale cannot be read
        // without a XamlRoot.
        if (!ExtendsContentIntoTitleBar || shell.XamlRoot is null) return;
        try
        {
            var scale = shell.XamlRoot.RasterizationScale;
            var actions = (FrameworkElement)shell.FindName("HeaderActions");
            // Example: a RightInset of 138 physical pixels at scale 1.5 is 92 effective pixels, so
            // the right margin becomes 96.
            actions.Margin = new Thickness(8, 0, 4 + AppWindow.TitleBar.RightInset / scale, 0);
            var rects = new List<RectInt32>();
            // Only two regions are candidates: the search row hosted in SearchHost and the header
            // actions.
            foreach (var element in new[] { ((ContentControl)shell.FindName("SearchHost")).Content as FrameworkElement, actions })
            {
                // Collapsed or not yet measured elements get no zero-size region.
                if (element is null || element.ActualWidth <= 0 || element.ActualHeight <= 0) continue;
                // TransformToVisual(null) gives bounds relative to the window in effective pixels;
                // they are then multiplied by the scale to get the physical pixels the region API
                // expects.
                var bounds = element.TransformToVisual(null).TransformBounds(new global::Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));
                // The origin is floored and the size ceiled so the region covers the whole
                // element; for example, X 10.4 at scale 1.5 gives 15.6, which becomes 15.
                rects.Add(new RectInt32(
                    (int)Math.Floor(bounds.X * scale), (int)Math.Floor(bounds.Y * scale),
                    (int)Math.Ceiling(bounds.Width * scale), (int)Math.Ceiling(bounds.Height * scale)));
            }
            // Each call replaces the whole click-through set; when both elements are skipped, an
            // empty array is passed.
            InputNonClientPointerSource.GetForWindowId(AppWindow.Id)
                .SetRegionRects(NonClientRegionKind.Passthrough, rects.ToArray());
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException || exception.HResult == unchecked((int)0x80070490))
        {
            // Caption metrics are advisory; without them the header keeps its default padding.
        }
    }

    /// <summary>
    /// The window is not resized below 480 by 360 effective pixels, the smallest size at which the
    /// list, the thread and the header still fit; the presenter takes physical pixels.
    /// </summary>
    private void ApplyMinimumSize()
    {
        // Only an overlapped presenter has a minimum size, and the scale needs loaded content.
        if (AppWindow.Presenter is not OverlappedPresenter presenter || Content?.XamlRoot is not { } root) return;
        var scale = root.RasterizationScale;
        // Example: at scale 1.25 the minimum is 600 by 450 physical pixels.
        presenter.PreferredMinimumWidth = (int)Math.Ceiling(480 * scale);
        presenter.PreferredMinimumHeight = (int)Math.Ceiling(360 * scale);
    }

    /// <summary>
    /// The API version the service reported for this session, when it reported one.
    /// </summary>
    private string? EnvironmentVersion() => _runtime.BackendVersion;

    /// <summary>
    /// Fills the version line of the settings dialog from the build metadata and the API version;
    /// the text is left alone when the dialog closed meanwhile.
    /// </summary>
    private async Task RefreshSettingsVersionsAsync(CancellationToken token)
    {
        // Build metadata is read on the thread pool; the token can only stop the work before it
        // starts, in which case the await throws.
        ProductBuildDiagnostics build = await Task.Run(() => WindowsProductBuildMetadata.Read(), token);
        // After the await the code is back on the UI thread; if the dialog closed in the meantime,
        // the shared text block is left as it is.
        if (token.IsCancellationRequested || _settingsDialog is null) return;
        // Writes "unavailable" when the runtime has no backend version.
        _settingsVersions.Text = $"App {build.ProductVersion} · build {build.BuildNumber}\nAPI {_runtime.BackendVersion ?? "unavailable"}";
    }
    private async Task ShowSettingsAsync()
    {
        // Blocks a second settings dialog while one is open, such as from the header button and
        // the account flyout in turn.
        if (_settingsDialog != null)
        {
            return;
        }
        StackPanel Group(string Title, params FrameworkElement[] Children)
        {
            var Stack = new StackPanel { Spacing = 8 };
            Stack.Children.Add(new TextBlock { Text = Title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.Resources["CapabilityButtonBackground"] });
            foreach (FrameworkElement Child in Children)
            {
                Stack.Children.Add(Child);
            }
            return Stack;
        }
        // The dialog content is kept between 430 and 480 pixels wide and at most 578 tall; these
        // are also the reference sizes used for scaling.
        var Host = new Grid { MinWidth = 430, MaxWidth = 480, MaxHeight = 578 };
        // Each entry records an element with its base font size, width and height, so scaling
        // always starts from the original values.
        var scaled = new System.Collections.Generic.List<(FrameworkElement Element, double Size, double? Width, double? Height)>();
        double contentScale = 1;
        void ApplyContentScale()
        {
            // The scale is min(width/430, height/578) clamped to .65–1; for example, 344 by 578
            // gives 0.8, so a 54-pixel tile becomes 43.2 and a 26 font becomes 20.8, while 250
            // wide (0.58) is clamped to .65.
            double scale = Math.Max(.65, Math.Min(1, Math.Min(Host.ActualWidth / 430, Host.ActualHeight / 578)));
            // contentScale starts at 1, so at full size no element is rewritten; changes are
            // applied only when the scale actually moves.
            if (scale == contentScale) { return; }
            contentScale = scale;
            foreach (var item in scaled)
            {
                // A null base width or height becomes NaN, which lets the element size itself
                // automatically.
                item.Element.Width = item.Width is double w ? w * scale : double.NaN;
                item.Element.Height = item.Height is double h ? h * scale : double.NaN;
                // Only text blocks get a scaled font size; entries stored with size 0 are
                // containers, which only have their width and height scaled.
                if (item.Element is TextBlock text) { text.FontSize = item.Size * scale; }
            }
        }
        Host.SizeChanged += (_, __) => ApplyContentScale();
        var Stack = new StackPanel { Spacing = 13 };
        Host.Children.Add(Stack);
        TextBlock Tile(FluentIconGlyph Glyph, FluentIconStyle Style = FluentIconStyle.Regular)
        {
            // The glyph is a single character from the icon font; the filled style uses a font
            // family list with a fallback, and the tile is not hit-testable so clicks reach the
            // button around it.
            var Icon = new TextBlock { Text = ((char)Glyph).ToString(), FontSize = 26, Width = 54, Height = 54, MinHeight = 54, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, FontFamily = new FontFamily(Style == FluentIconStyle.Filled ? "Segoe Fluent Icons,Segoe MDL2 Assets" : "Segoe MDL2 Assets"), Foreground = (Brush)Application.Current.Resources["CapabilityButtonBackground"], IsHitTestVisible = false };
            scaled.Add((Icon, 26, 54, 54));
            return Icon;
        }
        var TileBorder = new Border { Width = 70, Height = 70, CornerRadius = new CornerRadius(35), Background = (Brush)Application.Current.Resources["BackgroundTertiaryBrush"], Child = Tile(FluentIconGlyph.CategorySettings) };
        scaled.Add((TileBorder, 0, 70, 70));
        var Header = new TextBlock { Text = "Bottle", FontSize = 20, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
        scaled.Add((Header, 20, null, null));
        // The version comes from the assembly's informational version attribute when it is
        // present, with a fixed fallback; the API line is added only when the backend reported a
        // version.
        var Version = new TextBlock { Text = "Version " + (typeof(WindowsLockedProductWindow).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false).OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "2.6.0") + " (Windows)\nBuild 2633" + (EnvironmentVersion() is string Versions ? "\nAPI " + Versions : ""), FontSize = 13, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Opacity = .7 };
        scaled.Add((Version, 13, null, null));
        // Builds an external hyperlink whose accessible name ends in ", link" and whose help text
        // says it opens in the browser.
        Hyperlink ExtHyperlink(string Link, string Label) { Hyperlink Result = new() { NavigateUri = new Uri(Link) }; Result.Inlines.Add(new Run { Text = Label }); AutomationProperties.SetHelpText(Result, "Opens in your browser"); AutomationProperties.SetName(Result, Label + ", link"); return Result; }
        var Buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        // Each button wraps an icon tile and takes its tooltip and automation name from the pair.
        foreach (var (Glyph, Name) in new[] { (FluentIconGlyph.Globe, "Website"), (FluentIconGlyph.Star, "GitHub"), (FluentIconGlyph.GitHub, "GitHub"), (FluentIconGlyph.Service, "Admin"), (FluentIconGlyph.Mail, "Support") })
        {
            var Button = new Button { Content = Tile(Glyph), Width = 70, Height = 70, Padding = new Thickness(), Background = null, BorderBrush = null };
            scaled.Add((Button, 0, 70, 70));
            ToolTipService.SetToolTip(Button, Name);
            AutomationProperties.SetName(Button, Name);
            AutomationProperties.SetHelpText(Button, "Opens in your browser");
            Buttons.Children.Add(Button);
        }
        var Documents = new TextBlock { TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
        Documents.Inlines.Add(new Run { Text = "Documents: " });
        Documents.Inlines.Add(ExtHyperlink("https://vendor.example/terms/", "Terms"));
        Documents.Inlines.Add(new Run { Text = ", " });
        Documents.Inlines.Add(ExtHyperlink("https://vendor.example/cookies/", "Usage Policy"));
        Documents.Inlines.Add(new Run { Text = ", and " });
        Documents.Inlines.Add(ExtHyperlink("https://vendor.example/privacy/", "Privacy Policy"));
        scaled.Add((Documents, 13, null, null));
        Buttons.BorderThickness = new Thickness(0); Buttons.BorderBrush = null;
        // Two tiles are stacked in one grid cell, the filled glyph under the regular one, and the
        // pair is placed first in the button row.
        var Header2 = new Grid(); Header2.Children.Add(Tile(FluentIconGlyph.CategorySettings, FluentIconStyle.Filled)); Header2.Children.Add(Tile(FluentIconGlyph.Settings));
        Buttons.Children.Insert(0, Header2);
        Stack.Children.Add(TileBorder);
        Stack.Children.Add(Header);
        Stack.Children.Add(Version);
        Stack.Children.Add(Buttons);
        Stack.Children.Add(Documents);
        _settingsVersions.Width = 400;
        _settingsVersions.HorizontalAlignment = HorizontalAlignment.Center;
        _settingsVersions.TextAlignment = TextAlignment.Center;
        _settingsVersions.TextWrapping = TextWrapping.Wrap;
        _settingsVersions.Opacity = .68;
        // The settings page (notification preferences, sign out and the version line) is one
        // shared element: it is this dialog's last part and is detached again when it closes.
        FrameworkElement settingsPage = _pages["settings"];
        // An element can have only one parent, so the shared page is added here and must be
        // removed again before the dialog can be opened another time.
        Stack.Children.Add(settingsPage);
        ContentDialog Dialog = new()
        {
            Title = "Settings",
            Content = Host,
            CloseButtonText = "Done",
            XamlRoot = Content.XamlRoot,
        };
        // Set before showing, so the reentry guard and the version refresh both see the open
        // dialog.
        _settingsDialog = Dialog;
        ScrollViewer.SetVerticalScrollBarVisibility(Host, ScrollBarVisibility.Hidden);
        AutomationProperties.SetName(Host, "Settings");
        // Fire and forget; the result is written only while _settingsDialog is still set.
        _ = RefreshSettingsVersionsAsync(_lifetime.Token);

        // The finally block runs even if ShowAsync throws: the page is detached and the guard
        // cleared before the workspace is refreshed.
        try { await Dialog.ShowAsync(); }
        finally { Stack.Children.Remove(settingsPage); _settingsDialog = null; await RefreshWorkspaceAsync(); }
    }

    /// <summary>Builds the matching action flyout attached to the account button.</summary>
    private Button BuildAccountFlyout(Style style)
    {
        // Two avatars come from the same template, one on the button and a 40-pixel one in the
        // flyout header; every update below sets both.
        PersonPicture avatar = _workspaceResources.CreateElement<PersonPicture>("HeaderAccountPicture");
        PersonPicture headerAvatar = _workspaceResources.CreateElement<PersonPicture>("HeaderAccountPicture");
        headerAvatar.Width = headerAvatar.Height = 40;
        Button button = new() { Content = avatar, Style = style };
        AutomationProperties.SetName(button, "Account and status");
        ToolTipService.SetToolTip(button, "Account and status");
        var accountName = new TextBlock { Text = "Your account", FontSize = 16, FontWeight = FontWeights.SemiBold };
        var accountEmail = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 220, FontSize = 12 };
        var accountLabels = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        accountLabels.Children.Add(accountName);
        accountLabels.Children.Add(accountEmail);
        var accountHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Padding = new Thickness(16), Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 33, 121, 61)) };
        accountHeader.Children.Add(headerAvatar);
        accountHeader.Children.Add(accountLabels);
        accountName.Foreground = accountEmail.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        var content = new StackPanel { Width = 300 };
        content.Children.Add(accountHeader);
        var body = new StackPanel { Spacing = 10, Padding = new Thickness(16) };
        content.Children.Add(body);
        // A presenter style with zero padding lets the coloured header reach the edges of the
        // flyout.
        var presenter = new Style(typeof(FlyoutPresenter));
        presenter.Setters.Add(new Setter(Control.PaddingProperty, new Thickness()));
        Flyout flyout = new() { Content = content, FlyoutPresenterStyle = presenter };
        button.Flyout = flyout;

        // Each menu item runs its action asynchronously and swallows any exception, because the
        // click handler is async void.
        void AddItem(string text, Func<Task> run)
        {
            Button item = new() { Content = text, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            item.Click += async (_, __) => { try { await run(); } catch { } };
            body.Children.Add(item);
        }
        AddItem("Profile", PresentProfileAsync);
        var workspaceShortcut = new Button { Content = "Messages", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        // The Messages shortcut clears the busy flag, hides the flyout, selects the "all" page,
        // shows the list pane and reloads the conversation list without waiting; errors are
        // handled inside restoreCatalogAsync.
        workspaceShortcut.Click += (_, __) => { _conversationActionBusy = false; flyout.Hide(); SelectPage("all"); _messagesShowList = true; UpdateMessageLayout(); _ = restoreCatalogAsync(); };
        body.Children.Add(workspaceShortcut);
        AddItem("Settings", ShowSettingsAsync);
        AddItem("Support", ShowSupportAsync);
        body.Children.Add(_workspaceResources.CreateElement<Border>("AccountDivider"));
        body.Children.Add(new TextBlock { Text = "APPEARANCE", FontSize = 11, Opacity = .7 });
        var themes = new RadioButtons
        {
            Header = "Theme",
            MaxColumns = 3,
        };
        foreach (string value in new[] { "System", "Light", "Dark" })
        {
            themes.Items.Add(value);
        }
        string savedTheme = ApplicationData.Current.LocalSettings.Values["Bottle.Appearance"] as string;
        // Maps the saved value to an index: "light" is 1, "dark" is 2, and anything else,
        // including a missing value, is 0 (System).
        themes.SelectedIndex = savedTheme == "light" ? 1 : savedTheme == "dark" ? 2 : 0;
        themes.SelectionChanged += (_, __) =>
        {
            // Index 0, or no selection, saves "system", which gives the shell the default theme.
            string value = themes.SelectedIndex == 1 ? "light" : themes.SelectedIndex == 2 ? "dark" : "system";
            ApplicationData.Current.LocalSettings.Values["Bottle.Appearance"] = value;
            if (Content is FrameworkElement shell)
            {
                shell.RequestedTheme = value == "dark" ? ElementTheme.Dark
                    : value == "light" ? ElementTheme.Light
                    : ElementTheme.Default;
            }
        };
        body.Children.Add(themes);
        body.Children.Add(_workspaceResources.CreateElement<Border>("AccountDivider"));
        // The flyout is hidden before sign-out starts so it does not stay open over whatever comes
        // next.
        AddItem("Sign out", async () => { flyout.Hide(); await _logout(_lifetime.Token); });
        int request = 0;
        flyout.Opened += async (_, __) =>
        {
            // Each opening takes a new number, and only the latest one applies the identity; for
            // example, if two openings overlap they get 1 and 2, and the reply for 1 does not show
            // its identity.
            int current = Interlocked.Increment(ref request);
            try
            {
                LockedCurrentDisplayState state = await _runtime.CurrentDisplayStateAsync(_lifetime.Token);
                // The identity is applied only for the latest opening, a valid session and a known
                // identity; any other outcome, including an exception, falls through and resets
                // the labels to the placeholder.
                if (current == request && state.RecoveryState == LockedStartupRecoveryState.ValidSession && state.Identity != null)
                {
                    // Both avatars first show the default person for the name and account id,
                    // before the profile read brings in a picture.
                    BottleLogoView.ApplyDefaultPerson(avatar, state.Identity.Name, state.Identity.ProductAccountId, ImageElementReporting.WindowsAccountAvatar, true);
                    BottleLogoView.ApplyDefaultPerson(headerAvatar, state.Identity.Name, state.Identity.ProductAccountId, ImageElementReporting.WindowsAccountAvatar, true);
                    accountName.Text = string.IsNullOrWhiteSpace(state.Identity.Name) ? "Your account" : state.Identity.Name;
                    accountEmail.Text = state.Identity.Email;
                    // The profile read then puts the account's avatar picture back.
                    await RefreshProfile();
                    return;
                }
            }
            catch { }
            accountName.Text = "Your account";
            accountEmail.Text = string.Empty;
        };
        // Each activation starts settling the retained protected rollout without waiting for it to
        // finish.
        Activated += (_, __) => _ = _runtime.SettleRetainedProtectedRolloutAsync(_lifetime.Token);
        // Restores the conversation list of the current scope, from the protected cache first.
        async Task restoreCatalogAsync()
        {
            // Reset is true, so the list is reloaded for the current scope from its start.
            try { await LoadCurrentCatalogAsync(null, reset: true); }
            catch (Exception error) { await HandleWorkspaceErrorAsync(error, WorkspaceFailureStage.CatalogPaging); }
        }
        async Task RefreshProfile()
        {
            // A newer call raises _profileRequest; together with the captured command epoch, this
            // lets any in-flight read find out it is stale.
            long request = ++_profileRequest;
            if (!_runtime.CanReadCurrentWindows || _lifetime.IsCancellationRequested) return;
            var admission = _runtime.CaptureCurrentCommandEpoch();
            try
            {
                var account = await _runtime.Profile.ReadAsync(_runtime.Context,_lifetime.Token);
                // Checked after each await: a newer refresh, a changed command epoch or a
                // cancelled lifetime stops the method before it touches the UI.
                if(request!=_profileRequest||!_runtime.IsCurrentCommandEpoch(admission)||_lifetime.IsCancellationRequested)return;
                accountName.Text = account.Value.User.DisplayName;
                accountEmail.Text = account.Value.EmailAddress;
                avatar.DisplayName=headerAvatar.DisplayName=account.Value.User.DisplayName;
                // The picture is cleared, so the avatars show the display name until an image is
                // loaded, or keep showing it when there is no avatar id.
                avatar.ProfilePicture=headerAvatar.ProfilePicture=null;

                var avatarId=account.Value.User.AvatarId;
                if(avatarId!=null)
                {
                    byte[] bytes=await _runtime.Profile.ReadAvatarAsync(_runtime.Context,avatarId,_lifetime.Token);
                    if(request!=_profileRequest||!_runtime.IsCurrentCommandEpoch(admission)||_lifetime.IsCancellationRequested)return;
                    // The avatar bytes are copied into an in-memory stream; DetachStream keeps
                    // disposing the writer from closing that stream.
                    using var stream=new InMemoryRandomAccessStream();
                    using(var writer=new DataWriter(stream))
                    {
                        writer.WriteBytes(bytes);
                        await writer.StoreAsync();
                        writer.DetachStream();
                    }
                    // Writing leaves the position at the end, so it is moved back to 0 before
                    // decoding; the image is decoded at 128 pixels wide.
                    stream.Seek(0); var image=new BitmapImage{ DecodePixelWidth=128 }; await image.SetSourceAsync(stream);
                    // Checked a third time because decoding awaited, and another refresh or an
                    // epoch change may have come in meanwhile.
                    if(request==_profileRequest&&_runtime.IsCurrentCommandEpoch(admission)&&!_lifetime.IsCancellationRequested)
                        avatar.ProfilePicture=headerAvatar.ProfilePicture=image;
                }
            }
            catch(OperationCanceledException){}
            catch(Exception){}
        }

        // Makes a click handler that hides the flyout first, then runs the action and passes any
        // failure to HandleWorkspaceErrorAsync.
        RoutedEventHandler FlyoutCommand(Func<Task> action)=>async (sender,e)=>
        {
            flyout.Hide();
            try{await action();}
            catch(Exception ex){await HandleWorkspaceErrorAsync(ex);}
        };
        return button;
    }
}
