/*
 * Keeps the shared-sync side of the conversation disk cache in SQLite: it stages and publishes
 * sealed shared values, reads them back, applies resolved withdrawals and records authority
 * controls. Values are written first under kind 'shared_stage' and are copied into 'shared_value'
 * only when the shared_sync_refs row for the current scope and representation version still
 * matches their revision and position. Each public method runs its work through Run, checks the
 * lease with SharedState, opens a transaction, calls SharedState again inside it, and calls
 * Require before committing. Commits that change visible state increment _currentEpoch, and
 * withdrawal notices are raised only after commit. The static tables, indexes and compatibility
 * objects define the schema and CHECK rules these queries depend on.
 */
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Bottle.Windows.Core.Api;
using Microsoft.Data.Sqlite;

namespace Bottle.Windows.Core.State;

public sealed partial class ConversationDiskCache : IAsyncDisposable
{
    /// <summary>
    /// Validates the whole control document before any write, so a malformed control leaves the
    /// database untouched. On success it stores the control's canonical digest and advances the
    /// current epoch.
    /// </summary>
    public Task ProtectSharedScopeAsync(ConversationCacheLease lease,string client,JsonElement control,CancellationToken ct)
        =>Run(async()=>
        {
            var selected=SharedState(lease,client);
            // ExactShared is given the complete list of allowed property names; each level of the
            // control (top level, then target) gets its own call.
            ExactShared(control,"authority","target","action","reason");
            SharedAuthority(control.GetProperty("authority"),lease,selected);
            var target=control.GetProperty("target");var kind=ST(target,"kind");
            // A retired_scope target must name the same scope as column 6 of the state row
            // SharedState returned; a mismatch throws a scope exception and nothing is written.
            if(kind=="retired_scope"){ExactShared(target,"kind","scopeId");if(ST(target,"scopeId")!=S(selected[6]))throw new ConversationCacheScopeException();}
            else if(kind=="account"){ExactShared(target,"kind","communicationAccountId");SharedId(ST(target,"communicationAccountId"));}
            else throw new InvalidDataException("Unknown authority target.");
            // Only two actions and three reasons are accepted; any other value, including a
            // missing string, is rejected as an unknown control.
            if(ST(control,"action") is not("protect_and_reconcile" or "purge_and_close") ||ST(control,"reason") is not("scope_changed" or "scope_revoked" or "session_revoked"))throw new InvalidDataException("Unknown authority control.");
            using var tx=_db.BeginTransaction();
            // The state is read again inside the transaction because the lease or client row may
            // have changed since the first check outside it.
            try{SharedState(lease,client,tx);
                // The control digest goes into negative_page_sha256, the same column that
                // ApplySharedResolvedWithdrawalsAsync writes its batch witness to.
                Execute("UPDATE shared_sync_state SET negative_page_sha256=$1 WHERE client_id=$0",tx,client,LockedCanonicalJson.Digest(control));
                // The lease is checked and cancellation honoured before Commit, so a lost lease or
                // cancelled call rolls back; the epoch is bumped only after a successful commit.
                Require(lease);ct.ThrowIfCancellationRequested();tx.Commit();Interlocked.Increment(ref _currentEpoch);await Task.CompletedTask;return true;}
            finally{tx?.Dispose();}
        },ct);

    /// <summary>
    /// Builds the identity shared by a staged and a committed value; it depends on the client's
    /// current scope and representation version, so a scope change gives every resource a new key.
    /// </summary>
    string SharedValueKey(string client,SharedSyncReference reference,SqliteTransaction? tx=null)
    {
        var scope=Rows(
            "SELECT scope_id,representation_version "
            +"FROM shared_sync_state WHERE client_id=$0",
            tx,client);
        // Fails when the client has no state row or when scope and version are null; the table's
        // CHECK keeps those two null together.
        if(scope.Count!=1||scope[0][0] is not string scopeId||scope[0][1] is not string version)throw new ConversationCacheScopeException();
        // For example, client c1, scope s, version v2, type contact, id 42 and representation r
        // give "c1:s:v2:contact:42:r".
        return client+":"+scopeId+":"+version+":"+reference.ResourceType+":"+
            reference.ResourceId+":"+reference.RepresentationId;
    }

