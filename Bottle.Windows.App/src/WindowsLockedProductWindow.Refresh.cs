/*
 * Keeps the locked product window's conversation, mail and settings views in step with the
 * runtime's readiness, and formats and discloses individual activity items. Readiness callbacks
 * run on the dispatcher and choose among a full workspace refresh, a cache-only activity load, or
 * a teardown that clears every list. Each async loader captures `_activityEpoch`, `_mailEpoch`,
 * the navigation token or a cache admission before awaiting, and drops its result if any of them
 * changed meanwhile. `RefreshWorkspaceAsync` runs one pass at a time behind `_refreshGate` and
 * folds requests made during a pass into another pass.
 */
using Bottle.Windows.App.Views;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window
{
    /// <summary>
    /// Picks one of three cases by runtime capability: if presentation windows are readable,
    /// refresh when ready and already loaded. If only cached resources are readable, load activity
    /// once from the cache. Otherwise reset the whole workspace.
    /// </summary>
    private void OnReadinessChanged()
    {
        // Queues the work on the window's dispatcher so every field and control change below runs
        // on its UI thread.
        DispatcherQueue.TryEnqueue(async () =>
        {
            // Never let one surface's old snapshot or stale pagination leak
            // into the other.
            ResetMessageObservation();

            if (_runtime.CanReadPresentationWindows)
            {
                // When `_loaded` is still false, nothing is refreshed here; the first load happens
                // elsewhere.
                if (_runtime.IsReady && _loaded)
                    await RefreshWorkspaceAsync();
                return;
            }
            if (_runtime.CanReadCachedResources)
            {
                if (!_runtime.IsReady)
                {
                    // Not ready but cache-readable: the mail visit and the conversation selection
                    // are cleared, while cached activity still loads below.
                    ResetMailVisit();
                    _selectedActivityConversation = null;
                }
                if (!_loaded)
                {
                    // `_loaded` is set before the await, so a second readiness change arriving
                    // during `LoadActivityAsync` does not start a second load.
                    _loaded = true;
                    await LoadActivityAsync();
                }
                return;
            }

            // Neither presentation windows nor cached resources are readable, so all loaded state
            // and visible content is cleared.
            _loaded = false;
            _catalogRenderedPages.Clear();
            _catalogPrevious.Clear(); ResetConversationVisit(); ResetMailVisit();
            // A dialog flagged local-only stays open through the reset.
            if (!_protectedDialogLocalOnly)
                _protectedDialog?.Hide();
            // Bumping both epochs makes any in-flight activity or mail load that captured the old
            // value discard its result.
            _activityEpoch++;
            _mailEpoch++;
            _activityHistory = new ConversationHistoryWindow();
            // A fresh token also invalidates pending history navigation, and the lines below clear
            // its loading flag and retry backoff.
            _activityNavigationToken = Guid.NewGuid();
            _activityHistoryLoading = false;
            _activityHistoryRetryAt = 0;
            _followActivityLatest = false;
            _activityItems.Items.Clear();
            _activityConversations.Items.Clear();
            _threads.Items.Clear();
            _messages.Items.Clear();
            _attachments.Items.Clear();
            _disclosedContent.Text = "";
            _selectedActivityConversation = null;
            // The displayed conversation survives the reset only when the runtime can retain
            // authored work.
            if (!_runtime.CanRetainAuthoredWork)
                _displayedActivityConversation = null;
            _preferences = null;
            _templates.Items.Clear();
            _signatures.Items.Clear();
            _settingsStatus.Text = "";
            _accounts.Items.Clear();
            _folders.Items.Clear();
            _activityStatus.Text = "Reconnecting and checking your Organization…";
        });
    }

    private void OnAuthoritativeRefresh()
    {
        DispatcherQueue.TryEnqueue(async () =>
        {
            await RefreshWorkspaceAsync();
        });
    }

    /// <summary>
    /// Requests are coalesced: the flag is set before trying the gate, so a call that finds a pass
    /// already running returns at once and that pass loops again. Two calls during one pass cause
    /// only one extra pass.
    /// </summary>
    public async Task RefreshWorkspaceAsync()
    {
        if (_lifetime.IsCancellationRequested || !_runtime.CanPresentConversations)
            return;
        // The mail/composer catalogs wait until the scope is admitted.
        _refreshRequested = true;
        // A zero timeout makes this a non-blocking try; it never waits for the running pass.
        if (!await _refreshGate.WaitAsync(0))
            return;
        try
        {
            do {
            // Clearing the flag at the start of each pass means only requests arriving after this
            // point trigger another loop.
            _refreshRequested = false;
            await LoadActivityAsync();
            // If activity loading leaves the runtime not ready, the method exits here, the finally
            // releases the gate, and the directory step below is skipped.
            if (!_runtime.IsReady)
                return;
            // The three catalogs load in parallel; mail does a full load when there is no mail
            // visit and only refreshes the selection when there is one.
            await Task.WhenAll(
                _mailVisit == null ? LoadMailAsync() : RefreshMailSelectionAsync(),
                LoadPreferencesAsync(),
                LoadComposeCatalogAsync());
            await _composer.RefreshCompanyIdentityAsync();
            // Visit history is refreshed here only outside current-window history mode.
            if (!_currentWindowHistory)
                await RefreshVisitHistoryAsync(); } while (_refreshRequested && !_lifetime.IsCancellationRequested && _runtime.CanPresentConversations);
        }
        finally { _refreshGate.Release(); }
        // Runs only after a full set of passes, once the gate is released, and only when the
        // selected navigation item's tag is "people".
        if (((_navigation.SelectedItem as NavigationViewItem)?.Tag as string) == "people")
            await _directory.RefreshAsync();
    }

    /// <summary>
    /// Snapshots the user's position across pages, selections, composer and dialog state. The
    /// returned function is true only while the window is alive and every captured value still
    /// matches, including the directory's and composer's own checks.
    /// </summary>
    public Func<bool> CaptureNotificationNavigation()
    {
        var epoch = _activityEpoch;
        var page = _navigation.SelectedItem;
        var scope = _activityScopeAccount;
        var pageKey = _workspacePageKey;
        var selected = (_activityConversations.SelectedItem as LockedActivityConversation)?.ActivityConversationProjectionId;
        var displayed = _displayedActivityConversation?.ActivityConversationProjectionId;
        var message = SelectedActivity?.CommunicationId;
        var mailThread = _mailVisitThreadId;
        var mailMessage = SelectedMailMessage?.CommunicationId;
        var showList = _messagesShowList;
        var compose = _inlineCompose.Visibility;
        // The dialog is compared by reference, so replacing it with another instance counts as a
        // change.
        var dialog = _protectedDialog;
        var directoryCurrent = _directory.CaptureNotificationNavigation();
        var composerCurrent = _composer.CaptureNotificationNavigation();
        return () =>
            !_lifetime.IsCancellationRequested &&
            epoch == _activityEpoch &&
            page == _navigation.SelectedItem &&
            pageKey == _workspacePageKey &&
            scope == _activityScopeAccount &&
            selected == (_activityConversations.SelectedItem as LockedActivityConversation)?.ActivityConversationProjectionId &&
            displayed == _displayedActivityConversation?.ActivityConversationProjectionId &&
            message == SelectedActivity?.CommunicationId &&
            mailThread == _mailVisitThreadId &&
            mailMessage == SelectedMailMessage?.CommunicationId &&
            showList == _messagesShowList &&
            compose == _inlineCompose.Visibility &&
            ReferenceEquals(dialog, _protectedDialog) &&
            directoryCurrent() &&
            composerCurrent();
    }

    private Task LoadOlderActivityAsync() => NavigateActivityAsync("older");

    /// <summary>
    /// Scrolling to the row stops follow-latest mode. `_visitPositioned` is set even when no row
    /// carries that id.
    /// </summary>
    private void PositionActivity(string communicationId)
    {
        var item = _activityItems.Items.OfType<ListViewItem>()
            .FirstOrDefault(x => (x.Tag as LockedActivityItem)?.CommunicationId == communicationId);
        if (item is not null)
        {
            _followActivityLatest = false;
            _activityItems.ScrollIntoView(item, ScrollIntoViewAlignment.Leading);
        }
        _visitPositioned = true;
    }

    /// <summary>
    /// Direction "older" or "newer" pages from the matching cursor; "latest" uses no cursor and
    /// jumps to the newest history.
    /// </summary>
    private async Task NavigateActivityAsync(string direction)
    {
        if (_displayedActivityConversation is not { } selected) return;
        var cursor = direction == "older" ? _activityOlderCursor :
            direction == "newer" ? _activityNewerCursor : null;
        // Paging requires a cursor and no load in progress. During backoff only local disk-cache
        // cursors pass; for example, after a failure at tick T, a remote cursor tried at T+2000 ms
        // is ignored until T+5000.
        if (direction != "latest" &&
            (cursor is null ||
             _activityHistoryLoading ||
             (Environment.TickCount64 < _activityHistoryRetryAt &&
              !ConversationDiskCache.IsLocalCursor(cursor))))
            return;
        // A new token supersedes any earlier navigation; its late result or error is dropped
        // below.
        var token = _activityNavigationToken = Guid.NewGuid();
        // "latest" in current-window mode with no conversation visit also needs the displayed
        // conversation to be admitted after loading.
        var needsCurrentVisit = direction == "latest" &&
            _currentWindowHistory &&
            _runtime.CanReadCurrentWindows &&
            _conversationVisit is null;
        // If the loaded window already holds the newest activity and no admission is needed,
        // scrolling is enough and nothing is fetched.
        if (direction == "latest" && !needsCurrentVisit &&
            _activityHistory.ContainsLatest(selected.LatestActivity))
        {
            _activityHistoryLoading = false;
            ScrollActivityToLatest();
            return;
        }
        _activityHistoryLoading = true;
        var epoch = _activityEpoch;
        try
        {
            if (_currentWindowHistory && _runtime.CanReadCurrentWindows)
            {
                var replaced = await LoadCurrentMessageWindowAsync(
                    selected, epoch, cursor, direction);
                // Admission runs only if the window was replaced and no visit appeared during the
                // await.
                if (replaced && needsCurrentVisit && _conversationVisit is null)
                    await AdmitDisplayedConversationAsync(selected, epoch, false);
                return;
            }

            // The cache read is centred on the last loaded item for "older" and on the first for
            // "newer".
            var requestCenter = direction == "older"
                ? _activityHistory.Items.LastOrDefault()?.CommunicationId :
                    direction == "newer"
                ? _activityHistory.Items.FirstOrDefault()?.CommunicationId : null;
            var page = await _runtime.ConversationCache.ReadAsync(
                selected.ContactConversationId, cursor, requestCenter, direction,
                _lifetime.Token, selected.ScopeAccountId);
            // The page is dropped if the epoch or token moved, cache reading was lost, or the
            // window is closing.
            if (epoch != _activityEpoch || token != _activityNavigationToken ||
                !_runtime.CanReadCachedResources || _lifetime.IsCancellationRequested)
                return;
            // A cursor that comes back unchanged would loop forever; the throw lands in the
            // general catch below and starts the retry backoff. "older" checks `OlderCursor`,
            // falling back to `NextCursor`.
            if (cursor is not null && (direction == "older"
                        ? page.OlderCursor ?? page.NextCursor
                        : page.NewerCursor) == cursor)
                throw new InvalidOperationException("History cursor did not advance.");
            ApplyActivityHistory(page, direction);
            if (direction == "latest") ScrollActivityToLatest();
        }
        catch (Exception ex) when
            (epoch == _activityEpoch && _runtime.CanReadCachedResources &&
             ex is LockedOperationException { Status: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Gone })
        {
            // Unauthorized, Forbidden and Gone in the current epoch report a lost session and set
            // no retry backoff.
            await HandleAsync(ex, _activityStatus, "This session is no longer authorized.");
        }
        catch (Exception ex)
        {
            if (epoch != _activityEpoch || token != _activityNavigationToken)
                return;
            // `TickCount64` is in milliseconds, so remote paging is held off for five seconds.
            _activityHistoryRetryAt = Environment.TickCount64 + 5000;
            await HandleAsync(ex, _activityStatus, "History could not be loaded. Please retry.");
        }
        finally
        {
            // The loading flag is cleared only by the call that still owns the token, or in
            // current-window mode by any call from the same epoch.
            if (token == _activityNavigationToken ||
                (_currentWindowHistory && epoch == _activityEpoch))
                _activityHistoryLoading = false;
        }
    }

    /// <summary>
    /// Current-window mode reloads the displayed conversation's window. Otherwise the cached
    /// history of the selected conversation is re-read, but only during a conversation visit.
    /// </summary>
    private async Task RefreshVisitHistoryAsync()
    {
        if (_currentWindowHistory && _runtime.CanReadCurrentWindows &&
            _displayedActivityConversation is { } current)
        {
            await LoadCurrentMessageWindowAsync(
                current, _activityEpoch, null, "refresh");
            return;
        }
        if (_selectedActivityConversation is not { } selected ||
            _conversationVisit is null)
            return;
        var epoch = _activityEpoch;
        var token = _activityNavigationToken;
        // Without a newer cursor the refresh is requested with no centre; with one, it centres on
        // the first visible observation row.
        var front = _observationRows.FirstOrDefault(x => x.Value.Visible).Value;
        var requestCenter = _activityNewerCursor is null
            ? null
            : front.CommunicationId;
        try
        {
            var page = await _runtime.ConversationCache.ReadAsync(
                selected.Value.ContactConversationId, null, requestCenter,
                "refresh", _lifetime.Token, selected.Value.ScopeAccountId);
            if (epoch != _activityEpoch || token != _activityNavigationToken ||
                !_runtime.IsReady || _lifetime.IsCancellationRequested)
                return;
            ApplyActivityHistory(page, "refresh");
            // When the cache reports the reader's anchor invalid, the view jumps to the newest
            // activity.
            if (page.ReaderAnchorInvalidated)
                ScrollActivityToLatest();
        }
        catch (Exception ex)
        {
            if (epoch != _activityEpoch || token != _activityNavigationToken ||
                _lifetime.IsCancellationRequested)
                return;
            await HandleAsync(ex, _activityStatus, "History could not be loaded. Please retry.");
        }
    }

    /// <summary>
    /// Appends the next 100 threads of the selected account and folder; it does nothing without
    /// both selections and a cursor.
    /// </summary>
    private async Task LoadMoreMailThreadsAsync()
    {
        if (_accounts.SelectedItem is not LockedCommunicationAccount account ||
            _folders.SelectedItem is not LockedEmailFolder folder ||
            _mailThreadCursor is not { } cursor) return;
        var epoch = _mailEpoch;
        var page = await _runtime.EmailRead.ListThreadsAsync(
            _runtime.Context, account.CommunicationAccountId, folder.FolderKey, null,
            cursor, 100, _lifetime.Token);
        if (epoch != _mailEpoch || !_runtime.IsReady || _lifetime.IsCancellationRequested)
            return;
        // A changed snapshot revision means cursor pages no longer line up, so paging stops until
        // the folder is reloaded.
        if (page.Page.SnapshotRevision != _mailThreadSnapshot)
        {
            _mailThreadCursor = null;
            _mailStatus.Text = "This folder changed. Select it again or refresh Inbox before loading more threads.";
            return;
        }
        // A repeated cursor would keep fetching the same page forever.
        if (page.Page.NextCursor == cursor)
            throw new InvalidDataException("Email thread pagination repeated.");
        // Threads already listed keep their place; only new `ChannelThreadId`s, compared
        // ordinally, are appended.
        var seen = _threads.Items.OfType<LockedEmailThreadSummary>()
            .Select(x => x.ChannelThreadId).ToHashSet(StringComparer.Ordinal);
        foreach (var thread in page.Threads)
            if (seen.Add(thread.ChannelThreadId)) _threads.Items.Add(thread);
        _mailThreadCursor = page.Page.NextCursor;
        _mailStatus.Text = _mailThreadCursor is null
            ? "All threads in this folder are loaded."
            : "More threads are available.";
    }

    private async Task LoadOlderMailMessagesAsync()
    {
        if (_threads.SelectedItem is not LockedEmailThreadSummary thread || _mailOlderCursor is not { } cursor)
            return;
        var epoch = _mailEpoch;
        // The admission predicate ties the cache to this mail epoch; it is checked before the
        // fetch and again after it.
        var admission = await _runtime.OpenCurrentCacheAsync(
            () => epoch == _mailEpoch &&
                _runtime.CanReadCurrentWindows);
        _mailReadAdmission = admission;
        if (!_runtime.CurrentCacheEpoch(admission))
            return;
        var page = await _runtime.EmailRead.ListMessagesAsync(
            _runtime.Context, thread.ChannelThreadId, null, cursor, 100,
            _lifetime.Token);
        if (!_runtime.CurrentCacheEpoch(admission) ||
            epoch != _mailEpoch || !_runtime.IsReady ||
            _lifetime.IsCancellationRequested)
            return;
        // A thread whose snapshot changed since the first page cannot be paged further.
        if (page.Page.SnapshotRevision != _mailMessageSnapshot)
        {
            _mailOlderCursor = null;
            _mailStatus.Text = "This thread changed. Select it again or refresh Inbox before loading older emails.";
            return;
        }
        var next = page.Page.OlderCursor ?? page.Page.NextCursor;
        if (next == cursor)
            throw new InvalidDataException("Email message pagination repeated.");
        // The scroll anchor is captured before the list is rebuilt so the reader's position is
        // restored afterwards.
        var anchor = ScrollPageView.Capture(
            _messages,
            x => x is LockedEmailMessageSummary m ? m.CommunicationId : null);
        var selected = SelectedMailMessage?.CommunicationId;
        var existing = _messages.Items.OfType<ListViewItem>()
            .Select(x => (LockedEmailMessageSummary)x.Tag!);
        // Fetched messages come first, and `GroupBy` keeps the first of each id in first-seen
        // order. Example: fetched [a, b] with existing [b, c] gives [a, b (fetched copy), c].
        var messages = page.Messages.Concat(existing)
            .GroupBy(x => x.CommunicationId, StringComparer.Ordinal)
            .Select(x => x.First())
            .ToArray();
        _mailOlderCursor = next;
        _messages.Items.Clear();
        foreach (var message in messages)
            _messages.Items.Add(message);
        RenderMailRows();
        _mailPaintAdmission = admission;
        // The previously selected message is selected again by id once its row has been rebuilt.
        if (selected is not null)
        {
            var item = _messages.Items.OfType<ListViewItem>()
                .FirstOrDefault(x => ((LockedEmailMessageSummary)x.Tag!).CommunicationId == selected);
            if (item is not null) _messages.SelectedItem = item;
        }
        ScrollPageView.Restore(
            _messages,
            anchor,
            x => x is LockedEmailMessageSummary m ? m.CommunicationId : null);
        _mailStatus.Text = next is null
            ? "All emails in this thread are loaded."
            : "Older emails are available.";
    }

    /// <summary>
    /// Shows an internal note label, or the channel label with sent-via or received-at route.
    /// Outbound items with a delivery state append that state; any other item with a read receipt
    /// appends the reader.
    /// </summary>
    private static string CompactMetadata(LockedActivityItem item)
    {
        // Keep sending, delivery, read lifecycle and body disclosure separate;
        // an accepted send or SMTP handoff is not delivery evidence.
        var value = item.Channel == "internal"
            ? "Internal note"
            : $"{WindowsMessageType.Label(item.Channel)} · " +
              $"{(item.Direction == "outbound" ? "Sent via " : "Received at ")}{item.RouteDisplayName}";
        if (item.Direction == "outbound" && item.DeliveryState is { } state)
            value += $" · {NormalizedDeliveryLabel(state)}";
        else if (item.ReadReceipt is { } receipt)
            value += $" · Read by {receipt.DisplayName}";
        return value;
    }

    /// <summary>
    /// Any state outside the listed ones shows "Status unavailable".
    /// </summary>
    private static string NormalizedDeliveryLabel(string state) => state switch
    {
        "queued" => "Sending",
        "submitted" => "Sent to provider",
        "delivered" => "Delivered",
        "failed" => "Failed",
        "deferred" => "Delayed",
        "cancelled" => "Cancelled",
        "partial" => "Partially delivered",
        "accepted" => "Accepted by Bottle; delivery not disclosed",
        _ => "Status unavailable"
    };

    /// <summary>
    /// Puts the full local timestamp above the compact line, then adds a line with the read
    /// receipt's reader and local read time.
    /// </summary>
    private static string DetailedMetadata(LockedActivityItem item)
    {
        var value = ConversationTimePresentation.FullTimestamp(
                item.OccurredAt, TimeZoneInfo.Local) +
            "\n" + CompactMetadata(item);
        if (item.ReadReceipt is { } receipt)
            value += $"\nTeam read by {receipt.DisplayName}: " +
                ConversationTimePresentation.FullTimestamp(
                    receipt.ReadAt, TimeZoneInfo.Local);
        return value;
    }

    /// <summary>
    /// Voice items take their own path. Other items reuse a cached body as a synthetic confirmed
    /// outcome, or else request a disclosure for the item's revision.
    /// </summary>
    private async Task DiscloseActivityAsync()
    {
        if (SelectedActivity is not { } selected) return;
        if (selected.Channel == "voice")
        {
            await DiscloseHistoricalVoiceAsync(selected);
            return;
        }
        var epoch = _activityEpoch;
        // A cached body needs no new disclosure.
        var cachedBody = await _runtime.ConversationCache.ContentAsync(
            selected.CommunicationId, selected.Revision, _lifetime.Token);
        var result = cachedBody is { } existingPage
            ? (LockedDisclosureOutcome)new LockedDisclosureOutcome.Confirmed(
                new LockedCommunicationDisclosure(
                    LockedDisclosureKind.MessagingPage,
                    selected.CommunicationId, "cache_activity_page.v1",
                    existingPage))
            : await RequestDisclosureAsync(
                LockedDisclosureKind.MessagingPage, selected.CommunicationId,
                selected.Revision);
        // The result is dropped if the epoch moved, cache reading was lost, the window is closing,
        // or another activity was selected.
        if (epoch != _activityEpoch || !_runtime.CanReadCachedResources ||
            _lifetime.IsCancellationRequested ||
            SelectedActivity?.CommunicationId != selected.CommunicationId)
            return;
        if (result is not LockedDisclosureOutcome.Confirmed confirmed)
        {
            // Explicitly retry the same user intent (and disclosure ID). A
            // prior 503 or connection outcome must not remain a disabled
            // permanent "can't read this message" state.
            _activityStatus.Text = "Disclosure outcome is unknown. Choose Read full message again to retry the same request.";
            return;
        }
        var presentation = confirmed.Disclosure.Representation;
        // The disclosed representation must name the same communication and channel as the
        // selected item.
        if (presentation.GetProperty("communicationId").GetString() != selected.CommunicationId ||
            presentation.GetProperty("channel").GetString() != selected.Channel)
            throw new InvalidDataException("Disclosure changed identity.");

        var content = presentation.GetProperty("content");
        // Email bodies come from `plainText`; all other channels come from `text`.
        var plain = selected.Channel == "email"
            ? content.GetProperty("plainText").GetString()
            : content.GetProperty("text").GetString();
        var panel = new StackPanel { Spacing = 12 };
        if (!string.IsNullOrWhiteSpace(plain))
            panel.Children.Add(new TextBlock { Text = plain, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        var requestContext = _runtime.Context;
        // The work scope is captured so attachment rendering can stop once the scope, epoch,
        // window readability or selection changes.
        var mediaGeneration = _runtime.CurrentWorkScope;
        Func<bool> isCurrent = () =>
            epoch == _activityEpoch && _runtime.CanReadCurrentWindows &&
            !_lifetime.IsCancellationRequested &&
            mediaGeneration == _runtime.CurrentWorkScope &&
            SelectedActivity?.CommunicationId == selected.CommunicationId;
        await RenderReceivedAttachmentsAsync(
            panel, presentation, requestContext, isCurrent, _lifetime.Token);
        // Checked again after attachments render, since the await may outlast the selection.
        if (!isCurrent())
            return;
        // The third argument says whether the body came from the cache.
        await ShowProtectedDialogAsync(new ContentDialog {
            XamlRoot = Content.XamlRoot,
            Title = selected.Channel == "internal" ? "Internal note" : "Message",
            Content = new ScrollViewer { Content = panel, MaxHeight = 500 },
            CloseButtonText = "Close"
        }, cachedBody != null, false);
    }
}
