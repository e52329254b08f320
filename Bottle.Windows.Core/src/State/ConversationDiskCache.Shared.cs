/*
 * Keeps per-client shared-sync state in SQLite next to the conversation cache. It opens or adopts
 * a client row, stores a baseline request, installs a baseline checkpoint, and parses and merges
 * incremental change parts. The public entry points run through Run. Each transactional write here
 * calls Admit with a byte estimate first and Require(lease) again just before Commit, so a failing
 * lease check leaves the transaction uncommitted. The expected order is open, then
 * PrepareSharedBaselineAsync, then CommitSharedBaselineAsync, because the commit needs the key and
 * request digest that the prepare step retained.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Bottle.Windows.Core.Api;

namespace Bottle.Windows.Core.State;

public sealed partial class ConversationDiskCache
{
    /// <summary>
    /// Finds or creates the client row owned by this lease's namespace, authority fingerprint and
    /// session, and returns its progress. Calling it again with the same lease and session returns
    /// the same client id.
    /// </summary>
    public Task<SharedSyncProgress> OpenSharedSyncAsync(ConversationCacheLease lease, string sessionId, CancellationToken ct) => Run(async () =>
    {
        // Validates the session id through SharedId and makes sure the shared tables exist before
        // any query touches them.
        Require(lease); RequireCurrentLease(lease); SharedId(sessionId); InitializeSharedSchema(lease);
        // The lookup is scoped to namespace, session and fingerprint, so a lease with another
        // authority never sees this client's row.
        var owned = Rows("SELECT client_id,session_id FROM shared_sync_state WHERE owner_ns=$0 AND session_id=$1 AND owner_fingerprint=$2", null, lease.Owner.Namespace, sessionId, lease.CurrentAuthority);
        // Finding more than one owned row means the scope is ambiguous, so the call refuses
        // instead of picking one.
        if (owned.Count > 1 || (owned.Count == 1 && (string)owned[0][1] != sessionId)) throw new ConversationCacheScopeException();
        // A new client id is only minted when no owned row exists; the "N" format gives 32 hex
        // digits without dashes.
        var client = owned.Count == 1 ? (string)owned[0][0] : "windows_shared_" + Guid.NewGuid().ToString("N");
        // The insert starts at schema_version 1 with no tokens. Require(lease) runs again inside
        // the transaction, so a lease lost during the insert prevents the commit.
        if (owned.Count == 0) { Admit(4096); using var tx = _db.BeginTransaction(); Execute("INSERT INTO shared_sync_state(client_id,owner_ns,owner_fingerprint,origin,session_id,user_id,organization_id,authorization_revision,schema_version)\n  VALUES($0,$1,$2,$3,$4,$5,$6,$7,1)", tx, client, lease.Owner.Namespace, lease.CurrentAuthority, lease.Owner.Origin, sessionId, lease.Owner.UserId, lease.Owner.OrganizationId, SharedDecimal(lease.Owner.AuthorizationRevision)); Require(lease); tx.Commit(); }
        return await SharedProgress(lease, client, ct);
    }, ct);
    /// <summary>
    /// Adopts a client id handed over by an admission. If the row's owner namespace or fingerprint
    /// has changed, the stored tokens are re-protected under the new identity.
    /// </summary>
    public Task<SharedSyncProgress> OpenAdmittedSharedSyncAsync(ConversationCacheLease lease, string sessionId, LockedCacheAdmission admission, CancellationToken ct) => Run(async () =>
    {
        Require(lease); RequireCurrentLease(lease); InitializeSharedSchema(lease);
        var client = SharedId(admission.ClientId);
        // The admission must name the same organization, user and authorization revision as the
        // lease; otherwise the client id belongs to another scope.
        if (admission.OrganizationId != lease.Owner.OrganizationId || admission.UserId != lease.Owner.UserId || admission.AuthorizationRevision != lease.Owner.AuthorizationRevision) throw new ConversationCacheScopeException();
        // Looked up by client id alone, so the row may have been written under an earlier
        // namespace or fingerprint.
        var row = Rows("SELECT owner_ns,owner_fingerprint,user_id,organization_id,authorization_revision,checkpoint_token,continuation_token,ack_token FROM shared_sync_state WHERE client_id=$0", null, client).SingleOrDefault();
        if (row is null)
        {
            Admit(4096);
            using var tx = _db.BeginTransaction();
            Execute("INSERT INTO shared_sync_state(client_id,owner_ns,owner_fingerprint,origin,session_id,user_id,organization_id,authorization_revision,schema_version) VALUES($0,$1,$2,$3,$4,$5,$6,$7,1)", tx, client, lease.Owner.Namespace, lease.CurrentAuthority, lease.Owner.Origin, SharedId(sessionId), lease.Owner.UserId, lease.Owner.OrganizationId, lease.Owner.AuthorizationRevision);
            Require(lease); ct.ThrowIfCancellationRequested(); tx.Commit();
        }
        else
        {
            // A row held by a different user or organization is never adopted, even when the
            // client id matches.
            if ((string)row[2] != lease.Owner.UserId || (string)row[3] != lease.Owner.OrganizationId) throw new ConversationCacheScopeException();
            // When the owner matches already, nothing is written and the stored session id stays
            // as it is.
            if ((string)row[0] != lease.Owner.Namespace || (string)row[1] != lease.CurrentAuthority)
            {
                // Rebuilds the identity prefix the tokens were protected under. For example, owner
                // "ns1", fingerprint "fp1" and client "c" give "ns1:fp1:shared:c:", and
                // "checkpoint" is appended to that.
                var oldPrefix = (string)row[0] + ":" + (string)row[1] + ":shared:" + client + ":";
                var checkpoint = await ReadSharedToken(row[5], oldPrefix + "checkpoint", ct);
                var continuation = await ReadSharedToken(row[6], oldPrefix + "continuation", ct);
                var ack = await ReadSharedToken(row[7], oldPrefix + "ack", ct);
                var newCheckpoint = checkpoint is null ? null : await ProtectSharedToken(checkpoint, TokenIdentity(lease, client, "checkpoint"), ct);
                var newContinuation = continuation is null ? null : await ProtectSharedToken(continuation, TokenIdentity(lease, client, "continuation"), ct);
                var newAck = ack is null ? null : await ProtectSharedToken(ack, TokenIdentity(lease, client, "ack"), ct);
                // Protection runs before the transaction because it is asynchronous. The admission
                // estimate is the three new token lengths plus 8192 bytes of overhead, with a
                // missing token counting as zero.
                Require(lease); Admit((newCheckpoint?.Length ?? 0) + (newContinuation?.Length ?? 0) + (newAck?.Length ?? 0) + 8192);
                using var tx = _db.BeginTransaction();
                // Re-reads the owner inside the transaction. If another writer moved the row after
                // the first read, the re-protected tokens would belong to the wrong prior owner,
                // so the update is abandoned.
                var current = Rows("SELECT owner_ns,owner_fingerprint FROM shared_sync_state WHERE client_id=$0", tx, client).Single();
                if ((string)current[0] != (string)row[0] || (string)current[1] != (string)row[1]) throw new ConversationCacheScopeException();
                Execute("UPDATE shared_sync_state SET owner_ns=$1,owner_fingerprint=$2,session_id=$3,checkpoint_token=$4,continuation_token=$5,ack_token=$6 WHERE client_id=$0", tx, client, lease.Owner.Namespace, lease.CurrentAuthority, sessionId, Db(newCheckpoint), Db(newContinuation), Db(newAck));
                Require(lease); ct.ThrowIfCancellationRequested(); tx.Commit();
            }
        }
        // Progress is read after the commit, so it reflects the row as stored.
        return await SharedProgress(lease, client, ct);
    }, ct);
    /// <summary>
    /// A read-only entry point. Any scope checks are left to SharedProgress.
    /// </summary>
    public Task<SharedSyncProgress> ReadSharedSyncAsync(ConversationCacheLease lease, string client, CancellationToken ct) =>
        Run(() => SharedProgress(lease, client, ct), ct);
    /// <summary>
    /// Validates a baseline or reconciliation request and returns its resource types.
    /// Reconciliation requests must also carry priorCheckpoint, and no other extra keys are
    /// allowed.
    /// </summary>
    static string[] SharedBaselineRequest(JsonElement request, string client, bool reconciliation = false)
    {
        if (reconciliation) ExactShared(request, "clientId", "priorCheckpoint", "resourceTypes");
        else ExactShared(request, "clientId", "resourceTypes");
        if (ST(request, "clientId") != client) throw new ConversationCacheScopeException();
        // A JSON null entry becomes the empty string, which then fails the SharedTypes membership
        // test below.
        var types = request.GetProperty("resourceTypes").EnumerateArray().Select(x => x.GetString() ?? "").ToArray();
        // Needs between 1 and 18 types, each listed once and each known. For example, ["a","a"]
        // fails because it has only one distinct value for two entries.
        if (types.Length is < 1 or > 18 || types.Distinct(StringComparer.Ordinal).Count() != types.Length || types.Any(x => !SharedTypes.Contains(x))) throw new InvalidDataException("Shared baseline resource selection.");
        return types;
    }
    /// <summary>
    /// Records the intent to request a baseline. It retains a baseline key and the canonical digest
    /// of the request, so a retry with the same request gets the same key back.
    /// </summary>
    public Task<SharedSyncBaselineIntent> PrepareSharedBaselineAsync(ConversationCacheLease lease, string client, JsonElement request, CancellationToken ct) => Run(async () =>
    {
        SharedBaselineRequest(request, client);
        var requestSha256 = LockedCanonicalJson.Digest(request);
        var row = SharedState(lease, client, null);
        // Only allowed before the first baseline is installed. Reinstalling goes through
        // reconciliation instead.
        if (row[8] is not DBNull) throw new InvalidOperationException("Baseline already installed.");
        // Reuses a key retained by an earlier call, so repeated prepares stay idempotent.
        var key = S(row[11]) ?? "windows_baseline_" + Guid.NewGuid().ToString("N");
        // A retained request may only be repeated byte-for-byte in canonical form. A different
        // resource selection is refused rather than overwriting the pending one.
        if (row[12] is not DBNull && (string)row[12] != requestSha256) throw new InvalidOperationException("Retained baseline request differs.");
        // SharedState is read again inside the transaction so that its checks run against the
        // locked state.
        Admit(4096); using var tx = _db.BeginTransaction(); SharedState(lease, client, tx);
        Execute("UPDATE shared_sync_state SET baseline_key=$1,baseline_request_sha256=$2 WHERE client_id=$0", tx, client, key, requestSha256);
        Require(lease); ct.ThrowIfCancellationRequested(); tx.Commit();
        return await Task.FromResult(new SharedSyncBaselineIntent(key, requestSha256));
    }, ct);
    /// <summary>
    /// Enforces a closed object shape: the property names must equal the given set exactly,
    /// ignoring order.
    /// </summary>
    static void ExactShared(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Shared object required.");
        var actual = value.EnumerateObject().Select(x => x.Name).ToArray();
        // Also rejects duplicate JSON keys. For example, {"a":1,"a":2} checked against (a, b) has
        // length 2 but only 1 distinct name, so it throws.
        if (actual.Length != names.Length || actual.Distinct(StringComparer.Ordinal).Count() != names.Length || !actual.Order(StringComparer.Ordinal).SequenceEqual(names.Order(StringComparer.Ordinal))) throw new InvalidDataException("Closed shared shape.");
    }
    /// <summary>
    /// GetString returns null for a JSON null, and that is turned into InvalidDataException.
    /// Non-string kinds make GetString throw on its own.
    /// </summary>
    static string ST(JsonElement value, string name) => value.GetProperty(name).GetString() ?? throw new InvalidDataException("Shared text required.");

    /// <summary>
    /// Checks an authority object against the lease's user, organization and revision. When a state
    /// row is given, scope and representation version must also match columns 6 and 7 of that row.
    /// </summary>
    static void SharedAuthority(JsonElement value, ConversationCacheLease lease, object[]? row = null)
    {
        ExactShared(value, "userId", "organizationId", "authorizationRevision", "scopeId", "representationVersion");
        if (SharedId(ST(value, "userId")) != lease.Owner.UserId || SharedId(ST(value, "organizationId")) != lease.Owner.OrganizationId || SharedDecimal(ST(value, "authorizationRevision")) != lease.Owner.AuthorizationRevision) throw new ConversationCacheScopeException();
        var scope = SharedId(ST(value, "scopeId")); var representation = SharedId(ST(value, "representationVersion"));
        // Without a row, scope and representation are only validated as identifiers, so a new
        // scope can be installed.
        if (row is not null && (scope != S(row[6]) || representation != S(row[7]))) throw new ConversationCacheScopeException();
    }
    public Task<SharedSyncProgress> CommitSharedBaselineAsync(ConversationCacheLease lease, string client, JsonElement request, JsonElement baseline, CancellationToken ct) =>
        Run(() => CommitSharedBaselineCore(lease, client, request, baseline, ct, false), ct);
    /// <summary>
    /// Installs a baseline checkpoint. With reconciliation it replaces an existing checkpoint and
    /// clears any blocking unit's staged data. All JSON is validated before the transaction opens.
    /// </summary>
    async Task<SharedSyncProgress> CommitSharedBaselineCore(ConversationCacheLease lease, string client, JsonElement request, JsonElement baseline, CancellationToken ct, bool reconciliation)
    {
        var requested = SharedBaselineRequest(request, client, reconciliation);
        var expectedRequestSha256 = LockedCanonicalJson.Digest(request);
        ExactShared(baseline, "clientId", "view", "checkpoint", "plans");
        var row = SharedState(lease, client, null);
        // A first baseline needs no checkpoint yet, and a reconciliation needs one. Both need the
        // retained key and a matching request digest, which ties this commit to the prepared
        // request.
        if (ST(baseline, "clientId") != client || (!reconciliation && row[8] is not DBNull) || (reconciliation && row[8] is DBNull) || S(row[12]) != expectedRequestSha256 || row[11] is DBNull) throw new ConversationCacheScopeException();
        if (reconciliation)
        {
            // The prior authority is checked against the stored row, unlike the new view
            // authority, which may carry a new scope.
            var prior = request.GetProperty("priorCheckpoint"); ExactShared(prior, "token", "position", "authority"); SharedPriorAuthority(prior.GetProperty("authority"), lease, row);
            var current = await SharedProgress(lease, client, ct);
            // The caller must reconcile from exactly the checkpoint token and position now stored;
            // a stale prior checkpoint is refused.
            if (ST(prior, "token") != current.CheckpointToken || ST(prior, "position") != current.Position) throw new ConversationCacheScopeException();
        }
        var view = baseline.GetProperty("view"); ExactShared(view, "viewId", "position", "expiresAt", "authority"); SharedAuthority(view.GetProperty("authority"), lease);
        // Accepts only RFC 3339-style timestamps of at most 40 characters, such as
        // 2030-01-01T00:00:00Z or an offset like +02:00. A view already expired at commit time is
        // refused.
        if (ST(view, "expiresAt").Length > 40 || !System.Text.RegularExpressions.Regex.IsMatch(ST(view, "expiresAt"), "^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(\\.[0-9]+)?(Z|[+-][0-9]{2}:[0-9]{2})$") || !DateTimeOffset.TryParse(ST(view, "expiresAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expiry) || expiry <= DateTimeOffset.UtcNow) throw new InvalidDataException("Baseline view expired.");
        var checkpoint = baseline.GetProperty("checkpoint"); ExactShared(checkpoint, "position", "token", "authority"); SharedAuthority(checkpoint.GetProperty("authority"), lease);
        var authority = view.GetProperty("authority");
        // The view and the checkpoint must carry identical authorities, compared through their
        // canonical digests.
        if (LockedCanonicalJson.Digest(authority) != LockedCanonicalJson.Digest(checkpoint.GetProperty("authority"))) throw new ConversationCacheScopeException();
        // The view and the checkpoint must describe the same cut. For example, positions "100" and
        // "101" throw.
        var position = SharedDecimal(ST(checkpoint, "position")); if (position != SharedDecimal(ST(view, "position"))) throw new InvalidDataException("Baseline cut differs.");
        var plans = baseline.GetProperty("plans"); var planArray = plans.EnumerateArray().ToArray(); if (planArray.Length is < 1 or > 18) throw new InvalidDataException("Baseline plan bound.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Each plan names one known resource type at most once and must use reference_inventory
        // mode.
        foreach (var plan in planArray) { ExactShared(plan, "resourceType", "mode"); if (!SharedTypes.Contains(ST(plan, "resourceType")) || !seen.Add(ST(plan, "resourceType")) || ST(plan, "mode") != "reference_inventory") throw new InvalidDataException("Baseline plan."); }
        // The plan types must equal the retained request's types exactly; any missing or extra
        // type throws.
        if (!seen.SetEquals(requested)) throw new InvalidDataException("Baseline plans differ from retained request.");
        // The checkpoint token is protected under this lease's identity before the transaction,
        // because protection is asynchronous.
        var tokenProtected = await ProtectSharedToken(ST(checkpoint, "token"), TokenIdentity(lease, client, "checkpoint"), ct);
        // The admission estimate is the protected token length plus 4096. The state is read again
        // inside the transaction.
        Require(lease); Admit(tokenProtected.Length + 4096); using var tx = _db.BeginTransaction(); var before = SharedState(lease, client, tx);
        // If the checkpoint, key or request digest changed since the first read, another commit
        // won, and this one aborts.
        if (S(before[8]) != S(row[8]) || S(before[11]) != S(row[11]) || S(before[12]) != expectedRequestSha256) throw new ConversationCacheScopeException();
        if (reconciliation)
        {
            // Column 20 holds a blocking unit id. Reconciliation discards that unit's effects,
            // parts and staged records.
            var blocking = before[20] as string;
            if (blocking is not null)
            {
                Execute("DELETE FROM shared_sync_effects WHERE client_id=$0 AND unit_id=$1", tx, client, blocking);
                Execute("DELETE FROM shared_sync_parts WHERE client_id=$0 AND unit_id=$1", tx, client, blocking);
                // The staged record ids are matched as a range from the prefix up to the prefix
                // plus "~". For example, prefix "c:u1:" covers "c:u1:0003".
                var stagePrefix = client + ":" + blocking + ":"; Execute("DELETE FROM records WHERE ns=$0 AND kind='shared_stage' AND id>=$1 AND id<$2", tx, lease.Owner.Namespace, stagePrefix, stagePrefix + "~");
            }
        }
        // Installs the new scope, view and checkpoint and clears the baseline request,
        // continuation, pending unit, last page and ack. negative_page_sha256 takes the baseline's
        // digest on reconciliation and keeps the stored value otherwise.
        Execute("UPDATE shared_sync_state SET authorization_revision=$8,scope_id=$1,representation_version=$2,view_id=$3,view_position=$4,view_expires_at=$5,\n  checkpoint_position=$4,checkpoint_token=$6,baseline_key=NULL,baseline_request_sha256=NULL,\n  continuation_token=NULL,pending_unit_id=NULL,pending_unit_position=NULL,pending_next_part=NULL,last_page_sha256=NULL,\n  negative_page_sha256=$7,ack_key=NULL,ack_position=NULL,ack_token=NULL WHERE client_id=$0", tx, client, ST(authority, "scopeId"), ST(authority, "representationVersion"), SharedId(ST(view, "viewId")), position, ST(view, "expiresAt"), tokenProtected, Db(reconciliation ? LockedCanonicalJson.Digest(baseline) : S(row[23])), lease.Owner.AuthorizationRevision);
        // The epoch is bumped atomically only after a successful reconciliation commit, so readers
        // of _currentEpoch see the change only once it is durable.
        Require(lease); ct.ThrowIfCancellationRequested(); tx.Commit(); var progress = await SharedProgress(lease, client, ct); if (reconciliation) Interlocked.Increment(ref _currentEpoch); return progress;
    }
    /// <summary>
    /// Parses a published reference. The payload schema must be the one paired with the resource
    /// type, found by index in SharedTypes and SharedPayloadSchemas.
    /// </summary>
    internal static SharedSyncReference ParseSharedReference(JsonElement value)
    {
        ExactShared(value, "identity", "revision", "payloadSchema", "publishedPosition"); var identity = value.GetProperty("identity"); ExactShared(identity, "resourceType", "resourceId", "representationId");
        // The two arrays are parallel: a type at index i accepts only the schema at index i.
        var type = ST(identity, "resourceType"); var index = Array.IndexOf(SharedTypes, type); if (index < 0 || ST(value, "payloadSchema") != SharedPayloadSchemas[index]) throw new InvalidDataException("Shared payload schema mapping.");
        return new(type, SharedId(ST(identity, "resourceId")), SharedId(ST(identity, "representationId")), SharedDecimal(ST(value, "revision")), ST(value, "payloadSchema"), SharedDecimal(ST(value, "publishedPosition")));
    }
    /// <summary>
    /// Parses one part of a change unit into effects. Every change must sit at the part's position.
    /// </summary>
    static SharedPart ParseSharedPart(JsonElement value)
    {
        // Allows at most 100 changes. An empty change list is allowed only on a last part whose
        // index is above 0. For example, index 3 marked last with no changes passes, while index 0
        // with no changes throws.
        ExactShared(value, "unitId", "position", "partIndex", "lastPart", "changes"); var index = value.GetProperty("partIndex").GetInt32(); if (index < 0) throw new InvalidDataException("Part index."); var last = value.GetProperty("lastPart").GetBoolean(); var position = SharedDecimal(ST(value, "position")); var changes = value.GetProperty("changes").EnumerateArray().ToArray(); if (changes.Length > 100 || (changes.Length == 0 && (!last || index == 0))) throw new InvalidDataException("Part changes bound.");
        var effects = new List<SharedEffect>();
        foreach (var change in changes)
        {
            var kind = ST(change, "kind"); var eventId = SharedId(ST(change, "eventId"));
            // Each change must carry the part's own position, so one part never spans positions.
            if (SharedDecimal(ST(change, "position")) != position) throw new InvalidDataException("Change position.");
            // The publication position of an upsert must equal the change position. The withdrawal
            // fields of the effect stay null.
            if (kind == "upsert") { ExactShared(change, "position", "eventId", "kind", "reference"); var reference = ParseSharedReference(change.GetProperty("reference")); if (reference.PublishedPosition != position) throw new InvalidDataException("Publication position."); effects.Add(new(eventId, position, kind, reference.ResourceType, reference.ResourceId, reference.RepresentationId, reference.Revision, reference.PayloadSchema, reference.PublishedPosition, null, null)); }
            else if (kind == "withdraw") { ExactShared(change, "position", "eventId", "kind", "withdrawal"); var withdrawal = change.GetProperty("withdrawal"); ExactShared(withdrawal, "target", "revision", "reason"); var target = withdrawal.GetProperty("target"); var targetKind = ST(target, "kind"); var reason = ST(withdrawal, "reason"); if (reason is not ("deleted" or "archived" or "spam" or "authority_withdrawn")) throw new InvalidDataException("Withdrawal reason."); string resourceType; string resourceId; string? representationId;
                if (targetKind == "resource") { ExactShared(target, "kind", "identity"); var identity = target.GetProperty("identity"); ExactShared(identity, "resourceType", "resourceId", "representationId"); resourceType = ST(identity, "resourceType"); if (!SharedTypes.Contains(resourceType)) throw new InvalidDataException("Withdrawal resource type."); resourceId = SharedId(ST(identity, "resourceId")); representationId = SharedId(ST(identity, "representationId")); }
                else if (targetKind == "message") { ExactShared(target, "kind", "resourceType", "resourceId"); resourceType = ST(target, "resourceType"); if (resourceType is not ("communication" or "internal_chat_message")) throw new InvalidDataException("Message withdrawal type."); resourceId = SharedId(ST(target, "resourceId")); representationId = null; }
                else throw new InvalidDataException("Withdrawal target.");
                effects.Add(new(eventId, position, kind, resourceType, resourceId, representationId, SharedDecimal(ST(withdrawal, "revision")), null, null, targetKind, reason));
            } else throw new InvalidDataException("Shared change kind.");
        }
        // The unit id is taken last, together with a canonical digest of the whole part, which can
        // be compared against later deliveries of the same part.
        return new(SharedId(ST(value, "unitId")), position, index, last, LockedCanonicalJson.Digest(value), effects);
    }
    /// <summary>
    /// Merges one effect into shared_sync_refs inside the caller's transaction. Stale effects are
    /// ignored and contradictory ones throw.
    /// </summary>
    void ApplySharedReference(string client, SharedEffect effect, SqliteTransaction tx)
    {
        // The local kind is written into fence_scope: message targets have no representation, and
        // resource targets do.
        var representation = effect.Representation ?? ""; var localKind = effect.Representation is null ? "message" : "resource";
        // Only rows under the state's current scope and representation version count as existing.
        // Rows from another scope are overwritten below as if new.
        var existing = Rows("SELECT revision,published_position,withdrawn FROM shared_sync_refs WHERE client_id=$0 AND resource_type=$1 AND resource_id=$2 AND representation_id=$3 AND scope_id=(SELECT scope_id FROM shared_sync_state WHERE client_id=$0) AND representation_version=(SELECT representation_version FROM shared_sync_state WHERE client_id=$0)", tx, client, effect.Type, effect.Id, representation).FirstOrDefault();
        // An effect older than the stored position is dropped silently. For example, with stored
        // position 100, an effect at 90 is ignored.
        if (existing is not null && Decimal(effect.Position, (string)existing[1]) < 0) return;
        // At the same position, an upsert with a lower revision does not undo a stored withdrawal.
        if (existing is not null && effect.Kind == "upsert" && Convert.ToInt64(existing[2]) != 0 && effect.Position == (string)existing[1] && Decimal(effect.Revision, (string)existing[0]) < 0) return;
        // The same revision cannot flip availability. For example, revision 5 stored as available
        // followed by a revision-5 withdraw throws.
        if (existing is not null && Decimal(effect.Revision, (string)existing[0]) == 0 && ((Convert.ToInt64(existing[2]) != 0) != (effect.Kind == "withdraw"))) throw new InvalidDataException("Same revision changed availability.");
        // A lower revision at a position that is not older throws. For example, stored revision 5
        // at position 100 and an effect with revision 4 at position 110 throw.
        if (existing is not null && (Decimal(effect.Position, (string)existing[1]) < 0 || Decimal(effect.Revision, (string)existing[0]) < 0)) throw new InvalidDataException("Shared reference moved backwards.");
        // On conflict, the local_* mapping is kept only if scope and representation version are
        // unchanged. A CASE without ELSE yields NULL, so a scope change clears the local mapping.
        Execute("INSERT INTO shared_sync_refs(client_id,resource_type,resource_id,representation_id,revision,published_position,payload_schema,withdrawn,withdrawal_reason,fence_scope,scope_id,representation_version)\nVALUES($0,$1,$2,$3,$4,$5,$6,$7,$8,$9,(SELECT scope_id FROM shared_sync_state WHERE client_id=$0),(SELECT representation_version FROM shared_sync_state WHERE client_id=$0))\nON CONFLICT(client_id,resource_type,resource_id,representation_id) DO UPDATE SET revision=excluded.revision,\n  published_position=excluded.published_position,payload_schema=excluded.payload_schema,\n  withdrawn=excluded.withdrawn,withdrawal_reason=excluded.withdrawal_reason,\n  local_kind=CASE WHEN shared_sync_refs.scope_id=excluded.scope_id AND shared_sync_refs.representation_version=excluded.representation_version THEN shared_sync_refs.local_kind END,\n  local_id=CASE WHEN shared_sync_refs.scope_id=excluded.scope_id AND shared_sync_refs.representation_version=excluded.representation_version THEN shared_sync_refs.local_id END,\n  local_account_id=CASE WHEN shared_sync_refs.scope_id=excluded.scope_id AND shared_sync_refs.representation_version=excluded.representation_version THEN shared_sync_refs.local_account_id END,\n  local_projection_id=CASE WHEN shared_sync_refs.scope_id=excluded.scope_id AND shared_sync_refs.representation_version=excluded.representation_version THEN shared_sync_refs.local_projection_id END,\n  scope_id=excluded.scope_id,representation_version=excluded.representation_version", tx, client, effect.Type, effect.Id, representation, effect.Revision, effect.Position, Db(effect.Schema), effect.Kind == "withdraw" ? 1 : 0, Db(effect.Reason), localKind);
    }
}
