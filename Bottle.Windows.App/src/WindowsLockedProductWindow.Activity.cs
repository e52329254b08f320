/*
 * Loads the conversation list for the current scope and pages through it. The scope is either
 * every conversation or one chosen account. A reset first shows the catalog kept in the protected
 * cache, then fetches a 20-row page from the service, saves it to the cache and puts it in the
 * list control. The scroll, wheel, key and gesture handlers only record an intended direction in
 * _catalogPageDirection. AdmitCatalogEdgeAsync turns that direction into an older or newer page
 * once the view is within 80 of an edge, and PageCatalogAsync loads that page. Request numbers,
 * command epochs and the page admission's checks make any load that a later one overtook drop its
 * result. _catalogRestoring marks view changes made by the code itself, so they never start
 * paging.
 */
using Bottle.Windows.App.Services;
using Bottle.Windows.App.Views;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;
using System.Net;
using System.Text.Json;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinUIApplication = Microsoft.UI.Xaml.Application;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow
{
    private void UpdateActivityScopeLabel()
    {
        // The label says "All conversations" only when no account is chosen and the runtime grants
        // the all-conversation scope; every other case shows "Conversation account".
        _activityScope.Content = _activityScopeAccount is null && _runtime.HasAllConversationScope ? "All conversations" : "Conversation account";
    }
    /// <summary>
    /// Always a reset to the newest page; any exception reaches the caller, and
    /// PrepareForegroundAsync and the flag actions each handle it their own way.
    /// </summary>
    private async Task LoadActivityAsync() => await LoadCurrentCatalogAsync(null, reset: true);

    /// <summary>
    /// Shows one page of the conversation list of the current scope. A reset starts again from the
    /// newest page and first shows the catalog kept in the protected cache, so the list appears
    /// before the service answers. Otherwise cursor names the page to show, and direction says
    /// whether it is older (1) or newer (-1) than the page on screen. Every call takes a new catalog
    /// request number, so a load that a later one overtook drops its result.
    /// </summary>
    private async Task LoadCurrentCatalogAsync(string? cursor, bool reset, int? direction = null)
    {
        // Taking the next request number makes any load still in flight stale. The admission's
        // checks (AnyCurrent, LiveCurrent, ScopeCurrent, CacheCurrent) are handed to the runtime
        // calls and tested again after each await.
        var page = new CommunicationPageAdmission
        {
            request = ++_catalogRequest,
            product = this,
            account = _activityScopeAccount,
            retained = _displayedActivityConversation,
        };
        if (reset)
        {
            // After a reset there is no newer page to go back to, and a null snapshot lets the
            // first page accept whatever snapshot revision the service reports.
            _catalogPrevious.Clear();
            _catalogPreviousTrimmed = false;
            _catalogPageDirection = null;
            _catalogSnapshot = null;
            UpdateActivityScopeLabel();
            // The scope menu is shown once a list is loaded for a scope.
            _activityScope.Visibility = Visibility.Visible;
        }
        // Without the all-conversation scope a list exists only for a chosen account.
        if (page.account is null && !_runtime.HasAllConversationScope)
        {
            // Clearing the rendered pages as well means PageCatalogAsync finds no page on screen
            // for this scope.
            _activityConversations.Items.Clear();
            _catalogRenderedPages.Clear();
            _activityStatus.Text = "Choose a conversation account to see its conversations.";
            return;
        }
        if (reset && _runtime.CanReadPresentationWindows)
        {
            try
            {
                var restored = await _runtime.RestoreCurrentCatalogAsync(page.account, page.AnyCurrent);
                // While the cache was being read, a newer load or a scope change may have taken
                // over; then the restored rows are not published.
                if (!page.AnyCurrent()) return;
                if (restored is not null)
                {
                    // The restored catalog is the newest page, so its own cursor is null and its
                    // next cursor continues older paging. Its snapshot revision becomes the one
                    // that later continuations are checked against. _catalogRenderedPages is left
                    // as it was until the service page arrives.
                    _catalogRequestCursor = null;
                    _currentCatalogCursor = restored.NextCursor;
                    _catalogSnapshot = restored.SnapshotRevision;
                    PublishCatalog(restored.Items);
                }
            }
            catch (ConversationCacheScopeException) when (!page.AnyCurrent())
            {
                return;
            }
            catch (ConversationCacheScopeException)
            {
                // The protected catalog belongs to another owner or epoch; the service copy below
                // replaces it.
            }
        }
        // Rows restored from the cache stay on screen; the waiting message replaces the status
        // only when the list is empty.
        if (!_runtime.CanReadCurrentWindows)
        {
            if (_activityConversations.Items.Count == 0)
                _activityStatus.Text = "Conversations load once the secure connection is ready.";
            return;
        }
        // The shared sync follows the scope on screen.
        if (reset) _runtime.SelectSharedScope(page.account, page.ScopeCurrent);
        // The command epoch is captured before the first service await. If another command moves
        // the epoch, the result is dropped after the lease and again after the listing.
        long admission = _runtime.CaptureCurrentCommandEpoch();
        // The lease is kept on the admission and in _catalogReadAdmission, and it becomes
        // _catalogPaintAdmission only once the page is published.
        var lease = page.cacheLease = await _runtime.OpenCurrentCacheAsync(page.AnyCurrent);
        _catalogReadAdmission = lease;
        if (!page.LiveCurrent() || !_runtime.IsCurrentCommandEpoch(admission)) return;
        // A null account lists every conversation; either listing asks for 20 rows starting at
        // cursor, where a null cursor means the newest page.
        var result = page.account is null
            ? await _runtime.Activity.ListAllAsync(_runtime.Context, cursor, _lifetime.Token, 20)
            : await _runtime.Activity.ListAccountAsync(_runtime.Context, page.account, cursor, _lifetime.Token, 20);
        if (!page.LiveCurrent() || !_runtime.IsCurrentCommandEpoch(admission)) return;
        // A continuation from another listing snapshot would mix two views of the list, and a
        // cursor that comes back unchanged would page forever.
        if (cursor is not null && _catalogSnapshot is not null && result.SnapshotRevision != _catalogSnapshot)
        {
            // Clearing the next cursor stops older paging, so the list only moves again after a
            // refresh.
            _currentCatalogCursor = null;
            _activityStatus.Text = "The conversation list changed. Refresh to see the current list.";
            return;
        }
        if (result.NextCursor is not null && result.NextCursor == cursor)
            throw new InvalidDataException("Conversation pagination repeated.");
        try
        {
            // The save is checked against page.CacheCurrent, so a stale load does not write over
            // the cached catalog of a newer one.
            await _runtime.PersistCurrentCatalogAsync(page.account, result, cursor, _displayedActivityConversation, page.CacheCurrent);
        }
        catch (ConversationCacheCapacityException)
        {
            // A full cache keeps the page online only; the review limits still apply to it.
            _runtime.CheckCurrentWindow("activity_conversation",
                result.Items.Select(x => (x.ActivityConversationProjectionId, x.Revision, x.ScopeAccountId)));
        }
        // The save awaited, so the load is checked once more before any paging state changes.
        if (!page.LiveCurrent()) return;
        // Paging older keeps the cursor of the page it leaves, so the newer page can be shown
        // again; at most 50 are kept, and dropping the oldest means the top reloads from the start.
        if (direction > 0)
        {
            // The pushed value is the cursor of the page being left. Example: from the newest page
            // (cursor null) to page "A" the stack becomes [null]; going on to "B" makes it [null,
            // "A"]; going back newer loads "A" again, and PageCatalogAsync then pops it. The 51st
            // push drops the oldest entry and sets the trimmed flag.
            _catalogPrevious.Add(_catalogRequestCursor);
            if (_catalogPrevious.Count > 50)
            {
                _catalogPrevious.RemoveAt(0);
                _catalogPreviousTrimmed = true;
            }
        }
        // Only one page is on screen at a time; its cursor is recorded so PageCatalogAsync does
        // not request the same older page again.
        _catalogRequestCursor = cursor;
        _currentCatalogCursor = result.NextCursor;
        _catalogSnapshot = result.SnapshotRevision;
        _catalogRenderedPages.Clear();
        _catalogRenderedPages.Add(new CatalogRenderedPage(result.Items, cursor, result.NextCursor, lease));
        PublishCatalog(result.Items);
        _catalogPaintAdmission = lease;
        if (direction is { } moved && _catalogScroll is { } scroll)
        {
            // An older page starts at its top and a newer page at its bottom, next to the page left.
            var restoring = _catalogRestoring;
            // Without the flag, the ChangeView below would raise ViewChanged and could start
            // another page at once; the previous value is put back afterwards.
            _catalogRestoring = true;
            try { scroll.ChangeView(null, moved > 0 ? 0 : scroll.ScrollableHeight, null, disableAnimation: true); }
            finally { _catalogRestoring = restoring; }
        }
        // "No conversations yet." appears only for an empty first page; an empty later page clears
        // the status.
        _activityStatus.Text = result.Items.Count == 0 && cursor is null ? "No conversations yet." : "";
    }

    /// <summary>
    /// Fills the conversation-account menu from the first page of readable accounts; further pages
    /// load as the menu scrolls, through the loader kept in _accountChoicesLoad.
    /// </summary>
    private async Task LoadCurrentAccountChoicesAsync()
    {
        // The placeholder shows at once; whether it says loading or unavailable depends on whether
        // current windows can be read.
        _activityScopeMenu.Children.Clear();
        _activityScopeMenu.Children.Add(new TextBlock
        {
            Text = _runtime.CanReadCurrentWindows ? "Loading accounts…" : "Accounts unavailable",
        });
        // The cursor is cleared before the readiness check, so an unready runtime leaves no
        // continuation from an earlier menu.
        _accountChoicesCursor = null;
        if (!_runtime.CanReadCurrentWindows) return;
        // A new request number makes any earlier loader stale. The loader captures the current
        // scope account and command epoch, and gets empty ordinal sets for cursors and accounts.
        var loader = new AccountChoicesLoader
        {
            request = ++_activityScopeRequest,
            product = this,
            account = _activityScopeAccount,
            admission = _runtime.CaptureCurrentCommandEpoch(),
            first = true,
            seenCursors = new HashSet<string>(StringComparer.Ordinal),
            seenAccounts = new HashSet<string>(StringComparer.Ordinal),
        };
        // The loader's current check and its LoadNextAsync are kept in fields, so scrolling the
        // menu fetches further pages through this same loader; the first page is loaded here.
        _accountChoicesCurrent = loader.Current;
        _accountChoicesLoad = loader.LoadNextAsync;
        await loader.LoadNextAsync();
    }

    /// <summary>
    /// Returns false, changing nothing on screen, when current() fails before or after the runtime
    /// retires the conversation. On true, all state of the displayed conversation is reset.
    /// </summary>
    private async Task<bool> RetireCurrentSelectionAsync(
        LockedActivityConversation conversation, Func<bool> current)
    {
        if (!current()) return false;
        await _runtime.RetireCurrentConversationAsync(conversation, current);
        if (!current()) return false;
        // Raising the activity epoch and replacing the navigation token makes in-flight loads and
        // visit admissions for the old conversation fail their checks.
        _activityEpoch++;
        _activityNavigationToken = Guid.NewGuid();
        _composer.SetConversationStatus("Select a conversation to write a message.");
        ResetMessageObservation();
        ResetConversationVisit();
        _displayedActivityConversation = null;
        _selectedActivityConversation = null;
        _activityItems.Items.Clear();
        _currentWindowBodies.Clear();
        _activityHistory = new ConversationHistoryWindow();
        _currentWindowHistory = false;
        _activityOlderCursor = null;
        _activityNewerCursor = null;
        return true;
    }

    private void PublishCatalog(IReadOnlyList<LockedActivityConversation> rows)
    {
        // The anchor is captured only while a page change is running, so the row under the view
        // stays in place after the list is refilled.
        var anchor = _catalogPaging ? ScrollPageView.Capture(_activityConversations, ConversationItemKey) : null;
        var restoring = _catalogRestoring;
        // Both flags stay set while the list is cleared and refilled. With them set, the resulting
        // selection changes do not reopen the conversation, and view changes do not start paging.
        _catalogRestoring = true;
        _selectingNotification = true;
        try
        {
            _activityConversations.Items.Clear();
            foreach (var row in rows)
            {
                var displayed = _displayedActivityConversation;
                // Revisions are compared as integers: displayed "12" against row "9" keeps the
                // displayed copy, where a string comparison would order them the other way. A
                // revision that is not an integer makes Parse throw.
                var shown = displayed is not null
                    && displayed.ActivityConversationProjectionId == row.ActivityConversationProjectionId
                    && BigInteger.Parse(displayed.Revision) > BigInteger.Parse(row.Revision)
                        ? displayed : row;
                _activityConversations.Items.Add(shown);
                if (displayed?.ActivityConversationProjectionId == shown.ActivityConversationProjectionId)
                {
                    _displayedActivityConversation = shown;
                    _activityConversations.SelectedItem = shown;
                }
            }
            // An open conversation whose scope account equals the current scope, but which is
            // missing from this page, is appended at the end and kept selected.
            var selected = _displayedActivityConversation;
            if (selected is not null && selected.ScopeAccountId == _activityScopeAccount
                && rows.All(row => row.ActivityConversationProjectionId != selected.ActivityConversationProjectionId))
            {
                _activityConversations.Items.Add(selected);
                _activityConversations.SelectedItem = selected;
            }
            ScrollPageView.Restore(_activityConversations, anchor, ConversationItemKey);
        }
        finally
        {
            _selectingNotification = false;
            _catalogRestoring = restoring;
        }
    }

    private async Task PageCatalogAsync(bool older)
    {
        // Clearing the pending direction first means one gesture starts at most one page load,
        // even when the guards below return.
        _catalogPageDirection = null;
        // Only one page change runs at a time, and none starts while the code itself is moving the
        // view.
        if (_catalogPaging || _catalogRestoring || !_runtime.CanReadCurrentWindows) return;
        _catalogPaging = true;
        try
        {
            var scope = _activityScopeAccount;
            var cursor = older ? _currentCatalogCursor : _catalogPrevious.LastOrDefault();
            // Older paging stops when there is no next cursor, or when the page it names is
            // already on screen.
            if (older && (cursor is null || _catalogRenderedPages.Any(x => x.Cursor == cursor))) return;
            if (!older && _catalogPrevious.Count == 0)
            {
                // The stack is empty, but older entries were trimmed away, so the newest page is
                // loaded from the start instead.
                if (_catalogPreviousTrimmed) await LoadCurrentCatalogAsync(null, reset: true);
                return;
            }
            // LoadCurrentCatalogAsync takes exactly one request number, so an equal counter
            // afterwards means no other load started meanwhile.
            var request = _catalogRequest + 1;
            await LoadCurrentCatalogAsync(cursor, false, older ? 1 : -1);
            if (scope != _activityScopeAccount || request != _catalogRequest) return;
            // The entry is popped only when the load really put the page with that cursor on
            // screen; a load that returned early, for example on a snapshot change, keeps it.
            if (!older && _catalogRenderedPages[0].Cursor == cursor)
                _catalogPrevious.RemoveAt(_catalogPrevious.Count - 1);
        }
        finally { _catalogPaging = false; }
    }

    private void WireCatalogScroll()
    {
        _activityConversations.Loaded += (_, _) =>
        {
            var scroll = FindActivityScroll(_activityConversations);
            // Loaded can fire again for the same ScrollViewer; this reference check keeps the
            // handlers from being added twice.
            if (scroll is null || ReferenceEquals(scroll, _catalogScroll)) return;
            _catalogScroll = scroll;
            _catalogGestureOffset = scroll.VerticalOffset;
            // Registered with handledEventsToo, so the wheel is seen even after the ScrollViewer
            // handles it. A negative delta (scrolling down) means older pages (1).
            scroll.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(async (_, input) =>
            {
                var delta = input.GetCurrentPoint(scroll).Properties.MouseWheelDelta;
                if (delta == 0) return;
                _catalogPageDirection = delta < 0 ? 1 : -1;
                await AdmitCatalogEdgeAsync(scroll);
            }), true);
            scroll.DirectManipulationStarted += (_, _) =>
            {
                // A touch manipulation records 0, which means the direction is judged later from
                // how far the offset moved.
                _catalogGestureOffset = scroll.VerticalOffset;
                _catalogPageDirection = 0;
            };
            scroll.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, input) =>
            {
                // The press counts as a scrollbar drag only if the source element or one of its
                // visual parents is a ScrollBar.
                for (var element = input.OriginalSource as DependencyObject; element is not null;
                    element = VisualTreeHelper.GetParent(element))
                {
                    if (element is ScrollBar)
                    {
                        _catalogGestureOffset = scroll.VerticalOffset;
                        _catalogPageDirection = 0;
                        return;
                    }
                }
            }), true);
            _activityConversations.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(async (_, input) =>
            {
                if (input.Key is not (VirtualKey.PageUp or VirtualKey.PageDown or VirtualKey.End
                    or VirtualKey.Home or VirtualKey.Up or VirtualKey.Down)) return;
                // PageUp, Home and Up ask for newer pages (-1); PageDown, End and Down ask for
                // older ones (1).
                _catalogPageDirection = input.Key is VirtualKey.PageUp or VirtualKey.Home or VirtualKey.Up
                    ? -1 : 1;
                await AdmitCatalogEdgeAsync(scroll);
            }), true);
            scroll.ViewChanged += async (_, input) =>
            {
                // View changes caused by the code (ChangeView, refilling the list) never page.
                if (_catalogRestoring) return;
                var start = _catalogGestureOffset;
                // With no direction recorded, moving more than 1 from the gesture start sets it to
                // the sign of the movement.
                if (_catalogPageDirection is null && Math.Abs(scroll.VerticalOffset - start) > 1)
                    _catalogPageDirection = Math.Sign(scroll.VerticalOffset - start);
                if (!input.IsIntermediate)
                {
                    // When the view settles, an edge check runs with final set, and the next
                    // gesture is measured from here.
                    await AdmitCatalogEdgeAsync(scroll, true);
                    _catalogGestureOffset = scroll.VerticalOffset;
                }
            };
        };
    }

    private async Task AdmitCatalogEdgeAsync(ScrollViewer scroll, bool final = false)
    {
        if (_catalogRestoring || !ReferenceEquals(scroll, _catalogScroll)
            || _catalogPageDirection is not { } direction) return;
        // A pending 0 is resolved from the movement since the gesture began; no movement leaves 0,
        // and then neither branch below pages.
        if (direction == 0) direction = Math.Sign(scroll.VerticalOffset - _catalogGestureOffset);
        if (_catalogPaging || !_runtime.CanReadCurrentWindows || _lifetime.IsCancellationRequested)
        {
            _catalogPageDirection = null;
            return;
        }
        try
        {
            // Example: ScrollableHeight 1000 and offset 930 leave 70 to the bottom, which is
            // within 80, so the older page loads.
            if (direction > 0 && scroll.ScrollableHeight - scroll.VerticalOffset <= 80
                && _currentCatalogCursor is not null)
            {
                await PageCatalogAsync(true);
                return;
            }
            if (direction < 0 && scroll.VerticalOffset <= 80
                && (_catalogPrevious.Count > 0 || _catalogPreviousTrimmed))
            {
                await PageCatalogAsync(false);
                return;
            }
            // Only a settled view clears a direction that reached no edge; wheel and key events
            // keep it for the ViewChanged that follows.
            if (final) _catalogPageDirection = null;
        }
        catch (Exception exception)
        {
            // Paging failures are reported at the CatalogPaging stage and are not thrown to the
            // event handlers.
            await HandleWorkspaceErrorAsync(exception, WorkspaceFailureStage.CatalogPaging);
        }
    }
}
