/*
 * Keeps the workspace search and the window's authored content in step with the runtime. Search
 * results open from the keyboard or a click, and a running search is cancelled when its query
 * text, the navigation selection, runtime readiness or a confirmed withdrawal changes underneath
 * it. Runtime handlers queue their work onto the DispatcherQueue before touching any control. When
 * a withdrawal is applied, rows are dropped only from views whose admission CurrentAdmission no
 * longer accepts. Epochs and navigation tokens change only when the matching read admission has
 * lapsed as well. The runtime handlers are detached again when the window closes.
 */
using System.Net.Http.Headers;
using System.Buffers;
using System.Collections.Concurrent;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Bottle.Windows.Core;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window
{
    private async void SubmitWorkspaceSearch()
        => await SubmitWorkspaceSearchAsync();

    private async void WorkspaceSearch_KeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Only Enter and Space open a result; any other key is left unhandled, so the list keeps
        // its normal keyboard behaviour.
        if (args.Key != global::Windows.System.VirtualKey.Enter && args.Key != global::Windows.System.VirtualKey.Space)
            return;
        var origin = args.OriginalSource as DependencyObject;
        // The original source may be a child inside an item's template, so the walk climbs the
        // visual tree to the nearest item and stops at the result list, never taking an ancestor
        // outside it.
        while (origin is not null && origin is not ListViewItem && origin != _searchResults)
            origin = VisualTreeHelper.GetParent(origin);
        // A key on an item with no search result tag is ignored and stays unhandled.
        if (origin is not ListViewItem { Tag: LockedCommunicationSearchResult result })
            return;
        // Handled is set before the await because the framework reads it when the handler first
        // yields.
        args.Handled = true;
        await OpenWorkspaceSearchResultAsync(result);
    }

    private async Task LoadNextWorkspaceSearchPageAsync()
    {
        // A null cursor makes this a no-op.
        if (_searchCursor is not null) await LoadWorkspaceSearchPageAsync(_searchCursor);
    }

    private long CurrentWorkspaceSearchRequest() => _searchRequest;

    private async void WorkspaceSearchResult_Click(object sender, ItemClickEventArgs args)
    {
        // ClickedItem is the container itself when the list holds ListViewItem objects directly;
        // otherwise the container whose Content is the clicked object is looked up.
        var item = args.ClickedItem as ListViewItem ?? _searchResults.Items.OfType<ListViewItem>()
            .FirstOrDefault(item => item.Content == args.ClickedItem);
        if (item?.Tag is LockedCommunicationSearchResult result)
            await OpenWorkspaceSearchResultAsync(result);
    }

    private void RunAuthoredWorkObserversStoppedFailure()
    {
        // Nothing is wired once the window's lifetime is cancelled or the runtime cannot retain
        // authored work.
        if (_lifetime.IsCancellationRequested || !_runtime.CanRetainAuthoredWork)
            return;
        void Readiness() => DispatcherQueue.TryEnqueue(() =>
        {
            // With no search delegate the result is null, which does not equal false, so nothing
            // is cancelled; only a search reporting itself no longer current is stopped.
            if (_searchCurrent?.Invoke() == false)
                CancelWorkspaceSearch(true);
        });
        _runtime.ReadinessChanged += Readiness;
        void Withdraw(SharedSyncWithdrawalNotice notice)
            => DispatcherQueue.TryEnqueue(() => CancelWorkspaceSearch(true));
        _runtime.ConfirmedWithdrawal += Withdraw;
        _workspaceSearch.TextChanged += (_, _) =>
        {
            // While _searchOwnNavigation is set, text changes do not cancel the search; any other
            // edit does.
            if (!_searchOwnNavigation)
                CancelWorkspaceSearch(true);
        };
        _searchResults.KeyDown += WorkspaceSearch_KeyDown;
        _searchResults.ItemClick += WorkspaceSearchResult_Click;
        _navigation.SelectionChanged += (_, _) =>
        {
            if (!_searchOwnNavigation)
                CancelWorkspaceSearch(true);
        };
        // Removing the runtime handlers on close stops the runtime from calling into a closed
        // window.
        Closed += (_, _) =>
        {
            _runtime.ReadinessChanged -= Readiness;
            _runtime.ConfirmedWithdrawal -= Withdraw;
            CancelWorkspaceSearch(true);
        };
    }

    /// <summary>
    /// Confirmed withdrawals arrive from the runtime, possibly off the UI thread; the withdrawn rows
    /// are removed on the dispatcher.
    /// </summary>
    private void OnConfirmedWithdrawal(SharedSyncWithdrawalNotice notice) =>
        DispatcherQueue.TryEnqueue(() => ReflectRuntimeWithdrawalForAuthoredWork(notice));

    /// <summary>
    /// A readiness change can end the authority a running search was admitted under; such a search
    /// is cancelled on the dispatcher. A search that is still current keeps running.
    /// </summary>
    private void ApplyRuntimeReadiness() => DispatcherQueue.TryEnqueue(() =>
    {
        if (_searchCurrent?.Invoke() == false)
            CancelWorkspaceSearch(true);
    });

    private void ReflectRuntimeWithdrawalForAuthoredWork(SharedSyncWithdrawalNotice notice)
    {
        // Same guard as the wiring: a cancelled lifetime or lost retention leaves every view
        // untouched.
        if (_lifetime.IsCancellationRequested || !_runtime.CanRetainAuthoredWork)
            return;
        if (notice.ResourceType == "communication")
        {
            bool removedAuthenticatedMailState = false;
            // Mail rows go only when the paint admission that rendered them has lapsed. Both
            // containers tagged with a summary and bare summaries are matched, and ToArray
            // snapshots each match list so Items is not changed while it is being enumerated.
            if (!CurrentAdmission(_mailPaintAdmission))
                foreach (ListViewItem item in _messages.Items.OfType<ListViewItem>()
                    .Where(x => x.Tag is LockedEmailMessageSummary current &&
                        current.CommunicationId == notice.ResourceId)
                    .ToArray())
                {
                    _messages.Items.Remove(item);
                    removedAuthenticatedMailState = true;
                }
            if (!CurrentAdmission(_mailPaintAdmission))
                foreach (LockedEmailMessageSummary mail in _messages.Items.OfType<LockedEmailMessageSummary>()
                    .Where(x => x.CommunicationId == notice.ResourceId).ToArray())
                {
                    _messages.Items.Remove(mail);
                    removedAuthenticatedMailState = true;
                }
            // The mail epoch and visit are reset only when something was removed and the read
            // admission has lapsed too.
            if (removedAuthenticatedMailState && !CurrentAdmission(_mailReadAdmission))
            {
                _mailEpoch++;
                ResetMailVisit();
            }
            // Stops here when history holds no entry for this communication or the message view is
            // still painted under a current admission.
            if (!_activityHistory.Items.Any(x => x.CommunicationId == notice.ResourceId) ||
                CurrentAdmission(_messagePaintAdmission))
                return;
            ResetMessageObservation();
            ResetConversationVisit();
            // Example: history entries a, b, a with b withdrawn give the set {a}.
            HashSet<string> remaining = _activityHistory.Items
                .Where(x => x.CommunicationId != notice.ResourceId)
                .Select(x => x.CommunicationId)
                .ToHashSet(StringComparer.Ordinal);
            _activityHistory.ReconcileAuthority(remaining);
            // Body cache keys begin with the communication id and a colon; matching on id plus ":"
            // ordinally keeps id "ab" from removing keys of "abc".
            foreach (string key in _currentWindowBodies.Keys.Where(x =>
                x.StartsWith(notice.ResourceId + ":", StringComparison.Ordinal)).ToArray())
                _ = _currentWindowBodies.Remove(key);
            foreach (ListViewItem item in _activityItems.Items.OfType<ListViewItem>()
                .Where(x => x.Tag is LockedActivityItem item &&
                    item.CommunicationId == notice.ResourceId).ToArray())
                _activityItems.Items.Remove(item);
            // The detail text and attachments are cleared whichever message they showed.
            _disclosedContent.Text = "";
            _attachments.Items.Clear();
        }
        else if (notice.ResourceType == "activity_conversation")
        {
            // Stale ids are conversations in the notice's scope account that appear on pages whose
            // admission has lapsed.
            HashSet<string> staleCatalogRows = _catalogRenderedPages
                .Where(page => !CurrentAdmission(page.Admission))
                .SelectMany(page => page.Rows)
                .Where(row => row.ScopeAccountId == notice.ScopeAccountId)
                .Select(row => row.ContactConversationId)
                .ToHashSet(StringComparer.Ordinal);
            // An id that also appears on a current page, in any scope account, is kept. Example:
            // lapsed page rows {x, y} and current page rows {y} leave {x}.
            staleCatalogRows.ExceptWith(_catalogRenderedPages
                .Where(page => CurrentAdmission(page.Admission))
                .SelectMany(page => page.Rows).Select(row => row.ContactConversationId));
            for (int index = 0; index < _catalogRenderedPages.Count; index++)
            {
                CatalogRenderedPage page = _catalogRenderedPages[index];
                if (!CurrentAdmission(page.Admission))
                {
                    // A lapsed page is replaced through a record copy without that scope's rows;
                    // current pages are left as they are.
                    _catalogRenderedPages[index] = page with
                    {
                        Rows = page.Rows.Where(row =>
                            row.ScopeAccountId != notice.ScopeAccountId).ToArray()
                    };
                }
            }
            // Removes scope conversations that are stale or that contain an activity for the
            // withdrawn resource id.
            foreach (LockedActivityConversation conversation in _activityConversations.Items.OfType<LockedActivityConversation>()
                .Where(row => row.ScopeAccountId == notice.ScopeAccountId && (
                    staleCatalogRows.Contains(row.ContactConversationId) ||
                    row.Activities.Any(activity => activity.CommunicationId == notice.ResourceId))).ToArray())
                _activityConversations.Items.Remove(conversation);
            // Once the catalog paint admission has lapsed, every conversation in that scope goes,
            // not only the stale ones.
            if (!CurrentAdmission(_catalogPaintAdmission))
                foreach (LockedActivityConversation current in _activityConversations.Items.OfType<LockedActivityConversation>()
                    .Where(x => x.ScopeAccountId == notice.ScopeAccountId).ToArray())
                    _activityConversations.Items.Remove(current);
            if (_displayedActivityConversation?.ScopeAccountId == notice.ScopeAccountId &&
                !CurrentAdmission(_messagePaintAdmission))
            {
                ResetMessageObservation();
                ResetConversationVisit();
                // Selection, the epoch and the navigation token change only when both the message
                // and catalog read admissions have lapsed. The fresh token and the cleared
                // conversations drop the current navigation state.
                if (!CurrentAdmission(_messageReadAdmission) && !CurrentAdmission(_catalogReadAdmission))
                {
                    _activityEpoch++;
                    _activityNavigationToken = Guid.NewGuid();
                    _displayedActivityConversation = null;
                    _selectedActivityConversation = null;
                }
                // A new history window and cleared items, bodies and detail follow whenever the
                // displayed conversation's paint has lapsed, even if selection survives.
                _activityHistory = new ConversationHistoryWindow();
                _activityItems.Items.Clear();
                _currentWindowBodies.Clear();
                _disclosedContent.Text = "";
                _attachments.Items.Clear();
            }
        }
    }
}
