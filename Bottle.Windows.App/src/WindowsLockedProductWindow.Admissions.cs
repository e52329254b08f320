/*
 * These nested classes capture a request number, scope account, activity epoch or cache lease when
 * asynchronous work starts. Their predicates later decide whether that work's results still belong
 * to the window's current state. The page admission is the base check, and the selection and epoch
 * checks add an `_activityEpoch` comparison on top of it. The account loader pages readable
 * accounts into the scope menu and rejects pages whose snapshot changed or whose cursors repeat.
 * Its buttons switch scope by bumping the epoch and clearing conversation state before reloading
 * activity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window
{
    private long _profileRequest;

    private sealed class CommunicationPageAdmission
    {
        public long request;
        public WindowsLockedProductWindow product;
        public string account;
        public ConversationCacheLease cacheLease;
        public LockedActivityConversation retained;
        /// <summary>
        /// True only while `_catalogRequest` and the scope account are unchanged since capture,
        /// presentation windows are readable and the window lifetime is not cancelled; any newer
        /// catalog request or account switch makes it false.
        /// </summary>
        internal bool AnyCurrent() => request==product._catalogRequest && account==product._activityScopeAccount &&
            product._runtime.CanReadPresentationWindows && !product._lifetime.IsCancellationRequested;
        /// <summary>
        /// A null lease skips the cache-epoch test, so only the `AnyCurrent` conditions apply.
        /// </summary>
        internal bool CacheCurrent() => AnyCurrent() && (cacheLease==null||product._runtime.CurrentCacheEpoch(cacheLease));
        internal bool LiveCurrent() => CacheCurrent() && product._runtime.CanReadCurrentWindows;
        /// <summary>
        /// Ignores the request counter and read permissions, so it stays true across newer catalog
        /// requests as long as the account is the same.
        /// </summary>
        internal bool ScopeCurrent() => !product._lifetime.IsCancellationRequested && product._activityScopeAccount==account;
        internal bool CachePartCurrent(CatalogRenderedPage part) => product._runtime.CurrentCacheEpoch(part.Admission);
        internal bool RetainedIsOutside(LockedActivityConversation x) => x.ScopeAccountId!=account;
        /// <summary>
        /// Anchor and refresh compare only projection ids with `retained`, not scope accounts, and
        /// need `retained` to be non-null.
        /// </summary>
        internal bool RetainedIsAnchor(LockedActivityConversation x) => x.ActivityConversationProjectionId==retained.ActivityConversationProjectionId;
        internal bool RetainedIsRefresh(LockedActivityConversation x) => x.ActivityConversationProjectionId!=retained.ActivityConversationProjectionId;
    }

    private sealed class CachedSelectionAdmission
    {
        public LockedActivityConversation cachedSelected;
        public int epoch;
        public CommunicationPageAdmission page;
        internal bool Current()
        {
            // Requires a current cache and an unchanged epoch, and the displayed conversation must
            // match by both projection id and scope account; a null displayed conversation yields
            // false.
            if(page.CacheCurrent()&&epoch==page.product._activityEpoch)
            {
                if(page.product._displayedActivityConversation?.ActivityConversationProjectionId==cachedSelected.ActivityConversationProjectionId)
                    return page.product._displayedActivityConversation.ScopeAccountId==cachedSelected.ScopeAccountId;
            }
            return false;
        }
    }

    private sealed class ActivityEpochAdmission
    {
        public int epoch;
        public CommunicationPageAdmission page;
        /// <summary>
        /// Any epoch bump, such as the one made by a scope change, makes this false even when the
        /// page admission still holds.
        /// </summary>
        internal bool Current() => page.AnyCurrent() && epoch==page.product._activityEpoch;
        internal bool StillCurrent() => page.AnyCurrent() && epoch==page.product._activityEpoch;
    }

    private sealed class AccountChoicesLoader
    {
        public long request;
        public WindowsLockedProductWindow product;
        public string account;
        public long admission;
        public bool loading;
        public bool first;
        public string snapshot;
        public HashSet<string> seenCursors;
        public HashSet<string> seenAccounts;

        /// <summary>
        /// The command-epoch check ties the loader to the command state captured in `admission`.
        /// </summary>
        internal bool Current() => request==product._activityScopeRequest && account==product._activityScopeAccount &&
            !product._lifetime.IsCancellationRequested && product._runtime.CanReadCurrentWindows && product._runtime.IsCurrentCommandEpoch(admission);

        internal async Task LoadNextAsync()
        {
            // Prevents overlapping loads; after the first page, a null cursor means the list is
            // exhausted.
            if(loading||!Current()||!first&&product._accountChoicesCursor==null)return;
            loading=true;
            try
            {
                // The cursor is read before the await so it can be compared with the cursor the
                // page returns.
                var cursor=product._accountChoicesCursor;
                var page=await product._runtime.EmailRead.ListAccountsAsync(product._runtime.Context,cursor,20,product._lifetime.Token);
                // Re-checks after the await, because the scope or lifetime may have changed while
                // the request was in flight.
                if(!Current())return;
                // Throws if the snapshot revision differs from the earlier pages', or if the next
                // cursor equals the current one or one already used; for example, pages A→B→A
                // would otherwise loop forever.
                if(snapshot!=null&&snapshot!=page.Page.SnapshotRevision||page.Page.NextCursor!=null&&(page.Page.NextCursor==cursor||seenCursors.Contains(page.Page.NextCursor)))
                    throw new InvalidDataException("Conversation account continuation changed or repeated.");
                if(first)
                {
                    // Only the first page clears the menu; the null-id choice stands for all
                    // conversations.
                    product._activityScopeMenu.Children.Clear();
                    if(product._runtime.HasAllConversationScope)AddChoice(null,"All conversations");
                    if(account==null&&product._runtime.HasAllConversationScope)product._activityScope.Content="All conversations";
                    else product._activityScope.Content="Conversation account";
                }
                foreach(var item in page.Accounts.Where(item=>item.CanRead))
                {
                    // Accounts repeated across pages are skipped by id.
                    if(!seenAccounts.Add(item.CommunicationAccountId))continue;
                    AddChoice(item.CommunicationAccountId,item.DisplayName);
                    if(item.CommunicationAccountId==account)product._activityScope.Content=item.DisplayName;
                }
                snapshot=page.Page.SnapshotRevision;
                // The first request's null cursor is never recorded.
                if(cursor!=null)seenCursors.Add(cursor);
                product._accountChoicesCursor=page.Page.NextCursor;
                first=false;
                // The placeholder appears only when no choice was added and no further pages
                // remain.
                if(product._activityScopeMenu.Children.Count==0&&product._accountChoicesCursor==null)
                    product._activityScopeMenu.Children.Add(new TextBlock{Text="No authorized accounts"});
            }
            finally{loading=false;}
        }

        internal void AddChoice(string id,string name)
        {
            // The button for the currently selected account is disabled.
            var button=new Button
            {
                Content=name,
                IsEnabled=id!=account,
                HorizontalAlignment=HorizontalAlignment.Stretch,
                HorizontalContentAlignment=HorizontalAlignment.Left
            };
            button.Click+=async (sender,e)=>
            {
                // Re-checks everything at click time, since the menu can outlive the scope it was
                // built for; a null id needs all-conversation scope.
                if(product._lifetime.IsCancellationRequested||!product._runtime.CanReadCurrentWindows||!product._runtime.IsCurrentCommandEpoch(admission)||
                   product._activityScopeAccount!=account||id==account||id==null&&!product._runtime.HasAllConversationScope)return;
                product._activityScopeChoices.Hide();
                product.CancelWorkspaceSearch(true);
                // The epoch is bumped before the state is cleared, so admissions captured with the
                // old epoch fail.
                product._activityEpoch++;
                product.ResetConversationVisit();
                product.ResetMessageObservation();
                product._composer.SetConversationStatus("Select a conversation to write a message.");
                product._displayedActivityConversation=null;
                product._selectedActivityConversation=null;
                product._activityItems.Items.Clear();
                product._currentWindowBodies.Clear();
                product._activityHistory=new ConversationHistoryWindow();
                product._activityScopeAccount=id;
                product._activityScope.Content=name;
                // Load failures are passed to the workspace error handler instead of escaping the
                // event handler.
                try{await product.LoadActivityAsync();}
                catch(Exception ex){await product.HandleWorkspaceErrorAsync(ex);}
            };
            product._activityScopeMenu.Children.Add(button);
        }
    }

    private sealed class DisplayedConversationAdmission
    {
        public int epoch;
        public WindowsLockedProductWindow product;
        public LockedActivityConversation conversation;
        public Func<bool> admittedCurrent;
        internal bool Current()
        {
            // Matches only while the epoch is unchanged, presentation windows are readable and the
            // same conversation is displayed. With no extra check supplied, this counts as
            // current.
            if(epoch==product._activityEpoch&&product._runtime.CanReadPresentationWindows)
            {
                if(product._displayedActivityConversation?.ActivityConversationProjectionId==conversation.ActivityConversationProjectionId&&
                   product._displayedActivityConversation.ScopeAccountId==conversation.ScopeAccountId)
                    return admittedCurrent?.Invoke()??true;
            }
            return false;
        }
    }

    private sealed class TranscriptAnchorMatch
    {
        public string anchor;
        /// <summary>
        /// Items whose Tag is not a `LockedActivityItem` give null, which matches only a null
        /// anchor.
        /// </summary>
        internal bool Matches(ListViewItem x) => (x.Tag as LockedActivityItem)?.CommunicationId==anchor;
    }
}
