/*
 * Tracks which message rows are on screen and reports reads and visit openings for two views: the
 * mail thread and the activity conversation. A repeating 100 ms dispatcher timer runs
 * ObserveVisibleMessagesAsync, which first recomputes visible rows, then handles the mail visit,
 * then the conversation opening, then sends any pending conversation read batch.
 * TrackObservationRow fills _observationRows with a visible flag per row, and both the mail and
 * activity filters read from it. Each request snapshots epochs and the work scope before awaiting
 * and drops its result if any of them changed. A per-kind submitting flag stops overlapping
 * requests.
 */
using Bottle.Windows.App.Services;
using Bottle.Windows.App.Views;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;
using global::Windows.Storage.Pickers;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using Microsoft.Windows.System;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Numerics;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.BadgeNotifications;
using Microsoft.Windows.Globalization;
using Muxc = Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Media.Capture;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window
{
    /// <summary>
    /// Picks the row whose CommunicationId matches firstUnread, or the last row when firstUnread is
    /// null. The scroll is queued on the dispatcher, and it marks the mail visit as positioned even
    /// when the list is empty.
    /// </summary>
    private void PositionMail(string? firstUnread)
    {
        var rows = _messages.Items.OfType<ListViewItem>().ToArray();
        var target = firstUnread is null
            ? rows.LastOrDefault()
            : rows.FirstOrDefault(x => (x.Tag as LockedEmailMessageSummary)?.CommunicationId == firstUnread);
        // An id that is not among the loaded rows leaves _mailVisitPositioned untouched, so the
        // mail visit stays unpositioned until a later call finds the row.
        if (firstUnread is not null && target is null) return;
        DispatcherQueue.TryEnqueue(() =>
        {
            // The list may have been repopulated before the queued callback runs, so a row that
            // has left it is not scrolled to and positioning is not marked.
            if (target is not null && !_messages.Items.Contains(target)) return;
            if (target is not null)
                _messages.ScrollIntoView(target, ScrollIntoViewAlignment.Leading);
            _mailVisitPositioned = true;
        });
    }
    /// <summary>
    /// Scrolls synchronously and returns an already completed task; nothing happens when the list
    /// has no ListViewItem rows.
    /// </summary>
    private Task JumpToLatestMailAsync()
    {
        var latest = _messages.Items.OfType<ListViewItem>().LastOrDefault();
        if (latest is not null) _messages.ScrollIntoView(latest);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Feeds the visible inbound rows of the current mail thread into _mailObservations, then sends
    /// either the visit opening or one read batch per call. Opening wins whenever it is due.
    /// </summary>
    private async Task ObserveMailVisitAsync()
    {
        var selected = MailSurfaced;
        _mailObservations.Update(_observationRows
            .Where(x => x.Value.Visible && x.Key.IsLoaded && x.Key.Tag is LockedEmailMessageSummary message && message.ChannelThreadId == _mailVisitThreadId && message.Direction == "inbound")
            .Select(x => x.Value.CommunicationId), selected, Environment.TickCount64);
        // The clock is advanced every tick, before the early-return guard, so its readiness keeps
        // tracking MailSurfaced even while a request is in flight.
        var ready = _mailOpeningClock.Ready(selected, Environment.TickCount64);
        if (_mailObservationSubmitting ||
            _mailVisit is not { } visit ||
            _mailVisitContext is not { } context ||
            _mailVisitProjection is not { } projection)
            return;
        var observations = _mailObservations;
        var batch = observations.Next(Environment.TickCount64);
        // Once the visit is opened, only read batches are sent. Before that, a ready clock makes
        // this call an opening, and any pending batch waits for a later tick.
        var opening = !_mailVisitOpened && ready;
        if (!opening && batch is null) return;
        // Snapshots compared after the await; a change to any of them means the mail view or work
        // scope moved on and the response is ignored.
        var epoch = _mailEpoch;
        var generation = _runtime.CurrentWorkScope;
        var clock = _mailOpeningClock;
        _mailObservationSubmitting = true;
        try
        {
            var admission = _runtime.CaptureCurrentCommandEpoch();
            if (!_runtime.IsCurrentCommandEpoch(admission)) return;
            var response = opening
                ? await _runtime.Activity.OpenVisitAsync(context, projection.Value, visit, _mailOpenKey!, _lifetime.Token)
                : await _runtime.Activity.ObserveReadAsync(context, projection.Value, batch!.Ids, batch.Key, _lifetime.Token);
            // A stale response leaves the clock, the batch and the projection as they were,
            // because neither Succeeded nor the projection swap is reached.
            if (!_runtime.IsCurrentCommandEpoch(admission) || epoch != _mailEpoch || generation != _runtime.CurrentWorkScope || _mailVisit != visit || !_runtime.IsReady) return;
            if (opening)
            {
                clock.Succeeded();
                _mailVisitOpened = true;
            }
            else observations.Succeeded(batch!);
            // Revisions are decimal strings compared numerically: "12" versus "9" gives 12 >= 9,
            // whereas an ordinal string compare would rank "12" below "9". Equal revisions still
            // replace the projection.
            if (BigInteger.Parse(response.Value.Revision) >= BigInteger.Parse(projection.Value.Revision))
                _mailVisitProjection = response;
            await RefreshMailSelectionAsync();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception failure)
        {
            // Failures from a superseded visit, scope or observation tracker are dropped without
            // touching the current state.
            if (_lifetime.IsCancellationRequested || epoch != _mailEpoch || generation != _runtime.CurrentWorkScope || _mailVisit != visit || !ReferenceEquals(observations, _mailObservations)) return;
            // A definitive rejection is settled rather than retried. The opening clock gets
            // Succeeded instead of Failed, and a rejected batch clears positioning so PositionMail
            // has to run again before more reads are marked.
            if (failure is LockedOperationException operation && MessageVisibilityObservations.IsDefinitiveRejection((int)operation.Status))
            {
                if (opening) clock.Succeeded();
                else if (batch is not null)
                {
                    observations.Rejected(batch, Environment.TickCount64);
                    _mailVisitPositioned = false;
                }
                await HandleWorkspaceErrorAsync(failure, opening ? WorkspaceFailureStage.ConversationOpen : WorkspaceFailureStage.MessageRead);
                return;
            }
            // Any other failure is recorded with the current tick so the clock or tracker can
            // schedule its own retry.
            if (opening) clock.Failed(Environment.TickCount64);
            else if (batch is not null) observations.Failed(batch, Environment.TickCount64);
        }
        finally
        {
            // Cleared on every path, including the early returns inside try, so the next timer
            // tick can submit again.
            _mailObservationSubmitting = false;
        }
    }
    /// <summary>
    /// Older or newer pages load only while the inbox tab is selected, a mail thread is open and
    /// the supplied cursor is non-null. TickCount64 is passed as the paging clock.
    /// </summary>
    private void WireMailScroll(ListView list, bool older, Func<string?> cursor, Func<Task> load) => ScrollPageView.Attach(list, older, () => _navigation.SelectedItem is NavigationViewItem { Tag: "inbox" } && _mailVisitThreadId is not null && cursor() is not null, load, () => Environment.TickCount64);
    /// <summary>
    /// Starts a fresh conversation visit with a new opening clock and a new open key made of
    /// "windows_open_" and 32 hex digits from a GUID. Each visit therefore sends its own key to
    /// OpenVisitAsync.
    /// </summary>
    private void ResetConversationVisit()
    {
        _conversationVisit = null;
        _visitContext = null;
        _visitOpened = false;
        _visitPositioned = false;
        _openingClock = new();
        _visitOpenKey = $"windows_open_{Guid.NewGuid():N}";
    }
    /// <summary>
    /// True only when the window is in the foreground, the runtime is ready, no protected dialog is
    /// shown, the selected conversation has been positioned, both the detail and the history host
    /// are visible, and the navigation tag is "all".
    /// </summary>
    private bool ConversationSurfaced => _observationForeground && _runtime.IsReady && !_lifetime.IsCancellationRequested && _protectedDialog is null && _selectedActivityConversation is not null && _visitPositioned && _messageDetail.Visibility == Visibility.Visible && ((FrameworkElement)_messageSurface.FindName("HistoryHost")).Visibility == Visibility.Visible && (_navigation.SelectedItem as NavigationViewItem)?.Tag as string == "all";
    private async Task OpenSurfacedConversationAsync()
    {
        // Short-circuit order matters: once _visitOpened is true, Ready is not called, so the
        // clock stops being advanced.
        if (_visitOpened || !_openingClock.Ready(ConversationSurfaced, Environment.TickCount64) || _openingSubmitting || _conversationVisit is not { } visit || _visitContext is not { } context || _selectedActivityConversation is not { } selected) return;
        var epoch = _activityEpoch;
        var generation = _runtime.CurrentWorkScope;
        var clock = _openingClock;
        var admission = _runtime.CaptureCurrentCommandEpoch();
        if (!_runtime.IsCurrentCommandEpoch(admission)) return;
        _openingSubmitting = true;
        try
        {
            var response = await _runtime.Activity.OpenVisitAsync(context, selected.Value, visit, _visitOpenKey!, _lifetime.Token);
            // Comparing the clock by reference detects ResetConversationVisit or
            // ResetMessageObservation having run during the await; both replace _openingClock.
            if (!_runtime.IsCurrentCommandEpoch(admission) || epoch != _activityEpoch || generation != _runtime.CurrentWorkScope || !ReferenceEquals(clock, _openingClock) || !_runtime.IsReady) return;
            clock.Succeeded();
            _visitOpened = true;
            // The selection is replaced only if the response is not older than the current one.
            // _selectingNotification is cleared in finally, even if ReplaceActivityConversation
            // throws.
            if (_selectedActivityConversation is { } current && BigInteger.Parse(response.Value.Revision) >= BigInteger.Parse(current.Value.Revision))
            {
                _selectedActivityConversation = response;
                _selectingNotification = true;
                try { ReplaceActivityConversation(response.Value); }
                finally { _selectingNotification = false; }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception failure)
        {
            if (!_runtime.IsCurrentCommandEpoch(admission) || epoch != _activityEpoch || generation != _runtime.CurrentWorkScope || !ReferenceEquals(clock, _openingClock) || !_runtime.IsReady || _lifetime.IsCancellationRequested) return;
            if (failure is LockedOperationException operation && MessageVisibilityObservations.IsDefinitiveRejection((int)operation.Status))
            {
                // A definitive rejection marks the clock succeeded, so the same visit is not
                // opened again, and passes the error to the workspace handler.
                clock.Succeeded();
                await HandleWorkspaceErrorAsync(failure, WorkspaceFailureStage.ConversationOpen);
                return;
            }
            clock.Failed(Environment.TickCount64);
        }
        finally
        {
            _openingSubmitting = false;
        }
    }
    /// <summary>
    /// The async Tick handler does not block later ticks, so a new tick can start while an earlier
    /// one is still awaiting. The submitting flags keep requests of each kind from overlapping.
    /// </summary>
    private void StartMessageObservation()
    {
        _observationTimer = DispatcherQueue.CreateTimer();
        _observationTimer.Interval = TimeSpan.FromMilliseconds(100);
        _observationTimer.IsRepeating = true;
        _observationTimer.Tick += async (_, _) => await ObserveVisibleMessagesAsync();
        _observationTimer.Start();
    }
    /// <summary>
    /// Replaces every tracker and clock and records the work scope, so UpdateObservationVisibility
    /// can detect a scope change and reset again. _mailVisitOpened and _visitOpened are left as
    /// they are.
    /// </summary>
    private void ResetMessageObservation()
    {
        _observations = new();
        _mailObservations = new();
        _mailOpeningClock = new();
        _openingClock = new();
        _observationGeneration = _runtime.CurrentWorkScope;
    }
    /// <summary>
    /// Each row starts as not visible. The viewport handler marks it visible when the viewport
    /// overlaps the row with positive size. Example: for a row 60 high, Y = -50 with Height = 80
    /// gives Y &lt; 60 and Y + Height = 30 &gt; 0, so the row is visible; Y = 60 is not.
    /// </summary>
    private void TrackObservationRow(ListViewItem row, string communicationId)
    {
        _observationRows[row] = (communicationId, false);
        row.EffectiveViewportChanged += (_, args) =>
        {
            var viewport = args.EffectiveViewport;
            var visible = row.IsLoaded &&
                row.Visibility == Visibility.Visible &&
                viewport.Width > 0 &&
                viewport.Height > 0 &&
                viewport.X < row.ActualWidth &&
                viewport.Y < row.ActualHeight &&
                viewport.X + viewport.Width > 0 &&
                viewport.Y + viewport.Height > 0;
            _observationRows[row] = (communicationId, visible);
            UpdateObservationVisibility();
        };
        row.Unloaded += (_, _) =>
        {
            // Unloaded rows leave the map, so they drop out of the next Update for both mail and
            // activity.
            _observationRows.Remove(row);
            UpdateObservationVisibility();
        };
    }
    private void UpdateObservationVisibility()
    {
        // A changed work scope discards all pending batches before the rows are counted again.
        if (_observationGeneration != _runtime.CurrentWorkScope) ResetMessageObservation();
        var selected = ConversationSurfaced;
        _observations.Update(_observationRows
            .Where(x => x.Value.Visible &&
                x.Key.IsLoaded &&
                x.Key.Tag is LockedActivityItem { } message &&
                message.ContactConversationId == _selectedActivityConversation?.Value.ContactConversationId)
            .Select(x => x.Value.CommunicationId), selected,
            Environment.TickCount64);
    }
    /// <summary>
    /// Mail runs first, then the conversation opening; the read batch below is sent only for the
    /// activity conversation selected at this point.
    /// </summary>
    private async Task ObserveVisibleMessagesAsync()
    {
        UpdateObservationVisibility();
        await ObserveMailVisitAsync();
        await OpenSurfacedConversationAsync();
        if (_observationSubmitting || _selectedActivityConversation is not { } selected) return;
        var observations = _observations;
        var batch = observations.Next(Environment.TickCount64);
        if (batch is null) return;
        var epoch = _activityEpoch;
        var generation = _runtime.CurrentWorkScope;
        var admission = _runtime.CaptureCurrentCommandEpoch();
        if (!_runtime.IsCurrentCommandEpoch(admission)) return;
        _observationSubmitting = true;
        try
        {
            var response = await _runtime.Activity.ObserveReadAsync(
                _runtime.Context, selected.Value, batch.Ids, batch.Key,
                _lifetime.Token);
            // The batch is marked succeeded only when nothing changed during the await; otherwise
            // it stays pending in a tracker that may already be discarded.
            if (!_runtime.IsCurrentCommandEpoch(admission) || !ReferenceEquals(observations, _observations) || epoch != _activityEpoch || !_runtime.IsReady || generation != _runtime.CurrentWorkScope || _lifetime.IsCancellationRequested) return;
            observations.Succeeded(batch);
            // The response must belong to the same projection and must not be older by revision,
            // or the current selection stays.
            if (_selectedActivityConversation is not { } current ||
                current.Value.ActivityConversationProjectionId !=
                    response.Value.ActivityConversationProjectionId ||
                BigInteger.Parse(response.Value.Revision) <
                    BigInteger.Parse(current.Value.Revision)) return;
            _selectedActivityConversation = response;
            _selectingNotification = true;
            try { ReplaceActivityConversation(response.Value); }
            finally { _selectingNotification = false; }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception failure)
        {
            if (!_runtime.IsCurrentCommandEpoch(admission) || !ReferenceEquals(observations, _observations) || epoch != _activityEpoch || generation != _runtime.CurrentWorkScope || !_runtime.IsReady || _lifetime.IsCancellationRequested) return;
            if (failure is LockedOperationException operation &&
                MessageVisibilityObservations.IsDefinitiveRejection((int)operation.Status))
            {
                observations.Rejected(batch, Environment.TickCount64);
                if (!ReferenceEquals(observations, _observations)) return;
                // A 401 or 403 goes to the workspace error handler and does not reload.
                if (operation.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    await HandleWorkspaceErrorAsync(failure, WorkspaceFailureStage.MessageRead);
                    return;
                }
                // Other definitive rejections rebuild the trackers and reload activity. If the
                // reload leaves nothing selected, the same contact conversation is looked up and
                // reselected.
                ResetMessageObservation();
                await LoadActivityAsync();
                if (!_runtime.IsReady || _lifetime.IsCancellationRequested ||
                    _selectedActivityConversation is not null) return;
                var fallback = _activityConversations.Items.OfType<LockedActivityConversation>()
                    .FirstOrDefault(item => item.ContactConversationId ==
                        selected.Value.ContactConversationId);
                if (fallback is null) return;
                _selectingNotification = true;
                try { _activityConversations.SelectedItem = fallback; }
                finally { _selectingNotification = false; }
                await LoadConversationAsync(fallback);
            }
            else observations.Failed(batch, Environment.TickCount64);
        }
        finally
        {
            _observationSubmitting = false;
        }
    }
}