    /// <summary>
    /// Stores an already sealed value under kind 'shared_stage' without checking refs;
    /// PublishSharedValue later decides whether it becomes visible.
    /// </summary>
    async Task StageSharedValue(ConversationCacheLease lease,string client,string unit,SharedSyncResolvedValue value,
        byte[] protectedValue,SqliteTransaction tx,CancellationToken ct)
    {
        var key=SharedValueKey(client,value.Reference,tx);
        // The stage key puts client and unit in front of the value key, so two units staging the
        // same resource keep separate rows.
        var stageKey=client+":"+unit+":"+key;
        var existing=Rows(
            "SELECT revision,payload FROM records "
            +"WHERE ns=$0 AND kind='shared_stage' AND id=$1",
            tx,lease.Owner.Namespace,stageKey).FirstOrDefault();
        if(existing is not null)
        {
            // When Decimal returns a positive result for the stored and incoming revision, the
            // existing stage is kept and nothing is written.
            if(Decimal((string)existing[0],value.Reference.Revision)>0)return;
            // An identical revision string must carry an identical payload: the stored copy is
            // unsealed and the canonical digests are compared, and any difference throws.
            if((string)existing[0]==value.Reference.Revision)
            {
                // The sealing context is namespace plus ":shared_value:" plus the value key, not
                // the stage key, which lets PublishSharedValue copy the sealed bytes straight into
                // the committed row.
                var staged=await Unseal<JsonElement>(
                    (byte[])existing[1],lease.Owner.Namespace+":shared_value:"+key,ct);
                Require(lease);
                if(LockedCanonicalJson.Digest(staged)!=LockedCanonicalJson.Digest(value.Value))
                    throw new InvalidDataException("Same canonical revision changed payload.");
            }
        }
        // The upsert replaces only revision and payload on conflict; parent holds the unit id, and
        // snapshot and time are fixed placeholders.
        Execute(
            "INSERT INTO records(ns,kind,id,revision,snapshot,time,parent,payload) "
            +"VALUES($0,'shared_stage',$1,$2,'0',0,$3,$4) "
            +"ON CONFLICT(ns,kind,id) DO UPDATE SET "
            +"revision=excluded.revision,payload=excluded.payload",
            tx,
            lease.Owner.Namespace,
            stageKey,
            value.Reference.Revision,
            unit,
            protectedValue);
    }

