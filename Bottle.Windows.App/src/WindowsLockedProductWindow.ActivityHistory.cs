/*
 * Loads the activity conversation's message history into the locked product window, either from
 * the local conversation cache or from a fresh server window, and keeps the list either pinned to
 * the latest message or held at the user's reading position. LoadCurrentMessageWindowAsync
 * rechecks a chain of staleness guards after every await: activity epoch, navigation token,
 * lifetime and cache lease. It then hands pages to ApplyCurrentMessagePage, which keeps bodies
 * keyed by id and revision and calls ApplyActivityHistory to rebuild rows around a saved anchor
 * row. WireActivityHistory arms paging only from real user gestures, and the mail members reset a
 * mail visit and page thread messages until a target message is loaded.
 */
namespace Bottle.Windows.App;

using System.IO.Pipes;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bottle.Windows.App.Services;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using global::Windows.ApplicationModel.DataTransfer;

public sealed partial class WindowsLockedProductWindow : Window {
  /// <summary>
  /// Returns true only when a page was applied, everything is still current, and any requested
  /// anchor is present in the history. When a cursor is given or server reads are unavailable, it
  /// tries cached navigation first. Otherwise it reads the conversation's exact revision and then
  /// its message window. A caller-supplied admittedCurrent replaces every internal staleness check.
  /// </summary>
  private async Task<bool> LoadCurrentMessageWindowAsync(
      LockedActivityConversation conversation,
      int epoch,
      string? cursor,
      string direction,
      string? requestedAnchor = null,
      Func<bool>? admittedCurrent = null) {
    // The caller's admission is already stale, so this returns before taking the navigation token.
    if (admittedCurrent?.Invoke() == false) {
      return false;
    }
    // Taking a new token makes every earlier in-flight load on this window fail its checks, so
    // only the latest navigation can paint.
    var navigation = _activityNavigationToken = Guid.NewGuid();
    ConversationCacheLease? cacheLease = null;
    // Used for retiring the selection and for revalidation. It needs server reads to be allowed
    // and a lease in the current cache epoch.
    bool admissionCurrent() => admittedCurrent?.Invoke() ??
      (epoch == _activityEpoch &&
       _activityNavigationToken == navigation &&
       _runtime.CanReadCurrentWindows &&
       !_lifetime.IsCancellationRequested &&
       cacheLease != null &&
       _runtime.CurrentCacheEpoch(cacheLease));
    // Passed to OpenCurrentCacheAsync before the lease exists, so it accepts a null lease and does
    // not require the runtime to be ready.
    bool cachedCurrent() => admittedCurrent?.Invoke() ??
      (epoch == _activityEpoch &&
       _activityNavigationToken == navigation &&
       !_lifetime.IsCancellationRequested &&
       (cacheLease == null || _runtime.CurrentCacheEpoch(cacheLease)));
    // The strictest check: the runtime must be ready and the lease must still belong to the
    // current cache epoch.
    bool current() => admittedCurrent?.Invoke() ??
      (epoch == _activityEpoch &&
       _activityNavigationToken == navigation &&
       _runtime.IsReady &&
       !_lifetime.IsCancellationRequested &&
       cacheLease != null &&
       _runtime.CurrentCacheEpoch(cacheLease));
    // Assigning cacheLease here lets the closures above see the lease from now on.
    ConversationCacheLease lease = cacheLease =
        await _runtime.OpenCurrentCacheAsync(cachedCurrent);
    _messageReadAdmission = lease;
    if (!cachedCurrent()) {
      return false;
    }

    if (cursor != null || !_runtime.CanReadCurrentWindows) {
      // With no explicit anchor, paging "older" anchors on the last loaded item and "newer" on the
      // first one. Any other direction has no anchor.
      string? anchor = requestedAnchor ??
          (direction == "older"
              ? _activityHistory.Items.LastOrDefault()?.CommunicationId
              : direction == "newer"
                  ? _activityHistory.Items.FirstOrDefault()?.CommunicationId
                  : null);
      var cached = await _runtime.ReadCachedCurrentNavigationAsync(conversation, cursor, anchor, direction, cachedCurrent);
      if (!cachedCurrent()) {
        return false;
      }
      // A cache hit paints and records the paint admission, and the result reports whether it was
      // still current afterwards.
      if (cached != null) {
        ApplyCurrentMessagePage(cached, direction);
        _messagePaintAdmission = lease;
        return cachedCurrent();
      }
      // A local cursor only means something to the disk cache, so a cache miss on it cannot fall
      // through to a server read.
      if (ConversationDiskCache.IsLocalCursor(cursor)) {
        return false;
      }
    }

    if (!_runtime.CanReadCurrentWindows) {
      return false;
    }
    var anchorId = requestedAnchor;
    // A refresh while not following the latest anchors on the first visible row, so the server
    // window includes what the user is reading. Only rows that have been measured in the same
    // XamlRoot can be positioned.
    if (requestedAnchor == null && direction == "refresh" && !_followActivityLatest) {
      var scroll = _activityScroll;
      if (scroll != null)
        foreach (var row in _activityItems.Items.OfType<ListViewItem>()) {
          if (row.Tag is LockedActivityItem item && row.ActualHeight > 0 &&
              row.XamlRoot == scroll.XamlRoot && IsVisibleHistoryRow(row, scroll)) {
            anchorId = item.CommunicationId;
            break;
          }
        }
    }
    LockedRevisioned<LockedActivityConversation> exact;
    try {
      exact = await _runtime.Activity.ReadAsync(_runtime.Context,
          conversation.ContactConversationId, _lifetime.Token,
          communicationAccountId: conversation.ScopeAccountId);
    } catch (LockedOperationException refused)
        when (refused.Status == HttpStatusCode.NotFound &&
              refused.Error.Code == "resource_not_found") {
      // A not-found conversation retires the selection. The activity list reloads only when this
      // load owns its admission. With a caller-supplied admission the exception is rethrown so the
      // caller sees it.
      if (!current()) {
        return false;
      }
      if (await RetireCurrentSelectionAsync(conversation, admissionCurrent) &&
          admittedCurrent == null) {
        await LoadActivityAsync();
      }
      if (admittedCurrent != null) {
        throw;
      }
      return false;
    }
    if (!current()) {
      return false;
    }
    // A different projection id means the selected conversation no longer matches the server, so
    // it is handled the same way as a missing one.
    if (exact.Value.ActivityConversationProjectionId !=
        conversation.ActivityConversationProjectionId) {
      if (await RetireCurrentSelectionAsync(conversation, admissionCurrent) &&
          admittedCurrent == null) {
        await LoadActivityAsync();
      }
      return false;
    }
    _runtime.CheckCurrentWindow(
        "activity_conversation",
        [(exact.Value.ActivityConversationProjectionId, exact.Value.Revision,
         exact.Value.ScopeAccountId)]);
    LockedCacheMessagePage page;
    try {
      page = await _runtime.CurrentWindowReader.ReadCurrentWindowAsync(
          _runtime.Context, exact.Value, cursor, _lifetime.Token, anchorId);
    } catch (LockedOperationException refused)
        when (requestedAnchor == null && anchorId != null &&
              refused.Status == HttpStatusCode.NotFound &&
              refused.Error.Code == "resource_not_found") {
      if (!current()) {
        return false;
      }
      exact = await _runtime.Activity.ReadAsync(_runtime.Context,
          conversation.ContactConversationId, _lifetime.Token,
          communicationAccountId: conversation.ScopeAccountId);
      if (!current() || exact.Value.ActivityConversationProjectionId !=
          conversation.ActivityConversationProjectionId) {
        return false;
      }
      _runtime.CheckCurrentWindow("activity_conversation",
          [(exact.Value.ActivityConversationProjectionId, exact.Value.Revision,
           exact.Value.ScopeAccountId)]);
      // Clearing anchorId also makes the page persist as an unanchored window.
      anchorId = null;
      page = await _runtime.CurrentWindowReader.ReadCurrentWindowAsync(
          _runtime.Context, exact.Value, null, _lifetime.Token, null);
    }
    if (!current()) {
      return false;
    }
    _runtime.CheckCurrentWindow("communication",
        page.Page.Items.Select(x => (x.CommunicationId, x.Revision,
            (string?)null)));
    // A snapshot taken before the page is applied, so a refresh can revalidate the old rows
    // against the new ones.
    var previous = _activityHistory.Items.ToArray();
    var durable = true;
    try {
      await _runtime.PersistCurrentMessagesAsync(
          exact.Value, page, anchorId, direction, current);
    } catch (ConversationCacheCapacityException) {
      durable = false;
      foreach (var content in page.Contents) {
        if (!page.Page.Items.Any(x =>
            x.CommunicationId ==
                content.GetProperty("communicationId").GetString() &&
            x.Revision ==
                content.GetProperty("communicationRevision").GetString())) {
          throw new InvalidDataException("Current body does not match returned headers.");
        }
      }
      await _runtime.ValidateMemoryOnlyWindowAsync(
          [exact.Value], page.Page.Items, current);
    }
    if (!current()) {
      return false;
    }
    // A requested anchor means the user jumped to a specific message, so following the latest
    // stops.
    if (requestedAnchor != null) {
      _followActivityLatest = false;
    }
    ApplyCurrentMessagePage(page, direction);
    _messagePaintAdmission = lease;
    if (!durable) {
      _activityStatus.Text = "Shown online; these updates aren’t saved for offline use.";
    }
    // Following the latest applies only when no specific message was requested.
    if (requestedAnchor == null &&
        (direction == "latest" ||
         (direction == "refresh" && _followActivityLatest))) {
      ScrollActivityToLatest();
    }
    // Revalidation runs only on refresh while the shared transport is connected.
    if (direction == "refresh" && _runtime.SharedTransportConnected) {
      await _runtime.RevalidatePresentedMessagesAsync(
          exact.Value, previous, page.Page.Items,
          admissionCurrent);
    }
    // For example, with requestedAnchor "c42" this returns true only if an item with
    // CommunicationId "c42" ended up in the history.
    return current() && (requestedAnchor == null ||
        _activityHistory.Items.Any(x =>
            x.CommunicationId == requestedAnchor));
  }
  /// <summary>
  /// Replaces the history as a "latest" page and then restores the saved reading position. The new
  /// offset is VerticalOffset plus the anchor's Y in the viewport minus the saved offset, floored
  /// at 0. For example, 300 + 500 − 120 = 680. Without a present anchor it scrolls to the latest.
  /// </summary>
  private void ApplyCurrentCachedPage(
      LockedCacheMessagePage page, ConversationCacheWindow window) {
    ApplyCurrentMessagePage(page, "latest");
    var anchor = window.Anchor;
    if (anchor != null &&
        _activityHistory.Items.Any(x => x.CommunicationId == anchor)) {
      PositionActivity(anchor);
      // Layout must be updated so that TransformToVisual measures the row after PositionActivity
      // has moved it.
      _activityItems.UpdateLayout();
      if (_activityScroll is { } scroll && window.AnchorOffset is { } offset &&
          _activityItems.Items.OfType<ListViewItem>().FirstOrDefault(x =>
              (x.Tag as LockedActivityItem)?.CommunicationId == anchor) is { } presented) {
        var position = presented.TransformToVisual(scroll)
            .TransformPoint(new global::Windows.Foundation.Point(0, 0));
        scroll.ChangeView(null, Math.Max(0, scroll.VerticalOffset + position.Y - offset),
            null, disableAnimation: true);
      }
    } else {
      ScrollActivityToLatest();
    }
  }
  /// <summary>
  /// "latest" and "refresh" start a new history and body map, while other directions merge into the
  /// existing ones. Bodies are keyed "id:revision", and after the merge any body with no retained
  /// item is dropped, so the map only holds bodies for rows in the history.
  /// </summary>
  private void ApplyCurrentMessagePage(
      LockedCacheMessagePage page, string direction) {
    // This flag stops OnCachePageCommitted from overwriting server-window history with disk-cache
    // restores.
    _currentWindowHistory = true;
    if (direction is "latest" or "refresh") {
      _currentWindowBodies.Clear();
      _activityHistory = new ConversationHistoryWindow();
    }
    foreach (var content in page.Contents) {
      _currentWindowBodies[
          content.GetProperty("communicationId").GetString()! + ":" +
          content.GetProperty("communicationRevision").GetString()!] = content;
    }
    ApplyActivityHistory(page.Page, direction, currentWindow: true);
    var retained = _activityHistory.Items.Select(
        x => x.CommunicationId + ":" + x.Revision).ToHashSet(StringComparer.Ordinal);
    foreach (var key in _currentWindowBodies.Keys.Where(x => !retained.Contains(x)).ToArray()) {
      _currentWindowBodies.Remove(key);
    }
  }
  /// <summary>
  /// Runs on the UI thread and refreshes from the disk cache only for cache-sourced history of the
  /// displayed conversation while nothing is loading. The epoch is captured before the await and
  /// rechecked after it. Cancellation and scope exceptions just leave the page unapplied.
  /// </summary>
  private void OnCachePageCommitted(string conversation) {
    DispatcherQueue.TryEnqueue(async () => {
      if (_currentWindowHistory || !_runtime.CanReadCachedResources ||
          _lifetime.IsCancellationRequested || _activityHistoryLoading ||
          _displayedActivityConversation?.ContactConversationId !=
              conversation) {
        return;
      }
      var epoch = _activityEpoch;
      try {
        var page = await _runtime.ConversationCache.RestoreAsync(
            conversation, _lifetime.Token,
            _displayedActivityConversation?.ScopeAccountId);
        if (!_currentWindowHistory && page != null && epoch == _activityEpoch &&
            _runtime.IsReady && !_lifetime.IsCancellationRequested) {
          ApplyActivityHistory(page.Page, "refresh");
        }
      } catch (OperationCanceledException) {
      } catch (ConversationCacheScopeException) {
      }
    });
  }
  private void WireActivityHistory() {
    // Loaded can find the same ScrollViewer again. The equality check prevents a second set of
    // handlers from being attached.
    _activityItems.Loaded += (_, _) => {
      var scroll = FindActivityScroll(_activityItems);
      if (scroll == null || scroll == _activityScroll)
        return;
      _activityScroll = scroll;
      scroll.AddHandler(UIElement.PointerWheelChangedEvent,
          new PointerEventHandler((_, _) => {
            // Wheel, manipulation and press events arm paging with an unknown direction and record
            // the start offset, so the direction is later inferred from how far the view moved.
            _activityPageGesture = true;
            _activityScrollDirection = 0;
            _activityGestureOffset = scroll.VerticalOffset;
          }), true);
      scroll.DirectManipulationStarted += (_, _) => {
        _activityPageGesture = true;
        _activityScrollDirection = 0;
        _activityGestureOffset = scroll.VerticalOffset;
      };
      scroll.AddHandler(UIElement.PointerPressedEvent,
          new PointerEventHandler((_, _) => {
            _activityPageGesture = true;
            _activityScrollDirection = 0;
            _activityGestureOffset = scroll.VerticalOffset;
          }), true);
      _activityItems.AddHandler(UIElement.KeyDownEvent,
          new KeyEventHandler((_, key) => {
            // Only navigation keys arm paging. The direction is explicit: PageUp, Up and Home give
            // -1, and PageDown, Down and End give 1.
            _activityPageGesture = key.Key is global::Windows.System.VirtualKey.PageUp or
                global::Windows.System.VirtualKey.PageDown or global::Windows.System.VirtualKey.Home or
                global::Windows.System.VirtualKey.End or global::Windows.System.VirtualKey.Up or
                global::Windows.System.VirtualKey.Down;
            _activityScrollDirection = key.Key is global::Windows.System.VirtualKey.PageUp or
                global::Windows.System.VirtualKey.Up or global::Windows.System.VirtualKey.Home ? -1 :
                key.Key is global::Windows.System.VirtualKey.PageDown or global::Windows.System.VirtualKey.Down or
                global::Windows.System.VirtualKey.End ? 1 : 0;
            _activityGestureOffset = scroll.VerticalOffset;
          }), true);
      scroll.ViewChanged += (_, value) => {
        // Programmatic restores, an unpositioned visit, loading, or shutdown disarm the gesture,
        // so layout-driven view changes never page.
        if (_activityRestoring || !_visitPositioned || _activityHistoryLoading ||
            _lifetime.IsCancellationRequested) {
          _activityPageGesture = false;
          return;
        }
        // Only a user gesture's final view change pages; intermediate frames of a manipulation are
        // ignored. The gesture stays set until AdmitActivityScrollEdgeAsync pages with it.
        if (!_activityPageGesture || value.IsIntermediate) {
          return;
        }
        // Saves the reading anchor, then admits the edge.
        DispatcherQueue.TryEnqueue(() => ScrollActivityPositionAsync(scroll));
      };
    };
    // While following the latest, every layout pass pins the view to the bottom again once content
    // grows more than 2 px past it.
    _activityItems.LayoutUpdated += (_, _) => {
      if (_activityRestoring) return;
      if (_followActivityLatest && _visitPositioned && _activityScroll is { } follow &&
          follow.ScrollableHeight - follow.VerticalOffset > 2) {
        follow.ChangeView(null, follow.ScrollableHeight, null,
            disableAnimation: true);
      }
      UpdateActivityLatestVisibility();
    };
  }
  /// <summary>
  /// The direction comes from the key, or from the sign of the movement since the gesture began.
  /// For example, a start at 400 and a current offset of 150 gives -1. Within 180 px of the top
  /// with an older cursor, it pages older. The gesture is disarmed before navigating, so one
  /// gesture pages at most once.
  /// </summary>
  private async Task AdmitActivityScrollEdgeAsync(ScrollViewer scroll) {
    if (scroll != _activityScroll || _activityRestoring || !_visitPositioned ||
        _activityHistoryLoading || !_activityPageGesture || _lifetime.IsCancellationRequested) return;
    var direction = _activityScrollDirection == 0
        ? Math.Sign(scroll.VerticalOffset - _activityGestureOffset)
        : _activityScrollDirection;
    if (direction < 0 && scroll.VerticalOffset <= 180 && _activityOlderCursor != null) {
      _activityPageGesture = false;
      await NavigateActivityAsync("older");
    }
    else if (direction > 0 && scroll.ScrollableHeight - scroll.VerticalOffset <= 180 &&
             _activityNewerCursor != null) {
      _activityPageGesture = false;
      await NavigateActivityAsync("newer");
    }
  }
  /// <summary>
  /// A row counts as visible if any part of it overlaps the viewport. For example, a row 60 px high
  /// with its top at -40 ends at 20, which is greater than 0, so it is visible.
  /// </summary>
  private static bool IsVisibleHistoryRow(ListViewItem row, ScrollViewer scroll) {
    var top = row.TransformToVisual(scroll)
        .TransformPoint(new global::Windows.Foundation.Point(0, 0)).Y;
    return top < scroll.ViewportHeight && top + row.ActualHeight > 0;
  }
  /// <summary>
  /// A depth-first search that checks the root itself first and returns the first ScrollViewer it
  /// finds.
  /// </summary>
  private static ScrollViewer? FindActivityScroll(DependencyObject root) {
    if (root is ScrollViewer scroll)
      return scroll;
    for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++) {
      var found = FindActivityScroll(VisualTreeHelper.GetChild(root, index));
      if (found != null)
        return found;
    }
    return null;
  }
  /// <summary>
  /// Being within 2 px of the bottom is not enough. The loaded history must also contain the
  /// conversation's latest activity, because the bottom of an older page is not the latest.
  /// </summary>
  private bool ActivityAtLatest {
    get {
      if (_activityScroll is not { } scroll ||
          scroll.ScrollableHeight - scroll.VerticalOffset > 2 ||
          _displayedActivityConversation is not { } projection)
        return false;
      return _activityHistory.ContainsLatest(projection.LatestActivity);
    }
  }
  private void UpdateActivityLatestVisibility() =>
      _activityJump.Visibility = _displayedActivityConversation == null ||
          _activityHistory.Items.Count == 0 || ActivityAtLatest ?
          Visibility.Collapsed : Visibility.Visible;
  /// <summary>
  /// _activityRestoring makes ViewChanged and LayoutUpdated ignore this programmatic scroll.
  /// ScrollIntoView realizes the last row before ChangeView moves to the full ScrollableHeight.
  /// Setting _visitPositioned enables gesture paging.
  /// </summary>
  private void ScrollActivityToLatest() {
    _activityRestoring = true;
    _followActivityLatest = true;
    try {
      if (_activityItems.Items.OfType<object>().LastOrDefault() is { } last)
        _activityItems.ScrollIntoView(last);
      _activityItems.UpdateLayout();
      _activityScroll?.ChangeView(null, _activityScroll.ScrollableHeight,
          null, disableAnimation: true);
      _visitPositioned = true;
    } finally {
      _activityRestoring = false;
      UpdateActivityLatestVisibility();
    }
  }
  /// <summary>
  /// Unless the page is "latest" or the view is following the latest, the first row overlapping the
  /// viewport and its top offset are saved. After the rows are rebuilt, that row is moved back to
  /// the same offset. The cursors and snapshot are copied from the merged history.
  /// </summary>
  private void ApplyActivityHistory(LockedActivityPage<LockedActivityItem> page, string direction, bool currentWindow = false) {
    var scroll = _activityScroll;
    (string Id, double Offset)? savedAnchor = null;
    if (direction != "latest" && !_followActivityLatest && scroll != null) foreach (var row in _activityItems.Items.OfType<ListViewItem>()) {
      if (row.ActualHeight <= 0 || row.XamlRoot != scroll.XamlRoot) continue;
      var top = row.TransformToVisual(scroll)
          .TransformPoint(new global::Windows.Foundation.Point(0, 0)).Y;
      if (row.Tag is LockedActivityItem item && top + row.ActualHeight > 0 &&
          top < scroll.ViewportHeight) {
        savedAnchor = (item.CommunicationId, top);
        break;
      }
    }
    _activityHistory.Apply(page, direction, null, currentWindow);
    _activityOlderCursor = _activityHistory.OlderCursor;
    _activityNewerCursor = _activityHistory.NewerCursor;
    _activitySnapshot = page.SnapshotRevision;
    _activityRestoring = true;
    try {
      // The whole list is rebuilt under _activityRestoring, so the resulting view changes cannot
      // trigger paging.
      _activityItems.Items.Clear();
      foreach (var item in _activityHistory.Items) _activityItems.Items.Add(item);
      RenderActivityRows();
      if (savedAnchor is { } saved && scroll != null &&
          _activityItems.Items.OfType<ListViewItem>().FirstOrDefault(x =>
              (x.Tag as LockedActivityItem)?.CommunicationId == saved.Id) is { } presented) {
        _activityItems.UpdateLayout();
        // Layout is updated before and after ScrollIntoView so the anchor row is realized and
        // measured before its position is read.
        _activityItems.ScrollIntoView(presented, ScrollIntoViewAlignment.Leading);
        _activityItems.UpdateLayout();
        var position = presented.TransformToVisual(scroll)
            .TransformPoint(new global::Windows.Foundation.Point(0, 0));
        scroll.ChangeView(null, Math.Max(0, scroll.VerticalOffset + position.Y - saved.Offset),
            null, disableAnimation: true);
      }
    } finally {
      _activityRestoring = false;
    }
    // Following the latest overrides the restored anchor position.
    if (_followActivityLatest) {
      ScrollActivityToLatest();
    } else {
      UpdateActivityLatestVisibility();
    }
  }
  /// <summary>
  /// Clears the visit state and creates a new clock, a new observation set and a new open key, so
  /// each visit is tracked on its own.
  /// </summary>
  private void ResetMailVisit() {
    _mailVisit = null;
    _mailVisitProjection = null;
    _mailVisitContext = null;
    _mailVisitThreadId = null;
    _mailVisitOpened = false;
    _mailVisitPositioned = false;
    _mailOpeningClock = new ConversationOpeningClock();
    _mailObservations = new MessageVisibilityObservations(null);
    _mailOpenKey = "windows_mail_open_" + Guid.NewGuid().ToString("N");
  }
  /// <summary>
  /// True only in the foreground, with the runtime ready, no protected dialog, a positioned visit,
  /// the selected thread matching the visit's thread, and the "inbox" navigation area selected.
  /// </summary>
  private bool MailSurfaced =>
      _observationForeground && _runtime.IsReady && !_lifetime.IsCancellationRequested &&
      _protectedDialog == null && _mailVisitPositioned && _mailVisitThreadId != null &&
      (_threads.SelectedItem as LockedEmailThreadSummary)?.ChannelThreadId ==
          _mailVisitThreadId &&
      (_navigation.SelectedItem as NavigationViewItem)?.Tag is string area &&
      area == "inbox";
  /// <summary>
  /// Pages thread messages 100 at a time. With throughId null it reads a single page. Otherwise it
  /// continues until that message appears or the cursor runs out. A stale admission or epoch
  /// returns without touching the list.
  /// </summary>
  private async Task LoadMailVisitHistoryAsync(int epoch, string? throughId) {
    var thread = _mailVisitThreadId;
    if (thread == null || _mailVisitContext is not { } context) return;
    var admission = await _runtime.OpenCurrentCacheAsync(
        () => epoch == _mailEpoch && _runtime.CanReadCurrentWindows);
    _mailReadAdmission = admission;
    if (!_runtime.CurrentCacheEpoch(admission)) return;
    var messages = new List<LockedEmailMessageSummary>();
    var cursors = new HashSet<string>(StringComparer.Ordinal);
    string? cursor = null;
    do {
      var page = await _runtime.EmailRead.ListMessagesAsync(context,
          thread, null, cursor, 100, _lifetime.Token);
      if (!_runtime.CurrentCacheEpoch(admission) || epoch != _mailEpoch ||
          !_runtime.IsReady || _lifetime.IsCancellationRequested) return;
      messages.AddRange(page.Messages);
      _mailMessageSnapshot = page.Page.SnapshotRevision;
      // OlderCursor is preferred and NextCursor is the fallback. A cursor that repeats throws
      // instead of looping forever.
      cursor = page.Page.OlderCursor ?? page.Page.NextCursor;
      if (cursor != null && !cursors.Add(cursor))
        throw new InvalidDataException("Email history cursor repeated.");
    } while (throughId != null && !messages.Any(x => x.CommunicationId == throughId) && cursor != null);
    _mailOlderCursor = cursor;
    _messages.Items.Clear();
    // Pages may overlap, so messages are deduplicated by id and the first occurrence is kept.
    foreach (var message in messages.DistinctBy(x => x.CommunicationId)) _messages.Items.Add(message);
    RenderMailRows();
    _mailPaintAdmission = admission;
  }
}
