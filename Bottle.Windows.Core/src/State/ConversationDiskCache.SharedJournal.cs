/*
 * Applies shared change-journal pages from a server to the local SQLite cache, manages
 * acknowledgement and reconciliation state, and binds shared references to local projections.
 * ApplySharedChangePageAsync checks a page's shape, bounds and position ordering against stored
 * sync state before it opens a transaction. Inside one transaction it stages atomic-unit parts,
 * applies withdrawals as they arrive and publishes upserts once a unit's last part is staged. It
 * then advances the checkpoint. Withdrawals reach local conversation data through the local
 * binding that BindSharedCurrentProjectionAsync writes onto shared_sync_refs.
 * SharedReferenceRefusedCore reads the same table to decide whether a reference may still be used.
 */
using Bottle.Windows.Core.Api;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using System.Numerics;
using System.Text.Json;

namespace Bottle.Windows.Core.State;

public sealed partial class ConversationDiskCache : IAsyncDisposable {
 /// <summary>
 /// Returns true when the withdrawal changed state, and false when it is stale or a repeat of one
 /// already recorded. It runs inside the caller's transaction.
 /// </summary>
 async Task<bool> ApplySharedNegative(ConversationCacheLease lease, string client, SharedEffect effect,SqliteTransaction tx,CancellationToken ct){
  // Looks up the reference only under the client's current scope and representation version, so
  // rows from an older scope are invisible. A null representation matches the empty representation
  // id.
  var active=Rows("SELECT revision,published_position,withdrawn,withdrawal_reason,fence_scope FROM shared_sync_refs WHERE client_id=$0 AND resource_type=$1 AND resource_id=$2 AND representation_id=$3 AND scope_id=(SELECT scope_id FROM shared_sync_state WHERE client_id=$0) AND representation_version=(SELECT representation_version FROM shared_sync_state WHERE client_id=$0)",tx,client,effect.Type,effect.Id,effect.Representation??"").FirstOrDefault();
  // Decimal is used as an ordering comparison, so an effect positioned before the stored
  // publication is stale and ignored.
  if(active is not null){if(Decimal(effect.Position,(string)active[1])<0)return false;
   // The same position must always carry the same revision, so a mismatch means the journal
   // contradicts itself.
   if(effect.Position==(string)active[1]&&effect.Revision!=(string)active[0])throw new InvalidDataException("Known shared publication changed revision.");
   // A repeated withdrawal is ignored only if its reason and fence scope equal the stored ones.
   // Otherwise it throws.
   if(effect.Position==(string)active[1]&&effect.Revision==(string)active[0]&&Convert.ToInt64(active[2])!=0){if(S(active[3])!=effect.Reason||(string)active[4]!=effect.Target)throw new InvalidDataException("Known shared negative changed identity.");return false;}}
  // The reference row is updated before local withdrawal, so the lookup below sees the current
  // binding.
  ApplySharedReference(client,effect,tx);
  // A message-targeted withdrawal of a communication withdraws that communication id directly,
  // without consulting the local binding.
  if(effect.Target=="message"&&effect.Type=="communication"){await RecordWithdrawalsCore(lease,new[]{new ConversationCacheWithdrawal("communication",effect.Id,effect.Revision,null,null)},tx,ct,true,true);return true;}
  // Reads the local binding written by BindSharedCurrentProjectionAsync. The cases below act only
  // when exactly one row exists.
  var proj=Rows("SELECT local_kind,local_id,local_account_id,local_projection_id FROM shared_sync_refs WHERE client_id=$0 AND resource_type=$1 AND resource_id=$2 AND representation_id=$3 AND scope_id=(SELECT scope_id FROM shared_sync_state WHERE client_id=$0) AND representation_version=(SELECT representation_version FROM shared_sync_state WHERE client_id=$0)",tx,client,effect.Type,effect.Id,effect.Representation??"");
  // A communication binding withdraws the locally bound id, which can differ from the shared
  // resource id.
  if(proj.Count==1&&S(proj[0][0])=="communication"){var id=S(proj[0][1]);if(id is not null){await RecordWithdrawalsCore(lease,new[]{new ConversationCacheWithdrawal("communication",id,effect.Revision,null,null)},tx,ct,true,true);return true;}}
  // An activity conversation is removed only when both the conversation id and the projection id
  // are bound. The account selects the catalog key.
  if(proj.Count==1&&S(proj[0][0])=="activity_conversation"){var conv=S(proj[0][1]);if(conv is not null){var projection=S(proj[0][3]);if(projection is not null){var account=S(proj[0][2]); var key=CatalogKey(account);
    var cat=Rows("SELECT payload FROM records WHERE ns=$0 AND kind='catalog_window' AND id=$1",tx,lease.Owner.Namespace,key).FirstOrDefault();
    // Rewrites the cached catalog window without the withdrawn projection and clears the selection
    // if it pointed at it. A window over 20 items is treated as corrupt.
    if(cat is not null){var cur=await Unseal<CurrentConversationCatalog>((byte[])cat[0],lease.Owner.Namespace+":catalog_window:"+key,ct);Require(lease);if(cur.Items.Count>20)throw new InvalidDataException("Cached catalog window bound.");await Write("catalog_window",key,cur with{Items=cur.Items.Where(x=>x.ActivityConversationProjectionId!=projection).ToArray(),Selected=cur.Selected?.ActivityConversationProjectionId==projection?null:cur.Selected},lease,tx,ct,"0","0",0,"");}
    // Drops the conversation's cached window for the account's current purpose. Withdrawals with
    // no usable binding still return true, because the reference row was updated.
    Execute("DELETE FROM records WHERE ns=$0 AND kind='window' AND id=$1",tx,lease.Owner.Namespace,conv+":"+CurrentPurpose(account));return true;}}}
  return true;
 }
 /// <summary>
 /// The caller passes the checkpoint and continuation tokens it last saw, and these must match
 /// stored progress. resolvedValues carry payloads only for upserts on this page.
 /// </summary>
 public Task<SharedSyncProgress> ApplySharedChangePageAsync(ConversationCacheLease lease,string client,string expectedCheckpointToken,string expectedContinuationToken,JsonElement page,CancellationToken ct,IReadOnlyList<SharedSyncResolvedValue>? resolvedValues=null)=>Run(async()=>{
  // Pages over 1 MiB of UTF-8 JSON are rejected before any parsing.
  if(Encoding.UTF8.GetByteCount(page.GetRawText())>1048576)throw new InvalidDataException("Shared metadata byte bound.");
  ExactShared(page,"clientId","authority","fromPosition","throughPosition","currentHeadPosition","nextCheckpoint","hasMore","units","continuationCursor");var row=SharedState(lease,client);
  // The page must be for this client, and the state row must already hold a value in column 8.
  SharedAuthority(page.GetProperty("authority"),lease,row);if(ST(page,"clientId")!=client||row[8] is DBNull)throw new ConversationCacheScopeException();
  var from=SharedDecimal(ST(page,"fromPosition"));var through=SharedDecimal(ST(page,"throughPosition"));var head=SharedDecimal(ST(page,"currentHeadPosition"));
  // Requires from <= through <= head. For example, 5, 7, 9 passes, while a through of 10 with a
  // head of 9 throws.
  if(Decimal(from,through)>0||Decimal(through,head)>0)throw new InvalidDataException("Shared position order.");
  // The next checkpoint must sit exactly at throughPosition and carry the same authority.
  var cp=page.GetProperty("nextCheckpoint");ExactShared(cp,"position","token","authority");SharedAuthority(cp.GetProperty("authority"),lease,row);if(SharedDecimal(ST(cp,"position"))!=through)throw new InvalidDataException("Next checkpoint binding.");
  var nextToken=SharedToken(ST(cp,"token"));var more=page.GetProperty("hasMore").GetBoolean();var cursor=page.GetProperty("continuationCursor") is {ValueKind: JsonValueKind.Null} ? null : SharedToken(page.GetProperty("continuationCursor").GetString());
 var units=page.GetProperty("units").EnumerateArray().ToArray();
 if(units.Length>100)throw new InvalidDataException("Unit header bound.");
 var parts=units.Select(ParseSharedPart).ToArray();
 // Caps a page at 100 units and 16 effects, and rejects repeated event ids.
 var effects=parts.SelectMany(p=>p.Effects).ToArray();if(effects.Length>16||effects.Select(e=>e.EventId).Distinct(StringComparer.Ordinal).Count()!=effects.Length)throw new InvalidDataException("Journal request16/change identity bound.");
  // Replaying the last applied page, recognised by its canonical digest, returns current progress
  // and changes nothing.
  var pageSha=LockedCanonicalJson.Digest(page);if(S(row[19])==pageSha)return await SharedProgress(lease,client,ct);
  // A page must start at the stored position, match the caller's tokens and arrive with no
  // acknowledgement outstanding.
  var before=await SharedProgress(lease,client,ct);if(from!=before.Position||expectedCheckpointToken!=before.CheckpointToken||expectedContinuationToken!=before.ContinuationToken||before.AckKey is not null)throw new ConversationCacheScopeException();
  // Restores any atomic unit left unfinished by an earlier page, with the next part index it
  // expects.
  var pendingId=S(row[20]);var pendingPos=S(row[21]);var nextPart=row[22] is DBNull ? 0 : Convert.ToInt64(row[22],CultureInfo.InvariantCulture);var applied=from;
  foreach(var p in parts){if(Decimal(p.Position,from)<=0||Decimal(p.Position,head)>0)throw new InvalidDataException("Unit position bound.");
   // A new unit must begin at part 0 and at a position beyond the last completed unit.
   if(pendingId is null){if(p.Index!=0||Decimal(p.Position,applied)<=0)throw new InvalidDataException("Missing first part.");pendingId=p.UnitId;pendingPos=p.Position;nextPart=0;}
   if(p.UnitId!=pendingId||p.Position!=pendingPos)throw new InvalidDataException("Interleaved shared atomic unit.");
   // Parts already staged by an earlier page may reappear only with an identical digest. They are
   // skipped here.
   if(p.Index<nextPart){var old=Rows("SELECT part_sha256 FROM shared_sync_parts WHERE client_id=$0 AND unit_id=$1 AND part_index=$2",null,client,p.UnitId,p.Index);if(old.Count!=1||(string)old[0][0]!=p.Sha)throw new InvalidDataException("Changed duplicate part.");continue;}
   if(p.Index!=nextPart)throw new InvalidDataException("Skipped part.");nextPart++;
   // A unit completes only within the checkpoint range. Completing it advances applied and clears
   // the pending unit.
   if(p.Last){if(Decimal(p.Position,through)>0)throw new InvalidDataException("Checkpoint before complete unit.");applied=p.Position;pendingId=null;pendingPos=null;nextPart=0;}
  }
  // An unfinished unit must lie beyond through and come with a cursor and hasMore. With no unit
  // pending, no cursor is allowed. A page with more to come must make progress, and a final page
  // must reach head. Example: from=5, through=7, head=9, with a pending part at 8, needs a cursor
  // and hasMore=true.
  if(pendingId is not null&&(Decimal(pendingPos,through)<=0||cursor is null||!more)||(pendingId is null&&cursor is not null)||(more&&through==from&&parts.Length==0)||(!more&&through!=head))throw new InvalidDataException("Shared continuation/terminal semantics.");
  var preparedValues=new Dictionary<string,(SharedSyncResolvedValue Value,byte[] Cipher)>(StringComparer.Ordinal);
  foreach(var value in resolvedValues??Array.Empty<SharedSyncResolvedValue>()){LockedSharedCacheService.ValidateValue(value.Reference,value.Value);
   // Each resolved value must match an upsert on this page in type, id, representation, revision
   // and published position.
   if(!effects.Any(e=>e.Kind=="upsert"&&e.Type==value.Reference.ResourceType&&e.Id==value.Reference.ResourceId&&e.Representation==value.Reference.RepresentationId&&e.Revision==value.Reference.Revision&&e.Published==value.Reference.PublishedPosition))throw new InvalidDataException("Resolved value was not requested by this page.");
   var key=SharedValueKey(client,value.Reference,null);var cipher=await Seal(value.Value,lease.Owner.Namespace+":shared_value:"+key,ct);Require(lease);
   if(!preparedValues.TryAdd(key,(value,cipher)))throw new InvalidDataException("Duplicate resolved value identity.");}
  var checkpointBytes=await ProtectSharedToken(nextToken,TokenIdentity(lease,client,"checkpoint"),ct);
  var cursorBytes=cursor is null?null:await ProtectSharedToken(cursor,TokenIdentity(lease,client,"continuation"),ct);
  // An acknowledgement is created only when the checkpoint moves.
  var ackKey=through==from?null:"windows_ack_"+Guid.NewGuid().ToString("N");
  var ackBytes=ackKey is null?null:await ProtectSharedToken(nextToken,TokenIdentity(lease,client,"ack"),ct);
  // The storage admission estimate counts each value cipher four times, 4096 bytes per effect, the
  // protected tokens and 64 KiB of overhead.
  Require(lease);Admit(preparedValues.Values.Sum(x=>x.Cipher.Length*4L)+effects.Length*4096L+checkpointBytes.Length+(cursorBytes?.Length??0)+(ackBytes?.Length??0)+65536);
  using var tx=_db!.BeginTransaction();var current=SharedState(lease,client,tx);
  // Re-reads state inside the transaction. A concurrent page, scope change or representation
  // change since the pre-checks aborts the whole page.
  if(S(current[8])!=before.Position||S(current[19])!=S(row[19])||S(current[6])!=S(row[6])||S(current[7])!=S(row[7]))throw new ConversationCacheScopeException();
  var appliedNegatives=new List<SharedEffect>();
  foreach(var p in parts){var old=Rows("SELECT part_sha256 FROM shared_sync_parts WHERE client_id=$0 AND unit_id=$1 AND part_index=$2",tx,client,p.UnitId,p.Index);
   // Parts staged earlier are not inserted or applied again.
   if(old.Count!=0){if((string)old[0][0]!=p.Sha)throw new InvalidDataException("Changed staged part.");continue;}
   Execute("INSERT INTO shared_sync_parts VALUES($0,$1,$2,$3,$4,$5,$6)",tx,client,p.UnitId,p.Position,p.Index,p.Last?1:0,p.Effects.Count,p.Sha);
   for(int i=0;i<p.Effects.Count;i++){var e=p.Effects[i];Execute("INSERT INTO shared_sync_effects VALUES($0,$1,$2,$3,$4,$5,$6,$7,$8,$9,$10,$11,$12,$13,$14)",tx,client,p.UnitId,p.Index,i,e.EventId,e.Position,e.Kind,e.Type,e.Id,Db(e.Representation),e.Revision,Db(e.Schema),Db(e.Published),Db(e.Target),Db(e.Reason));
    if(e.Kind=="upsert"){var reference=new SharedSyncReference(e.Type,e.Id,e.Representation,e.Revision,e.Schema,e.Published);
     // An upsert's value is staged now but published only when the unit's last part arrives.
     if(preparedValues.TryGetValue(SharedValueKey(client,reference,tx),out var value)&&value.Value.Reference==reference)await StageSharedValue(lease,client,p.UnitId,value.Value,value.Cipher,tx,ct);} 
    // Withdrawals take effect as their part is staged, not at unit completion.
    if(e.Kind=="withdraw"&&await ApplySharedNegative(lease,client,e,tx,ct))appliedNegatives.Add(e);
   }
   // On the unit's last part, every staged effect of the unit is replayed in (part_index,
   // change_index) order, including those from earlier pages.
   if(p.Last){long aPart=-1,aChange=-1;
    // Keyset paging of 100 rows at a time, starting from (-1, -1). A batch shorter than 100 ends
    // the loop.
    while(true){var batch=Rows(@"SELECT part_index,change_index,event_id,change_position,change_kind,resource_type,resource_id,representation_id,
  resource_revision,payload_schema,published_position,withdrawal_target,withdrawal_reason
FROM shared_sync_effects WHERE client_id=$0 AND unit_id=$1 AND
  (part_index>$2 OR(part_index=$2 AND change_index>$3)) ORDER BY part_index,change_index LIMIT 100",tx,client,p.UnitId,aPart,aChange);
     foreach(var x in batch){ct.ThrowIfCancellationRequested();Require(lease);
      var e=new SharedEffect((string)x[2],(string)x[3],(string)x[4],(string)x[5],(string)x[6],S(x[7]),(string)x[8],S(x[9]),S(x[10]),S(x[11]),S(x[12]));
      if(e.Kind=="upsert"){ApplySharedReference(client,e,tx);await PublishSharedValue(lease,client,p.UnitId,e,tx,ct);}
      aPart=Convert.ToInt64(x[0],CultureInfo.InvariantCulture);aChange=Convert.ToInt64(x[1],CultureInfo.InvariantCulture);
     }
     if(batch.Count<100)break;
    }
    var prefix=client+":"+p.UnitId+":";
    // Removes the unit's staged values by id range. The upper bound appends "~" to the prefix
    // "client:unit:".
    Execute("DELETE FROM records WHERE ns=$0 AND kind='shared_stage' AND id>=$1 AND id<$2",tx,lease.Owner.Namespace,prefix,prefix+"~");
    Execute("DELETE FROM shared_sync_effects WHERE client_id=$0 AND unit_id=$1",tx,client,p.UnitId);Execute("DELETE FROM shared_sync_parts WHERE client_id=$0 AND unit_id=$1",tx,client,p.UnitId);
   }
  }
  // Stores the new checkpoint, protected tokens, acknowledgement and any pending unit.
  // negative_page_sha256 changes only when this page applied a withdrawal.
  Execute("UPDATE shared_sync_state SET checkpoint_position=$1,checkpoint_token=$2,continuation_token=$3,ack_key=$4,ack_position=$5,ack_token=$6,last_page_sha256=$7,pending_unit_id=$8,pending_unit_position=$9,pending_next_part=$10,negative_page_sha256=$11 WHERE client_id=$0",tx,client,through,checkpointBytes,Db(cursorBytes),Db(ackKey),Db(ackKey==null?null:through),Db(ackBytes),pageSha,Db(pendingId),Db(pendingPos),pendingId==null?DBNull.Value:nextPart,Db(appliedNegatives.Count>0?pageSha:S(row[23])));
  // The epoch bump and notification follow the commit, so observers never see withdrawals that
  // were rolled back.
  Require(lease);ct.ThrowIfCancellationRequested();tx.Commit();var result=await SharedProgress(lease,client,ct);if(appliedNegatives.Count>0)Interlocked.Increment(ref _currentEpoch);if(appliedNegatives.Count>0)NotifySharedNegatives(lease,client,appliedNegatives);return result;},ct);
 /// <summary>
 /// Clears the acknowledgement only for the matching key. The UPDATE repeats the key check inside
 /// the transaction, so a different current key stays set.
 /// </summary>
 public Task CompleteSharedAckAsync(ConversationCacheLease lease,string client,string key,CancellationToken ct)=>Run(async()=>{if(S(SharedState(lease,client)[16])!=key)throw new ConversationCacheScopeException();using var tx=_db!.BeginTransaction();SharedState(lease,client,tx);Execute("UPDATE shared_sync_state SET ack_key=NULL,ack_position=NULL,ack_token=NULL WHERE client_id=$0 AND ack_key=$1",tx,client,key);Require(lease);ct.ThrowIfCancellationRequested();tx.Commit();await Task.CompletedTask;return true;},ct);
 /// <summary>
 /// Only communication and activity_conversation bindings are accepted, and the kind and local id
 /// must equal the shared resource's. An activity conversation also needs a projection id.
 /// </summary>
 internal Task BindSharedCurrentProjectionAsync(ConversationCacheLease lease,string client,SharedSyncProjectionBinding binding,CancellationToken ct)=>Run(async()=>{SharedState(lease,client);var r=binding.Reference;var synchronized=binding.LocalKind is "communication" or "activity_conversation";if(!synchronized||binding.LocalKind!=r.ResourceType||binding.LocalId!=r.ResourceId||(binding.LocalKind=="activity_conversation"&&binding.ProjectionId is null))throw new InvalidDataException("Shared derivative binding.");SharedId(binding.LocalId);if(binding.AccountId is not null)SharedId(binding.AccountId);if(binding.ProjectionId is not null)SharedId(binding.ProjectionId);
using var tx=_db!.BeginTransaction();
var old=Rows("SELECT revision,published_position,payload_schema,withdrawn FROM shared_sync_refs WHERE client_id=$0 AND resource_type=$1 AND resource_id=$2 AND representation_id=$3 AND scope_id=(SELECT scope_id FROM shared_sync_state WHERE client_id=$0) AND representation_version=(SELECT representation_version FROM shared_sync_state WHERE client_id=$0)",tx,client,r.ResourceType,r.ResourceId,r.RepresentationId);
// Binds only the exact live publication: one row with the same revision, position and schema, not
// withdrawn.
if(old.Count!=1||(string)old[0][0]!=r.Revision||(string)old[0][1]!=r.PublishedPosition||S(old[0][2])!=r.PayloadSchema||Convert.ToInt64(old[0][3])!=0)throw new ConversationCacheScopeException();
Execute("UPDATE shared_sync_refs SET local_kind=$4,local_id=$5,local_account_id=$6,local_projection_id=$7 WHERE client_id=$0 AND resource_type=$1 AND resource_id=$2 AND representation_id=$3 AND scope_id=(SELECT scope_id FROM shared_sync_state WHERE client_id=$0) AND representation_version=(SELECT representation_version FROM shared_sync_state WHERE client_id=$0)",tx,client,r.ResourceType,r.ResourceId,r.RepresentationId,binding.LocalKind,binding.LocalId,Db(binding.AccountId),Db(binding.ProjectionId));
Require(lease);ct.ThrowIfCancellationRequested();tx.Commit();await Task.CompletedTask;return true;},ct);
 /// <summary>
 /// Returns true when the reference may not be used.
 /// </summary>
 bool SharedReferenceRefusedCore(string client,SharedSyncReference reference,SqliteTransaction? tx=null)
  {
   var rows=Rows("SELECT representation_id,revision,published_position,withdrawn,fence_scope FROM shared_sync_refs WHERE client_id=$0 AND resource_type=$1 AND resource_id=$2 AND representation_id IN($3,'') AND scope_id=(SELECT scope_id FROM shared_sync_state WHERE client_id=$0) AND representation_version=(SELECT representation_version FROM shared_sync_state WHERE client_id=$0)",tx,client,reference.ResourceType,reference.ResourceId,reference.RepresentationId);
   // Refused when no resource-fenced row exists for this representation. It is also refused when
   // any message-fenced row is positioned at or after the reference, or any other row is withdrawn
   // or differs in revision or published position.
   return !rows.Any(x=>(string)x[0]==reference.RepresentationId&&(string)x[4]=="resource")||rows.Any(x=>(string)x[4]=="message"?Decimal((string)x[2],reference.PublishedPosition)>=0:Convert.ToInt64(x[3])!=0||(string)x[1]!=reference.Revision||(string)x[2]!=reference.PublishedPosition);
  }
 public Task<bool> SharedReferenceRefusedAsync(ConversationCacheLease lease,string client,SharedSyncReference reference,CancellationToken ct)=>Run(async()=>{SharedState(lease,client);var refused=SharedReferenceRefusedCore(client,reference);Require(lease);await Task.CompletedTask;return refused;},ct);
 /// <summary>
 /// Checks that the prior checkpoint's authority matches the lease owner and the stored
 /// authorization revision, scope and representation version.
 /// </summary>
 static void SharedPriorAuthority(JsonElement prior,ConversationCacheLease lease,object[] row){ExactShared(prior,"userId","organizationId","authorizationRevision","scopeId","representationVersion");if(ST(prior,"userId")!=lease.Owner.UserId||ST(prior,"organizationId")!=lease.Owner.OrganizationId||SharedDecimal(ST(prior,"authorizationRevision"))!=S(row[5])||ST(prior,"scopeId")!=S(row[6])||ST(prior,"representationVersion")!=S(row[7]))throw new ConversationCacheScopeException();}
 /// <summary>
 /// Reuses the stored baseline key so retries keep one identity. A retained request with a
 /// different digest is rejected, and the prior checkpoint must equal current progress.
 /// </summary>
 public Task<SharedSyncBaselineIntent> PrepareSharedReconciliationAsync(ConversationCacheLease lease,string client,JsonElement request,CancellationToken ct)=>Run(async()=>{SharedBaselineRequest(request,client,true);var row=SharedState(lease,client);var p=await SharedProgress(lease,client,ct);var prior=request.GetProperty("priorCheckpoint");ExactShared(prior,"token","position","authority");SharedPriorAuthority(prior.GetProperty("authority"),lease,row);if(ST(prior,"token")!=p.CheckpointToken||ST(prior,"position")!=p.Position)throw new ConversationCacheScopeException();var digest=LockedCanonicalJson.Digest(request);var key=S(row[11])??"windows_reconcile_"+Guid.NewGuid().ToString("N");if(row[12] is not DBNull&&S(row[12])!=digest)throw new InvalidDataException("Retained reconciliation differs.");Admit(4096);using var tx=_db!.BeginTransaction();var current=SharedState(lease,client,tx);if(S(current[8])!=p.Position||S(current[19])!=S(row[19]))throw new ConversationCacheScopeException();
  Execute("UPDATE shared_sync_state SET baseline_key=$1,baseline_request_sha256=$2 WHERE client_id=$0",tx,client,key,digest);Require(lease);ct.ThrowIfCancellationRequested();tx.Commit();return new SharedSyncBaselineIntent(key,digest);},ct);
 /// <summary>
 /// Runs the shared baseline commit path with its reconciliation flag set.
 /// </summary>
 public Task<SharedSyncProgress> CommitSharedReconciliationAsync(ConversationCacheLease lease,string client,JsonElement request,JsonElement baseline,CancellationToken ct)=>Run(()=>CommitSharedBaselineCore(lease,client,request,baseline,ct,true),ct);
}
