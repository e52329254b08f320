/*
 * Supplies the pane's shared plumbing: a guarded runner for user actions, readiness and
 * workspace-scope checks, control enablement, and cursor-based paging for the directory lists and
 * chat history. Actions go through RunAsync, which first restores any saved pending mutation or
 * user draft before the requested work may run. Ready binds all cached UI to one work scope and
 * wipes it when the scope changes. The _busy, _refreshing, _restored and _pending fields are
 * shared here and drive UpdateEnabled. A page is accepted only while its snapshot revision,
 * cursors and item identities stay consistent and the command epoch captured at its start is still
 * current.
 */
using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Net; using System.Security.Cryptography; using System.Text; using System.Text.Json;
using System.Threading; using System.Threading.Tasks; using Microsoft.UI; using Microsoft.UI.Dispatching; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Controls.Primitives; using Microsoft.UI.Xaml.Media; using Bottle.Windows.Core.Api; using Bottle.Windows.Core.Contracts; namespace Bottle.Windows.App.Views;
public sealed partial class LockedDirectoryPane:UserControl
{
 /// <summary>
 /// One action at a time: any busy, refreshing, cancelled or no-longer-admitted state drops the
 /// call silently. On the first run the saved envelope is loaded, and the admission check is
 /// repeated after that await because ownership may have moved meanwhile.
 /// </summary>
 async Task RunAsync(Func<Task> work,Func<bool>? admittedCurrent=null){if(_busy||_refreshing||_ct.IsCancellationRequested||admittedCurrent?.Invoke()==false)return;_busy=true;UpdateEnabled();try{Ready(restoring:true);if(!_restored){var pending=await LoadPendingEnvelopeAsync(_runtime.Context,_ct);if(admittedCurrent?.Invoke()==false)return;
   // Checked again after the await, since the work scope may have changed while the envelope
   // loaded.
   Ready(restoring:true);
   _pending=pending?.Mutation;
   // If restoring the draft fails, _restored goes back to false so the next action retries the
   // restore. A draft with authored content, or a pending mutation, ends this run without calling
   // work, so the requested action cannot overwrite what was restored.
   _restored=true;var draft=pending?.UserDraft;if(draft!=null){try{await RestoreDraftAsync(draft);}catch{_restored=false;throw;}if(HasAuthoredContent(draft))return;}if(_pending!=null){PresentPending();return;}}
   if(admittedCurrent?.Invoke()==false)return;
   // Cancellation is swallowed only when it comes from the pane's own token. Without an admission
   // check, errors are shown through FailAsync; with one, they are rethrown to the caller only
   // while still admitted, and dropped otherwise.
   await work();}catch(OperationCanceledException) when(_ct.IsCancellationRequested){}catch(Exception ex){if(admittedCurrent==null)await FailAsync(ex);else if(admittedCurrent())throw;}finally{_busy=false;UpdateEnabled();}}
 async Task FailAsync(Exception error){if(_ct.IsCancellationRequested)return;
  if(await HandleCompanyErrorAsync(error)){await _error(error);return;}
  // A 400 or 422 means the server refused the request, so the pending mutation is cleared and the
  // fields can be edited again. Any other failure keeps the pending mutation, and the message
  // depends on its kind.
  if(error is LockedOperationException{Status:HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity}){await ClearPendingAsync();_status.Text="Bottle rejected this change. Review the fields before trying again.";}else _status.Text=_pending==null?"This view could not be refreshed. Try again.":_pending.Kind=="contact_update"?"Contact save is unconfirmed. Reload the contact to review its current values.":"This change is unconfirmed. Retry uses the same request and cannot create a second send.";await _error(error);}
 /// <summary>
 /// can requires a restored, ready, idle pane with a work scope; fresh also requires no pending
 /// mutation. Most editing needs fresh, while Save and Send stay usable with can alone when the
 /// pending kind is one they retry.
 /// </summary>
 void UpdateEnabled(){bool can=_restored&&!_ct.IsCancellationRequested&&_runtime.IsReady&&_runtime.CurrentWorkScope!=null&&!_busy&&!_refreshing;bool fresh=can&&_pending==null;
   UpdateCompanyEnabled(can,fresh);
   foreach(var f in ContactFields())f.IsReadOnly=!fresh||!CanEditContacts;_contacts.IsEnabled=fresh;_threads.IsEnabled=fresh;_recipients.IsEnabled=fresh&&CanSend;_newContact.IsEnabled=fresh&&CanEditContacts;_newChat.IsEnabled=fresh&&CanSend;_save.IsEnabled=can&&CanEditContacts&&(_pending==null||_pending.Kind=="contact_create");_save.Content=_pending?.Kind=="contact_create"?"Retry contact creation":"Save contact";_body.IsReadOnly=!fresh||!CanSend;_send.IsEnabled=can&&CanSend&&(_pending==null?_creatingChat||_thread!=null:_pending.Kind.StartsWith("chat_",StringComparison.Ordinal));_send.Content=_pending?.Kind.StartsWith("chat_",StringComparison.Ordinal)==true?"Retry exact message":"Send";_read.IsEnabled=fresh&&_messages.Visibility==Visibility.Visible&&_thread!=null&&_messageRows.Count>0&&!HasPendingChatAdmission();}
 /// <summary>
 /// Raising both generations makes in-flight contact and chat loads see a mismatch and discard
 /// their results. Resetting every PageState lets lists page again from the start.
 /// </summary>
 void ClearProtectedView(){_conversationHandle=null;_contactGeneration++;_chatGeneration++;ClearCompanyView();_contact=null;_thread=null;_pending=null;_creatingContact=false;_creatingChat=false;_messageCursor=null;_messageSnapshot=null;_messageCursors.Clear();_messageRows.Clear();_messagePaintAdmissions.Clear();_currentMessageAnchor=null;_contactPages.Reset();_threadPages.Reset();_recipientPages.Reset();_companyPages.Reset();_contacts.Items.Clear();_threads.Items.Clear();_recipients.Items.Clear();_messages.Items.Clear();foreach(var f in ContactFields())f.Text="";_endpoints.Text=_contactStatus.Text=_recipientQuery.Text=_query.Text=_body.Text="";_chatTitle.Text="Conversation unavailable";_status.Text="";UpdateEnabled();}
 /// <summary>
 /// Company mutations are presented by their own method. Contact kinds open tab 0 and chat kinds
 /// open tab 1, refilling the fields exactly so a retry resends the same request.
 /// </summary>
 void PresentPending(){if(_pending==null)return;if(_pending.Company!=null){PresentCompanyPending();return;}if(_pending.Kind.StartsWith("contact_",StringComparison.Ordinal)){_tabs.SelectedIndex=0;if(_pending.Contact is LockedContactMutation mutation)SetContactFields(mutation);_creatingContact=_pending.Kind=="contact_create";}else{_tabs.SelectedIndex=1;_creatingChat=_pending.Kind=="chat_create";_body.Text=_pending.Text??"";_chatTitle.Text="Unconfirmed internal message";}_status.Text="An earlier change is unconfirmed. Retry preserves the exact request.";}
 /// <summary>
 /// Runs on the UI thread. With only authored work retainable, the pane is hidden but keeps its
 /// state. A pane that is not ready but can still read windows keeps its view. Losing readiness or
 /// changing scope wipes the view and forces a fresh restore.
 /// </summary>
 void OnReadinessChanged()=>DispatcherQueue.TryEnqueue(()=>{if(!_runtime.CanReadPresentationWindows&&_runtime.CanRetainAuthoredWork){Visibility=Visibility.Collapsed;UpdateEnabled();return;}Visibility=Visibility.Visible;if(!_runtime.IsReady&&_runtime.CanReadPresentationWindows){UpdateEnabled();return;}if(!_runtime.IsReady||_cacheGeneration!=null&&_cacheGeneration!=_runtime.CurrentWorkScope){ClearProtectedView();_restored=false;}UpdateEnabled();});
 /// <summary>
 /// Precondition for every protected step: pending work must already be restored unless this call
 /// is the restore. The first scope seen is recorded. A different scope later clears the view,
 /// records the new scope and throws, so the current action stops and the next one starts from a
 /// restore.
 /// </summary>
 void Ready(bool restoring=false){if(!restoring&&!_restored)throw new InvalidOperationException("Saved pending work must be restored before this action.");_ct.ThrowIfCancellationRequested();if(!_runtime.IsReady||_runtime.CurrentWorkScope is not string scope)throw new InvalidOperationException("Waiting for secure synchronization.");if(_cacheGeneration!=null&&_cacheGeneration!=scope){ClearProtectedView();_restored=false;_cacheGeneration=scope;throw new InvalidOperationException("The protected workspace changed. Refresh before continuing.");}_cacheGeneration=scope;}
 TextBox[] ContactFields()=>[_name,_given,_family,_business,_department,_website,_notes];
 /// <summary>
 /// No admission check is passed, so a failure in callback is shown through FailAsync.
 /// </summary>
 Button Action(string title,Func<Task> callback){var b=new Button{Content=title};b.Click+=async(_,__)=>await RunAsync(callback);return b;}
 static StackPanel Row(params UIElement[] children){var s=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,Margin=new(0,4,0,4)};foreach(var c in children)s.Children.Add(c);return s;}
 static RowDefinition AutoRow()=>new(){Height=GridLength.Auto};static T At<T>(T value,int row)where T:FrameworkElement{Grid.SetRow(value,row);return value;}
 /// <summary>
 /// Column 0 is a fixed 280-pixel list and column 1 takes the rest for the detail. The second row
 /// has zero height.
 /// </summary>
 static Grid Split(FrameworkElement list,FrameworkElement detail)
 {
  var grid=new Grid{ColumnSpacing=16,RowSpacing=12};grid.ColumnDefinitions.Add(new(){Width=new(280)});grid.ColumnDefinitions.Add(new());
  grid.RowDefinitions.Add(new());
  grid.RowDefinitions.Add(new RowDefinition{Height=new(0)});
  grid.Children.Add(list);grid.Children.Add(detail);
  Grid.SetColumn(detail,1);
  return grid;}
 /// <summary>
 /// Blank or whitespace-only input becomes null; anything else is trimmed and Unicode-normalized,
 /// so "  Ann " gives "Ann".
 /// </summary>
 static string? Empty(string value)=>string.IsNullOrWhiteSpace(value)?null:value.Trim().Normalize();
 /// <summary>
 /// Static, so its single permit is shared by every pane instance in the process.
 /// </summary>
 static readonly SemaphoreSlim PendingGate=new(1,1);
 /// <summary>
 /// The first page records the snapshot revision, and any later page with a different revision
 /// throws.
 /// </summary>
 static void RequireSnapshot(ref string? first,string current){if(first!=null&&first!=current)throw new ContractViolationException("Directory snapshot changed during pagination.");first=current;}
 /// <summary>
 /// HashSet.Add returns false for a cursor already seen, which throws; a null cursor ends paging
 /// and is never recorded.
 /// </summary>
 static void RequireCursor(HashSet<string> seen,string? cursor){if(cursor!=null&&!seen.Add(cursor))throw new ContractViolationException("Directory continuation repeated.");}
 /// <summary>
 /// Saves local state when the window is closing. Without a restore there is nothing to save. A
 /// running action raises IOException so the window stays open.
 /// </summary>
 public async Task FlushPendingAsync(Func<bool> currentOwner)
  {if(!_restored)return;if(_busy||_refreshing)throw new IOException("Directory work is still in progress; keep this window open.");if(!_runtime.CanRetainAuthoredWork||!currentOwner()||_cacheGeneration==null)throw new InvalidOperationException("Directory draft owner is not current.");bool wasEnabled=IsEnabled;IsEnabled=false;
   // changed compares the seven field texts with the loaded contact, or with blanks for a new one,
   // treating null as "". Fields the form does not show are written as null in replacement.
   try{var recipient=_recipients.SelectedItem as LockedChatRecipient;var replacement=new LockedContactMutation(_name.Text,_given.Text,_family.Text,null,_business.Text,_department.Text,null,null,null,_notes.Text,_website.Text);var original=_contact==null?new LockedContactMutation("",null,null,null,null,null,null,null,null,null,null):LockedContactMutation.From(_contact.Contact);bool changed=!ContactFields().Select(x=>x.Text).SequenceEqual([original.DisplayName,original.GivenName??"",original.FamilyName??"",original.BusinessName??"",original.Department??"",original.Website??"",original.Notes??""]);
   // A draft is built only when no mutation is pending; otherwise the pending mutation alone is
   // saved. The contact id and ETag go in only with edited fields, and the thread id only with
   // message text.
   var draft=_pending==null?new DirectoryUserDraft(_tabs.SelectedIndex,changed?replacement:null,changed?_contact?.Contact.ContactId:null,changed?_contact?.ETag:null,changed&&_creatingContact,_body.Text,_creatingChat,_body.Text.Length>0?_thread?.Thread.ThreadId:null,recipient?.Kind,recipient?.Id,_query.Text,_recipientQuery.Text,CaptureCompanyDraft(),_conversationHandle):null;
   await SavePendingAsync(currentOwner,_runtime.Context,_pending,draft,_ct);
   // The owner is checked again because it may change during the save. The control is re-enabled
   // only if it was enabled before and the pane is still restored, ready and not cancelled.
   if(!_runtime.CanRetainAuthoredWork||!currentOwner())throw new InvalidOperationException("Directory draft owner changed after local flush.");}finally{IsEnabled=wasEnabled&&_restored&&!_ct.IsCancellationRequested&&_runtime.IsReady;}}
 static bool HasAuthoredContent(DirectoryUserDraft draft)=>draft.ContactFields!=null||!string.IsNullOrEmpty(draft.Text)||draft.Company!=null;
 /// <summary>
 /// generation is not used; the mutation is saved without an owner check or draft.
 /// </summary>
 Task WritePendingAsync(LockedOrganizationContext scope,string generation,PendingMutation mutation,CancellationToken ct)=>SavePendingAsync(null,scope,mutation,null,ct);
 /// <summary>
 /// Pages from the newest end until the fetched messages reach the oldest row now shown, so a
 /// changed history can be reconciled.
 /// </summary>
 async Task<LockedCursorPage<LockedChatMessage>> RecoverOlderChatPageAsync(string thread,int generation,long admission,Func<bool> admittedCurrent)
  {
   var oldest=_messageRows.OrderBy(x=>x.SentAt).ThenBy(x=>x.MessageId,StringComparer.Ordinal).FirstOrDefault();
   var rows=new List<LockedChatMessage>();
   var identities=new HashSet<string>(StringComparer.Ordinal);
   var cursors=new HashSet<string>(StringComparer.Ordinal);
   string? cursor=null;
   string? snapshot=null;
   // Page budget is two more than the pages needed for the current rows: 45 rows gives (45+19)/20
   // = 3, so 5 pages, with a floor of 2.
   int pages=Math.Max(2,(_messageRows.Count+19)/20+2);
   using var deadline=CancellationTokenSource.CreateLinkedTokenSource(_ct);
   deadline.CancelAfter(TimeSpan.FromSeconds(30));
   for(int index=0;index<pages;index++)
    {
     if(!admittedCurrent())throw new OperationCanceledException("Chat paging owner changed.");
     LockedCursorPage<LockedChatMessage> page;
     // When the 30-second limit expires after at least one page, paging stops and returns what it
     // has. Before the first page, or when the pane's own token fires, the cancellation
     // propagates.
     try{page=await _runtime.InternalChat.ListMessagesAsync(_runtime.Context,thread,cursor,deadline.Token,20);}catch(OperationCanceledException) when(!_ct.IsCancellationRequested&&deadline.IsCancellationRequested&&snapshot!=null){break;}
     if(!admittedCurrent())throw new OperationCanceledException("Chat paging owner changed.");
     RequireSnapshot(ref snapshot,page.SnapshotRevision);
     if(page.NextCursor!=null&&(page.NextCursor==cursor||cursors.Contains(page.NextCursor)))throw new InvalidDataException("Internal-chat reconciliation repeated a cursor.");
     foreach(var item in page.Items)
      if(identities.Add(item.MessageId))rows.Add(item);
     if(cursor!=null)cursors.Add(cursor);
     cursor=page.NextCursor;
     if(cursor==null||oldest==null)break;
     // Stops once a page holds a message at or before the oldest shown row, by SentAt and then
     // ordinal MessageId, because the fetched pages now overlap it.
     if(page.Items.Any(x=>x.SentAt<oldest.SentAt||(x.SentAt==oldest.SentAt&&StringComparer.Ordinal.Compare(x.MessageId,oldest.MessageId)<=0)))break;
    }
   // The returned cursor is where paging stopped, or null when history was exhausted.
   return new LockedCursorPage<LockedChatMessage>(rows,snapshot??throw new InvalidDataException("Chat reconciliation returned no page."),cursor);
  }
 bool CanPage(PageState state)=>!_busy&&!_refreshing&&_pending==null&&!state.Loading&&state.Cursor!=null&&_runtime.IsCurrentCommandEpoch(state.Admission)&&_runtime.CanReadCurrentWindows&&!_ct.IsCancellationRequested;
 async Task RunPagingAsync(Func<Task> read)
  {if(!_restored||_ct.IsCancellationRequested||!_runtime.CanReadCurrentWindows)return;var admission=_runtime.CaptureCurrentCommandEpoch();
   try{Ready();await read();}catch(OperationCanceledException){}catch(Exception error){if(_runtime.IsCurrentCommandEpoch(admission)){await _error(error);_status.Text="More items could not be loaded. Scroll again to retry.";}}}
 /// <summary>
 /// page.Item1 holds the items, Item2 the snapshot revision and Item3 the next cursor. A
 /// non-refresh call at the end of the list (null cursor) or during a load returns at once.
 /// </summary>
 async Task LoadDirectoryPageAsync<T>(PageState state,ItemsControl view,bool refresh,Func<string?,Task<(IReadOnlyList<T>,string,string?)>> read,Func<T,string> identity)where T:class
  {if(!refresh&&(state.Loading||state.Cursor==null))return;if(refresh)state.Reset();
   // A refresh captures a new command epoch; later pages reuse that epoch, so once the epoch moves
   // on, paging stops until a refresh.
   var generation=state.Generation;Ready();if(refresh)state.Admission=_runtime.CaptureCurrentCommandEpoch();var admission=state.Admission;if(!_runtime.IsCurrentCommandEpoch(admission))return;var cursor=state.Cursor;state.LoadingGeneration=generation;
   // Results are dropped if the state was reset, the epoch moved or the pane was cancelled during
   // the read. Otherwise the snapshot must match, the next cursor must be new, and item identities
   // must be unique within the page and across earlier pages.
   try{var page=await read(cursor);if(generation!=state.Generation||!_runtime.IsCurrentCommandEpoch(admission)||_ct.IsCancellationRequested)return;Ready();if(state.Snapshot!=null&&state.Snapshot!=page.Item2||page.Item3!=null&&(page.Item3==cursor||state.Cursors.Contains(page.Item3)))throw new ContractViolationException("Directory continuation changed or repeated.");var identities=page.Item1.Select(identity).ToArray();if(identities.Distinct(StringComparer.Ordinal).Count()!=identities.Length||identities.Any(state.Identities.Contains))throw new ContractViolationException("Directory identity repeated across pages.");var anchor=ScrollPageView.Capture(view,item=>identity((T)item));object? old;old=(view as Selector)?.SelectedItem;
   // Selection events are suppressed while items change, and the previous selection is restored by
   // identity, not by reference.
   _suppressSelection=true;try{if(refresh)view.Items.Clear();foreach(var item in page.Item1)view.Items.Add(item);if(old is T match&&view is Selector selector)selector.SelectedItem=view.Items.OfType<T>().FirstOrDefault(item=>identity(item)==identity(match));}finally{_suppressSelection=false;}
   // The scroll anchor captured before the change is restored after it, so appending a page does
   // not move the visible items.
   state.Snapshot=page.Item2;state.Cursor=page.Item3;if(cursor!=null)state.Cursors.Add(cursor);foreach(var item in identities)state.Identities.Add(item);ScrollPageView.Restore(view,anchor,item=>identity((T)item));}
   finally{if(state.LoadingGeneration==generation)state.LoadingGeneration=-1;}
  }
}
