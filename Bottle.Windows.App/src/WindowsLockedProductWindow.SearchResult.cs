/*
 * Opens a message picked from workspace search results, and refreshes the mail thread currently
 * being visited. OpenWorkspaceSearchResultAsync holds _refreshGate while it flushes pending work,
 * reads the conversation, switches to the "all" page, puts the conversation into the list, loads
 * it at the target message, then selects and focuses that row. After each await it calls the
 * search's current predicate again and stops when the search is stale. RefreshMailSelectionAsync
 * rereads the visited thread, swaps it into the thread list, reloads history and scrolls back to
 * the row found in _observationRows, stopping if _mailEpoch changes.
 */
using Bottle.Windows.Core.Api;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Foundation;
using Windows.System;
using WinRT;
using Windows.UI;
namespace Bottle.Windows.App;
public sealed partial class WindowsLockedProductWindow:Window{
 async Task OpenWorkspaceSearchResultAsync(LockedCommunicationSearchResult result){
  // Returns when an open is already running or no search is active, so one click cannot start two
  // opens.
  if(_searchOpening)return;var current=_searchCurrent;if(current==null||!current()||_searchCancellation==null)return;
  var request=_searchRequest;var token=_searchCancellation.Token;
  // Disabling the results list blocks further clicks; the finally block re-enables it only if
  // _searchRequest has not changed since.
  var priorNavigation=CaptureNotificationNavigation();_searchOpening=true;_searchResults.IsEnabled=false;
  _searchStatus.Text="Opening message…";var gate=false;
  try{
   // gate is set only after the wait succeeds, so cancellation during the wait does not release a
   // gate this call never held.
   await _refreshGate.WaitAsync(token);gate=true;
   if(!(current?.Invoke()??false))return;
   await FlushPendingAsync(()=>current?.Invoke()??false);
   if(!(current?.Invoke()??false))return;
   var account=_activityScopeAccount;
   var conversation=await _runtime.Activity.ReadAsync(_runtime.Context,result.Target.ContactConversationId,token,account);
   if(!(current?.Invoke()??false))return;
   _runtime.CheckCurrentWindow("activity_conversation",[(conversation.Value.ActivityConversationProjectionId,conversation.Value.Revision,account)]);
   // _searchOwnNavigation marks the page switch as search-driven for as long as SelectPage runs.
   _searchOwnNavigation=true;try{SelectPage("all");}finally{_searchOwnNavigation=false;}
   var pageKey=_workspacePageKey;
   var composerCurrent=_composer.CaptureNotificationNavigation();
   _catalogRequest++;_selectingNotification=true;try{
    // An existing entry with the same ContactConversationId is replaced in place; a missing one is
    // appended, so the list holds one item per conversation.
    var found=_activityConversations.Items.OfType<LockedActivityConversation>().FirstOrDefault(x=>x.ContactConversationId==conversation.Value.ContactConversationId);
    if(found==null)_activityConversations.Items.Add(conversation.Value);
    else _activityConversations.Items[_activityConversations.Items.IndexOf(found)]=conversation.Value;
    _activityConversations.SelectedItem=conversation.Value;
   }finally{_selectingNotification=false;}
   if(!(current?.Invoke()??false))return;
   var loaded=await LoadConversationAsync(conversation.Value,result.Target.CommunicationId,current!);
   if(!(current?.Invoke()??false))return;
   if(!loaded){_searchStatus.Text="The message could not be opened. Search again to refresh its target.";return;}
   var row=_activityItems.Items.OfType<ListViewItem>().FirstOrDefault(x=>x.Tag is LockedActivityItem item&&item.CommunicationId==result.Target.CommunicationId);
   if(row==null){_searchStatus.Text="This message is no longer available in the current conversation.";return;}
   _activityItems.SelectedItem=row;_activityItems.ScrollIntoView(row);
   await AdmitDisplayedConversationAsync(conversation.Value,_activityEpoch);
   if(!(current?.Invoke()??false))return;
   _searchFlyout.Hide();row.Focus(FocusState.Programmatic);
  }catch(OperationCanceledException)when(token.IsCancellationRequested){}
  catch(Exception error){if(current?.Invoke()??false){
    await HandleWorkspaceErrorAsync(error,WorkspaceFailureStage.ConversationOpen);
    if(current?.Invoke()??false)await HandleAsync(error,_searchStatus,"The message could not be opened. Your unsent work is retained.");
  }}
  finally{if(gate)_refreshGate.Release();if(request==_searchRequest){_searchOpening=false;_searchResults.IsEnabled=true;}}
 }
 async Task RefreshMailSelectionAsync(){
  var threadId=_mailVisitThreadId;var context=_mailVisitContext;if(threadId==null||context==null)return;
  var epoch=_mailEpoch;
  var latest=await _runtime.EmailRead.ReadThreadAsync(context,threadId,_lifetime.Token);
  // A newer mail visit or shutdown makes the fetched thread stale, so it is dropped.
  if(epoch!=_mailEpoch||!_runtime.IsReady||_lifetime.IsCancellationRequested)return;
  _refreshingMailSelection=true;try{for(int i=0;i<_threads.Items.Count;i++)if(_threads.Items[i] is LockedEmailThreadSummary item&&item.ChannelThreadId==threadId)
   {_threads.Items[i]=latest.Thread;_threads.SelectedIndex=i;break;}}finally{_refreshingMailSelection=false;}
  var row=_messages.Items.OfType<ListViewItem>().FirstOrDefault();
  string? visible=_observationRows.FirstOrDefault(x=>x.Value.Item2&&x.Key.Tag is LockedEmailMessageSummary).Value.Item1;
  // History is anchored on the first message row's CommunicationId, or on the visit's first unread
  // message when there is no row.
  await LoadMailVisitHistoryAsync(epoch,((row?.Tag as LockedEmailMessageSummary)?.CommunicationId)??_mailVisit?.FirstUnreadCommunicationId);
  if(epoch!=_mailEpoch||!_runtime.IsReady||_lifetime.IsCancellationRequested)return;
  if(visible!=null){var selected=_messages.Items.OfType<ListViewItem>().FirstOrDefault(x=>
   x.Tag is LockedEmailMessageSummary item&&item.CommunicationId==visible);if(selected!=null)_messages.ScrollIntoView(selected);}
 }
}