    /// <summary>
    /// Promotes one staged value to a committed 'shared_value' row and links the ref to it. Any
    /// precondition that fails returns without writing, so an effect that is no longer current is
    /// skipped rather than treated as an error.
    /// </summary>
    async Task PublishSharedValue(ConversationCacheLease lease,string client,string unit,SharedEffect effect,
        SqliteTransaction tx,CancellationToken ct)
    {
        // Representation, schema and published position are forced non-null here, so this path
        // expects upsert effects, whose CHECK requires those columns.
        var reference=new SharedSyncReference(effect.Type,effect.Id,effect.Representation!,
            effect.Revision,effect.Schema!,effect.Published!);
        var key=SharedValueKey(client,reference,tx);
        var staged=Rows(
            "SELECT revision,payload FROM records "
            +"WHERE ns=$0 AND kind='shared_stage' AND id=$1",
            tx,lease.Owner.Namespace,client+":"+unit+":"+key).FirstOrDefault();
        // The stage must exist for this client and unit and hold exactly the effect's revision; an
        // older or newer stage is ignored.
        if(staged is null||(string)staged[0]!=reference.Revision)return;
        var refs=Rows(
            "SELECT revision,published_position,withdrawn FROM shared_sync_refs "
            +"WHERE client_id=$0 AND resource_type=$1 AND resource_id=$2 "
            +"AND representation_id=$3 AND scope_id="
            +"(SELECT scope_id FROM shared_sync_state WHERE client_id=$0) "
            +"AND representation_version="
            +"(SELECT representation_version FROM shared_sync_state WHERE client_id=$0)",
            tx,client,reference.ResourceType,reference.ResourceId,reference.RepresentationId);
        // The ref must be unique for the current scope and version, match both revision and
        // published position, and not be withdrawn.
        if(refs.Count!=1||(string)refs[0][0]!=reference.Revision
            ||(string)refs[0][1]!=reference.PublishedPosition
            ||Convert.ToInt64(refs[0][2])!=0)return;
        var payload=await Unseal<JsonElement>((byte[])staged[1],
            lease.Owner.Namespace+":shared_value:"+key,ct);
        Require(lease);
        // The payload is validated against the reference after unsealing and before anything is
        // written.
        LockedSharedCacheService.ValidateValue(reference,payload);
        var committed=Rows(
            "SELECT revision,payload FROM records WHERE ns=$0 AND kind='shared_value' AND id=$1",
            tx,lease.Owner.Namespace,key).FirstOrDefault();
        // Re-publishing the same revision is allowed only when the committed payload has the same
        // canonical digest.
        if(committed is not null&&(string)committed[0]==reference.Revision)
        {
            var previous=await Unseal<JsonElement>(
                (byte[])committed[1],lease.Owner.Namespace+":shared_value:"+key,ct);
            Require(lease);
            if(LockedCanonicalJson.Digest(previous)!=LockedCanonicalJson.Digest(payload))
                throw new InvalidDataException("Committed canonical revision changed payload.");
        }
        // staged[1] is copied as sealed bytes without resealing, which works because staging used
        // the committed key's sealing context; parent is set to the resource type.
        Execute(
            "INSERT INTO records(ns,kind,id,revision,snapshot,time,parent,payload) "
            +"VALUES($0,'shared_value',$1,$2,'0',0,$3,$4) "
            +"ON CONFLICT(ns,kind,id) DO UPDATE SET "
            +"revision=excluded.revision,payload=excluded.payload",
            tx,lease.Owner.Namespace,key,reference.Revision,reference.ResourceType,staged[1]);
        string? account=null,projection=null;
        // An activity conversation also queues sync work: the decoded payload supplies the
        // account, projection and contact conversation used below.
        if(reference.ResourceType=="activity_conversation")
        {
            var decoded=LockedActivityService.DecodeConversation(payload);
            account=decoded.ScopeAccountId;
            projection=decoded.ActivityConversationProjectionId;
            var job=CurrentJobScope(lease,tx);
            // Job ids are prefixed with the lease's current authority and the job scope's sync
            // scope and representation version, so jobs from another scope never share an id.
            var prefix="current:"+lease.CurrentAuthority+":"+job.SyncScope+":"+job.RepresentationVersion+":";
            // The history job id uses "all" when the conversation has no scope account, for
            // example prefix plus "history:all:conv7".
            await WriteCurrentJobCore(lease,new CurrentCacheJob(prefix+"history:"+(account??"all")+
                ":"+decoded.ContactConversationId,"history",decoded.ContactConversationId,account,
                null,0,false,10,0,null,null,null,null),tx,null,ct);
            // The refresh job id ends with the projection and the decoded revision, so each new
            // revision yields a distinct refresh job.
            await WriteCurrentJobCore(lease,new CurrentCacheJob(prefix+"refresh:"+projection+":"+
                decoded.Revision,"refresh",decoded.ContactConversationId,account,null,0,false,0,0,
                null,null,null,null),tx,null,ct);
        }
        // Records the local binding on the ref: local_kind is the resource type and local_id is
        // the resource id; account and projection stay null for other resource types.
        Execute(
            "UPDATE shared_sync_refs SET local_kind=$4,local_id=$2,local_account_id=$5,"
            +"local_projection_id=$6 WHERE client_id=$0 AND resource_type=$1 "
            +"AND resource_id=$2 AND representation_id=$3 AND scope_id="
            +"(SELECT scope_id FROM shared_sync_state WHERE client_id=$0) "
            +"AND representation_version="
            +"(SELECT representation_version FROM shared_sync_state WHERE client_id=$0)",
            tx,client,reference.ResourceType,reference.ResourceId,reference.RepresentationId,
            reference.ResourceType,Db(account),Db(projection));
    }

