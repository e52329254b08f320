/*
 * Builds the workspace's layout pieces and runs its user actions: button and panel helpers, page
 * switching, opening the composer for replies and internal notes, thread pin, read and workflow
 * changes, message-row rendering, and error reporting. Each action goes through Action(), which
 * runs it only when the matching runtime readiness flag holds and sends any exception to
 * HandleWorkspaceErrorAsync. Async work that can outlive the user's selection captures
 * _activityEpoch, _mailEpoch, the runtime command epoch or the work scope first and compares them
 * again after each await. This lets stale results be dropped quietly instead of being applied to a
 * conversation the user has since left.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Bottle.Windows.App.Services;
using Bottle.Windows.App.Views;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window
{
    /// <summary>
    /// Stacks the given elements vertically in argument order, 12 apart and at most 1100 wide.
    /// </summary>
    private static StackPanel Panel(params UIElement[] elements)
    {
        StackPanel panel = new() { Spacing = 12, MaxWidth = 1100, HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (UIElement element in elements) panel.Children.Add(element);
        return panel;
    }

    /// <summary>
    /// Lays the elements out left to right in fixed 145 by 44 cells, wrapping to a new row when the
    /// width runs out.
    /// </summary>
    private static VariableSizedWrapGrid Buttons(params UIElement[] elements)
    {
        VariableSizedWrapGrid panel = new() { Orientation = Orientation.Horizontal, ItemWidth = 145, ItemHeight = 44 };
        foreach (UIElement element in elements) panel.Children.Add(element);
        return panel;
    }
    /// <summary>
    /// Wraps an async action in a button that is disabled while it runs, so a second click cannot
    /// start it again before the first finishes.
    /// </summary>
    private Button Action(string label, Func<Task> action, bool cachedReadOnly = false, bool localTextSms = false, bool accent = false)
    {
        Button button = new() { Content = label, Margin = new Thickness(0, 0, 6, 6), HorizontalAlignment = HorizontalAlignment.Stretch };
        // An accent action takes the platform accent button style from XamlControlsResources.
        if (accent) button.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try
            {
                // Picks one readiness flag: cachedReadOnly wins over localTextSms, and when both
                // are false the full IsReady flag is used. For example, (false, true) checks
                // CanReadPresentationWindows.
                bool ready = cachedReadOnly
                    ? _runtime.CanPresentConversations
                    : localTextSms ? _runtime.CanReadPresentationWindows : _runtime.IsReady;
                // When the runtime is not ready, the action is skipped and only the status text
                // changes; the finally block still re-enables the button.
                if (!ready)
                {
                    _activityStatus.Text = "Waiting for secure synchronization…";
                    return;
                }
                // Exceptions from the action are reported with the Action stage. Once the window
                // lifetime is cancelled, the button stays disabled.
                await action();
            }
            catch (Exception error) { await HandleWorkspaceErrorAsync(error, WorkspaceFailureStage.Action); }
            finally { button.IsEnabled = !_lifetime.IsCancellationRequested; }
        };
        return button;
    }
    /// <summary>
    /// Swaps the page content from _pages by key, so an unknown key throws. It also clears the
    /// disclosed content and the attachment list left over from the previous page.
    /// </summary>
    private async Task ShowWorkspacePageAsync(string key)
    {
        ResetMessageObservation();
        _workspacePageKey = key;
        _workspacePage!.Content = _pages[key];
        // "all" shows no header, "people" shows Contacts, and any other key shows Inbox.
        _navigation!.Header = key == "all" ? null : key == "people" ? "Contacts" : "Inbox";
        UpdateMessageLayout();
        _disclosedContent.Text = "";
        _attachments.Items.Clear();
        // The contact directory is refreshed only on the people page, and not while a notification
        // selection is driving the navigation.
        if (key == "people" && !_selectingNotification) await _directory!.RefreshAsync();
    }

    /// <summary>
    /// Single throws when no menu item, or more than one, carries the key as its Tag.
    /// </summary>
    private void SelectPage(string key) =>
        _navigation!.SelectedItem = _navigation.MenuItems.Cast<NavigationViewItem>().Single(item => (string)item.Tag == key);

    /// <summary>
    /// Hides the message list before showing the inline composer for a new message on the given
    /// channel.
    /// </summary>
    private async Task OpenComposerAsync(string channel)
    {
        _messagesShowList = false;
        ShowInlineComposer();
        await _composer!.OpenAsync(channel);
    }

    /// <summary>
    /// Asks the server for the reply options of the selected conversation, checks them, and opens
    /// the composer on the default external channel.
    /// </summary>
    private async Task ReplyToActivityAsync()
    {
        LockedActivityConversation? conversation = _selectedActivityConversation?.Value;
        if (conversation is null)
        {
            _composer!.SetConversationStatus("Select a conversation to write a message.");
            return;
        }
        ShowInlineComposer();
        int epoch = _activityEpoch;
        // The composer receives this check and can call it later. It fails once the window closes,
        // the activity epoch moves, or another conversation is selected.
        bool ValidEpoch() => !_lifetime.IsCancellationRequested && epoch == _activityEpoch &&
                             _selectedActivityConversation?.Value.ActivityConversationProjectionId == conversation.ActivityConversationProjectionId;
        // Captured before the request so that a response arriving after a newer command started
        // can be ignored.
        long admission = _runtime.CaptureCurrentCommandEpoch();
        using LockedOperationResponse response = await _runtime.Executor.ExecuteAsync(
            "activity_conversation.response_options.read",
            new LockedOperationRequest(new Dictionary<string, string> { ["contactConversationId"] = conversation.ContactConversationId }),
            _runtime.Context,
            _lifetime.Token);
        // Stale responses are dropped without a message; the using declaration still disposes the
        // response.
        if (!ValidEpoch() || !_runtime.IsCurrentCommandEpoch(admission)) return;
        // A missing body or any schema other than activity_conversation_response_options.v1 is
        // treated as invalid data, which the caller reports as a validation failure.
        if (response.Bytes == null || response.Schema != "activity_conversation_response_options.v1") throw new InvalidDataException("Reply choices are unavailable.");
        using JsonDocument document = JsonDocument.Parse(response.Bytes);
        JsonElement options = document.RootElement.GetProperty("data").GetProperty("responseOptions");
        // Rejects options that belong to a different conversation than the one the request named.
        if (options.GetProperty("contactConversationId").GetString() != conversation.ContactConversationId) throw new InvalidDataException("Reply choices changed conversation.");
        string defaultChannel = options.GetProperty("defaultChannel").GetString()!;
        // Only sms and email are external routes. Any other default leaves the composer with a
        // hint toward internal notes.
        if (defaultChannel != "sms" && defaultChannel != "email")
        {
            _composer!.SetConversationStatus("No external reply route is available. You can add an internal note.");
            return;
        }
        JsonElement route = options.GetProperty(defaultChannel);
        // The route for the default channel must say it is available and name that same channel.
        if (!route.GetProperty("available").GetBoolean() || route.GetProperty("channel").GetString() != defaultChannel) throw new InvalidDataException("Reply route is unavailable.");
        // Email opens as a reply tied to its source communication. SMS opens as a new message with
        // no source.
        await _composer!.OpenAsync(
            defaultChannel,
            route.GetProperty("channelThreadId").GetString()!,
            defaultChannel == "email" ? "reply" : "new",
            defaultChannel == "email" ? route.GetProperty("sourceCommunicationId").GetString() : null,
            ValidEpoch,
            switchMode: true);
    }

    /// <summary>
    /// Does nothing when no mail message is selected; otherwise the given intent and the message's
    /// thread and communication ids go to the composer.
    /// </summary>
    private async Task ReplyToMailAsync(string intent)
    {
        LockedEmailMessageSummary? message = SelectedMailMessage;
        if (message == null) return;
        ShowInlineComposer();
        await _composer!.OpenAsync("email", message.ChannelThreadId, intent, message.CommunicationId);
    }

    /// <summary>
    /// Opens the composer for an internal note on the thread of the conversation's latest activity.
    /// It uses the same selection and epoch check as replies, but makes no server round trip first.
    /// </summary>
    private async Task NoteAsync()
    {
        LockedActivityConversation? conversation = _selectedActivityConversation?.Value;
        if (conversation is null)
        {
            _composer!.SetConversationStatus("Select a conversation to add an internal note.");
            return;
        }
        int epoch = _activityEpoch;
        ShowInlineComposer();
        await _composer!.OpenAsync(
            "note",
            conversation.LatestActivity.ChannelThreadId,
            "new",
            null,
            () => !_lifetime.IsCancellationRequested && epoch == _activityEpoch &&
                  _selectedActivityConversation?.Value.ActivityConversationProjectionId == conversation.ActivityConversationProjectionId,
            switchMode: true);
    }

    /// <summary>
    /// Reads the thread's current version first, so the mutation carries its ETag as a concurrency
    /// guard.
    /// </summary>
    private async Task ChangeThreadAsync(string action)
    {
        LockedActivityItem? item = SelectedActivity;
        if (item == null) return;
        LockedChannelThreadVersion current = await _runtime.ChannelThreads.ReadAsync(_runtime.Context, item.ChannelThreadId, _lifetime.Token);
        // Action mapping: pin, unpin, and read or unread go to their own calls. Every other string
        // is a workflow change: "complete" maps to Complete, "needs_reply" to NeedsReply, and any
        // other value, such as "reopen", to Open.
        LockedMutationOutcome<LockedChannelThreadVersion> result = action switch
        {
            "pin" => await _runtime.ChannelThreads.PutPinAsync(_runtime.Context, item.ChannelThreadId, current.ETag, _lifetime.Token),
            "unpin" => await _runtime.ChannelThreads.DeletePinAsync(_runtime.Context, item.ChannelThreadId, current.ETag, _lifetime.Token),
            "read" or "unread" => await _runtime.ChannelThreads.PutReadStateAsync(_runtime.Context, item.ChannelThreadId, action == "read" ? LockedThreadReadState.Read : LockedThreadReadState.Unread, current.ETag, _lifetime.Token),
            _ => await _runtime.ChannelThreads.PutWorkflowAsync(_runtime.Context, item.ChannelThreadId, action == "complete" ? LockedThreadWorkflowState.Complete : action == "needs_reply" ? LockedThreadWorkflowState.NeedsReply : LockedThreadWorkflowState.Open, current.ETag, _lifetime.Token)
        };
        // Only a Confirmed outcome counts as success. Any other outcome tells the user to refresh
        // before making another change.
        _activityStatus.Text = result is LockedMutationOutcome<LockedChannelThreadVersion>.Confirmed ? "Thread updated." : "The outcome is unknown. Refresh to review the current thread before another change.";
    }

    /// <summary>
    /// Re-reads the thread so the dialog shows its current read and workflow state, not cached
    /// values.
    /// </summary>
    private async Task ShowActivityDetailsAsync()
    {
        LockedActivityItem? item = SelectedActivity;
        if (item == null) return;
        LockedChannelThreadVersion thread = await _runtime.ChannelThreads.ReadAsync(_runtime.Context, item.ChannelThreadId, _lifetime.Token);
        string text = $"{DetailedMetadata(item)}\n{item.Channel} · {item.Direction}\nVia {item.RouteDisplayName} {item.RouteAddress}\nThread: {thread.Thread.ReadState}; {thread.Thread.WorkflowState}";
        // The team read time is added only when the thread representation has readState.lastReadAt
        // as a string.
        if (thread.Thread.Representation.TryGetProperty("readState", out JsonElement readState) && readState.TryGetProperty("lastReadAt", out JsonElement lastReadAt) && lastReadAt.ValueKind == JsonValueKind.String) text += "\nThread-level team read: " + lastReadAt.GetString();
        ContentDialog dialog = new()
        {
            XamlRoot = Content.XamlRoot,
            Title = "Message details",
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
            CloseButtonText = "Close"
        };
        await ShowProtectedDialogAsync(dialog);
    }

    private void RenderActivityRows()
    {
        // Takes the raw activity items in reverse of their current list order, then replaces the
        // list contents with rendered rows.
        LockedActivityItem[] items = _activityItems.Items.OfType<LockedActivityItem>().Reverse().ToArray();
        _activityItems.Items.Clear();
        // Time markers are computed against the current time in the local zone, one per item, and
        // are matched to items by index.
        IReadOnlyList<ConversationTimeMarker> markers = ConversationTimePresentation.Project(items.Select(x => (DateTimeOffset?)x.OccurredAt).ToArray(), DateTimeOffset.UtcNow, TimeZoneInfo.Local);
        for (int index = 0; index < items.Length; index++) _activityItems.Items.Add(MessageRow(items[index], items[index].Preview, CompactMetadata(items[index]), items[index].OccurredAt, markers[index], DetailedMetadata(items[index])));
    }

    private void RenderMailRows()
    {
        // Sorts oldest first, breaking ties on communication id with ordinal comparison so equal
        // timestamps keep a fixed order.
        LockedEmailMessageSummary[] items = _messages.Items.OfType<LockedEmailMessageSummary>()
            .OrderBy(item => item.OccurredAt).ThenBy(item => item.CommunicationId, StringComparer.Ordinal).ToArray();
        _messages.Items.Clear();
        IReadOnlyList<ConversationTimeMarker> markers = ConversationTimePresentation.Project(items.Select(x => (DateTimeOffset?)x.OccurredAt).ToArray(), DateTimeOffset.UtcNow, TimeZoneInfo.Local);
        // The summary reads, for example, "Email · inbound · 3 attachments"; the attachment part
        // appears only when the count is above zero. No details are passed, so the tooltip falls
        // back to the full timestamp.
        for (int index = 0; index < items.Length; index++)
            _messages.Items.Add(MessageRow(items[index], items[index].Preview, "Email · " + items[index].Direction + (items[index].AttachmentCount > 0 ? $" · {items[index].AttachmentCount} attachments" : ""), items[index].OccurredAt, markers[index]));
    }

    /// <summary>
    /// Builds one chat-style row: an optional unread divider, an optional time label, a bubble
    /// aligned by direction, and a small summary line.
    /// </summary>
    private ListViewItem MessageRow(object value, string text, string summary, DateTimeOffset time, ConversationTimeMarker marker, string? details = null)
    {
        // A marker pause adds 8 units of space above the row to separate bursts of messages.
        StackPanel row = new() { Spacing = 4, Margin = new Thickness(0, marker.HasPause ? 8 : 0, 0, 0) };
        // The "New messages" divider goes above the first unread communication recorded for the
        // current conversation or mail visit.
        if ((value is LockedActivityItem item && item.CommunicationId == _conversationVisit?.FirstUnreadCommunicationId) ||
            (value is LockedEmailMessageSummary mail && mail.CommunicationId == _mailVisit?.FirstUnreadCommunicationId))
            row.Children.Add(new TextBlock { Text = "New messages", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 8) });
        if (marker.Label is { } timeLabel)
            row.Children.Add(new TextBlock { Text = timeLabel, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) });
        // Only the exact direction "outbound" gives a right-aligned outgoing bubble; any other
        // direction is drawn as incoming.
        bool outboundItem = value is LockedActivityItem i && i.Direction == "outbound" ||
                            value is LockedEmailMessageSummary m && m.Direction == "outbound";
        Border bubble = _workspaceResources!.CreateElement<Border>(outboundItem ? "OutgoingBubble" : "IncomingBubble");
        bubble.HorizontalAlignment = outboundItem ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        bubble.MaxWidth = 680;
        bubble.Margin = outboundItem ? new Thickness(32, 0, 0, 0) : new Thickness(0, 0, 32, 0);
        StackPanel bubbleStack = new() { Spacing = 6 };
        TextBlock body = _workspaceResources.CreateElement<TextBlock>(outboundItem ? "OutgoingBody" : "IncomingBody");
        body.Text = text;
        // Blank text collapses the body, leaving room for any media that AttachReceivedMedia adds
        // to the bubble.
        body.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        bubbleStack.Children.Add(body);
        bubble.Child = bubbleStack;
        row.Children.Add(bubble);
        row.Children.Add(new TextBlock
        {
            Text = summary,
            Opacity = 0.75,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 680,
            HorizontalAlignment = outboundItem ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            TextAlignment = outboundItem ? TextAlignment.Right : TextAlignment.Left
        });
        // Activity rows pass their detailed metadata; mail rows fall back to the full local
        // timestamp.
        string precise = details ?? ConversationTimePresentation.FullTimestamp(time, TimeZoneInfo.Local);
        ListViewItem result = new() { Content = row, Tag = value, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding=new Thickness(6,3,6,3) };
        // Only activity rows get received media. Both kinds are registered for read observation by
        // communication id.
        if (value is LockedActivityItem receivedMedia) AttachReceivedMedia(result, bubbleStack, body, receivedMedia);
        if (value is LockedActivityItem activity) TrackObservationRow(result, activity.CommunicationId);
        if (value is LockedEmailMessageSummary mailMessage) TrackObservationRow(result, mailMessage.CommunicationId);
        ToolTipService.SetToolTip(result, precise + "\n" + summary);
        // The screen-reader name joins the text, summary and precise time into one phrase.
        AutomationProperties.SetName(result, text + ". " + summary + ". " + precise);
        return result;
    }

    /// <summary>
    /// Errors reported without a stage are tagged with the general Workspace stage.
    /// </summary>
    private Task HandleWorkspaceErrorAsync(Exception error) => HandleWorkspaceErrorAsync(error, WorkspaceFailureStage.Workspace);

    /// <summary>
    /// Records the work scope and both epochs before awaiting HandleAsync, so it can tell
    /// afterwards whether the workspace moved on.
    /// </summary>
    private async Task HandleWorkspaceErrorAsync(Exception error, WorkspaceFailureStage stage)
    {
        string owner = _runtime.CurrentWorkScope;
        int activityEpoch = _activityEpoch;
        int mailEpoch = _mailEpoch;
        // The exception type decides the message first. Only unclassified errors fall back to a
        // stage-specific message.
        string message = error switch
        {
            HttpRequestException => "Bottle could not reach the server. Your session and unsent work are retained.",
            InvalidDataException => "Bottle could not validate the returned data. Your session and unsent work are retained.",
            Bottle.Windows.Core.Contracts.ContractViolationException => "Bottle could not validate the returned data. Your session and unsent work are retained.",
            IOException => "Bottle could not update its protected local cache. Your session and unsent work are retained.",
            _ => stage is WorkspaceFailureStage.ReadState or WorkspaceFailureStage.VisibleObservation
                ? "Read status could not be updated. Reopen the conversation to try again. Your session and unsent work are retained."
                : stage is WorkspaceFailureStage.ConversationOpen
                ? "Conversation could not be loaded. Reopen it to retry. Your session and unsent work are retained."
                : stage is WorkspaceFailureStage.CatalogPaging
                ? "More conversations could not be loaded. Scroll again or Refresh. Your session and unsent work are retained."
                : "The action could not be completed. Your session and unsent work are retained."
        };
        await HandleAsync(error, _activityStatus, message);
        // No support code is added after cancellation, after a scope or epoch change, or for 401,
        // 403 or 410 operation failures.
        if (_lifetime.IsCancellationRequested || error is OperationCanceledException || owner != _runtime.CurrentWorkScope || activityEpoch != _activityEpoch || mailEpoch != _mailEpoch ||
            (error is LockedOperationException lockedAuthority && lockedAuthority.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Gone)) return;
        string category = error is LockedOperationException ? "API" : error is Bottle.Windows.Core.Contracts.ContractViolationException ? "CONTRACT" : error is Bottle.Windows.Core.Session.SessionGateException ? "AUTHORITY" : error is HttpRequestException ? "TRANSPORT" : error is InvalidDataException ? "RESPONSE" : error is IOException ? "STORAGE" : error is System.Runtime.InteropServices.COMException ? "NATIVE" : "OTHER";
        string status = error is LockedOperationException operation ? ((int)operation.Status).ToString(System.Globalization.CultureInfo.InvariantCulture) : "NA";
        // Appends a code built from the two-digit stage, category, HTTP status or NA, and the
        // HResult as eight hex digits. For example, an HResult of -1 prints FFFFFFFF.
        _activityStatus.Text += $" Support code: W{(int)stage:00}-{category}-{status}-{unchecked((uint)error.HResult):X8}.";
    }

    /// <summary>
    /// Flushes pending composer work, then pending directory work. The owner is checked after each
    /// step and a change throws; a null owner check counts as always current.
    /// </summary>
    public async Task FlushPendingAsync(Func<bool>? currentOwner = null)
    {
        await _composer!.FlushPendingAsync(() => currentOwner?.Invoke() ?? true);
        if (!(currentOwner?.Invoke() ?? true)) throw new InvalidOperationException("Workspace owner changed during local flush.");
        await _directory!.FlushPendingAsync(() => currentOwner?.Invoke() ?? true);
        if (!(currentOwner?.Invoke() ?? true)) throw new InvalidOperationException("Workspace owner changed after local flush.");
    }
}
