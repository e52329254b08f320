/*
 * Keeps per-namespace conversation history in SQLite rows, whose payloads are sealed under labels
 * of the form namespace:kind:id, plus attachment files under the cache directory. A window record,
 * keyed conversation:purpose, names a range, and the members table lists that range's messages
 * under purpose:RangeId. SavePageCore is the single write path for fetched pages: the public save,
 * the prefetch publication and the adoption of cached pages all end there, and each commits one
 * transaction. The readers find a window, check its lease, witness and authority, and then hand it
 * to ReadRange.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using Bottle.Windows.Core.Api;
namespace Bottle.Windows.Core.State;
/// <summary>Installation-bound decrypted history with optional and transactionally consistent SQLite/object-file capacity.</summary>
public sealed partial class ConversationDiskCache : IAsyncDisposable
{
    /// <summary>Withdraw one record with its children and leave a withdrawn marker.</summary>
    private async Task Withdraw(string id, ConversationCacheLease lease, SqliteTransaction tx, CancellationToken ct, bool keepMembership = false, string? deletedRevision = null,
        bool keepAttachmentFiles = false)
    {
        // The marker revision never falls below an earlier withdrawn marker for the same id. For
        // example, an existing marker at "7" with deletedRevision "5" keeps "7". With neither
        // present, it is "0".
        var floorRow = Rows("SELECT revision FROM records WHERE ns=$0 AND kind='withdrawn' AND id=$1", tx, lease.Owner.Namespace, id).FirstOrDefault(); string floor = deletedRevision ?? "0"; if (floorRow is not null && Decimal((string)floorRow[0], floor) > 0) floor = (string)floorRow[0];
        // Attachment rows must be read and unsealed before the delete below, because the relative
        // file path exists only in their sealed payload.
        foreach (var attachment in Rows("SELECT id,payload FROM records WHERE ns=$0 AND kind='attachment' AND parent=$1", tx, lease.Owner.Namespace, id))
        {
            var relative = await Unseal<string>((byte[])attachment[1], $"{lease.Owner.Namespace}:attachment:{(string)attachment[0]}", ct);
            // The lease is checked again after each await, because it may have been lost while
            // unsealing. A retained record keeps the path so the file can still be found later,
            // and ReclaimAttachments can delete it.
            Require(lease); if (keepAttachmentFiles) await Write("retained_attachment", (string)attachment[0], relative, lease, tx, ct);
            else { var file = Path.Combine(_directory, relative); if (File.Exists(file)) File.Delete(file); }
        }
        // With keepMembership, the message id stays listed in every range that held it, and only
        // its record rows are removed.
        if (!keepMembership) Execute("DELETE FROM members WHERE ns=$0 AND message=$1", tx, lease.Owner.Namespace, id);
        // This removes the message and every row whose parent is the message, such as attachments
        // and bodies, which are written with the message id as parent.
        Execute("DELETE FROM records WHERE ns=$0 AND (id=$1 OR parent=$1)", tx, lease.Owner.Namespace, id);
        // The floor is passed in the revision position, so SavePageCore can later compare incoming
        // header revisions against this marker.
        await Write("withdrawn", id, true, lease, tx, ct, floor, "0", 0);
    }
    /// <summary>Copy a retained range's membership and window to another purpose, keeping the target's anchor.</summary>
    public async Task CloneRangeAsync(ConversationCacheLease lease, string conversation, string source, string target, CancellationToken ct)
    {
        // Returns false when the source window is missing, or when the target already holds a
        // different range. It returns true once the target window is committed.
        await Run(async () =>
        {
            Require(lease); var sourceId = conversation + ":" + source;
            var row = Rows("SELECT payload FROM records WHERE ns=$0 AND kind='window' AND id=$1", null, lease.Owner.Namespace, sourceId).FirstOrDefault();
            if (row is null) return false;
            bool currentRead = lease.CanonicalGeneration is null && HasCurrentWitness(lease, "window", sourceId, null);
            var window = await Unseal<ConversationCacheWindow>((byte[])row[0], $"{lease.Owner.Namespace}:window:{sourceId}", ct);
            using var tx = _db!.BeginTransaction();
            // Range ids are purpose:RangeId, so this duplicates every member row under the target
            // purpose. INSERT OR IGNORE makes a repeated clone harmless.
            Execute("INSERT OR IGNORE INTO members SELECT ns,conversation,$2,message FROM members WHERE ns=$0 AND conversation=$1 AND range_id=$3", tx, lease.Owner.Namespace, conversation, target + ":" + window.RangeId, source + ":" + window.RangeId);
            var targetId = conversation + ":" + target;
            var existing = Rows("SELECT payload FROM records WHERE ns=$0 AND kind='window' AND id=$1", tx, lease.Owner.Namespace, targetId).FirstOrDefault();
            // The target is only updated when it already holds the same range. Otherwise the
            // rollback also undoes the member copy above. When it matches, the target keeps its
            // own scroll anchor and takes everything else from the source.
            if (existing is not null) { var current = await Unseal<ConversationCacheWindow>((byte[])existing[0], $"{lease.Owner.Namespace}:window:{targetId}", ct); if (current.RangeId != window.RangeId) { tx.Rollback(); return false; } window = window with { Anchor = current.Anchor, AnchorOffset = current.AnchorOffset }; }
            await Write("window", targetId, window, lease, tx, ct);
            tx.Commit(); return true;
        }, ct);
    }

    /// <summary>Release disposable unpinned snapshot files before admitting a new frame snapshot.</summary>
    private async Task ReclaimAttachments(long bytes, ConversationCacheLease lease, CancellationToken ct)
    {
        // This returns at once when the request fits the budget derived from total and free
        // capacity, so nothing is deleted.
        if (bytes <= AdditionalBudget(_capacity().Total, _capacity().Free)) return;
        // Retained and live attachments are visited oldest first, by time and then by id, and the
        // budget is checked again before each one is evicted.
        foreach (var row in Rows("SELECT id,payload,kind FROM records WHERE ns=$0 AND kind IN ('retained_attachment','attachment') ORDER BY time,id", null, lease.Owner.Namespace))
        {
            if (bytes <= AdditionalBudget(_capacity().Total, _capacity().Free)) return;
            // The unseal label uses the row's own kind, because retained and live attachments are
            // sealed under different labels.
            var relative = await Unseal<string>((byte[])row[1], $"{lease.Owner.Namespace}:{(string)row[2]}:{(string)row[0]}", ct); Require(lease);
            // A retained record is pinned while a live attachment with the same id still exists.
            // In that case only the retained record is dropped, and the shared file stays.
            bool pinned = (string)row[2]=="retained_attachment" && Rows("SELECT id FROM records WHERE ns=$0 AND kind='attachment' AND id=$1", null, lease.Owner.Namespace, (string)row[0]).Count>0;
            var file = Path.Combine(_directory, relative); if (!pinned && File.Exists(file)) File.Delete(file);
            // These deletes run without a transaction. Each eviction therefore stays in effect
            // even if the later Admit or save fails.
            Execute("DELETE FROM records WHERE ns=$0 AND kind=$2 AND id=$1", null, lease.Owner.Namespace, (string)row[0], (string)row[2]);
        }
    }
    /// <summary>Atomically store one SDK window and its exact projected bodies.</summary>
    public Task SavePageAsync(ConversationCacheLease lease, string conversation, LockedActivityPage<LockedActivityItem> page, IReadOnlyList<JsonElement> contents,
        ConversationCacheWindow window, string purpose, CancellationToken ct, ConversationCacheJob? checkpoint = null, bool currentRead = false)
        => Run(() => SavePageCore(lease, conversation, page, contents, window, purpose, ct, checkpoint, currentRead), ct);
    /// <summary>Save one page and, for current reads, atomically advance its cursor and job.</summary>
    private async Task<bool> SavePageCore(ConversationCacheLease lease, string conversation, LockedActivityPage<LockedActivityItem> page, IReadOnlyList<JsonElement> contents,
        ConversationCacheWindow window, string purpose, CancellationToken ct, ConversationCacheJob? checkpoint, bool currentRead,
        CurrentCacheJob? currentJob = null, byte[]? currentCursor = null, string? cachedSourcePurpose = null)
    {
        // Current reads need a current lease, at most 20 items (100 when a current job is
        // advanced), no checkpoint, and a window minted under the lease's authority. Other reads
        // need a canonical generation.
        Require(lease); Open(); if (currentRead) { RequireCurrentLease(lease); if (page.Items.Count > (currentJob is null ? 20 : 100) || checkpoint is not null || window.CurrentAuthority != lease.CurrentAuthority) throw new ConversationCacheScopeException(); } else if (lease.CanonicalGeneration is null) throw new ConversationCacheScopeException();
        // The capacity estimate is 64 KiB plus four times the cursor, header and body bytes. For
        // example, two 500-byte headers, one 1000-byte body and no cursor give 65536 + 4000 + 4000
        // = 73536.
        long needed = 65536 + (currentCursor?.Length ?? 0) * 4L + page.Items.Sum(x => JsonSerializer.SerializeToUtf8Bytes(x, Json).Length * 4L) +
            contents.Sum(x => System.Text.Encoding.UTF8.GetByteCount(x.GetRawText()) * 4L);
        // Attachment eviction is only triggered for reader and current purposes. Other purposes go
        // straight to Admit.
        if (purpose=="reader" || purpose.StartsWith("reader:account:", StringComparison.Ordinal) || purpose.StartsWith("current:", StringComparison.Ordinal))
            await ReclaimAttachments(needed, lease, ct);
        Admit(needed);
        using var tx = _db!.BeginTransaction();
        // One negative-witness stamp is taken inside the transaction. It is reused for every
        // witness check and stamp below, so they all refer to the same authority state.
        var stamp = currentRead ? CurrentNegativeWitness(lease.Owner.Namespace, lease.CurrentAuthority, tx) : default((bool, string)?);
        // Adopting from a cached source purpose is only allowed when that source window and every
        // item on the page already carry a current witness.
        if (cachedSourcePurpose is not null && (!HasCurrentWitness(lease, "window", conversation + ":" + cachedSourcePurpose, tx, stamp) || page.Items.Any(item => !HasCurrentWitness(lease, "message", item.CommunicationId, tx, stamp))))
            throw new ConversationCacheScopeException();
        foreach (var item in page.Items)
        {
            var tombstone = Rows("SELECT revision FROM records WHERE ns=$0 AND kind='withdrawn' AND id=$1", tx, lease.Owner.Namespace, item.CommunicationId).FirstOrDefault();
            // A withdrawn marker at or above the header revision rejects a current read. A lower
            // marker is deleted so the newer header can be stored. Non-current reads skip any
            // withdrawn id. For example, marker "5" and header "6": a current read stores the
            // header, a non-current read skips it.
            if (tombstone is not null) { if (currentRead && Decimal((string)tombstone[0], item.Revision) >= 0) throw new ConversationCacheScopeException(); if (!currentRead) continue; Execute("DELETE FROM records WHERE ns=$0 AND kind='withdrawn' AND id=$1", tx, lease.Owner.Namespace, item.CommunicationId); }
            var floor = Rows("SELECT revision FROM records WHERE ns=$0 AND kind='revision_floor' AND id=$1", tx, lease.Owner.Namespace, item.CommunicationId).FirstOrDefault();
            // A header below its revision floor is dropped from canonical pages and rejects a
            // current read.
            if (floor is not null && Decimal(item.Revision, (string)floor[0]) < 0) { if (currentRead) throw new ConversationCacheScopeException(); continue; }
            // A per-item snapshot revision, when present, overrides the page-wide one.
            string snapshotRevision = page.ItemSnapshots?.GetValueOrDefault(item.CommunicationId) ?? page.SnapshotRevision;
            var durable = Rows("SELECT revision,snapshot FROM records WHERE ns=$0 AND kind='message' AND id=$1", tx, lease.Owner.Namespace, item.CommunicationId).FirstOrDefault();
            if (currentRead && durable is not null && Decimal(item.Revision, (string)durable[0]) < 0) throw new ConversationCacheScopeException();
            // The header is written when there is no stored copy, when it is newer, or when it has
            // the same revision and is either a current read or not from an older snapshot. Its
            // OccurredAt ticks become the row time that range reads and eviction order by.
            if (durable is null || Decimal(item.Revision, (string)durable[0]) > 0 || Decimal(item.Revision, (string)durable[0]) == 0 && (currentRead || Decimal(snapshotRevision, (string)durable[1]) >= 0)) await Write("message", item.CommunicationId, item, lease, tx, ct, item.Revision, snapshotRevision, item.OccurredAt.UtcTicks);
            // The current_read marker keeps the authority in the snapshot column and the
            // conversation as parent. It records which revision this authority last saw.
            if (currentRead) Execute("INSERT OR REPLACE INTO records(ns,kind,id,revision,snapshot,time,parent,payload) VALUES($0,'current_read',$1,$2,$3,0,$4,X'')",
                tx, lease.Owner.Namespace, item.CommunicationId, item.Revision, lease.CurrentAuthority, conversation);
            // When this page carries no body for the header's exact revision, any content proof
            // for that id:revision is dropped.
            if (currentRead && cachedSourcePurpose is null && _currentProofSchemaPresent && !contents.Any(content => content.GetProperty("communicationId").GetString()==item.CommunicationId && content.GetProperty("communicationRevision").GetString()==item.Revision))
                Execute("DELETE FROM current_read_proofs WHERE ns=$0 AND kind='content' AND id=$1", tx, lease.Owner.Namespace, item.CommunicationId + ":" + item.Revision);
            // A current window that could not include this header's body must
            // not retain an old body marker.
            if (currentRead && cachedSourcePurpose is null)
            {
                if (contents.Any(content => content.GetProperty("communicationId").GetString()==item.CommunicationId && content.GetProperty("communicationRevision").GetString()==item.Revision))
                    Execute("INSERT OR REPLACE INTO records(ns,kind,id,revision,snapshot,time,parent,payload) VALUES($0,'current_body',$1,$2,'',0,$3,X'')",
                        tx, lease.Owner.Namespace, lease.CurrentAuthority + ":" + item.CommunicationId, item.Revision, item.CommunicationId);
                else Execute("DELETE FROM records WHERE ns=$0 AND kind='current_body' AND id=$1", tx, lease.Owner.Namespace, lease.CurrentAuthority + ":" + item.CommunicationId);
            }
            // Membership is added even when the header write was skipped as not newer, so the
            // range still lists the message.
            Execute("INSERT OR IGNORE INTO members VALUES($0,$1,$2,$3)", tx, lease.Owner.Namespace, conversation, purpose + ":" + window.RangeId, item.CommunicationId);
        }
        foreach (var content in contents)
        {
            var id = content.GetProperty("communicationId").GetString()!; var rev = content.GetProperty("communicationRevision").GetString()!;
            // Every body must match a returned header by id and revision. Throwing here disposes
            // the uncommitted transaction, so nothing from this page is kept.
            if (!page.Items.Any(x => x.CommunicationId==id && x.Revision==rev)) throw new InvalidDataException("Cache body does not match returned headers.");
            string snapshotRevision = page.ItemSnapshots?.GetValueOrDefault(id) ?? page.SnapshotRevision;
            var durable = Rows("SELECT revision,snapshot FROM records WHERE ns=$0 AND kind='message' AND id=$1", tx, lease.Owner.Namespace, id).FirstOrDefault();
            // A body is stored only when the durable message is at exactly that revision, so
            // bodies for withdrawn or floored headers are silently left out. It is written with
            // the message id as parent, so Withdraw removes it.
            if (durable is not null && (string)durable[0]==rev && (currentRead || Decimal(snapshotRevision, (string)durable[1])>=0))
                await Write("content", id + ":" + rev, content, lease, tx, ct, rev, snapshotRevision, 0, id);
        }
        // The window replaces the one stored for this conversation and purpose. A checkpoint job
        // is only accepted for the same conversation and is written in the same transaction.
        await Write("window", conversation + ":" + purpose, window, lease, tx, ct); if (checkpoint is not null) { if (checkpoint.ConversationId != conversation) throw new InvalidDataException("Checkpoint belongs to another conversation."); await WriteJob(lease, checkpoint, tx, ct); }
        if (currentRead) {
            // Witnesses are stamped only after every row is written, and are covered by the same
            // commit.
            StampCurrentWitness(lease, "window", conversation + ":" + purpose, tx, stamp);
            foreach (var item in page.Items) StampCurrentWitness(lease, "message", item.CommunicationId, tx, stamp);
            foreach (var content in contents) StampCurrentWitness(lease, "content", content.GetProperty("communicationId").GetString()+":"+content.GetProperty("communicationRevision").GetString(), tx, stamp);
        }
        // The current job and its cursor advance together with the page. Cancellation and the
        // lease are checked last, so a late cancel or a lost lease discards every write.
        if (currentJob is not null) await WriteCurrentJobCore(lease, currentJob, tx, currentCursor, ct); ct.ThrowIfCancellationRequested(); Require(lease); tx.Commit(); return true;
    }
    /// <summary>Publish one owner-generated current frame without contact metadata.</summary>
    public Task SaveCurrentPrefetchAsync(ConversationCacheLease lease, LockedActivityConversation conversation, LockedCacheMessagePage page, ConversationCacheWindow window,
        CurrentCacheJob job, CancellationToken ct, bool head = false) => Run(async () =>
    {
        // A prefetch may only come from the account's current purpose or from its prefetch and
        // prefetch-head purposes, all derived from CatalogKey.
        Require(lease); RequireCurrentLease(lease); var key = CatalogKey(conversation.ScopeAccountId); var source = new[] { CurrentPurpose(conversation.ScopeAccountId), "prefetch:" + key, "prefetch-head:" + key };
        // The job must describe this exact conversation, authority and snapshot, target the next
        // owner generation, be a normal read job, and hold at most 100 headers.
        if (job.PublicationGeneration != lease.Owner.Generation + 1 || job.CurrentAuthority != lease.CurrentAuthority || job.ActivityConversationProjectionId != conversation.ActivityConversationProjectionId || job.ContactConversationId != conversation.ContactConversationId || job.AccountId != conversation.ScopeAccountId || job.FullName != conversation.MemberFullName || job.MemberPublicId != PublicMemberId.FromFullName(conversation.MemberFullName) || job.TopicActionHash != (string.IsNullOrWhiteSpace(conversation.TopicActionHash) ? null : conversation.TopicActionHash) || job.Kind != "normal" || job.IsUnread != false || job.NextCursor != page.ContinuationCursor || job.ExpectedSnapshotRevision != page.SnapshotRevision || page.Items.Count > 100 || !source.Contains(job.SourcePurpose, StringComparer.Ordinal))
            throw new ConversationCacheScopeException();
        var ownerRow = Rows("SELECT payload FROM records WHERE ns=$0 AND kind='current_owner' AND id='row'", null, lease.Owner.Namespace).FirstOrDefault();
        // Unless this is a head frame, a stored owner control must list this authority, account
        // and conversation pair. When there is no owner row, the check is skipped.
        if (!head && ownerRow is not null) { var owner = await SplitCommit(await Unseal<SplitCommitControl>((byte[])ownerRow[0], lease.Owner.Namespace+":current_owner:row", ct)); if (!owner.Items.Any(x=>x.CurrentAuthority==lease.CurrentAuthority && x.AccountId==job.AccountId && x.ActivityConversationProjectionId==job.ActivityConversationProjectionId && x.ContactConversationId==job.ContactConversationId)) throw new ConversationCacheScopeException(); }
        // Only a single first page is accepted: its cursors collapse to the job's next cursor, its
        // snapshot does not move, and nothing newer or further persisted remains.
        if (page.OlderCursor != job.NextCursor || page.NextCursor != job.NextCursor || page.SnapshotRevision != job.ExpectedSnapshotRevision || page.FinalSnapshotRevision != job.ExpectedSnapshotRevision || page.PageIndex != 1 || page.HasMorePersisted || page.NewerCursor != null || !IsCanonicalCursor(page.NextCursor)) throw new ConversationCacheScopeException();
        // The page headers must equal the job headers in the same order, first by id and then by
        // the full header comparer.
        if (!page.Items.Select(x => x.CommunicationId).SequenceEqual(job.Headers.Select(x => x.CommunicationId), StringComparer.Ordinal) || !page.Items.SequenceEqual(job.Headers, CurrentCacheHeader.Comparer)) throw new ConversationCacheScopeException();
        // The cursor is encoded as UTF-16 bytes and combined with the job nonce, used twice, into
        // a handoff. Its SHA-256 hash becomes the job's verifier.
        byte[] cursor = System.Text.Encoding.Unicode.GetBytes(page.NextCursor!); byte[] nonce = CurrentCacheCodec.Bytes(job.Nonce); byte[] handoff = CurrentCacheCodec.Handoff(cursor, nonce, nonce);
        var next = job with { OlderCursor = page.OlderCursor, VerifierHash = System.Security.Cryptography.SHA256.HashData(handoff) };
        // There are no bodies and the source purpose is cachedSourcePurpose, so every header needs
        // an existing current witness and body markers are left untouched.
        return await SavePageCore(lease, conversation.ContactConversationId, page, [], window, next.TargetPurpose, ct, null, true, next, cursor, job.SourcePurpose);
    }, ct);

    /// <summary>
    /// Local cursors are the six-character prefix "disk1:" followed by base64 JSON of the boundary.
    /// That is why readers strip cursor[6..].
    /// </summary>
    private static string Cursor(LocalBoundary value)
        => "disk1:" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value, Json));
    internal string CurrentCursorPurpose(ConversationCacheLease lease, string conversation, string account, string cursor, string direction)
    {
        Require(lease); RequireCurrentLease(lease);
        // Cursors longer than 16384 characters are refused before base64 decoding.
        if (!IsLocalCursor(cursor) || cursor.Length>16384) throw new InvalidDataException("Current local cursor invalid.");
        var boundary = JsonSerializer.Deserialize<LocalBoundary>(Convert.FromBase64String(cursor[6..]), Json) ?? throw new InvalidDataException("Current local cursor absent.");
        var key = CatalogKey(account); string[] purposes = [CurrentPurpose(account), "prefetch:"+key, "prefetch-head:"+key];
        // The cursor must come from this namespace and conversation, point older or newer, and
        // name one of the account's current or prefetch purposes.
        if (boundary.Namespace != lease.Owner.Namespace || boundary.Conversation != conversation || boundary.Direction != direction || (direction != "older" && direction != "newer")
            || !purposes.Contains(boundary.Purpose, StringComparer.Ordinal)) throw new ConversationCacheScopeException();
        return boundary.Purpose;
    }
    internal Task<ConversationDiskPage?> ReadLatestCurrentHintAsync(ConversationCacheLease lease, string conversation, string purpose, CancellationToken ct)
        => Run(async () =>
        {
            // Without a current witness on the window, no hint is given, even if the window row
            // exists.
            Require(lease); RequireCurrentLease(lease); if (!HasCurrentWitness(lease, "window", conversation + ":" + purpose)) return null;
            var row = Rows("SELECT payload FROM records WHERE ns=$0 AND kind='window' AND id=$1", null, lease.Owner.Namespace, conversation + ":" + purpose).FirstOrDefault(); if (row is null) return null;
            var window = await Unseal<ConversationCacheWindow>((byte[])row[0], $"{lease.Owner.Namespace}:window:{conversation}:{purpose}", ct); Require(lease);
            if (window.CurrentAuthority != lease.CurrentAuthority) return null;
            // Clearing the anchor makes ReadRange start from the latest end, returning at most 20
            // items.
            return await ReadRange(lease, conversation, purpose, window with { Anchor = null, AnchorOffset = null }, 20, null, ct);
        }, ct);
    internal Task AdoptCurrentCachedPageAsync(ConversationCacheLease lease, LockedActivityConversation conversation, ConversationDiskPage page, string source, string direction, CancellationToken ct)
        => Run(async () =>
        {
            Require(lease); RequireCurrentLease(lease);
            var key = CatalogKey(conversation.ScopeAccountId);
            // Only pages from the account's current or prefetch purposes, with at most 20 items,
            // minted under this authority for this projection, can be adopted.
            if (!new[]{CurrentPurpose(conversation.ScopeAccountId),"prefetch:"+key,"prefetch-head:"+key}.Contains(source, StringComparer.Ordinal) || page.Page.Items.Count>20 || page.Window.CurrentAuthority!=lease.CurrentAuthority || page.Window.CurrentConversation?.ActivityConversationProjectionId!=conversation.ActivityConversationProjectionId) throw new ConversationCacheScopeException();
            var target = CurrentPurpose(conversation.ScopeAccountId);
            var row = Rows("SELECT payload FROM records WHERE ns=$0 AND kind='window' AND id=$1", null, lease.Owner.Namespace, conversation.ContactConversationId+":" + target).FirstOrDefault();
            ConversationCacheWindow? existing = null; if (row is not null) { existing = await Unseal<ConversationCacheWindow>((byte[])row[0], $"{lease.Owner.Namespace}:window:{conversation.ContactConversationId}:{target}", ct); Require(lease); }
            // Paging older or newer extends an existing current window, so both must share one
            // snapshot revision. A latest page may replace the window even when the snapshot
            // differs.
            if (direction is "older" or "newer" && existing is not null && existing.SnapshotRevision != page.Page.SnapshotRevision) throw new ConversationCacheScopeException();
            // Paging newer keeps the old older cursor, and otherwise the page's older cursor is
            // used, falling back to its next cursor. Paging older keeps the old newer cursor. A
            // latest page drops the anchor. The range id is reused, or a new 32-hex GUID is made.
            var next = new ConversationCacheWindow(
                direction=="newer"?existing?.OlderCursor:page.Page.OlderCursor ?? page.Page.NextCursor,
                direction=="older"?existing?.NewerCursor:page.Page.NewerCursor,
                page.Page.SnapshotRevision,
                direction=="latest"?null:existing?.Anchor,
                direction=="latest"?default(double?):existing?.AnchorOffset,
                existing?.RangeId ?? Guid.NewGuid().ToString("N"),
                lease.CurrentAuthority,
                conversation);
            // Passing the source as cachedSourcePurpose requires every adopted header to already
            // have a current witness.
            return await SavePageCore(lease, conversation.ContactConversationId, page.Page, [], next, target, ct, null, true, null, null, source);
        }, ct);

    /// <summary>Read a page of a stored window.</summary>
    public Task<ConversationDiskPage?> ReadPageAsync(ConversationCacheLease lease, string conversation, string purpose, int limit, CancellationToken ct)
        => Run(async () =>
        {
            // A limit outside 1..100 throws, while a missing or unwitnessed window returns null.
            Require(lease); Open(); if (limit is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(limit));
            var wr = Rows("SELECT payload FROM records WHERE ns=$0 AND kind='window' AND id=$1", null, lease.Owner.Namespace, conversation + ":" + purpose).FirstOrDefault();
            // A canonical lease reads any stored window. Other leases need a current witness on
            // it.
            if (wr is null || lease.CanonicalGeneration is null && !HasCurrentWitness(lease, "window", conversation + ":" + purpose)) return null;
            var window = await Unseal<ConversationCacheWindow>((byte[])wr[0], $"{lease.Owner.Namespace}:window:{conversation}:{purpose}", ct);
            // A lease bound to an authority sees nothing from windows minted under another
            // authority.
            Require(lease); if (lease.CurrentAuthority is not null && window.CurrentAuthority != lease.CurrentAuthority) return null;
            var page = await ReadRange(lease, conversation, purpose, window, limit, null, ct); Require(lease); return page;
        }, ct);

    /// <summary>Whether a cursor is an opaque local-capacity boundary.</summary>
    public static bool IsLocalCursor(string? cursor) => cursor?.StartsWith("disk1:", StringComparison.Ordinal) == true;
    /// <summary>Page from an opaque local cursor issued by this cache.</summary>
    public Task<ConversationDiskPage?> ReadCursorAsync(ConversationCacheLease lease, string conversation, string cursor, int limit, CancellationToken ct,
        string? expectedPurpose = null, string? adjacentPurpose = null)
        => Run(async () =>
        {
            Require(lease);
            // The prefix, length and limit are checked before the payload is decoded.
            if (!IsLocalCursor(cursor) || cursor.Length>16384 || limit is < 1 or > 100) throw new InvalidDataException("Invalid local history cursor.");
            var b = JsonSerializer.Deserialize<LocalBoundary>(Convert.FromBase64String(cursor[6..]), Json)!;
            // When a purpose is expected, the cursor may name it or the adjacent purpose.
            if (expectedPurpose is not null && b.Purpose != expectedPurpose && b.Purpose != adjacentPurpose) throw new ConversationCacheScopeException();
            if (b.Namespace != lease.Owner.Namespace || b.Conversation != conversation || b.Direction is not ("older" or "newer")) throw new ConversationCacheScopeException();
            var wr = System.Linq.Enumerable.FirstOrDefault(Rows("SELECT payload FROM records WHERE ns=$0 AND kind='window' AND id=$1", null, lease.Owner.Namespace, $"{conversation}:{b.Purpose}"));
            if (wr is null || lease.CanonicalGeneration is null && !HasCurrentWitness(lease, "window", $"{conversation}:{b.Purpose}")) return null;
            var window = await Unseal<ConversationCacheWindow>((byte[])wr[0], $"{lease.Owner.Namespace}:window:{conversation}:{b.Purpose}", ct);
            Require(lease);
            // Unlike ReadPageAsync, a range or authority mismatch throws instead of returning
            // null. The cursor then points into a range that no longer matches the stored window.
            if (window.RangeId != b.RangeId || lease.CurrentAuthority is not null && window.CurrentAuthority != lease.CurrentAuthority) throw new ConversationCacheScopeException();
            return await ReadRange(lease,conversation,b.Purpose,window,limit,b,ct);
        }, ct);

    /// <summary>Jump from one retained frame to its adjacent retained frame without allocating a local page cursor.</summary>
    public Task<ConversationDiskPage?> ReadAdjacentAsync(ConversationCacheLease lease, string conversation, string purpose, string anchor, string direction, int limit, CancellationToken ct)
        => Run(async () =>
        {
            // Only older or newer are accepted, because the jump is built as a boundary in that
            // direction.
            Require(lease); if (direction is not ("older" or "newer")) throw new InvalidDataException("Invalid adjacent direction.");
            var id=conversation+":"+purpose;
            var wr=Rows("SELECT payload FROM records WHERE ns=$0 AND kind='window' AND id=$1",null,lease.Owner.Namespace,id).FirstOrDefault();
            if(wr is null || lease.CanonicalGeneration is null && !HasCurrentWitness(lease, "window", id)) return null;
            var window=await Unseal<ConversationCacheWindow>((byte[])wr[0],$"{lease.Owner.Namespace}:window:{id}",ct);
            Require(lease); if (lease.CurrentAuthority is not null && window.CurrentAuthority != lease.CurrentAuthority) return null;
            // The anchor must be a stored message that is a member of this window's current range.
            // Its row time becomes the boundary position.
            var member=Rows("SELECT r.time FROM records r JOIN members m ON r.ns=m.ns AND r.id=m.message WHERE r.ns=$0 AND r.kind='message' AND r.id=$1 AND m.conversation=$2 AND m.range_id=$3",null,lease.Owner.Namespace,anchor,conversation,purpose+":"+window.RangeId).FirstOrDefault();
            if(member is null) return null;
            // The boundary is built in memory from the window and anchor, not decoded from a
            // cursor string.
            var page=await ReadRange(lease,conversation,purpose,window,limit,new LocalBoundary(lease.Owner.Namespace,conversation,purpose,window.RangeId,(long)member[0],anchor,direction),ct);
            // An empty jump returns null, so callers treat the adjacent frame as absent.
            return page.Page.Items.Count==0?null:page;
        },ct);
}