    /// <summary>
    /// Returns the committed value only when every check agrees; any mismatch yields null rather
    /// than an exception, except failures raised by SharedState, Require or validation.
    /// </summary>
    public Task<JsonElement?> ReadSharedValueAsync(ConversationCacheLease lease,string client,
        SharedSyncReference reference,CancellationToken ct)
        =>Run(async()=>
        {
            SharedState(lease,client);
            // A refused reference returns null before any ref or record lookup.
            if(SharedReferenceRefusedCore(client,reference))return default(JsonElement?);
            var refs=Rows(
                "SELECT revision,published_position,payload_schema,withdrawn "
                +"FROM shared_sync_refs WHERE client_id=$0 AND resource_type=$1 "
                +"AND resource_id=$2 AND representation_id=$3 AND scope_id="
                +"(SELECT scope_id FROM shared_sync_state WHERE client_id=$0) "
                +"AND representation_version="
                +"(SELECT representation_version FROM shared_sync_state WHERE client_id=$0)",
                null,client,reference.ResourceType,reference.ResourceId,
                reference.RepresentationId);
            // Besides revision, position and withdrawal, the caller's payload schema must equal
            // the stored one.
            if(refs.Count!=1||(string)refs[0][0]!=reference.Revision
                ||(string)refs[0][1]!=reference.PublishedPosition
                ||S(refs[0][2])!=reference.PayloadSchema||Convert.ToInt64(refs[0][3])!=0)
                return default(JsonElement?);
            var key=SharedValueKey(client,reference);
            var row=Rows(
                "SELECT revision,payload FROM records WHERE ns=$0 AND kind='shared_value' AND id=$1",
                null,lease.Owner.Namespace,key).FirstOrDefault();
            // A committed row holding another revision counts as not present.
            if(row is null||(string)row[0]!=reference.Revision)return default(JsonElement?);
            var value=await Unseal<JsonElement>((byte[])row[1],
                lease.Owner.Namespace+":shared_value:"+key,ct);
            Require(lease);
            LockedSharedCacheService.ValidateValue(reference,value);
            // Refusal is checked again after the awaited unseal, so a refusal recorded while
            // decrypting still hides the value.
            return SharedReferenceRefusedCore(client,reference)?default(JsonElement?):value;
        },ct);

    /// <summary>
    /// Applies a batch of 1 to 100 resolved withdrawals in one transaction and notifies only for
    /// the ones ApplySharedNegative reports as applied.
    /// </summary>
    public Task ApplySharedResolvedWithdrawalsAsync(ConversationCacheLease lease,string client,
        IReadOnlyList<SharedSyncResolvedWithdrawal> negatives,CancellationToken ct)
        =>Run(async()=>
        {
            SharedState(lease,client);
            if(negatives.Count<1||negatives.Count>100)
                throw new InvalidDataException("Resolved negative batch bound.");
            var decoded=new List<SharedEffect>();
            foreach(var x in negatives)
            {
                // Each withdrawal is rebuilt as a wire "withdrawn" change and validated against
                // its requested reference before the transaction starts.
                LockedSharedCacheService.ValidateResolvedWithdrawal(JsonSerializer.SerializeToElement(new
                {type="withdrawn",resource=LockedSharedCacheService.WireReference(x.Requested),
                    withdrawal=x.Withdrawal,position=x.PublishedPosition}),x.Requested);
                // A target kind of "resource" keeps the representation id; any other kind gets
                // null, which marks a message-level withdrawal as the effects table's CHECK
                // describes.
                var changeTarget=ST(x.Withdrawal.GetProperty("target"),"kind");
                decoded.Add(new SharedEffect(null,x.PublishedPosition,"withdraw",x.Requested.ResourceType,
                    x.Requested.ResourceId,changeTarget=="resource"?x.Requested.RepresentationId:null,
                    ST(x.Withdrawal,"revision"),null,null,changeTarget,ST(x.Withdrawal,"reason")));
            }
            // The witness is the canonical digest of the whole input batch, repeats included, not
            // of the applied subset.
            var witness=LockedCanonicalJson.Digest(JsonSerializer.SerializeToElement(negatives));
            // The admission size grows with the batch, for example 3 withdrawals give 65536 + 3 ×
            // 4096 = 77824.
            Admit(65536+negatives.Count*4096L);
            using var tx=_db.BeginTransaction();
            List<SharedEffect> materialized;
            try
            {
                SharedState(lease,client,tx);
                materialized=[];
                foreach(var effect in decoded)
                    if(await ApplySharedNegative(lease,client,effect,tx,ct))
                        materialized.Add(effect);
                // The witness is written only if at least one withdrawal applied, so a batch with
                // no effect leaves negative_page_sha256 unchanged.
                if(materialized.Count>0)Execute(
                    "UPDATE shared_sync_state SET negative_page_sha256=$1 WHERE client_id=$0",
                    tx,client,witness);
                Require(lease);ct.ThrowIfCancellationRequested();tx.Commit();
                // Epoch increment and notices happen after Commit, so listeners never hear of
                // withdrawals that were rolled back.
                if(materialized.Count>0)
                {
                    Interlocked.Increment(ref _currentEpoch);
                    NotifySharedNegatives(lease,client,materialized);
                }
                return true;
            }
            finally{tx?.Dispose();}
        },ct);

