/*
 * Reads and writes the sealed, namespace-scoped parts of the conversation cache that depend on a
 * lease: pages of messages within a window, message content, attachment blobs kept as files, and
 * two kinds of sync jobs. Most public methods run their body through Run, call Require(lease)
 * first, and call it again after awaits so that a lease that stops holding midway gets no data and
 * commits nothing. Each payload is sealed and unsealed with an identity string made from the
 * namespace, a kind and the id. Leases without a canonical generation also need current witnesses
 * for reads, checked both before and after unsealing.
 */
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Api;
using Microsoft.Data.Sqlite;

namespace Bottle.Windows.Core.State;

public sealed partial class ConversationDiskCache : IAsyncDisposable
{
    /// <summary>
    /// Returns at most limit messages of one range, newest first, with cursors for both edges. A
    /// boundary gives the page just past it. A found anchor gives up to limit/2 rows newer than the
    /// anchor, then fills the rest from the anchor and older. Otherwise the newest limit rows are
    /// returned.
    /// </summary>
    private async Task<ConversationDiskPage> ReadRange(ConversationCacheLease lease, string conversation, string purpose, ConversationCacheWindow window, int limit, LocalBoundary? boundary, CancellationToken ct)
    {
        // The witness must hold both before any row is read and again after all unseals at the
        // end, so a witness lost during the awaits still fails the call.
        if (lease.CanonicalGeneration == null && !HasCurrentWitness(lease, "window", conversation + ":" + purpose)) throw new ConversationCacheScopeException();
        var basis = """
SELECT r.id,r.time,r.payload,r.snapshot FROM records r JOIN members m ON r.ns=m.ns AND r.id=m.message WHERE r.ns=$0 AND r.kind='message' AND m.conversation=$1 AND m.range_id=$2
""";
        // range matches members.range_id as "purpose:rangeId". V pads each query's values to six
        // with DBNull and then appends the authority and witness. For example, the anchor lookup
        // binds four values plus two pads, so the authority lands at $6. When $7 is non-null, only
        // rows with a matching proof for this fingerprint and page hash pass the filter.
        bool filterWitness = lease.CanonicalGeneration == null && _currentProofSchemaPresent; if (filterWitness) basis += " AND ($7 IS NULL OR EXISTS(SELECT 1 FROM current_read_proofs proof WHERE proof.ns=r.ns AND proof.kind=r.kind AND proof.id=r.id AND proof.owner_fingerprint=$6 AND proof.negative_page_sha256=$7))"; string range = purpose + ":" + window.RangeId;
        // Command binds values by position only, so the filter's fingerprint and witness travel as
        // $6 and $7, after the at most six values each query below binds.
        object?[] V(params object?[] values) => [.. values, .. Enumerable.Repeat<object?>(DBNull.Value, 6 - values.Length), lease.CurrentAuthority, Db(lease.LocalNegativeWitness)];
        // Every branch leaves rows in descending (time, id) order, which the cursor code below
        // relies on.
        List<object?[]> rows;
        if (boundary != null)
        {
            // Keyset paging on (time, id): older uses < with DESC and newer uses > with ASC, so
            // LIMIT keeps the rows nearest the boundary. For example, with older from time 100 and
            // id "b", the page holds rows with time below 100, or time 100 and an id below "b" in
            // binary order.
            string op = boundary.Direction == "older" ? "<" : ">"; string order = boundary.Direction == "older" ? "DESC" : "ASC";
            rows = Rows(basis + $" AND (r.time {op} $3 OR (r.time=$3 AND r.id COLLATE BINARY {op} $4)) ORDER BY r.time {order},r.id COLLATE BINARY {order} LIMIT $5", null, V(lease.Owner.Namespace, conversation, range, boundary.Time, boundary.Id, limit));
            // Newer rows arrive ascending and are flipped so the page is newest first like the
            // others.
            if (boundary.Direction == "newer") rows.Reverse();
        }
        else if (window.Anchor is { } anchor && Rows(basis + " AND r.id=$3", null, V(lease.Owner.Namespace, conversation, range, anchor)).FirstOrDefault() is { } anchorRow)
        {
            // anchorRow[1] is the anchor's time. The newer side is strict and the older side uses
            // <=, so the anchor appears once and the id-keyed dictionary below gets no duplicate.
            // With limit 5, up to 2 newer rows are taken, then 5 minus that count from the anchor
            // and older. With limit 1, LIMIT 0 yields no newer rows and only the anchor is
            // returned.
            rows = Rows(basis + " AND (r.time>$3 OR (r.time=$3 AND r.id COLLATE BINARY>$4)) ORDER BY r.time ASC,r.id COLLATE BINARY ASC LIMIT $5", null, V(lease.Owner.Namespace, conversation, range, anchorRow[1]!, anchor, limit / 2));
            rows.Reverse(); rows.AddRange(Rows(basis + " AND (r.time<$3 OR (r.time=$3 AND r.id COLLATE BINARY<=$4)) ORDER BY r.time DESC,r.id COLLATE BINARY DESC LIMIT $5", null, V(lease.Owner.Namespace, conversation, range, anchorRow[1]!, anchor, limit - rows.Count)));
        }
        else rows = Rows(basis + " ORDER BY r.time DESC,r.id COLLATE BINARY DESC LIMIT $3", null, V(lease.Owner.Namespace, conversation, range, limit));
        var items = new List<LockedActivityItem>();
        // Each payload is unsealed under "namespace:message:id", the identity it was sealed with.
        foreach (var row in rows) items.Add(await Unseal<LockedActivityItem>((byte[])row[2]!, lease.Owner.Namespace + ":message:" + (string)row[0]!, ct));
        string? older = window.OlderCursor, newer = window.NewerCursor;
        // The newest row gives the newer cursor and the oldest gives the older one. An empty page
        // keeps the window's stored cursors unchanged.
        if (rows.Count > 0) { newer = Cursor(new LocalBoundary(lease.Owner.Namespace, conversation, purpose, window.RangeId, (long)rows[0][1]!, (string)rows[0][0]!, "newer")); older = Cursor(new LocalBoundary(lease.Owner.Namespace, conversation, purpose, window.RangeId, (long)rows[^1][1]!, (string)rows[^1][0]!, "older")); }
        Require(lease);
        if (lease.CanonicalGeneration == null && !HasCurrentWitness(lease, "window", conversation + ":" + purpose)) throw new ConversationCacheScopeException();
        // The map goes from message id to its snapshot column, compared ordinally.
        return new(new(items, window.SnapshotRevision, null, older, newer, rows.ToDictionary(x => (string)x[0]!, x => (string)x[3]!, StringComparer.Ordinal)), window);
    }
    /// <summary>
    /// Canonical leases always pass. Otherwise there must be a current_body record keyed
    /// "authority:id" whose revision matches the request and whose parent is this id, plus a
    /// content witness for "id:revision".
    /// </summary>
    private bool CurrentBodyAvailable(ConversationCacheLease lease, string id, string revision)
    {
        if (lease.CanonicalGeneration != null) return true;
        var row = Rows("SELECT revision,parent FROM records WHERE ns=$0 AND kind='current_body' AND id=$1", null, lease.Owner.Namespace, lease.CurrentAuthority + ":" + id).FirstOrDefault();
        return row != null && (string)row[0]! == revision && (string)row[1]! == id && HasCurrentWitness(lease, "content", id + ":" + revision);
    }
    /// <summary>
    /// Returns null, not an error, when the message is missing or at another revision, or when body
    /// or witness checks fail. Content is keyed "id:revision", so a superseded revision's content
    /// is never served for the current one.
    /// </summary>
    public Task<JsonElement?> ContentAsync(ConversationCacheLease lease, string id, string revision, CancellationToken ct) => Run<JsonElement?>(async () =>
    {
        Require(lease); var current = Rows("SELECT revision FROM records WHERE ns=$0 AND kind='message' AND id=$1", null, lease.Owner.Namespace, id).FirstOrDefault();
        if (!CurrentBodyAvailable(lease, id, revision) || current == null || (string)current[0]! != revision || (lease.CanonicalGeneration == null && !HasCurrentWitness(lease, "content", id + ":" + revision))) return null;
        var row = Rows("SELECT payload FROM records WHERE ns=$0 AND kind='content' AND id=$1", null, lease.Owner.Namespace, id + ":" + revision).FirstOrDefault();
        if (row == null) return null; var value = await Unseal<JsonElement>((byte[])row[0]!, lease.Owner.Namespace + ":content:" + id + ":" + revision, ct);
        // Both checks are repeated after the unseal await so that a lease or witness change during
        // decryption hides the value.
        Require(lease); if (!CurrentBodyAvailable(lease, id, revision)) return null;
        if (lease.CanonicalGeneration == null && !HasCurrentWitness(lease, "content", id + ":" + revision)) return null;
        return value;
    }, ct);
    /// <summary>
    /// Cancellation is checked just before Commit, so a cancelled call leaves the transaction
    /// uncommitted and disposing it rolls it back.
    /// </summary>
    public Task PutJobAsync(ConversationCacheLease lease, ConversationCacheJob job, CancellationToken ct) => Run(async () =>
    {
        Require(lease);
        using var tx = _db!.BeginTransaction();
        await WriteJob(lease, job, tx, ct);
        ct.ThrowIfCancellationRequested(); tx.Commit();
        return true;
    }, ct);
    private async Task WriteJob(ConversationCacheLease lease, ConversationCacheJob job, SqliteTransaction tx, CancellationToken ct)
    {
        // Only leases with a canonical generation may write these jobs.
        if (lease.CanonicalGeneration == null) throw new ConversationCacheScopeException();
        var bytes = await Seal(job, lease.Owner.Namespace + ":job:" + job.Key, ct);
        // A complete job gets retry long.MaxValue, so NextJobAsync's retry<=now test never selects
        // it again.
        Execute("INSERT OR REPLACE INTO jobs VALUES($0,$1,$2,$3,$4)", tx, lease.Owner.Namespace, job.Key, job.Priority, job.Complete ? long.MaxValue : job.RetryAt, bytes);
    }
    public Task<ConversationCacheJob?> NextJobAsync(ConversationCacheLease lease, long now, CancellationToken ct) => Run(async () =>
    {
        // Picks the single due job with the lowest priority value, breaking ties by id.
        Require(lease); var row = Rows("SELECT id,payload FROM jobs WHERE ns=$0 AND retry<=$1 ORDER BY priority,id LIMIT 1", null, lease.Owner.Namespace, now).FirstOrDefault();
        return row == null ? null : await Unseal<ConversationCacheJob>((byte[])row[1]!, lease.Owner.Namespace + ":job:" + (string)row[0]!, ct);
    }, ct);
    public Task<ConversationCacheJob?> JobAsync(ConversationCacheLease lease, string key, CancellationToken ct) => Run(async () =>
    {
        Require(lease);
        var row = Rows("SELECT payload FROM jobs WHERE ns=$0 AND id=$1", null, lease.Owner.Namespace, key).FirstOrDefault();
        return row == null ? null : await Unseal<ConversationCacheJob>((byte[])row[0]!, lease.Owner.Namespace + ":job:" + key, ct);
    }, ct);
    /// <summary>
    /// Returns false when no window record exists yet, and otherwise rewrites the window with the
    /// new anchor and offset.
    /// </summary>
    public Task SaveAnchorAsync(ConversationCacheLease lease, string conversation, string purpose, string anchor, double? offset, CancellationToken ct) => Run(async () =>
    {
        Require(lease); string id = conversation + ":" + purpose;
        var row = Rows("SELECT payload FROM records WHERE ns=$0 AND kind='window' AND id=$1", null, lease.Owner.Namespace, id).FirstOrDefault(); if (row == null) return false;
        // Witness state is read before the rewrite, and if it held it is stamped again inside the
        // same transaction as the new record.
        bool preserveProof = lease.CanonicalGeneration == null && HasCurrentWitness(lease, "window", id);
        var value = await Unseal<ConversationCacheWindow>((byte[])row[0]!, lease.Owner.Namespace + ":window:" + id, ct);
        using var tx = _db!.BeginTransaction();
        await Write("window", id, value with { Anchor = anchor, AnchorOffset = offset }, lease, tx, ct); if (preserveProof) StampCurrentWitness(lease, "window", id, tx); Require(lease); tx.Commit();
        return true;
    }, ct);
    /// <summary>
    /// Checks size and lowercase hex SHA-256 against the attachment metadata before anything is
    /// stored, and requires the owning message to exist.
    /// </summary>
    public Task SaveAttachmentAsync(ConversationCacheLease lease, string message, LockedAttachment attachment, byte[] bytes, CancellationToken ct) => Run(async () =>
    {
        Require(lease);
        if (bytes.Length != attachment.SizeBytes || Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != attachment.Sha256) throw new InvalidDataException("Attachment integrity failed.");
        if (Rows("SELECT id FROM records WHERE ns=$0 AND kind='message' AND id=$1", null, lease.Owner.Namespace, message).Count == 0) throw new ConversationCacheScopeException();
        string id = attachment.AttachmentId + ":" + attachment.Sha256;
        string identity = lease.Owner.Namespace + ":attachment:" + id;
        // Admit reserves twice the sealed length plus 64 KiB of headroom.
        var sealed_ = await Seal(Convert.ToBase64String(bytes), identity, ct); Admit(sealed_.Length * 2L + 65536);
        // The file name is the hash of the sealing identity, so the attachment id does not appear
        // on disk.
        string file = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant() + ".attachment";
        string target = Path.Combine(_directory, file), temp = target + ".tmp";
        try
        {
            // Writing to .tmp and then moving with overwrite replaces the target in one step. The
            // record is written only after the move, and the finally deletes any temp file left by
            // a failure.
            await File.WriteAllBytesAsync(temp, sealed_, ct);
            Require(lease); ct.ThrowIfCancellationRequested(); File.Move(temp, target, true);
            using var tx = _db!.BeginTransaction(); await Write("attachment", id, file, lease, tx, ct, parent: message); tx.Commit();
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return true;
    }, ct);
    /// <summary>
    /// The record payload is the sealed file name, and parent names the owning message.
    /// </summary>
    public Task<byte[]?> AttachmentAsync(ConversationCacheLease lease, LockedAttachment attachment, CancellationToken ct) => Run(async () =>
    {
        Require(lease); string id = attachment.AttachmentId + ":" + attachment.Sha256;
        var row = Rows("SELECT payload,parent FROM records WHERE ns=$0 AND kind='attachment' AND id=$1", null, lease.Owner.Namespace, id).FirstOrDefault(); if (row == null) return null;
        // Without a canonical generation, the owning message's current revision must have its body
        // available, or the call returns null.
        string message = (string)row[1]!; var revision = Rows("SELECT revision FROM records WHERE ns=$0 AND kind='message' AND id=$1", null, lease.Owner.Namespace, message).FirstOrDefault(); if (lease.CanonicalGeneration == null && (revision == null || !CurrentBodyAvailable(lease, message, (string)revision[0]!))) return null;
        string file = await Unseal<string>((byte[])row[0]!, lease.Owner.Namespace + ":attachment:" + id, ct); string target = Path.Combine(_directory, file); if (!File.Exists(target)) return null;
        var sealedBlob = await File.ReadAllBytesAsync(target, ct);
        byte[] bytes = Convert.FromBase64String(await Unseal<string>(sealedBlob, lease.Owner.Namespace + ":attachment:" + id, ct));
        // The decrypted bytes are checked again against the metadata, and they are zeroed before
        // throwing on a mismatch.
        if (bytes.Length != attachment.SizeBytes || Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != attachment.Sha256) { CryptographicOperations.ZeroMemory(bytes); throw new InvalidDataException("Cached attachment integrity failed."); }
        // The lease and body are rechecked after the file read. Bytes are zeroed whenever they are
        // not returned, including on exceptions.
        try { Require(lease); if (lease.CanonicalGeneration == null && (revision == null || !CurrentBodyAvailable(lease, message, (string)revision[0]!))) { CryptographicOperations.ZeroMemory(bytes); return null; } }
        catch { CryptographicOperations.ZeroMemory(bytes); throw; }
        return bytes;
    }, ct);
    /// <summary>
    /// Recovery needs more than 1% of capacity as spare budget, and normal runs need more than 64
    /// KiB. For example, with capacity 10,000,000 and recovering set, the budget must exceed
    /// 100,000.
    /// </summary>
    public bool BulkExpansionAllowed(bool recovering) { var (capacity, free) = _capacity(); return AdditionalBudget(capacity, free) > (recovering ? capacity / 100 : 65536); }
    public Task PurgeAsync(CancellationToken ct) => Run(async () =>
    {
        // Clears the lease, bumps both epoch counters, empties the tables, truncates the WAL, and
        // deletes attachment files together with leftover .tmp files, which "*.attachment*" also
        // matches.
        Open(); PurgeSharedMetadataIfPresent();
        _lease = null; _epoch++; Interlocked.Increment(ref _currentEpoch);
        Execute("DELETE FROM records; DELETE FROM members; DELETE FROM jobs; PRAGMA wal_checkpoint(TRUNCATE);");
        foreach (var file in Directory.EnumerateFiles(_directory, "*.attachment*")) File.Delete(file);
        await Task.CompletedTask; return true;
    }, ct);
    public async ValueTask DisposeAsync()
    {
        // The state is cleared only while holding _gate, and the gate is released even if
        // disposing the database throws.
        await _gate.WaitAsync();
        try { _lease = null; Interlocked.Increment(ref _currentEpoch); _currentOwnerCheck = null; _db?.Dispose(); _db = null; }
        finally
        {
            _gate.Release();
        }
    }
    /// <summary>
    /// Current-job operations need a valid lease, a current lease, and ready shared metadata, in
    /// that order.
    /// </summary>
    private void RequireCurrentJobs(ConversationCacheLease lease) { Require(lease); RequireCurrentLease(lease); if (!_sharedSchemaReady) throw new InvalidOperationException("Shared metadata initialization is pending."); }
    /// <summary>
    /// A null cursor stays null. Otherwise the plaintext is two length-prefixed strings, a binding
    /// of namespace, authority and job key followed by the cursor. The plaintext is zeroed once
    /// protected.
    /// </summary>
    private async Task<byte[]?> ProtectCurrentCursor(ConversationCacheLease lease, string key, string? value, CancellationToken ct)
    {
        if (value == null) return null;
        // Caps the cursor at 16384 UTF-8 bytes, the same bound DecodeCurrentJob enforces.
        if (Encoding.UTF8.GetByteCount(value) > 16384) throw new InvalidDataException("Current cursor bound.");
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(lease.Owner.Namespace + ":current_job:" + lease.CurrentAuthority + ":" + key);
            writer.Write(value);
        }
        var plain = stream.ToArray();
        try { return await _protector.ProtectAsync(plain, ct); } finally { CryptographicOperations.ZeroMemory(plain); }
    }
    private (string SyncScope, string RepresentationVersion) CurrentJobScope(ConversationCacheLease lease, SqliteTransaction? tx)
    {
        // LIMIT 2 is enough to tell exactly one row apart from several. Zero rows, several rows,
        // or non-string columns throw a scope error.
        var rows = Rows("SELECT scope_id,representation_version FROM shared_sync_state WHERE owner_ns=$0 AND owner_fingerprint=$1 LIMIT 2", tx, lease.Owner.Namespace, lease.CurrentAuthority);
        if (rows.Count != 1 || rows[0][0] is not string syncScope || rows[0][1] is not string version) throw new ConversationCacheScopeException();
        return (syncScope, version);
    }
    /// <summary>
    /// Column indexes follow the select list in CurrentJobAsync and CurrentJobBatchAsync. Rows from
    /// another authority, with no job kind, or with another sync scope or representation version
    /// decode to null.
    /// </summary>
    private async Task<CurrentCacheJob?> DecodeCurrentJob(ConversationCacheLease lease, object?[] row, (string SyncScope, string RepresentationVersion) scope, CancellationToken ct)
    {
        if (S(row[4]) != lease.CurrentAuthority || row[5] is DBNull || S(row[15]) != scope.SyncScope || S(row[16]) != scope.RepresentationVersion) return null;
        string key = (string)row[0]!;
        string? cursor = null;
        if (row[8] is not DBNull)
        {
            var plain = await _protector.UnprotectAsync((byte[])row[8]!, ct);
            try
            {
                using var stream = new MemoryStream(plain, false);
                using var reader = new BinaryReader(stream, Encoding.UTF8);
                // The binding must match this lease and key, so a cursor copied from another job
                // or owner is refused.
                if (reader.ReadString() != lease.Owner.Namespace + ":current_job:" + lease.CurrentAuthority + ":" + key) throw new ConversationCacheScopeException();
                cursor = reader.ReadString();
                // Trailing bytes or an oversized cursor are rejected.
                if (stream.Position != stream.Length || Encoding.UTF8.GetByteCount(cursor) > 16384) throw new InvalidDataException("Current cursor protection boundary.");
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        Require(lease);
        // Priority is narrowed with checked, so a stored value outside int range throws. A
        // completed value that is not zero reads as true.
        return new CurrentCacheJob(key, (string)row[5]!, S(row[6]), S(row[7]), cursor, Convert.ToInt64(row[9]), Convert.ToInt64(row[10]) != 0, checked((int)Convert.ToInt64(row[1])), Convert.ToInt64(row[2]), S(row[11]), S(row[12]), S(row[13]), S(row[14]));
    }
    public Task<CurrentCacheJob?> CurrentJobAsync(ConversationCacheLease lease, string key, CancellationToken ct) => Run(async () =>
    {
        RequireCurrentJobs(lease);
        var row = Rows("SELECT id,priority,retry,payload,current_authority,job_kind,conversation_id,scope_account_id,cursor_bytes,pages,completed,snapshot_revision,message_id,message_revision,attachment_id,sync_scope_id,representation_version FROM current_sync_jobs WHERE ns=$0 AND id=$1", null, lease.Owner.Namespace, key).FirstOrDefault();
        return row == null ? null : await DecodeCurrentJob(lease, row, CurrentJobScope(lease, null), ct);
    }, ct);

    /// <summary>Returns one page in stable owner-scoped canonical-job order.</summary>
    public Task<CurrentCacheJobBatch> CurrentJobBatchAsync(ConversationCacheLease lease, string? after, long now, CancellationToken ct) => Run(async () =>
    {
        // Keyset paging by id. A null after becomes "", and any non-empty id sorts above it.
        RequireCurrentJobs(lease);
        var rows = Rows("SELECT id,priority,retry,payload,current_authority,job_kind,conversation_id,scope_account_id,cursor_bytes,pages,completed,snapshot_revision,message_id,message_revision,attachment_id,sync_scope_id,representation_version FROM current_sync_jobs WHERE ns=$0 AND id>$1 ORDER BY id LIMIT 100", null, lease.Owner.Namespace, after ?? "");
        var result = new List<CurrentCacheJob>();
        var scope = CurrentJobScope(lease, null);
        // Only rows for this authority that are not complete and are due by now are decoded. The
        // rest are skipped but still count toward the page.
        foreach (var row in rows)
            if (S(row[4]) == lease.CurrentAuthority && row[10] is not DBNull && Convert.ToInt64(row[10]) == 0 && Convert.ToInt64(row[2]) <= now)
            {
                var job = await DecodeCurrentJob(lease, row, scope, ct);
                if (job != null) result.Add(job);
            }
        Require(lease);
        // The cursor is the last fetched id even when that row was filtered out. More is flagged
        // only when a full 100 rows came back. For example, 100 rows fetched with 3 due give 3
        // jobs, the 100th id and true.
        return new CurrentCacheJobBatch(result, rows.Count == 0 ? null : (string)rows[^1][0]!, rows.Count == 100);
    }, ct);
    private async Task WriteCurrentJobCore(
        ConversationCacheLease lease, CurrentCacheJob job, SqliteTransaction tx,
        byte[]? cursor, CancellationToken ct, bool onlyIfAbsent = false
    ) {
        RequireCurrentJobs(lease);
        // Checks the shape: the "current:" prefix, one of five kinds, a key of 1 to 1024
        // characters, and non-negative pages and retry.
        if (
            !job.Key.StartsWith("current:", StringComparison.Ordinal)
            || (
                job.Kind != "history" && job.Kind != "refresh" 
                && job.Kind != "accounts" && job.Kind != "catalog" 
                && job.Kind != "attachment"
            ) || job.Key.Length < 1 || job.Key.Length > 1024 
            || job.Pages < 0 || job.RetryAt < 0
        ) {
            throw new InvalidDataException("Current job shape.");
        }
        var scope = CurrentJobScope(lease, tx);
        // The key must embed this lease's authority, sync scope and representation version, tying
        // each row to the scope it was written under.
        if (
            !job.Key.StartsWith(
                "current:" + lease.CurrentAuthority + ":" + scope.SyncScope 
                + ":" + scope.RepresentationVersion + ":",
                StringComparison.Ordinal
            )
        ) {
            throw new ConversationCacheScopeException();
        }
        // A completed refresh job is deleted rather than stored.
        if (job.Kind == "refresh" && job.Complete) {
            Execute(
                "DELETE FROM current_sync_jobs WHERE ns=$0 AND id=$1 AND current_authority=$2", tx, 
                lease.Owner.Namespace, job.Key, lease.CurrentAuthority
            );
            Require(lease); 
            ct.ThrowIfCancellationRequested(); 
            return;
        }
        // The payload column is left empty because every field is kept in its own column.
        var sql =
            """
            INSERT INTO current_sync_jobs(ns,id,priority,retry,payload,current_authority,job_kind,conversation_id,scope_account_id,cursor_bytes,pages,completed,snapshot_revision,message_id,message_revision,attachment_id,sync_scope_id,representation_version)
            VALUES($0,$1,$2,$3,X'',$4,$5,$6,$7,$8,$9,$10,$11,$12,$13,$14,$15,$16)
            ON CONFLICT(ns,id) DO UPDATE SET priority=excluded.priority,retry=excluded.retry,payload=X'',current_authority=excluded.current_authority,
              job_kind=excluded.job_kind,conversation_id=excluded.conversation_id,scope_account_id=excluded.scope_account_id,cursor_bytes=excluded.cursor_bytes,
              pages=excluded.pages,completed=excluded.completed,snapshot_revision=excluded.snapshot_revision,message_id=excluded.message_id,
              message_revision=excluded.message_revision,attachment_id=excluded.attachment_id,sync_scope_id=excluded.sync_scope_id,representation_version=excluded.representation_version
            """;
        // onlyIfAbsent cuts the SQL at ON CONFLICT and appends DO NOTHING, so an existing row
        // stays untouched.
        if (onlyIfAbsent) sql = sql[..sql.IndexOf("ON CONFLICT", StringComparison.Ordinal)] + " ON CONFLICT(ns,id) DO NOTHING";
        Execute(sql, tx, lease.Owner.Namespace, job.Key, job.Priority, job.RetryAt,
            lease.CurrentAuthority, job.Kind, Db(job.ConversationId), Db(job.AccountId), Db(cursor),
            job.Pages, job.Complete ? 1 : 0, Db(job.Snapshot), Db(job.MessageId), Db(job.MessageRevision),
            Db(job.AttachmentId), scope.SyncScope, scope.RepresentationVersion);
        Require(lease); ct.ThrowIfCancellationRequested();
        await Task.CompletedTask;
    }
    public Task PutCurrentJobAsync(ConversationCacheLease lease, CurrentCacheJob job, CancellationToken ct, bool onlyIfAbsent = false) => Run(async () =>
    {
        // The cursor is protected before the transaction opens, so the await does not run inside
        // it. Admit reserves 64 KiB plus four times the protected cursor length.
        RequireCurrentJobs(lease); byte[]? cursor = await ProtectCurrentCursor(lease, job.Key, job.Cursor, ct); Require(lease);
        Admit(65536 + (cursor?.Length ?? 0) * 4L);
        using var tx = _db!.BeginTransaction();
        await WriteCurrentJobCore(lease, job, tx, cursor, ct, onlyIfAbsent);
        Require(lease);
        tx.Commit(); return true;
    }, ct);
    private void RequireNativeAttemptOwner(NativeSessionAttemptOwner owner)
    {
        // The namespace must be exactly 64 ASCII hex characters and the owner must still report
        // Current(). LockedSessionAdmissionService.Key is then applied to the session id, so
        // anything that call rejects fails here too.
        if (owner.Namespace.Length != 64 || owner.Namespace.Any(c => !char.IsAsciiHexDigit(c)) || !owner.Current())
            throw new ConversationCacheScopeException();
        LockedSessionAdmissionService.Key(owner.SessionId);
    }
    private void NativeAttemptSchema(NativeSessionAttemptOwner lease)
    {
        // Creates the table on first use inside a transaction, checking the owner again before
        // commit. An existing table's stored SQL must equal NativeAttemptDdl after trimming, or it
        // is treated as incompatible.
        RequireNativeAttemptOwner(lease);
        Open();
        var rows = Rows("SELECT sql FROM sqlite_master WHERE type='table' AND name='native_session_attempts'");
        if (rows.Count == 0) { Admit(65536); using var tx = _db!.BeginTransaction(); Execute(NativeAttemptDdl, tx); RequireNativeAttemptOwner(lease); tx.Commit(); }
        else if (rows.Count != 1 || ((string)rows[0][0]!).Trim() != NativeAttemptDdl.Trim()) { throw new InvalidDataException("Native attempt schema is incompatible."); }
    }
}
