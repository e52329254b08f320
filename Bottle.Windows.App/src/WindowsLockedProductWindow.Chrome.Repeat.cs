// Repeats the window chrome (BuildWindowChrome) and the account flyout (BuildAccountFlyout) of WindowsLockedProductWindow.cs, which are the built copies.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bottle.Windows.Core.Api;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.ViewManagement;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window
{
/// <summary>
/// Turns a window shell into a custom title bar with keyboard shortcuts, contrast-aware caption
/// buttons and first placement on screen, and builds the account and settings flyout.
/// AttachShellChrome registers Ctrl+F, F6 and Shift+F6 pane cycling, and Ctrl+Shift+N, then sends
/// theme, size, activation and high-contrast events through the dispatcher queue to Apply, which
/// attaches the title bar once and then refreshes caption colours and drag passthrough regions. Its
/// locals accessibility and chromeAttached are shared by the nested functions and gate what each
/// may do. CreateSettingsFlyout builds theme, navigation and sign-out rows and loads the profile
/// picture under a request counter, so only the newest load may assign it. OnSettings routes any
/// failure of ShowSettingsAsync to HandleWorkspaceErrorAsync.
/// </summary>
void AttachShellChrome(Grid shell, TitleBar titleBar, StackPanel actions, Button compose)
{
    // Stays null until shell.Loaded creates it, so contrast checks made before then read as not
    // high contrast.
    AccessibilitySettings? accessibility = null;
    // Set once by the first Apply that finds a XamlRoot; until then, every caption and region
    // update returns early.
    var chromeAttached = false;

    var search = new KeyboardAccelerator { Key = VirtualKey.F, Modifiers = VirtualKeyModifiers.Control };
    search.Invoked += (_, args) => { args.Handled = true; _workspaceSearch.Focus(FocusState.Programmatic); };
    Content.KeyboardAccelerators.Add(search);

    foreach (var backwards in new[] { false, true })
    {
        // Two accelerators are made: F6 cycles forward and Shift+F6 cycles backward through the
        // same pane list.
        var cycle = new KeyboardAccelerator { Key = VirtualKey.F6, Modifiers = backwards ? VirtualKeyModifiers.Shift : VirtualKeyModifiers.None };
        cycle.Invoked += (_, args) =>
        {
            // With no XamlRoot or an open protected dialog, the key is left unhandled, so focus
            // cannot jump out from under a dialog.
            if (shell.XamlRoot is null || _protectedDialog is not null) return;
            // The list is rebuilt on every press, so it follows the current page; the search box
            // inside the title bar always comes first.
            var panes = new List<(DependencyObject Epoch, Control Control)> { (titleBar, _workspaceSearch) };
            if (_workspacePageKey == "all")
            {
                panes.Add((_activityConversations, _activityConversations));
                // The message items pane joins only while the detail is visible and has at least
                // one item.
                if (_messageDetail.Visibility == Visibility.Visible && _activityItems.Items.Count > 0) panes.Add((_activityItems, _activityItems));
            }
            else if (FocusManager.FindFirstFocusableElement(_pages[_workspacePageKey]) is Control workspace)
            {
                panes.Add((_pages[_workspacePageKey], workspace));
            }

            var focused = FocusManager.GetFocusedElement(shell.XamlRoot) as DependencyObject;
            // Finds the first pane for which InSameVisualEpoch reports the focused element; the
            // result is -1 when focus is in none of them.
            var index = panes.FindIndex(pane => InSameVisualEpoch(focused, pane.Epoch));
            for (var step = 1; step <= panes.Count; step++)
            {
                // With three panes and index 1, forward tries 2, then 0, then 1, and backward
                // tries 0, then 2, then 1; adding panes.Count keeps the modulo from going
                // negative. With index -1, panes are tried from 0 upward in either direction.
                var next = index < 0 ? step - 1 : (index + (backwards ? -step : step) + panes.Count) % panes.Count;
                // A pane that refuses focus is skipped; if none accepts it, the key stays
                // unhandled.
                if (panes[next].Control.Focus(FocusState.Programmatic)) { args.Handled = true; return; }
            }
        };
        Content.KeyboardAccelerators.Add(cycle);
    }

    void AddShortcut(VirtualKey key, VirtualKeyModifiers modifiers, Func<Task> action)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += async (_, args) =>
        {
            // Same guard as F6, but Handled is set before the await so the key is not routed on
            // while the action runs.
            if (shell.XamlRoot is null || _protectedDialog is not null) return;
            args.Handled = true;
            await action();
        };
        Content.KeyboardAccelerators.Add(accelerator);
    }
    AddShortcut(VirtualKey.N, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => OpenComposerAsync("sms"));

    void ApplyContrastMarks()
    {
        // The shell is expected to hold elements named BottleWordmark and BottleContrastWordmark,
        // and exactly one of them is shown.
        var high = accessibility?.HighContrast == true;
        ((FrameworkElement)shell.FindName("BottleWordmark")).Visibility = high ? Visibility.Collapsed : Visibility.Visible;
        ((FrameworkElement)shell.FindName("BottleContrastWordmark")).Visibility = high ? Visibility.Visible : Visibility.Collapsed;

        // The wordmark switch works before the title bar is attached, but caption colours are only
        // set once it is.
        if (!chromeAttached)
        {
            return;
        }

        AppWindow.TitleBar.PreferredTheme = high ? TitleBarTheme.UseDefaultAppMode : TitleBarTheme.Dark;
        // In high contrast, the caption glyphs take the title bar's solid foreground colour; if
        // that brush is not solid, or contrast is off, they stay white.
        var captionForeground = high && titleBar.Foreground is SolidColorBrush captionForegroundBrush ? captionForegroundBrush.Color : Colors.White;
        AppWindow.TitleBar.ButtonForegroundColor = captionForeground;
        AppWindow.TitleBar.ButtonInactiveForegroundColor = captionForeground;
        AppWindow.TitleBar.ButtonHoverForegroundColor = captionForeground;
        AppWindow.TitleBar.ButtonPressedForegroundColor = captionForeground;
        // Hover and pressed backgrounds follow the title bar's solid background in high contrast,
        // and otherwise use a fixed ARGB colour.
        var captionAction = high && titleBar.Background is SolidColorBrush captionActionBrush ? captionActionBrush.Color : global::Windows.UI.Color.FromArgb(0xFF, 0x17, 0x45, 0x2A);
        AppWindow.TitleBar.ButtonHoverBackgroundColor = captionAction;
        AppWindow.TitleBar.ButtonPressedBackgroundColor = captionAction;
        AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
    }

    void ApplyCaptionInsets()
    {
        if (!chromeAttached || shell.XamlRoot is null)
        {
            return;
        }

        var scale = shell.XamlRoot.RasterizationScale;
        // RightInset is in physical pixels, so it is divided by the scale to get layout units; for
        // example, 276 at scale 1.5 gives a right margin of 4 + 184 = 188.
        actions.Margin = new Thickness(8, 0, 4 + AppWindow.TitleBar.RightInset / scale, 0);
    }

    void ApplyCaptionActionRegions()
    {
        if (!chromeAttached || shell.XamlRoot is null)
        {
            return;
        }

        var scale = shell.XamlRoot.RasterizationScale;
        var rects = new List<RectInt32>();
        // These controls must stay clickable inside the drag area, so each becomes a passthrough
        // rectangle.
        foreach (var element in new FrameworkElement[] { compose, _workspaceSearch, actions })
        {
            // Collapsed or not-yet-measured elements are skipped, so no empty rectangle is sent.
            if (element.ActualWidth <= 0 || element.ActualHeight <= 0)
            {
                continue;
            }

            var bounds = element.TransformToVisual(null).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            // Origins are floored and sizes ceiled so the rectangle covers the whole control; at
            // scale 1.5, an X of 10.4 becomes 15 and a width of 100.3 becomes 151.
            rects.Add(new RectInt32(
                (int)Math.Floor(bounds.X * scale), (int)Math.Floor(bounds.Y * scale),
                (int)Math.Ceiling(bounds.Width * scale), (int)Math.Ceiling(bounds.Height * scale)));
        }

        // Each call sends the complete passthrough set, so it must always list every live control
        // at once.
        InputNonClientPointerSource.GetForWindowId(AppWindow.Id)
            .SetRegionRects(NonClientRegionKind.Passthrough, rects.ToArray());
    }

    void Apply()
    {
        try
        {
            if (shell.XamlRoot is null)
            {
                return;
            }

            if (!chromeAttached)
            {
                // These first-time steps run in order: extend the content, hand over the title
                // bar, then mark chrome as attached so the later caption calls stop returning
                // early.
                ExtendsContentIntoTitleBar = true;
                SetTitleBar(titleBar);
                chromeAttached = true;
                ApplyCaptionInsets();
            }

            ApplyContrastMarks();
            ApplyCaptionActionRegions();
            // Records the caption theme and glyph colour that were applied, or, on failure, the
            // HResult of the caught exception.
            _nativeCaptionStatus = $"{AppWindow.TitleBar.PreferredTheme}; foreground {AppWindow.TitleBar.ButtonForegroundColor}";
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException || exception.HResult == unchecked((int)0x80070490))
        {
            _nativeCaptionStatus = $"Native caption unavailable (0x{exception.HResult:X8})";
        }
    }

    // Contrast changes are queued back onto the window's dispatcher before Apply runs.
    void OnHighContrastChanged(AccessibilitySettings sender, object args) => DispatcherQueue.TryEnqueue(Apply);

    // Each of these events can change colours or control bounds, so each one queues a full Apply
    // rather than a partial update.
    Activated += (_, _) => DispatcherQueue.TryEnqueue(Apply);
    shell.ActualThemeChanged += (_, _) => DispatcherQueue.TryEnqueue(Apply);
    compose.SizeChanged += (_, _) => DispatcherQueue.TryEnqueue(Apply);
    _workspaceSearch.SizeChanged += (_, _) => DispatcherQueue.TryEnqueue(Apply);
    actions.SizeChanged += (_, _) => DispatcherQueue.TryEnqueue(Apply);
    titleBar.SizeChanged += (_, _) => DispatcherQueue.TryEnqueue(Apply);
    Closed += (_, _) =>
    {
        // Unsubscribing on close keeps the settings object from calling Apply on a closed window.
        if (accessibility is not null)
        {
            accessibility.HighContrastChanged -= OnHighContrastChanged;
        }
    };
    shell.Loaded += (_, _) =>
    {
        // The first Apply attaches the title bar, which the tall-height option below needs.
        Apply();
        try
        {
            if (chromeAttached)
            {
                AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
            }
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException || exception.HResult == unchecked((int)0x80070490))
        {
            // Older supported hosts may expose fewer customization methods; defaults remain functional.
        }

        try
        {
            // If creating AccessibilitySettings fails with the filtered exceptions, accessibility
            // stays null and contrast is treated as off.
            accessibility = new AccessibilitySettings();
            accessibility.HighContrastChanged += OnHighContrastChanged;
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException || exception.HResult == unchecked((int)0x80070490))
        {
            // Older supported hosts may expose fewer customization methods; defaults remain functional.
        }

        // Applied again so that colours reflect the contrast state just read.
        Apply();
        try
        {
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest);
            if (area is not null)
            {
                var work = area.WorkArea;
                // The size is the work area minus 80, clamped to 480–1200 by 360–820; a 1920×1040
                // area gives 1200×820, placed 360 and 110 in from the area's origin.
                var width = Math.Min(1200, Math.Max(480, work.Width - 80));
                var height = Math.Min(820, Math.Max(360, work.Height - 80));
                // Max(0, …) keeps the origin inside the area; an area narrower than 480 still gets
                // a 480-wide window, anchored at its left edge.
                AppWindow.MoveAndResize(new RectInt32(work.X + Math.Max(0, (work.Width - width) / 2), work.Y + Math.Max(0, (work.Height - height) / 2), width, height));
            }
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException || exception.HResult == unchecked((int)0x80070490))
        {
            // Default placement remains acceptable when work area APIs are unavailable.
        }
    };
    shell.SizeChanged += (_, _) =>
    {
        try
        {
            ApplyCaptionInsets();
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException || exception.HResult == unchecked((int)0x80070490))
        {
            // Native caption metrics are advisory; unavailable values retain the low-height header padding.
        }

        ((FrameworkElement)_workspaceSearch).MinWidth = shell.ActualWidth < 680 ? 120 : 180;
        ((FrameworkElement)shell.FindName("BottleWordmark")).Width = shell.ActualWidth < 680 ? 90 : 132;
        ((TextBlock)shell.FindName("BottleContrastWordmark")).FontSize = shell.ActualWidth < 680 ? 20 : 24;
        ((FrameworkElement)titleBar.LeftHeader).Width = shell.ActualWidth < 680 ? 96 : 140;
    };
}