    /// <summary>
    /// Sends one notice per type, id and representation, even if the batch repeated it.
    /// Message-level effects have no representation, so they get no binding lookup and a null
    /// projection and account. A resource notice carries the projection and account its local
    /// binding recorded.
    /// </summary>
    void NotifySharedNegatives(ConversationCacheLease lease,string client,IEnumerable<SharedEffect> effects)
    {
        // Runs after commit and queries without a transaction, so it reads the committed refs.
        foreach(var effect in effects.DistinctBy(x=>(x.Type,x.Id,x.Representation)))
        {
            string? projection=null,account=null;
            if(effect.Representation is not null)
            {
                var refs=Rows(
                    "SELECT local_projection_id,local_account_id FROM shared_sync_refs "
                    +"WHERE client_id=$0 AND resource_type=$1 AND resource_id=$2 "
                    +"AND representation_id=$3 AND scope_id=(SELECT scope_id FROM shared_sync_state WHERE client_id=$0) "
                    +"AND representation_version=(SELECT representation_version FROM shared_sync_state WHERE client_id=$0)",
                    null,client,effect.Type,effect.Id,effect.Representation);
                // When the ref is missing or not unique, projection and account stay null.
                if(refs.Count==1){projection=S(refs[0][0]);account=S(refs[0][1]);}
            }
            // The notice carries CurrentInvalidationEpoch read after the caller's increment, and a
            // null target is sent as "resource".
            SharedWithdrawalCommitted?.Invoke(new SharedSyncWithdrawalNotice(
                lease.CurrentAuthority,effect.Type,effect.Id,projection,
                effect.Target??"resource",CurrentInvalidationEpoch,account));
        }
    }

    /// <summary>
    /// Clears the stored baseline intent only when it still equals the expected key and request
    /// digest, so a newer intent is not erased by a stale caller.
    /// </summary>
    public Task RetireExpiredSharedViewIntentAsync(ConversationCacheLease lease,string client,
        SharedSyncBaselineIntent expected,CancellationToken ct)
        =>Run(async()=>
        {
            SharedState(lease,client);
            using var tx=_db.BeginTransaction();
            try
            {
                var state=SharedState(lease,client,tx);
                // Indexes 11 and 12 of the state row are compared with the intent's key and
                // request digest; either mismatch throws a scope exception.
                if(S(state[11])!=expected.Key||S(state[12])!=expected.RequestSha256)
                    throw new ConversationCacheScopeException();
                // Both columns are cleared together because the table's CHECK requires them to be
                // null or set as a pair.
                Execute("UPDATE shared_sync_state SET baseline_key=NULL,"
                    +"baseline_request_sha256=NULL WHERE client_id=$0",tx,client);
                Require(lease);ct.ThrowIfCancellationRequested();tx.Commit();
                await Task.CompletedTask;return true;
            }
            finally{tx?.Dispose();}
        },ct);

