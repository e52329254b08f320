/*
 * Builds the window's messages surface: a conversation list pane, a divider and a detail pane
 * loaded from workspace resources, plus an account-scope flyout with paged loading, a conversation
 * action menu and a jump-to-latest button. UpdateMessageLayout is the shared layout pass. It runs
 * on size and selection changes, chooses between a side-by-side layout and a single-pane layout,
 * and moves the inline composer between hosts according to the current page key. It does nothing
 * until both BuildMessagesSurface and BuildInlineWorkspace have run. Received SMS attachments are
 * rendered per list row when the row loads: images are fetched and decoded, other files get a save
 * button, and stale renders stop through a request counter and a cancellation token.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Bottle.Windows.Core;
using Bottle.Windows.Core.Api;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.Interactions;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.PushNotifications;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;
using Bottle.Windows.App.Views;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window {

    /// <summary>
    /// Instantiates the "MessageSurface" template and caches its named parts in fields that
    /// UpdateMessageLayout reads later. Each cast throws if the template lacks that name or the
    /// part has another type.
    /// </summary>
    private FrameworkElement BuildMessagesSurface() {
        _messageSurface = _workspaceResources.CreateElement<Grid>("MessageSurface");
        _messageListPane = (Grid)_messageSurface.FindName("ListPane");
        _messageDetail = (Grid)_messageSurface.FindName("DetailPane");
        _messageDivider = (FrameworkElement)_messageSurface.FindName("Divider");
        _messageEmpty = (FrameworkElement)_messageSurface.FindName("ConversationEmpty");
        ((ContentControl)_messageSurface.FindName("ListHost")).Content = _activityConversations;
        ((ContentControl)_messageSurface.FindName("HistoryHost")).Content = _activityItems;
        // Horizontal scrolling is disabled on both the conversation list and the history list, so
        // rows wrap to the pane width instead of widening it.
        _activityConversations.ItemContainerStyle = _workspaceResources.GetStyle("ConversationItemStyle");
        ScrollViewer.SetHorizontalScrollBarVisibility(_activityConversations, ScrollBarVisibility.Disabled);
        WireCatalogScroll();
        ScrollViewer.SetHorizontalScrollBarVisibility(_activityItems, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(_activityScope, "Conversation account");
        ((ContentControl)_messageSurface.FindName("ScopeHost")).Content = _activityScope;
        // Caps the account choices at 360 high, so a long account list scrolls inside the flyout
        // rather than growing it.
        _activityScopeChoices.Content = new ScrollViewer { Content = _activityScopeMenu, MaxHeight = 360, MinWidth = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The first callback is true only while a paging cursor exists and the current-check
        // delegate returns true. The second runs the page loader, treating a missing loader as an
        // already completed task. It swallows cancellation during window shutdown and reports
        // other failures with the CatalogPaging stage. The third hands over _activityScopeRequest.
        ScrollPageView.Attach((ScrollViewer)_activityScopeChoices.Content, false,
            () => _accountChoicesCursor is not null && (_accountChoicesCurrent?.Invoke() ?? false),
            async () => {
                try {
                    await (_accountChoicesLoad?.Invoke() ?? Task.CompletedTask);
                } catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) {
                } catch (Exception error) {
                    await HandleWorkspaceErrorAsync(error, WorkspaceFailureStage.CatalogPaging);
                }
            }, () => _activityScopeRequest);
        _activityScope.Flyout = _activityScopeChoices;
        // Accounts are reloaded every time the flyout opens. On failure, a leading TextBlock in
        // the menu is turned into a retry hint before the error is reported.
        _activityScopeChoices.Opening += async (_, _) => {
            try {
                await LoadCurrentAccountChoicesAsync();
            } catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) {
            } catch (Exception error) {
                if (_activityScopeMenu.Children.FirstOrDefault() is TextBlock text) text.Text = "Could not load accounts. Close and try again.";
                await HandleWorkspaceErrorAsync(error);
            }
        };
        // Bumping the counter on close means each opening of the flyout hands ScrollPageView a
        // different request value than the one before it.
        _activityScopeChoices.Closed += (_, _) => _activityScopeRequest++;
        Grid detailHeader = (Grid)_messageSurface.FindName("DetailHeader");
        // Back button for the single-pane layout; UpdateMessageLayout collapses it whenever the
        // surface is wide.
        _messageBack = new Button {
            Content = new SymbolIcon(Symbol.Back),
            MinWidth = 36,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(_messageBack, "Back to conversations");
        ToolTipService.SetToolTip(_messageBack, "Back to conversations");
        // Setting _messagesShowList makes the narrow layout show the list pane and hide the detail
        // pane.
        _messageBack.Click += (_, _) => { _messagesShowList = true; UpdateMessageLayout(); };
        detailHeader.Children.Add(_messageBack);
        ((TextBlock)_messageSurface.FindName("SelectedTitle")).SetBinding(TextBlock.TextProperty,
            new Binding { Source = _activityConversations, Path = new PropertyPath("SelectedItem.DisplayName"), FallbackValue = "Select a conversation", TargetNullValue = "Select a conversation" });
        ((PersonPicture)_messageSurface.FindName("SelectedAvatar")).SetBinding(PersonPicture.DisplayNameProperty,
            new Binding { Source = _activityConversations, Path = new PropertyPath("SelectedItem.DisplayName"), FallbackValue = "", TargetNullValue = "" });
        ((TextBlock)_messageSurface.FindName("SelectedRoute")).SetBinding(TextBlock.TextProperty,
            new Binding { Source = _activityConversations, Path = new PropertyPath("SelectedItem.LatestActivity.RouteDisplayName"), FallbackValue = "", TargetNullValue = "" });
        // Thread actions pass a state verb to ChangeThreadAsync, and disposition actions pass the
        // target state to PutActivityDispositionAsync. The buttons are stacked in a scrolling
        // flyout at most 360 high.
        var conversationActions = new StackPanel { Spacing = 4 };
        foreach (Button action in new[] {
            Action("Details", ShowActivityDetailsAsync),
            Action("Read full message", DiscloseActivityAsync, accent: true),
            Action("Save recording", SavePickedRecordingAsync),
            Action("Pin thread", () => ChangeThreadAsync("pin")),
            Action("Unpin thread", () => ChangeThreadAsync("unpin")),
            Action("Mark read", () => ChangeThreadAsync("read")),
            Action("Mark unread", () => ChangeThreadAsync("unread")),
            Action("Complete", () => ChangeThreadAsync("complete")),
            Action("Reopen", () => ChangeThreadAsync("open")),
            Action("Needs reply", () => ChangeThreadAsync("needs_reply")),
            Action("Restore", () => PutActivityDispositionAsync("active")),
            Action("Archive", () => PutActivityDispositionAsync("archived")),
            Action("Mark spam", () => PutActivityDispositionAsync("spam"))
        }) conversationActions.Children.Add(action);
        var conversationMenu = new Button { Content = new SymbolIcon(Symbol.More), Flyout = new Flyout { Content = new ScrollViewer { Content = conversationActions, MaxHeight = 360 } } };
        AutomationProperties.SetName(conversationMenu, "More conversation actions");
        ToolTipService.SetToolTip(conversationMenu, "More conversation actions");
        // Grid.SetColumn(…, 3) depends on the header having a column at index 3 once this Auto
        // column is added.
        detailHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(conversationMenu, 3);
        conversationMenu.VerticalAlignment = VerticalAlignment.Center;
        detailHeader.Children.Add(conversationMenu);
        ((ContentControl)_messageSurface.FindName("ActionsHost")).Visibility = Visibility.Collapsed;
        var historyOverlay = (Grid)_messageSurface.FindName("HistoryOverlay");
        // Built with Action for its accent look and click wiring, then its content is replaced by
        // an arrow glyph. A 44 by 44 size with corner radius 22, which is half of 44, makes the
        // button a circle.
        _activityJump = Action("Jump to latest", () => NavigateActivityAsync("latest"), accent: true);
        _activityJump.Content = new FontIcon { Glyph = "↓", FontFamily = new FontFamily("Segoe UI") };
        _activityJump.HorizontalAlignment = HorizontalAlignment.Right;
        _activityJump.VerticalAlignment = VerticalAlignment.Bottom;
        _activityJump.Width = _activityJump.Height = 44;
        _activityJump.CornerRadius = new CornerRadius(22);
        _activityJump.Padding = new Thickness(0);
        _activityJump.Margin = new Thickness(12);
        // Starts hidden; UpdateMessageLayout calls UpdateActivityLatestVisibility on every pass.
        _activityJump.Visibility = Visibility.Collapsed;
        AutomationProperties.SetName(_activityJump, "Jump to latest");
        ToolTipService.SetToolTip(_activityJump, "Jump to latest");
        // The same button instance is also kept as _messageHistoryNavigation.
        _messageHistoryNavigation = _activityJump;
        _activityStatus.FontSize = 12;
        historyOverlay.Children.Add(_activityJump);
        // Size and selection changes both rerun the layout pass, so the pane arrangement follows
        // resizing and picking a conversation.
        _messageSurface.SizeChanged += (_, _) => UpdateMessageLayout();
        _activityConversations.SelectionChanged += (_, _) => UpdateMessageLayout();
        return _messageSurface;
    }

    /// <summary>
    /// A three-row grid: a star row for the current page, an Auto row for the composer and an Auto
    /// row for the status line. It becomes the navigation content.
    /// </summary>
    private void BuildInlineWorkspace() {
        _workspaceSurface = new Grid();
        _workspaceSurface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _workspaceSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _workspaceSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _workspacePage = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        _workspaceSurface.Children.Add(_workspacePage);
        // The composer scrolls vertically only; its height cap is recalculated on every
        // UpdateMessageLayout pass.
        _inlineComposeScroll = new ScrollViewer { Content = _composer, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _inlineCompose = new Border {
            Child = _inlineComposeScroll,
            Padding = new Thickness(16, 12, 16, 16),
            MinHeight = 130,
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetRow(_inlineCompose, 1);
        _workspaceSurface.Children.Add(_inlineCompose);
        // The status line sits in row 2, below the composer.
        var status = new ContentControl { Content = _activityStatus, Margin = new Thickness(16, 4, 16, 8), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        Grid.SetRow(status, 2);
        _workspaceSurface.Children.Add(status);
        // Workspace size changes also rerun layout, because the composer height cap depends on the
        // workspace height.
        _workspaceSurface.SizeChanged += (_, _) => UpdateMessageLayout();
        _navigation.Content = _workspaceSurface;
    }

    /// <summary>
    /// UpdateMessageLayout recomputes the composer's visibility from _workspacePageKey, so the page
    /// key decides the final state.
    /// </summary>
    private void ShowInlineComposer() {
        _inlineCompose.Visibility = Visibility.Visible;
        UpdateMessageLayout();
    }

    /// <summary>
    /// Worked cases: at width 800, the list is 320 wide, the divider 1, the detail pane takes the
    /// rest and Back is hidden. At width 500 with _messagesShowList true, the list takes the star
    /// width and the detail pane is collapsed with width 0. At width 500 with _messagesShowList
    /// false, the list is collapsed to width 0, the detail pane takes the star width and Back is
    /// shown.
    /// </summary>
    private void UpdateMessageLayout() {
        // Returns early until both the message surface and the inline composer have been built.
        if (_messageSurface == null || _inlineCompose == null) return;
        // Surfaces 640 or more wide show list and detail side by side; narrower ones show one pane
        // at a time.
        bool wide = _messageSurface.ActualWidth >= 640;
        bool selected = _activityConversations.SelectedItem is not null;
        // The empty placeholder shows only when nothing is selected and the list is being shown.
        // In a wide layout with _messagesShowList false, it stays hidden.
        _messageEmpty.Visibility = selected || !_messagesShowList ? Visibility.Collapsed : Visibility.Visible;
        UpdateActivityLatestVisibility();
        // The detail header and history appear only while a conversation is selected.
        foreach (string name in new[] { "DetailHeader", "HistoryHost" }) ((FrameworkElement)_messageSurface.FindName(name)).Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
        bool listVisible = wide || _messagesShowList;
        _messageListPane.Visibility = listVisible ? Visibility.Visible : Visibility.Collapsed;
        _messageDetail.Visibility = wide || !_messagesShowList ? Visibility.Visible : Visibility.Collapsed;
        _messageDivider.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
        _messageBack.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
        // Column 0 holds the list, column 1 the 1-pixel divider and column 2 the detail pane. In
        // narrow mode exactly one of columns 0 and 2 gets the star width.
        _messageSurface.ColumnDefinitions[0].Width = wide ? new GridLength(320) : listVisible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        _messageSurface.ColumnDefinitions[1].Width = new GridLength(wide ? 1 : 0);
        _messageSurface.ColumnDefinitions[2].Width = wide || !listVisible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // The composer is shown only on the "all", "people" and "inbox" pages.
        _inlineCompose.Visibility = _workspacePageKey is "all" or "people" or "inbox" ? Visibility.Visible : Visibility.Collapsed;
        var currentComposeHost = _inlineCompose.Parent as Panel;
        // On the "all" page the composer moves into the detail pane at row 3; on other pages it
        // sits in the workspace grid at row 1.
        Panel composeHost = _workspacePageKey == "all" ? _messageDetail : _workspaceSurface;
        // It is removed from its old parent first, because an element can have only one parent and
        // adding it elsewhere while still attached throws.
        if (currentComposeHost != composeHost) { currentComposeHost?.Children.Remove(_inlineCompose); composeHost.Children.Add(_inlineCompose); }
        Grid.SetRow(_inlineCompose, _workspacePageKey == "all" ? 3 : 1);
        _inlineCompose.Margin = new Thickness(0);
        // The cap is 45% of the workspace height, clamped to 120–360. For example, 600 gives 270,
        // 200 gives 90 and is raised to 120, and 1000 gives 450 and is lowered to 360.
        _inlineComposeScroll.MaxHeight = Math.Max(120, Math.Min(360, _workspaceSurface.ActualHeight * 0.45));
        UpdateObservationVisibility();
    }

    /// <summary>
    /// Shows a dialog of contact links, built from sms, mailto and tel URIs, followed by build
    /// diagnostics, inside a scroller at most 480 high.
    /// </summary>
    private Task ShowSupportAsync() {
        var help = new StackPanel { Spacing = 12 };
        foreach ((string labelText, string uri) item in new[] {
            ("Live Chat", "sms:+12025550143?&body=Support%20request"),
            ("Email Us", "mailto:support@helpdesk.example?subject=Support%20request&body=Support%20request"),
            ("Call Support", "tel:+12025550143")
        }) help.Children.Add(new HyperlinkButton { Content = item.labelText, NavigateUri = new Uri(item.uri), HorizontalAlignment = HorizontalAlignment.Left });
        help.Children.Add(new WindowsBuildDiagnosticsView());
        return ShowProtectedDialogAsync(new ContentDialog {
            XamlRoot = Content.XamlRoot,
            Title = "Support",
            CloseButtonText = "Close",
            Content = new ScrollViewer { Content = help, MaxHeight = 480, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        }, false, true);
    }

    /// <summary>
    /// Bumped by every row load that renders received media; a render continues only while no
    /// later load has bumped it.
    /// </summary>
    private long _activityRequest;
    /// <summary>
    /// Created lazily from _runtime on first use through the ??= in the property below, then
    /// reused.
    /// </summary>
    private WindowsAttachmentExchange? _attachmentExchange;
    private WindowsAttachmentExchange WindowsAttachmentExchange => _attachmentExchange ??= new(_runtime);
    /// <summary>
    /// An empty JSON object, cloned so the element remains usable apart from the parsed document.
    /// Rendering finds no "attachments" in it and returns at once.
    /// </summary>
    private static readonly JsonElement NoReceivedBody = JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>
    /// The disclosed body held for the row's exact communication and revision; without one there
    /// is no received media to show yet.
    /// </summary>
    private JsonElement ReceivedBody(LockedActivityItem activity) =>
        _currentWindowBodies.TryGetValue(activity.CommunicationId + ":" + activity.Revision, out var body) ? body : NoReceivedBody;

    private static Button SecondaryButton(string label) => new() { Content = label, Margin = new Thickness(0, 4, 0, 0) };

    /// <summary>
    /// Only SMS rows get a media panel. It is inserted right after the body text; if body is not in
    /// message, IndexOf returns -1 and the panel goes first.
    /// </summary>
    private void AttachReceivedMedia(ListViewItem row, StackPanel message, TextBlock body, LockedActivityItem activity) {
        if (activity.Channel != "sms") return;
        var media = new StackPanel { Spacing = 8, MaxWidth = 380, HorizontalAlignment = HorizontalAlignment.Left };
        message.Children.Insert(message.Children.IndexOf(body) + 1, media);
        CancellationTokenSource? cancellation = null;
        // Each load cancels any render still running for this row. It then links a new token to
        // the window lifetime, captures the runtime context and takes a fresh request number.
        row.Loaded += (_, _) => {
            cancellation?.Cancel();
            var source = cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            var context = _runtime.Context;
            // For example, if row A loads as request 5 and row B then loads as 6, A's current()
            // turns false and A's image render stops at its next check.
            long request = ++_activityRequest;
            _ = RenderReceivedAttachmentsAsync(media, ReceivedBody(activity), context, () => request == _activityRequest, source.Token);
        };
        // Unloading cancels the render and empties the panel, so the next load renders from
        // scratch.
        row.Unloaded += (_, _) => {
            cancellation?.Cancel();
            cancellation = null;
            media.Children.Clear();
        };
    }

    /// <summary>
    /// Takes at most the first 10 entries of the "attachments" array. Entries without a string
    /// attachmentId are skipped, and a missing fileName or mediaType becomes an empty string.
    /// Non-images get a save button; images are fetched, decoded and shown, and the whole render
    /// stops once it is superseded or cancelled.
    /// </summary>
    private async Task RenderReceivedAttachmentsAsync(StackPanel panel, JsonElement value, LockedOrganizationContext? context, Func<bool> current, CancellationToken token) {
        if (!value.TryGetProperty("attachments", out var attachments) || attachments.ValueKind != JsonValueKind.Array) return;
        foreach (JsonElement attachment in attachments.EnumerateArray().Take(10)) {
            string id = attachment.TryGetProperty("attachmentId", out var idValue) && idValue.ValueKind == JsonValueKind.String ? idValue.GetString() ?? "" : "";
            if (id.Length == 0) continue;
            string fileName = attachment.TryGetProperty("fileName", out var nameValue) && nameValue.ValueKind == JsonValueKind.String ? nameValue.GetString() ?? "" : "";
            string mime = attachment.TryGetProperty("mediaType", out var typeValue) && typeValue.ValueKind == JsonValueKind.String ? typeValue.GetString() ?? "" : "";
            bool image = WindowsAttachmentExchange.IsImage(mime);
            if (!image) {
                // The label uses the sanitized file name, or "Save file" when there is no name.
                var save = SecondaryButton("Save " + (fileName.Length == 0 ? "file" : WindowsAttachmentExchange.SafeFileName(fileName)));
                save.HorizontalAlignment = HorizontalAlignment.Left;
                save.Click += async (_, _) => {
                    // The button is disabled while saving and re-enabled afterwards unless the
                    // window lifetime has ended.
                    save.IsEnabled = false;
                    try { await WindowsAttachmentExchange.SaveReceivedAsync(this, context, id, fileName, mime, token); }
                    catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
                    catch (Exception error) { await HandleWorkspaceErrorAsync(error); }
                    finally { if (!_lifetime.IsCancellationRequested) save.IsEnabled = true; }
                };
                panel.Children.Add(save);
                continue;
            }
            try {
                (WindowsAttachmentExchange.SendingAttachment data, string actualMime) = await WindowsAttachmentExchange.ReadReceivedAsync(context, id, mime, token);
                // Checked after the download and again after decoding, so a render that is
                // superseded or cancelled partway adds nothing more.
                if (!current() || token.IsCancellationRequested) return;
                // The bytes are copied into an in-memory stream and rewound to position 0, so
                // SetSourceAsync reads the image from its start.
                using var stream = new InMemoryRandomAccessStream();
                await stream.WriteAsync(data.Content.AsBuffer());
                stream.Seek(0);
                var bitmap = new BitmapImage();
                await bitmap.SetSourceAsync(stream);
                if (!current() || token.IsCancellationRequested) return;
                var picture = new Image { Source = bitmap, Stretch = Stretch.Uniform, MaxWidth = 380, MaxHeight = 260 };
                AutomationProperties.SetName(picture, "MMS image");
                panel.Children.Add(picture);
            } catch (OperationCanceledException) when (token.IsCancellationRequested) {
                // Cancellation ends the loop quietly without adding a placeholder.
                return;
            } catch {
                // Any other failure shows a placeholder for this attachment, and the loop
                // continues with the next one.
                panel.Children.Add(new TextBlock { Text = "Attachment unavailable", Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"] });
            }
        }
    }
}
