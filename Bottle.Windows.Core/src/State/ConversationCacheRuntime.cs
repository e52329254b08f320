using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Session;
using System.Security.Cryptography;
using System.Text.Json;
namespace Bottle.Windows.Core.State;
public sealed class ConversationCacheRuntime:IAsyncDisposable{
 private ConversationDiskCache disk;private ConversationCacheOwner owner;private Func<bool> acceptedOwner;private Func<bool> networkReady;private Func<string> authority;private Func<(string,string)?> sharedOwner;private Func<string,string,CancellationToken,Task<LockedActivityConversation>> revalidate;private Func<LockedActivityConversation,string?,string,int,CancellationToken,Task<LockedCacheMessagePage>> fetch;private Func<string,string,CancellationToken,Task<LockedActivityPage<LockedActivityConversation>>> listCatalog;private Func<bool> hasAllScope;private Func<string,CancellationToken,Task<LockedCommunicationAccountPage>> listAccounts;private Func<LockedAttachment,CancellationToken,Task<byte[]>> download;
 public ConversationCacheRuntime(ConversationDiskCache disk,ConversationCacheOwner owner,Func<bool> acceptedOwner,Func<bool> networkReady,Func<string> authority,Func<(string,string)?> sharedOwner,Func<string,string,CancellationToken,Task<LockedActivityConversation>> revalidate,Func<LockedActivityConversation,string?,string,int,CancellationToken,Task<LockedCacheMessagePage>> fetch,Func<string,string,CancellationToken,Task<LockedActivityPage<LockedActivityConversation>>> listCatalog,Func<bool> hasAllScope,Func<string,CancellationToken,Task<LockedCommunicationAccountPage>> listAccounts,Func<LockedAttachment,CancellationToken,Task<byte[]>> download){this.disk=disk;this.owner=owner;this.acceptedOwner=acceptedOwner;this.networkReady=networkReady;this.authority=authority;this.sharedOwner=sharedOwner;this.revalidate=revalidate;this.fetch=fetch;this.listCatalog=listCatalog;this.hasAllScope=hasAllScope;this.listAccounts=listAccounts;this.download=download;}
 public event Action<string>? PageCommitted;public event Action? AuthorityFailed;Tuple<string,string?>? _open;string? _scanAfter;bool _pressure;
/// <summary>
/// Every job key embeds the authority and shared owner, so keys from another sign-in never match;
/// with no shared owner, key building throws.
/// </summary>
private string Prefix=>sharedOwner() is {} o?$"current:{authority()}:{o.Item1}:{o.Item2}:"
 :throw new ConversationCacheScopeException();
 private string HistoryKey(string conversation,string? account)=>Prefix+"history:"+(account??"all")+":"+conversation;
 private static string Prefetch(string? account)=>"prefetch:"+(account is null?"all":"account:"+account);
 public Task<ConversationCacheLease> EnsureAsync(CancellationToken ct)=>acceptedOwner()?disk.OpenCurrentAsync(owner,authority(),acceptedOwner,ct):throw new ConversationCacheScopeException();
 /// <summary>
 /// Called after every await: a cancel, an owner change or a new disk epoch aborts the work before
 /// anything more is read or written.
 /// </summary>
 void Current(ConversationCacheLease lease,CancellationToken ct){ct.ThrowIfCancellationRequested();if(!acceptedOwner()||!disk.IsCurrentEpoch(lease))throw new ConversationCacheScopeException();}
public void Prioritize(string conversation,string? account)=>Volatile.Write(ref _open,Tuple.Create(conversation,account));
public async Task<ConversationDiskPage?> RestoreAsync(string conversation,CancellationToken ct,string? account=null){Volatile.Write(ref _open,Tuple.Create(conversation,account));var lease=await EnsureAsync(ct);
 // Read order is the current page, then the prefetched head, then the deeper prefetch; the lease
 // is checked again before the result is handed out.
 var page=await disk.ReadCurrentPageAsync(lease,conversation,account,ct)??await disk.ReadPageAsync(lease,conversation,"prefetch-head:"+(account is null?"all":"account:"+account),20,ct)??await disk.ReadPageAsync(lease,conversation,Prefetch(account),20,ct);Current(lease,ct);return page;}
/// <summary>
/// One history page for a window that is not showing current windows. The cached window comes
/// first, read against the conversation the stored windows hold; a miss goes to the network, which
/// revalidates the conversation and reads 20 items from the cursor, centred on the anchor. When the
/// anchor no longer exists there, the newest page is read and marked so the reader returns to the
/// latest item.
/// </summary>
 public async Task<LockedActivityPage<LockedActivityItem>> ReadAsync(string conversationId,string? cursor,string? anchor,string direction,CancellationToken ct,string? account=null)
 {if((await RestoreAsync(conversationId,ct,account))?.Window.CurrentConversation is {} held&&held.ScopeAccountId==account&&await ReadCachedNavigation(held,cursor,anchor,direction,ct) is {} cached)return cached.Page;
  var exact=await revalidate(conversationId,account,ct);if(exact.ContactConversationId!=conversationId||exact.ScopeAccountId!=account)throw new ConversationCacheScopeException();
  // A local cursor means nothing to the service, so the network read keeps only the anchor.
  var remote=ConversationDiskCache.IsLocalCursor(cursor)?null:cursor;
  try{return (await fetch(exact,remote,anchor,20,ct)).Page;}
  catch(LockedOperationException refused)when(anchor is not null&&refused is{Status:System.Net.HttpStatusCode.NotFound,Error.Code:"resource_not_found"})
  {ct.ThrowIfCancellationRequested();return (await fetch(exact,null,null,20,ct)).Page with{ReaderAnchorInvalidated=true};}}
 public Task<ConversationDiskPage?> TryReadCachedNavigationAsync(LockedActivityConversation conversation,string? cursor,string? anchor,string direction,CancellationToken ct)=>ReadCachedNavigation(conversation,cursor,anchor,direction,ct);
 async Task<ConversationDiskPage?> ReadCachedNavigation(LockedActivityConversation conversation,string? cursor,string? anchor,string direction,CancellationToken ct){var lease=await EnsureAsync(ct);var account=conversation.ScopeAccountId;var purposes=new[]{"current:"+(account is null?"all":"account:"+account),"prefetch-head:"+(account is null?"all":"account:"+account),Prefetch(account)};ConversationDiskPage? cached=null;string? source=null;
  if(ConversationDiskCache.IsLocalCursor(cursor)){source=disk.CurrentCursorPurpose(lease,conversation.ContactConversationId,account,cursor,direction);cached=await disk.ReadCursorAsync(lease,conversation.ContactConversationId,cursor,20,ct,source);}
  else if((direction is "older"or"newer")&&anchor is not null){
   var current=await disk.ReadCurrentPageAsync(lease,conversation.ContactConversationId,account,ct);
   // Adjacent pages are skipped when their snapshot revision differs from the current page, so one
   // view never mixes two server snapshots.
   foreach(var purpose in purposes.Skip(1)){var page=await disk.ReadAdjacentAsync(lease,conversation.ContactConversationId,purpose,anchor,direction,20,ct);if(page is null||(current is not null&&page.Page.SnapshotRevision!=current.Page.SnapshotRevision))continue;cached=page;source=purpose;break;}
  }else if(direction=="latest")foreach(var purpose in purposes){cached=await disk.ReadLatestCurrentHintAsync(lease,conversation.ContactConversationId,purpose,ct);if(cached is not null){source=purpose;break;}}
  // A cached page is offered only when it still belongs to the same projection and account scope
  // as the conversation being shown; otherwise the caller falls back to the network.
  Current(lease,ct);if(cached is null||source is null||cached.Window.CurrentConversation is not {} held||held.ActivityConversationProjectionId!=conversation.ActivityConversationProjectionId||held.ScopeAccountId!=account)return null;
  // An item from another conversation or account inside a matching window means the stored scope
  // is inconsistent, so this throws rather than quietly dropping the page.
  if(cached.Page.Items.Any(x=>x.ContactConversationId!=conversation.ContactConversationId||account is not null&&x.CommunicationAccountId!=account))throw new ConversationCacheScopeException();
  // A full cache only loses adoption; the page is still returned once the lease is confirmed
  // current.
  try{await disk.AdoptCurrentCachedPageAsync(lease,conversation,cached,source,direction,ct);}catch(ConversationCacheCapacityException){Current(lease,ct);}
  Current(lease,ct);return cached;}
 public async Task<JsonElement?> ContentAsync(string id,string revision,CancellationToken ct){var d=disk;var l=await EnsureAsync(ct);return await d.ContentAsync(l,id,revision,ct);}
 public async Task<byte[]?> AttachmentAsync(LockedAttachment attachment,CancellationToken ct){var d=disk;var l=await EnsureAsync(ct);return await d.AttachmentAsync(l,attachment,ct);}
 /// <summary>
 /// The anchor goes with whichever page RestoreAsync would show first, so a restored scroll
 /// position lands on the same purpose.
 /// </summary>
 public async Task SaveAnchorAsync(string conversation,string id,double? offset,CancellationToken ct,string? account=null){var lease=await EnsureAsync(ct);var purpose="current:"+(account is null?"all":"account:"+account);if(await disk.ReadCurrentPageAsync(lease,conversation,account,ct)is null)
  {var former=await disk.ReadPageAsync(lease,conversation,"prefetch-head:"+(account is null?"all":"account:"+account),1,ct);purpose=former is not null?"prefetch-head:"+(account is null?"all":"account:"+account):Prefetch(account);}
  Current(lease,ct);await disk.SaveAnchorAsync(lease,conversation,purpose,id,offset,ct);Current(lease,ct);}
/// <summary>
/// The job loop. Work waits until the owner is accepted, the network is ready and the shared sync
/// has admitted a scope, since every job key embeds it. The root job walks the all-conversations
/// catalog when the session may read it, otherwise the readable accounts. Each round runs one due
/// job; the lease is kept across rounds and taken again only once it is no longer current, so an
/// idle loop does not end the windows' leases.
/// </summary>
 public async Task RunAsync(CancellationToken ct)
 {ConversationCacheLease? lease=null;
  while(!ct.IsCancellationRequested)
  {CurrentCacheJob? job=null;Exception failure;
   try
   {if(!acceptedOwner()||!networkReady()||sharedOwner() is null){lease=null;await Task.Delay(TimeSpan.FromSeconds(1),ct);continue;}
    if(lease is null||!disk.IsCurrentEpoch(lease)){lease=await EnsureAsync(ct);await Seed(lease,hasAllScope()?new CurrentCacheJob(Prefix+"catalog:all","catalog"):new CurrentCacheJob(Prefix+"accounts","accounts"),ct);}
    job=await Next(lease,ct);if(job is null){await Task.Delay(TimeSpan.FromSeconds(10),ct);continue;}
    await Work(lease,job,ct);continue;}
   catch(OperationCanceledException)when(ct.IsCancellationRequested){return;}
   catch(Exception error){failure=error;}
   // A refused access token or a SessionGateException ends the loop; the runtime asks for authorization again.
   if(failure is SessionGateException or LockedOperationException{Status:System.Net.HttpStatusCode.Unauthorized}){AuthorityFailed?.Invoke();return;}
   // A lease or owner that moved on ends the round only; the next round takes a fresh lease.
   if(lease is null||!disk.IsCurrentEpoch(lease)||!acceptedOwner()){lease=null;await Task.Delay(TimeSpan.FromSeconds(1),ct);continue;}
   if(job is null){await Task.Delay(TimeSpan.FromSeconds(10),ct);continue;}
   try{await Defer(lease,job,failure,ct);}catch(Exception)when(!ct.IsCancellationRequested){lease=null;}}}
/// <summary>
/// The next due job: the open conversation's history first (seeded when it has none); then, while
/// the disk leaves room for bulk work, the most urgent job (lowest priority value) of the next scan
/// batch. The scan goes on from where the last round stopped and wraps once; null when nothing is
/// due.
/// </summary>
 async Task<CurrentCacheJob?> Next(ConversationCacheLease lease,CancellationToken ct)
 {var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
  if(Volatile.Read(ref _open) is {} open)
  {var key=HistoryKey(open.Item1,open.Item2);var job=await disk.CurrentJobAsync(lease,key,ct);
   if(job is null)await Seed(lease,job=new CurrentCacheJob(key,"history",open.Item1,open.Item2,null,0,false,10,0),ct);
   Current(lease,ct);if(!job.Complete&&job.RetryAt<=now)return job;}
  // After a full disk, bulk work waits until a hundredth of the capacity is free again.
  _pressure=!disk.BulkExpansionAllowed(_pressure);if(_pressure)return null;
  for(var wrapped=_scanAfter is null;;)
  {var batch=await disk.CurrentJobBatchAsync(lease,_scanAfter,now,ct);Current(lease,ct);_scanAfter=batch.FullBatch?batch.LastPhysicalKey:null;
   if(batch.Jobs.OrderBy(x=>x.Priority).ThenBy(x=>x.Key,StringComparer.Ordinal).FirstOrDefault() is {} next)return next;
   if(_scanAfter is null){if(wrapped)return null;wrapped=true;}}}
/// <summary>
/// A failed job is read back first, since its step may have saved part of its work. A full disk
/// also stops bulk work; a conversation, account or attachment the service refuses (403, 404, 410)
/// ends the job; a walk whose data did not fit (a moved snapshot, a repeated cursor) starts again
/// from the newest page. A job that goes on waits the server's retry hint or a minute.
/// </summary>
 async Task Defer(ConversationCacheLease lease,CurrentCacheJob job,Exception failure,CancellationToken ct)
 {if(failure is ConversationCacheCapacityException)_pressure=true;
  if(await disk.CurrentJobAsync(lease,job.Key,ct) is not {Complete:false} stored)return;Current(lease,ct);
  var retry=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+(failure is LockedOperationException{RetryAfterSeconds:{} seconds}?seconds*1000L:60000L);
  await disk.PutCurrentJobAsync(lease,failure is LockedOperationException{Status:System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone}?stored with{Complete=true,RetryAt=0}
   :failure is InvalidDataException?stored with{Cursor=null,Snapshot=null,RetryAt=retry}:stored with{RetryAt=retry},ct);}
 async Task Seed(ConversationCacheLease lease,CurrentCacheJob job,CancellationToken ct)=>await disk.PutCurrentJobAsync(lease,job,ct,true);
 async Task Work(ConversationCacheLease lease,CurrentCacheJob job,CancellationToken ct)
 {if(job.Kind=="accounts")
 {var page=await listAccounts(job.Cursor,ct);Current(lease,ct);CheckSnapshot(job,page.Page.SnapshotRevision);
  // Only readable accounts get a catalog job; the final flag on Seed lets an existing job with the
  // same key be kept rather than reset.
  foreach(var a in page.Accounts.Where(x=>x.CanRead))await Seed(lease,new CurrentCacheJob(Prefix+"catalog:"+a.CommunicationAccountId,"catalog",null,a.CommunicationAccountId,null,0,false,100,0),ct);
  // The cursor is saved only after children are seeded, so a crash repeats seeding rather than
  // skipping accounts.
  await disk.PutCurrentJobAsync(lease,job with{Cursor=page.Page.NextCursor,Snapshot=page.Page.SnapshotRevision,Complete=page.Page.NextCursor is null,RetryAt=0},ct,false);return;}
 if(job.Kind=="catalog")
 {var page=await listCatalog(job.AccountId,job.Cursor,ct);Current(lease,ct);CheckSnapshot(job,page.SnapshotRevision);
  // Each listed conversation must belong to the account being walked; a mismatch aborts the whole
  // page before its cursor is saved.
  foreach(var item in page.Items){if(item.ScopeAccountId!=job.AccountId)throw new ConversationCacheScopeException();await Seed(lease,new CurrentCacheJob(HistoryKey(item.ContactConversationId,item.ScopeAccountId),"history",item.ContactConversationId,item.ScopeAccountId,null,0,false,10,0),ct);}
  await disk.PutCurrentJobAsync(lease,job with{Cursor=page.NextCursor,Snapshot=page.SnapshotRevision,Complete=page.NextCursor is null,RetryAt=0},ct,false);return;}
 if(job.Kind=="attachment")
 {if(job.MessageId is null||job.MessageRevision is null||job.AttachmentId is null)throw new InvalidDataException("Attachment job fields absent.");
  // An attachment job whose attachment is missing from the cached body is still marked complete,
  // so it is not retried.
  var body=await disk.ContentAsync(lease,job.MessageId,job.MessageRevision,ct);Current(lease,ct);var attachment=body?.GetProperty("attachments").EnumerateArray().FirstOrDefault(x=>x.GetProperty("attachmentId").GetString()==job.AttachmentId);if(attachment.HasValue&&attachment.Value.ValueKind==JsonValueKind.Object)
  {var typed=DecodeAttachment(attachment.Value);if(await disk.AttachmentAsync(lease,typed,ct)is null){var bytes=await download(typed,ct);try{Current(lease,ct);await disk.SaveAttachmentAsync(lease,job.MessageId,typed,bytes,ct);}finally{CryptographicOperations.ZeroMemory(bytes);}}}
  await disk.PutCurrentJobAsync(lease,job with{Complete=true,RetryAt=0},ct,false);return;}
 if(job.Kind is not("history"or"refresh")||job.ConversationId is null)throw new InvalidDataException("History job absent.");
 var exact=await revalidate(job.ConversationId,job.AccountId,ct);Current(lease,ct);if(exact.ContactConversationId!=job.ConversationId||exact.ScopeAccountId!=job.AccountId)throw new ConversationCacheScopeException();
 // A refresh job only rewrites the head page, so it never carries a cursor forward; a returned
 // cursor equal to the one sent would loop forever and is rejected.
 var response=await fetch(exact,job.Cursor,null,100,ct);Current(lease,ct);CheckSnapshot(job,response.Page.SnapshotRevision);var next=job.Kind=="refresh"?null:response.Page.OlderCursor??response.Page.NextCursor;if(next is not null&&next==job.Cursor)throw new InvalidDataException("History cursor repeated.");
 // RangeId is reused from the existing prefetch window so new pages extend that range; a fresh id
 // starts one only when none is stored.
 var former=await disk.ReadPageAsync(lease,job.ConversationId,job.Kind=="refresh"?"prefetch-head:"+(job.AccountId is null?"all":"account:"+job.AccountId):Prefetch(job.AccountId),1,ct);Current(lease,ct);var pages=job.Pages==long.MaxValue?long.MaxValue:job.Pages+1;
 // Priority climbs with pages fetched: page 1 gives 1010, page 2 gives 2010, page 3 gives 103000;
 // from 2147383 pages on it is int.MaxValue, so the cast cannot overflow.
 var priority=pages is<3?10+(int)pages*1000:pages>=2147383?int.MaxValue:100000+(int)pages*1000;
 await disk.SavePrefetchPageAsync(lease,exact,response,new(next,response.Page.NewerCursor,response.Page.SnapshotRevision,null,null,former?.Window.RangeId??Guid.NewGuid().ToString("N"),null,null),job.Kind=="refresh",
  job with{Cursor=next,Pages=pages,Complete=next is null,Snapshot=response.Page.SnapshotRevision,RetryAt=0,Priority=priority},ct);
 foreach(var content in response.Contents)
 {foreach(var item in content.GetProperty("attachments").EnumerateArray().Where(x=>x.GetProperty("state").GetString()=="available"))
 {var a=DecodeAttachment(item);await Seed(lease,new CurrentCacheJob(Prefix+"attachment:"+a.AttachmentId+":"+a.Sha256,"attachment",null,null,null,0,false,100010,0,null,content.GetProperty("communicationId").GetString(),content.GetProperty("communicationRevision").GetString(),a.AttachmentId),ct);}}
 // The event fires only after the page, its cursor and its attachment jobs are saved.
 PageCommitted?.Invoke(job.ConversationId);}
static void CheckSnapshot(CurrentCacheJob job,string snapshot){if(job.Cursor is not null&&job.Snapshot is not null&&job.Snapshot!=snapshot)throw new InvalidDataException("Read cursor crossed snapshot.");}
 public static LockedAttachment DecodeAttachment(JsonElement value)=>new(value.GetProperty("attachmentId").GetString()!,value.GetProperty("fileName").GetString()!,value.GetProperty("mediaType").GetString()!,value.GetProperty("sizeBytes").GetInt64(),value.GetProperty("sha256").GetString()!,value.GetProperty("state").GetString()!);
 public async Task PurgeAsync(CancellationToken ct)=>await disk.PurgeAsync(ct);public ValueTask DisposeAsync()=>disk.DisposeAsync();}