    /// <summary>
    /// Empties the current-job, read-proof and shared-sync tables that exist, without dropping
    /// them.
    /// </summary>
    void PurgeSharedMetadataIfPresent()
    {
        // Each legacy table is looked up in sqlite_master first, so a database without it does not
        // fail.
        foreach(var stale in new[]{"current_sync_jobs","current_read_proofs"})
            if(Rows("SELECT name FROM sqlite_master WHERE type='table' AND name=$0",null,stale).Count==1)
                Execute("DELETE FROM "+stale);
        // Only shared_sync_state is checked; when it exists, the other three shared tables are
        // deleted from as well.
        if(Rows("SELECT name FROM sqlite_master WHERE type='table' AND name='shared_sync_state'").Count==0)return;
        // Rows go in child-to-parent order, effects then parts then refs then state, matching the
        // foreign keys between these tables.
        Execute("DELETE FROM shared_sync_effects;DELETE FROM shared_sync_parts;DELETE FROM shared_sync_refs;"
            +"DELETE FROM shared_sync_state;");
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching.
    /// </summary>
    static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Eighteen resource type names, listed in the same order as the eighteen payload schema names
    /// below.
    /// </summary>
    static readonly string[] SharedTypes=["communication_account","contact_company","contact","activity_conversation",
        "communication","channel_thread","read_state","workflow_state","notification","notification_preferences",
        "internal_chat_thread","internal_chat_message","email_draft","attachment","attachment_upload",
        "sending_identity","template","signature"];
    /// <summary>
    /// Eighteen payload schema names, one per entry in SharedTypes at the same position.
    /// </summary>
    static readonly string[] SharedPayloadSchemas=["communicationAccount","contactCompany","contact","activityConversation",
        "communication","channelThreadSnapshot","syncReadStatePayload","syncWorkflowStatePayload","notification",
        "notificationPreferences","internalChatThread","internalChatMessageSummary","emailDraftSummary",
        "attachment","attachmentUploadSummary","sendingIdentity","templateSummary","signatureSummary"];
    /// <summary>
    /// Schemas for the four shared tables, created only if absent. In shared_sync_state paired
    /// columns must be null or set together, a checkpoint needs a scope, and a continuation token
    /// exists exactly when a pending unit does. An effect is either an upsert with representation,
    /// schema and position, or a withdrawal with one of four reasons; message-level withdrawals
    /// apply only to communication and internal_chat_message. In refs a resource fence needs a 16
    /// to 128 character representation id, and a message fence uses an empty id and must be
    /// withdrawn.
    /// </summary>
    static readonly IReadOnlyDictionary<string,string> SharedTables=new Dictionary<string,string>{
        ["shared_sync_state"]="CREATE TABLE IF NOT EXISTS shared_sync_state(\n"
            +"  client_id TEXT PRIMARY KEY, owner_ns TEXT NOT NULL, owner_fingerprint TEXT NOT NULL,\n"
            +"  origin TEXT NOT NULL, session_id TEXT NOT NULL, user_id TEXT NOT NULL, organization_id TEXT NOT NULL,\n"
            +"  authorization_revision TEXT NOT NULL, schema_version INTEGER NOT NULL CHECK(schema_version=1),\n"
            +"  scope_id TEXT, representation_version TEXT, baseline_key TEXT, baseline_request_sha256 TEXT,\n"
            +"  view_id TEXT, view_position TEXT, view_expires_at TEXT,\n"
            +"  checkpoint_position TEXT, checkpoint_token BLOB, continuation_token BLOB,\n"
            +"  ack_key TEXT, ack_position TEXT, ack_token BLOB, last_page_sha256 TEXT, negative_page_sha256 TEXT,\n"
            +"  pending_unit_id TEXT, pending_unit_position TEXT, pending_next_part INTEGER CHECK(pending_next_part BETWEEN 1 AND 2147483648),\n"
            +"  UNIQUE(owner_ns,owner_fingerprint),\n"
            +"  CHECK((scope_id IS NULL)=(representation_version IS NULL)),\n"
            +"  CHECK((baseline_key IS NULL)=(baseline_request_sha256 IS NULL)),\n"
            +"  CHECK((view_id IS NULL)=(view_position IS NULL) AND (view_id IS NULL)=(view_expires_at IS NULL)),\n"
            +"  CHECK((checkpoint_position IS NULL)=(checkpoint_token IS NULL)),\n"
            +"  CHECK(checkpoint_position IS NULL OR scope_id IS NOT NULL),\n"
            +"  CHECK(continuation_token IS NULL OR checkpoint_position IS NOT NULL),\n"
            +"  CHECK((ack_key IS NULL)=(ack_position IS NULL) AND (ack_key IS NULL)=(ack_token IS NULL)),\n"
            +"  CHECK((pending_unit_id IS NULL)=(pending_unit_position IS NULL) AND (pending_unit_id IS NULL)=(pending_next_part IS NULL)),\n"
            +"  CHECK((pending_unit_id IS NULL)=(continuation_token IS NULL)))",
        ["shared_sync_parts"]="CREATE TABLE IF NOT EXISTS shared_sync_parts(\n"
            +"  client_id TEXT NOT NULL REFERENCES shared_sync_state(client_id), unit_id TEXT NOT NULL,\n"
            +"  unit_position TEXT NOT NULL, part_index INTEGER NOT NULL CHECK(part_index BETWEEN 0 AND 2147483647),\n"
            +"  last_part INTEGER NOT NULL CHECK(last_part IN(0,1)), change_count INTEGER NOT NULL CHECK(change_count BETWEEN 0 AND 100),\n"
            +"  part_sha256 TEXT NOT NULL, PRIMARY KEY(client_id,unit_id,part_index))",
        ["shared_sync_effects"]="CREATE TABLE IF NOT EXISTS shared_sync_effects(\n"
            +"  client_id TEXT NOT NULL, unit_id TEXT NOT NULL, part_index INTEGER NOT NULL,\n"
            +"  change_index INTEGER NOT NULL CHECK(change_index BETWEEN 0 AND 99), event_id TEXT NOT NULL,\n"
            +"  change_position TEXT NOT NULL, change_kind TEXT NOT NULL CHECK(change_kind IN('upsert','withdraw')),\n"
            +"  resource_type TEXT NOT NULL, resource_id TEXT NOT NULL, representation_id TEXT, resource_revision TEXT NOT NULL,\n"
            +"  payload_schema TEXT, published_position TEXT, withdrawal_target TEXT, withdrawal_reason TEXT,\n"
            +"  PRIMARY KEY(client_id,unit_id,part_index,change_index), UNIQUE(client_id,event_id),\n"
            +"  FOREIGN KEY(client_id,unit_id,part_index) REFERENCES shared_sync_parts(client_id,unit_id,part_index),\n"
            +"  CHECK((change_kind='upsert' AND representation_id IS NOT NULL AND payload_schema IS NOT NULL AND published_position IS NOT NULL\n"
            +"    AND withdrawal_target IS NULL AND withdrawal_reason IS NULL) OR\n"
            +"    (change_kind='withdraw' AND payload_schema IS NULL AND published_position IS NULL\n"
            +"    AND withdrawal_reason IN('deleted','archived','spam','authority_withdrawn')\n"
            +"    AND ((withdrawal_target='resource' AND representation_id IS NOT NULL) OR\n"
            +"         (withdrawal_target='message' AND representation_id IS NULL AND resource_type IN('communication','internal_chat_message'))))))",
        ["shared_sync_refs"]="CREATE TABLE IF NOT EXISTS shared_sync_refs(\n"
            +"  client_id TEXT NOT NULL REFERENCES shared_sync_state(client_id), resource_type TEXT NOT NULL,\n"
            +"  resource_id TEXT NOT NULL, representation_id TEXT NOT NULL, scope_id TEXT NOT NULL, representation_version TEXT NOT NULL, fence_scope TEXT NOT NULL CHECK(fence_scope IN('resource','message')), revision TEXT NOT NULL,\n"
            +"  published_position TEXT NOT NULL, payload_schema TEXT, withdrawn INTEGER NOT NULL CHECK(withdrawn IN(0,1)),\n"
            +"  withdrawal_reason TEXT, local_kind TEXT, local_id TEXT, local_account_id TEXT, local_projection_id TEXT,\n"
            +"  PRIMARY KEY(client_id,resource_type,resource_id,representation_id),\n"
            +"  CHECK((local_kind IS NULL)=(local_id IS NULL)),\n"
            +"  CHECK((fence_scope='resource' AND length(representation_id) BETWEEN 16 AND 128) OR\n"
            +"        (fence_scope='message' AND representation_id='' AND resource_type IN('communication','internal_chat_message') AND withdrawn=1)),\n"
            +"  CHECK((withdrawn=0 AND payload_schema IS NOT NULL AND withdrawal_reason IS NULL) OR\n"
            +"        (withdrawn=1 AND withdrawal_reason IN('deleted','archived','spam','authority_withdrawn'))))"};
    /// <summary>
    /// shared_refs_resource follows the column order of the ref lookups above: client, scope,
    /// version, type, id, representation.
    /// </summary>
    static readonly IReadOnlyDictionary<string,string> SharedIndexes=new Dictionary<string,string>{
        ["shared_parts_position"]="CREATE INDEX IF NOT EXISTS shared_parts_position ON shared_sync_parts(client_id,unit_position,part_index)",
        ["shared_refs_resource"]="CREATE INDEX IF NOT EXISTS shared_refs_resource ON shared_sync_refs(client_id,scope_id,representation_version,resource_type,resource_id,representation_id)"};
    /// <summary>
    /// Defines two current_* tables and three triggers on records. Every insert, update or delete
    /// of a record removes the read proofs with the same ns, kind and id, and an update clears both
    /// the old and new keys. current_sync_jobs requires an empty payload blob and one of five job
    /// kinds.
    /// </summary>
    static readonly (string Name,string Type,string Sql)[] CurrentCompatibilityObjects=
    [
    ("current_read_proofs","table","""
CREATE TABLE current_read_proofs (
 ns TEXT NOT NULL,kind TEXT NOT NULL,id TEXT NOT NULL,
 owner_fingerprint TEXT NOT NULL,negative_page_sha256 TEXT,
 PRIMARY KEY(ns,kind,id)
)
"""),
    ("current_sync_jobs","table","""
CREATE TABLE current_sync_jobs (
 ns TEXT NOT NULL,id TEXT NOT NULL,priority INTEGER NOT NULL,retry INTEGER NOT NULL,
 payload BLOB NOT NULL CHECK(length(payload)=0),current_authority TEXT NOT NULL,
 job_kind TEXT NOT NULL CHECK(job_kind IN ('history','refresh','accounts','catalog','attachment')),
 conversation_id TEXT,scope_account_id TEXT,cursor_bytes BLOB,
 pages INTEGER NOT NULL CHECK(pages>=0),completed INTEGER NOT NULL CHECK(completed IN (0,1)),
 snapshot_revision TEXT,message_id TEXT,message_revision TEXT,attachment_id TEXT,
 sync_scope_id TEXT NOT NULL,representation_version TEXT NOT NULL,
 PRIMARY KEY(ns,id)
)
"""),
    ("current_proof_record_insert","trigger","""
CREATE TRIGGER current_proof_record_insert AFTER INSERT ON records BEGIN
 DELETE FROM current_read_proofs WHERE ns=NEW.ns AND kind=NEW.kind AND id=NEW.id;
END
"""),
    ("current_proof_record_update","trigger","""
CREATE TRIGGER current_proof_record_update AFTER UPDATE ON records BEGIN
 DELETE FROM current_read_proofs WHERE ns=OLD.ns AND kind=OLD.kind AND id=OLD.id;
 DELETE FROM current_read_proofs WHERE ns=NEW.ns AND kind=NEW.kind AND id=NEW.id;
END
"""),
    ("current_proof_record_delete","trigger","""
CREATE TRIGGER current_proof_record_delete AFTER DELETE ON records BEGIN
 DELETE FROM current_read_proofs WHERE ns=OLD.ns AND kind=OLD.kind AND id=OLD.id;
END
""")];
    sealed partial record Envelope<T>(string Identity,T Value);
}