Flyout CreateSettingsFlyout(PersonPicture headerAvatar)
{
    // Each profile load takes the next value; a load whose value is no longer current stops
    // assigning anything.
    var request = 0;
    var flyout = new Flyout();
    var body = new StackPanel { Spacing = 12, MinWidth = 284, Padding = new Thickness(16) };
    body.Children.Add(new TextBlock { Text = "Bottle", Style = (Style)Application.Current.Resources["Bottle.Type.Title"] });
    var accountLabel = new TextBlock { Text = "Account", Style = (Style)Application.Current.Resources["Bottle.Type.Label"] };
    body.Children.Add(accountLabel);
    var identity = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
    var avatar = new PersonPicture { Width = 44, Height = 44 };
    var name = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, Style = (Style)Application.Current.Resources["Bottle.Type.Emphasis"] };
    var email = new TextBlock { FontSize = 13, Style = (Style)Application.Current.Resources["Bottle.Type.Caption"] };
    identity.Children.Add(avatar);
    identity.Children.Add(new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { name, email } });
    body.Children.Add(identity);
    var appearanceLabel = new TextBlock { Text = "Appearance", Style = (Style)Application.Current.Resources["Bottle.Type.Label"] };
    body.Children.Add(appearanceLabel);
    var themes = new RadioButtons { MinWidth = 220 };
    AutomationProperties.SetName(themes, "Appearance");
    themes.Items.Add("System");
    themes.Items.Add("Light");
    themes.Items.Add("Dark");
    // Only "light" and "dark" pick a theme; a missing value, "system" or any other value selects
    // System.
    var saved = ApplicationData.Current.LocalSettings.Values.TryGetValue("Bottle.Appearance", out var value) ? value as string : null;
    themes.SelectedIndex = saved switch { "light" => 1, "dark" => 2, _ => 0 };
    themes.SelectionChanged += (_, _) =>
    {
        var index = themes.SelectedIndex;
        // An index below zero means nothing is selected, so the theme and the stored value are
        // left unchanged.
        if (index < 0)
        {
            return;
        }

        if (Content is FrameworkElement root)
        {
            root.RequestedTheme = index switch { 1 => ElementTheme.Light, 2 => ElementTheme.Dark, _ => ElementTheme.Default };
        }
        ApplicationData.Current.LocalSettings.Values["Bottle.Appearance"] = index switch { 1 => "light", 2 => "dark", _ => "system" };
    };
    body.Children.Add(themes);
    // The label names the page the button switches to; Opening refreshes it because the page can
    // change while the flyout is closed.
    var workspaceShortcut = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Content = _workspacePageKey == "people" ? "Messages" : "Contacts" };
    workspaceShortcut.Click += (_, _) => { flyout.Hide(); SelectPage(_workspacePageKey == "people" ? "all" : "people"); };
    body.Children.Add(new TextBlock { Text = "Workspace", Style = (Style)Application.Current.Resources["Bottle.Type.Label"] });
    body.Children.Add(workspaceShortcut);
    flyout.Opening += (_, _) => workspaceShortcut.Content = _workspacePageKey == "people" ? "Messages" : "Contacts";
    void Action(string label, Func<Task> action)
    {
        var row = new Button { Content = label };
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.HorizontalContentAlignment = HorizontalAlignment.Left;
        // The flyout is hidden before the action is awaited, so a dialog opened by the action does
        // not sit under it.
        row.Click += async (_, _) => { flyout.Hide(); await action(); };
        body.Children.Add(row);
    }
    Action("Preferences", async () => { await ShowReadPersonPreferencesAsync(); });
    Action("Contact canon", async () => { await ShowReadCommunicationChannelsAsync(); });
    Action("Security", async () => { await ShowReadWorkspaceSecurityAsync(); });
    Action("Providers", async () => { await ShowReadProviderTrustAsync(); });
    Action("Delivery", async () => { await ShowReadInteractionComplianceAsync(); });
    // After these three pages load, focus moves to Page.
    Action("Audit", async () => { await ShowReadAuditPageAsync(); Page.Focus(FocusState.Programmatic); });
    Action("Lifecycle", async () => { await ShowReadDataLifecyclePageAsync(); Page.Focus(FocusState.Programmatic); });
    Action("Policies", async () => { await ShowReadPoliciesPageAsync(); Page.Focus(FocusState.Programmatic); });
    Action("Sign out", async () => await _logout(_lifetime.Token));
    flyout.Content = body;

    async Task LoadProfileAsync()
    {
        var current = ++request;
        var admission = _runtime.BeginCommand();
        // A load stays current only while no newer load has started, the runtime still accepts the
        // command epoch taken at its start, and the window lifetime has not been cancelled.
        bool IsCurrent() => current == request && _runtime.IsCurrentCommandEpoch(admission) && !_lifetime.IsCancellationRequested;
        var user = _runtime.GetCurrentSession();
        // Name and email come from the session straight away; a missing or empty access token then
        // ends the load with the default avatar.
        name.Text = user.DisplayName;
        email.Text = user.Email;
        avatar.DisplayName = user.DisplayName;
        var signedIn = _runtime.GetSignedInUserDetails();
        if (signedIn.AccessToken is not { Length: > 0 } accessToken)
        {
            return;
        }

        InMemoryRandomAccessStream? image = null;
        DataWriter? writer = null;
        try
        {
            var profile = await new LockedApiClient().GetCurrentUserProfileAsync(accessToken, _lifetime.Token);
            // The picture is dropped if the load went stale, no picture data came back, or the
            // profile email differs from the session email, ignoring case.
            if (!IsCurrent() || profile.Value.ProfilePictureData is null
                || !string.Equals(profile.Value.Email, user.Email, StringComparison.OrdinalIgnoreCase)) return;
            var bytes = Convert.FromBase64String(profile.Value.ProfilePictureData);
            image = new InMemoryRandomAccessStream();
            writer = new DataWriter(image);
            writer.WriteBytes(bytes);
            await writer.StoreAsync();
            // Detaching keeps the stream open when the writer is disposed in finally, and Seek(0)
            // rewinds it so the bitmap reads from the first byte.
            writer.DetachStream();
            image.Seek(0);
            var loaded = new BitmapImage();
            await loaded.SetSourceAsync(image);
            // Checked again because decoding awaits, and a newer load or a close may have happened
            // in between.
            if (!IsCurrent()) return;
            avatar.ProfilePicture = loaded; headerAvatar.ProfilePicture = loaded;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // On cancellation or any other failure, including bad Base64, the stream is disposed
            // and both avatars keep their current pictures.
            image?.Dispose();
        }
        catch (Exception) { image?.Dispose(); }
        finally { writer?.Dispose(); }
    }

    // Opening the flyout, loading the header avatar and reactivating the window each start a fresh
    // load, which supersedes any load still running.
    flyout.Opened += async (_, _) => await LoadProfileAsync();
    headerAvatar.Loaded += async (_, _) => await LoadProfileAsync();
    Activated += async (_, args) =>
    {
        if (args.WindowActivationState != WindowActivationState.Deactivated)
        {
            await LoadProfileAsync();
        }
    };
    Closed += (_, _) =>
    {
        // Moving the counter on close makes any load still in flight stale before the pictures are
        // cleared.
        request++;
        avatar.ProfilePicture = headerAvatar.ProfilePicture = null;
    };
    return flyout;
}

async void OnSettings(object sender, RoutedEventArgs e)
{
    // Every exception is caught here and passed to HandleWorkspaceErrorAsync, because one escaping
    // an async void handler would not return to the caller.
    try { await ShowSettingsAsync(); } catch (Exception exception) { await HandleWorkspaceErrorAsync(exception); }
}
}
