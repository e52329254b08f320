/*
 * Keeps an encrypted SQLite cache of conversation catalogs, message pages, withdrawal fences and
 * sync state for one owner namespace at a time. Most operations run through Run, which serializes
 * work on one semaphore and opens the database lazily. There are two kinds of lease.
 * AuthorizeAsync issues a canonical lease tied to a generation and purges other namespaces.
 * OpenCurrentAsync issues a current lease tied to an authority and the shared epoch counter. Write
 * seals each value under an identity string before storing it, and the retire and
 * withdrawal-recording operations bump the epoch after commit, so earlier current leases stop
 * passing Require.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Bottle.Windows.Core.Api;
using Microsoft.Data.Sqlite;

namespace Bottle.Windows.Core.State;

public sealed partial class ConversationDiskCache : IAsyncDisposable
{
    /// <summary>
    /// Schema text for per-session attempt rows. There is one row per owner namespace and session,
    /// operation_id may hold only two values, installed is 0 or 1, and no two rows may share a
    /// successor stage.
    /// </summary>
    private const string NativeAttemptDdl = """
CREATE TABLE native_session_attempts(
  owner_ns TEXT NOT NULL, session_id TEXT NOT NULL,
  operation_id TEXT NOT NULL CHECK(operation_id IN('session.contract.accept','session.refresh.native')),
  attempt_key TEXT NOT NULL, original_stage TEXT NOT NULL, original_etag TEXT NOT NULL,
  successor_stage TEXT NOT NULL, ack_key TEXT NOT NULL, installed INTEGER NOT NULL CHECK(installed IN(0,1)),
  PRIMARY KEY(owner_ns,session_id), UNIQUE(successor_stage))
""";

    /// <summary>
    /// Schema text for installation rows. Each owner key has one client id, client ids are unique,
    /// and registered is 0 or 1.
    /// </summary>
    private const string InstallationDdl = """
CREATE TABLE cache_installations(owner_key TEXT NOT NULL PRIMARY KEY,client_id TEXT NOT NULL UNIQUE,registered INTEGER NOT NULL CHECK(registered IN(0,1)))
""";

    private readonly string _directory;
    /// <summary>
    /// Encrypts and decrypts every stored payload; see Seal and Unseal.
    /// </summary>
    private readonly ICacheBlobProtector _protector;
    /// <summary>
    /// Returns the disk's total and free bytes for Admit. By default it reads the drive that holds
    /// the cache directory.
    /// </summary>
    private readonly Func<(long Total, long Free)> _capacity;
    /// <summary>
    /// Single-permit gate that Run uses to serialize operations. SemaphoreSlim is not reentrant, so
    /// an action running under Run must not await another Run-based method.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    private SqliteConnection? _db;
    /// <summary>
    /// Canonical lease from the last successful AuthorizeAsync. It is null during authorization, so
    /// canonical leases fail Require until commit.
    /// </summary>
    private ConversationCacheLease? _lease;
    /// <summary>
    /// Highest epoch issued to any lease. AuthorizeAsync pre-increments it, and OpenCurrentAsync
    /// merges it with _currentEpoch.
    /// </summary>
    private long _epoch;
    private ConversationCacheOwner? _currentOwner;
    private string? _currentAuthority;
    /// <summary>
    /// Epoch that current leases must match. It is read and written through Volatile and
    /// Interlocked because IsCurrentEpoch and the lease callbacks read it outside the gate.
    /// </summary>
    private long _currentEpoch;
    /// <summary>
    /// Liveness callback supplied by the current owner. When it is null, IsCurrentEpoch fails.
    /// </summary>
    private Func<bool>? _currentOwnerCheck;
    private bool _sharedSchemaReady;
    private bool _currentProofSchemaPresent;

    public ConversationDiskCache(string directory, ICacheBlobProtector protector,
        Func<(long Total, long Free)>? capacity = null)
    {
        _directory = directory;
        _protector = protector;
        // The default probe resolves the root of the full directory path, so a relative directory
        // is measured on the drive it resolves to.
        _capacity = capacity ?? (() =>
        {
            var d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!);
            return (d.TotalSize, d.AvailableFreeSpace);
        });
    }

    /// <summary>
    /// Returns how many more bytes may be used while a reserve of 15% of total, rounded up, stays
    /// free. BigInteger keeps total * 15 from overflowing. For example, total 1001 and free 400
    /// give (15015 + 99) / 100 = 151 as the reserve and a budget of 249. Free space below the
    /// reserve gives 0.
    /// </summary>
    public static long AdditionalBudget(long total, long free)
    {
        var reserve = (long)((new System.Numerics.BigInteger(total) * 15 + 99) / 100);
        return Math.Max(0, free - reserve);
    }

    /// <summary>
    /// Acquires the gate, runs the action on the thread pool and always releases the gate
    /// afterward. If ct is cancelled while waiting, WaitAsync throws before any permit is taken, so
    /// the finally block is not reached.
    /// </summary>
    private async Task<T> Run<T>(Func<Task<T>> action, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            return await Task.Run(action, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Idempotent. The connection is created only once and stays open for the cache's lifetime.
    /// </summary>
    private void Open()
    {
        if (_db is not null)
            return;
        Directory.CreateDirectory(_directory);
        // With pooling off, disposing the connection closes the file handle instead of parking it
        // in a pool.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(_directory, "messages.sqlite"),
            Pooling = false
        }.ToString());
        _db.Open();
        // WAL journaling with FULL sync makes each commit durable, and secure_delete overwrites
        // freed pages so removed payloads do not linger in the file.
        Execute("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA secure_delete=ON; PRAGMA foreign_keys=ON;");
        // records holds every sealed item, keyed by namespace, kind and id, so writing the same
        // key replaces the row. record_order supports newest-first listing by time within a kind.
        Execute("""
CREATE TABLE IF NOT EXISTS records(ns TEXT NOT NULL, kind TEXT NOT NULL,id TEXT NOT NULL,revision TEXT NOT NULL,snapshot TEXT NOT NULL,time INTEGER NOT NULL,parent TEXT NOT NULL,payload BLOB NOT NULL,PRIMARY KEY(ns,kind,id));
CREATE TABLE IF NOT EXISTS members(ns TEXT NOT NULL,conversation TEXT NOT NULL,range_id TEXT NOT NULL,message TEXT NOT NULL,PRIMARY KEY(ns,conversation,range_id,message));
CREATE INDEX IF NOT EXISTS record_order ON records(ns,kind,time DESC,id DESC);
CREATE TABLE IF NOT EXISTS jobs(ns TEXT NOT NULL,id TEXT NOT NULL,priority INTEGER NOT NULL,retry INTEGER NOT NULL,payload BLOB NOT NULL,PRIMARY KEY(ns,id));
""");
        ReadCurrentProofSchema();
    }

    /// <summary>
    /// Binds values positionally as $0, $1, and so on, so the SQL must name its parameters by their
    /// index in values.
    /// </summary>
    private SqliteCommand Command(string sql, SqliteTransaction? tx, params object?[] values)
    {
        var command = _db!.CreateCommand();
        command.CommandText = sql;
        command.Transaction = tx;
        for (var i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("$" + i, values[i]);
        return command;
    }

    private void Execute(string sql, SqliteTransaction? tx = null, params object?[] values)
    {
        using var command = Command(sql, tx, values);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Copies all rows into arrays and disposes the reader before returning, so callers can run
    /// further commands while walking the results.
    /// </summary>
    private List<object?[]> Rows(string sql, SqliteTransaction? tx = null, params object?[] values)
    {
        using var command = Command(sql, tx, values);
        using var reader = command.ExecuteReader();
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            var row = new object?[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }

        return rows;
    }

    public long CurrentInvalidationEpoch => Volatile.Read(ref _currentEpoch);
    /// <summary>
    /// True only for a current-mode lease (no canonical generation, authority set) whose owner,
    /// authority and epoch match the cache's current ones, and only when the owner callback returns
    /// true. An unset callback counts as false.
    /// </summary>
    public bool IsCurrentEpoch(ConversationCacheLease lease) =>
        lease.CanonicalGeneration is null && lease.CurrentAuthority is not null &&
        _currentOwner == lease.Owner && _currentAuthority == lease.CurrentAuthority &&
        Volatile.Read(ref _currentEpoch) == lease.Epoch && (_currentOwnerCheck?.Invoke() ?? false);

    /// <summary>
    /// Canonical leases must match the stored _lease in owner, epoch and generation. Current leases
    /// must pass IsCurrentEpoch. Both kinds then need the current owner to match when one is set,
    /// and neither callback may return false. A null IsCurrent passes because the null-conditional
    /// call yields null, not false.
    /// </summary>
    private void Require(ConversationCacheLease lease)
    {
        if ((lease.CanonicalGeneration is null
            ? !IsCurrentEpoch(lease)
            : _lease is null || _lease.Owner != lease.Owner ||
              _lease.Epoch != lease.Epoch || _lease.CanonicalGeneration != lease.CanonicalGeneration) ||
            (_currentOwner is not null && _currentOwner != lease.Owner) ||
            _currentOwnerCheck?.Invoke() == false || lease.IsCurrent?.Invoke() == false)
            throw new ConversationCacheScopeException();
    }

    /// <summary>
    /// Weaker check than Require: it tests owner identity and the liveness callbacks but not the
    /// epoch or generation. That lets AuthorizeAsync and Write use a lease that is not yet stored
    /// in _lease.
    /// </summary>
    private void RequireOwner(ConversationCacheLease lease)
    {
        if ((_currentOwner is not null && _currentOwner != lease.Owner) ||
            _currentOwnerCheck?.Invoke() == false || lease.IsCurrent?.Invoke() == false)
            throw new ConversationCacheScopeException();
    }

    private static string CatalogKey(string? account) => account is null ? "all" : "account:" + account;
    /// <summary>
    /// For example, id c1, no account and projection p give "catalog:all:c1:p". The same string
    /// keys withdrawn fences in every method that reads or writes them.
    /// </summary>
    private static string CatalogWithdrawal(string id, string? account, string projection) =>
        "catalog:" + CatalogKey(account) + ":" + id + ":" + projection;
    /// <summary>
    /// Gives "current:all" for no account or "current:account:a1" for account a1. It prefixes
    /// catalog ids and page purposes.
    /// </summary>
    private static string CurrentPurpose(string? account) => "current:" + CatalogKey(account);
    /// <summary>
    /// Rejects canonical leases and current leases that lack an authority or an IsCurrent callback.
    /// </summary>
    private static void RequireCurrentLease(ConversationCacheLease lease)
    {
        if (lease.CanonicalGeneration is not null || lease.CurrentAuthority is null || lease.IsCurrent is null)
            throw new ConversationCacheScopeException();
    }

    public Task<ConversationCacheLease> OpenCurrentAsync(
        ConversationCacheOwner owner, string authority, Func<bool> currentOwner,
        CancellationToken ct, Func<bool>? currentOperation = null) =>
        Run(() =>
        {
            // A new owner or authority bumps the epoch, which invalidates every lease handed out
            // before this call. Another open by the same owner and authority keeps them current.
            Open(); var changed = _currentOwner != owner || !StringComparer.Ordinal.Equals(_currentAuthority, authority);
            _currentAuthority = authority; _currentOwner = owner; _currentOwnerCheck = currentOwner;
            // The epoch is merged with _epoch so it never falls below one issued by
            // AuthorizeAsync. For example, with _epoch 5, _currentEpoch 2 and a changed owner, the
            // increment gives 3, the max keeps 5, and 5 is written back as the current epoch.
            _epoch = Math.Max(_epoch, changed ? Interlocked.Increment(ref _currentEpoch) : Volatile.Read(ref _currentEpoch)); Volatile.Write(ref _currentEpoch, _epoch);
            // The lease stays live only while the current epoch equals _epoch, the owner is the
            // same object, the authority matches and both callbacks agree. A missing
            // currentOperation counts as agreement.
            var lease = new ConversationCacheLease(owner, null, _epoch, null, null, authority,
                ownerCurrent: () => Volatile.Read(ref _currentEpoch) == _epoch && ReferenceEquals(_currentOwner, owner)
                    && authority == _currentAuthority && currentOwner() && currentOperation?.Invoke() != false);
            return Task.FromResult(lease);
        }, ct);
    public Task SaveCurrentCatalogAsync(
        ConversationCacheLease lease, CurrentConversationCatalog page, CancellationToken ct) => Run(async () =>
    {
        Require(lease);
        RequireCurrentLease(lease);
        // All rows commit together. Disposing an uncommitted SqliteTransaction rolls it back, so
        // any throw leaves the catalog unchanged.
        var tx = _db!.BeginTransaction();
        try
        {
            foreach (var row in page.Conversations)
            {
                var purpose = CurrentPurpose(row.ScopeAccountId);
                // A row whose revision is at or below a recorded withdrawal fence is not stored,
                // and its cached entry is withdrawn instead.
                if (CatalogRefused(lease, row, tx))
                {
                    await Withdraw(purpose + ":" + row.ContactConversationId, lease, tx, ct);
                    continue;
                }
                // The record id joins purpose, contact id and projection id with a NUL separator,
                // for example "current:all:c1\0p". Time holds the last activity, which
                // record_order sorts by, and parent holds the projection id.
                await Write("catalog", purpose + ":" + row.ContactConversationId + "\0" +
                    row.ActivityConversationProjectionId, new CacheCatalogEnvelope(page.OwnerNamespace,
                    page.SnapshotOrCanonicalGeneration, page.Scope, row), lease, tx, ct,
                    row.Revision, page.SnapshotOrCanonicalGeneration, row.LastActivityAtUnixMs, row.ActivityConversationProjectionId);
            }
            if (page.UnscopedSyncBlocked is not null)
                await Write("current_sync", "unscoped", page.UnscopedSyncBlocked,
                    lease, tx, ct, snapshot: page.SnapshotOrCanonicalGeneration);
            if (page.RequestedSyncBlocked is not null)
                await Write("current_sync", "requested:" + page.RequestedSyncBlocked.ResourceId, page.RequestedSyncBlocked,
                    lease, tx, ct, revision: page.RequestedSyncBlocked.BoundaryRevision, snapshot: page.SnapshotOrCanonicalGeneration);
            // Re-checks the lease after the awaits inside the loop, so a lease that lapsed
            // mid-save cannot commit.
            Require(lease); ct.ThrowIfCancellationRequested(); tx.Commit();
            return true;
        }
        finally { tx?.Dispose(); }
    }, ct);

    public Task<CurrentConversationCatalog?> ReadCurrentCatalogAsync(
        ConversationCacheLease lease, string? account, CancellationToken ct) => Run(async () =>
    {
        Require(lease); RequireCurrentLease(lease);
        // Walks blocked-sync records other than "unscoped", newest first. The first one that
        // passes every filter decides the result.
        foreach (var row in Rows("SELECT payload,id FROM records WHERE ns=$0 AND kind='current_sync' AND id<>'unscoped' ORDER BY time DESC",
            null, lease.Owner.Namespace))
        {
            // The identity must match ns:current_sync:id, so a blob copied under another id fails
            // to unseal.
            var sync = await Unseal<BlockedSyncState>((byte[])row[0]!,
                lease.Owner.Namespace + ":current_sync:" + (string)row[1]!, ct);
            if (sync.ResourceType != "activity_conversation" || sync.SyncScope is not "discovery" and not "scoped")
                continue;
            // A resource is served from disk only if an active sync-owner marker exists for it and
            // no wildcard fence "catalog:all:<id>:*" withdraws it.
            var activeSync = Rows("SELECT 1 FROM records WHERE ns=$0 AND kind='current_catalog_sync_owner' AND id=$1",
                null, lease.Owner.Namespace, "active:" + sync.ResourceId);
            if (activeSync.Count == 0
                || Rows("SELECT 1 FROM records WHERE ns=$0 AND kind='withdrawn' AND id=$1", null, lease.Owner.Namespace, "catalog:all:" + sync.ResourceId + ":*").Count != 0)
                continue;
            // A pending requested-sync block for the same resource means the cached catalog is not
            // usable yet.
            if ((await ReadRecord<BlockedSyncState>("current_sync", "requested:" + sync.ResourceId, lease, ct, "current_sync:requested")) is not null)
                continue;
            // Catalog rows are linked to the sync resource through parent, which
            // SaveCurrentCatalogAsync sets to the projection id.
            var rows = Rows("SELECT payload,id FROM records WHERE ns=$0 AND kind='catalog' AND parent=$1 AND time<$2", null,
                lease.Owner.Namespace, sync.ResourceId, row[0] is long epoch ? epoch : byte.MaxValue);
            var conversations = new List<LockedActivityConversation>();
            foreach (var item in rows)
            {
                var envelope = await Unseal<CacheCatalogEnvelope>((byte[])item[0]!,
                    lease.Owner.Namespace + ":catalog:" + (string)item[1]!, ct);
                // Any envelope from another namespace, another snapshot than the sync record's id,
                // or an unknown scope makes the whole read fail rather than be skipped.
                if (envelope.OwnerNamespace != lease.Owner.Namespace ||
                    envelope.SnapshotOrCanonicalGeneration != (string)row[1]! ||
                    envelope.Scope is not "discovery" and not "scoped")
                    throw new ConversationCacheScopeException();
                if (envelope.Scope != sync.SyncScope)
                    continue;
                bool Same(string? a, string? b) => a is null ? b is null : StringComparer.Ordinal.Equals(a, b);
                // The lease is re-checked on every item because each Unseal awaits the protector,
                // and ownership or the epoch may change meanwhile.
                Require(lease); RequireCurrentLease(lease); RequireOwner(lease);
                if (!ReferenceEquals(_currentOwner, lease.Owner)
                    || _currentOwnerCheck?.Invoke() != true
                    || Volatile.Read(ref _currentEpoch) != lease.Epoch
                    || lease.CurrentAuthority != _currentAuthority || !lease.OwnerCurrent())
                    throw new ConversationCacheScopeException();
                // When an account is requested, rows scoped to a different account are skipped and
                // unscoped rows are kept.
                if (account is not null && envelope.Row.ScopeAccountId is not null &&
                    envelope.Row.ScopeAccountId != account)
                    continue;
                // Two rows with the same contact and projection pair mean the stored catalog is
                // inconsistent, so the read fails.
                if (conversations.Exists(x =>
                    Same(x.ContactConversationId, envelope.Row.ContactConversationId) &&
                    Same(x.ActivityConversationProjectionId, envelope.Row.ActivityConversationProjectionId)))
                    throw new ConversationCacheScopeException();
                // Unscoped rows are stamped with the requested account before boundary validation.
                conversations.Add(CurrentAtApiBoundary.Validate(
                    account is not null && envelope.Row.ScopeAccountId is null
                        ? envelope.Row with { ScopeAccountId = account }
                        : envelope.Row));
            }
            // Only a page of fewer than 20 rows is returned. A full page yields null, because a
            // page of that size cannot be shown complete from the cache.
            if (conversations.Count < 20)
            {
                var page = new CurrentConversationCatalog((string)row[1]!, (string)row[1]!, sync.SyncScope,
                    conversations.ToArray(), null, null, sync, true);
                Require(lease); RequireCurrentLease(lease); RequireOwner(lease);
                // Every row is unsealed and checked again after the page is built, so the result
                // reflects state that was still current when it is returned.
                foreach (var item in rows)
                {
                    var envelope = await Unseal<CacheCatalogEnvelope>((byte[])item[0]!,
                        lease.Owner.Namespace + ":catalog:" + (string)item[1]!, ct);
                    if (!ReferenceEquals(_currentOwner, lease.Owner) || _currentOwnerCheck?.Invoke() != true ||
                        Volatile.Read(ref _currentEpoch) != lease.Epoch || lease.CurrentAuthority != _currentAuthority ||
                        !lease.OwnerCurrent() || envelope.OwnerNamespace != lease.Owner.Namespace ||
                        envelope.SnapshotOrCanonicalGeneration != (string)row[1]! || envelope.Scope != sync.SyncScope ||
                        (account is not null && envelope.Row.ScopeAccountId is not null && envelope.Row.ScopeAccountId != account))
                        throw new ConversationCacheScopeException();
                }
                return page with { Conversations = conversations };
            }
            return null;
        }
        return null;
    }, ct);
    /// <summary>
    /// Throws if anything presented has since been withdrawn or superseded on disk, and otherwise
    /// completes without changes.
    /// </summary>
    public Task ValidateCurrentPresentationAsync(
        ConversationCacheLease lease, IReadOnlyList<LockedActivityConversation> conversations,
        IReadOnlyList<LockedActivityItem> messages, CancellationToken ct) => Run(async () =>
    {
        Require(lease); RequireCurrentLease(lease);
        // More than 21 conversations or 20 messages is refused. ToDictionary also throws on
        // duplicate keys, so repeated ids fail here.
        if (conversations.Count > 21 || messages.Count > 20) throw new ConversationCacheScopeException();
        var conversationByScope = conversations.ToDictionary(
            x => CatalogWithdrawal(x.ContactConversationId, x.ScopeAccountId, x.ActivityConversationProjectionId),
            StringComparer.Ordinal);
        var messageById = messages.ToDictionary(x => x.CommunicationId, StringComparer.Ordinal);
        // Conversation keys are fence strings and message keys are communication ids, so each
        // returned row matches at most the entry it was fetched for.
        var ids = conversationByScope.Keys.Concat(messageById.Keys).Distinct(StringComparer.Ordinal).ToArray();
        if (ids.Length != 0)
        {
            var parameters = (object?[])new object[] { lease.Owner.Namespace }.Concat(ids.Cast<object?>()).ToArray();
            // $0 is the namespace, so the id placeholders start at $1. Three ids give "$1,$2,$3".
            var names = string.Join(",", Enumerable.Range(1, ids.Length).Select(i => "$" + i));
            var rows = Rows("SELECT kind,id,revision FROM records WHERE ns=$0 AND kind IN ('withdrawn','revision_floor','message') AND id IN (" + names + ")", null, parameters);
            foreach (var row in rows)
            {
                var kind = (string)row[0]!; var id = (string)row[1]!; var revision = (string)row[2]!;
                conversationByScope.TryGetValue(id, out var conversation);
                messageById.TryGetValue(id, out var message);
                // A withdrawal at or above the presented revision refuses either kind of item. A
                // revision floor or cached message strictly newer than a presented message also
                // refuses it. For example, floor 9 against message revision 8 throws, while floor
                // 8 does not.
                if (kind == "withdrawn" && conversation is not null && Decimal(revision, conversation.Revision) >= 0 ||
                    (kind == "withdrawn" && message is not null && Decimal(revision, message.Revision) >= 0) ||
                    (kind != "withdrawn" && message is not null && Decimal(revision, message.Revision) > 0))
                    throw new ConversationCacheScopeException();
            }
        }
        Require(lease); ct.ThrowIfCancellationRequested(); await Task.CompletedTask;
        return true;
    }, ct);
    /// <summary>
    /// True only when a current_read record for the id carries the active authority as its snapshot
    /// and a non-empty parent. It is false whenever no authority has been opened.
    /// </summary>
    private async Task<bool> HasCurrentProof(string id, ConversationCacheLease lease,
        SqliteTransaction tx, CancellationToken ct)
    {
        if (_currentAuthority is null) return false;
        var row = Rows("SELECT snapshot,parent FROM records WHERE ns=$0 AND kind='current_read' AND id=$1",
            tx, lease.Owner.Namespace, id).FirstOrDefault();
        RequireOwner(lease); await Task.CompletedTask;
        return row is not null && (string?)row[0] == _currentAuthority && !string.IsNullOrEmpty((string?)row[1]);
    }

    /// <summary>
    /// Refused when the row's fence revision is at or above the row's revision. For example, fence
    /// 7 refuses revision 7 but allows revision 8.
    /// </summary>
    private bool CatalogRefused(ConversationCacheLease lease, LockedActivityConversation row, SqliteTransaction tx) =>
        Rows("SELECT revision FROM records WHERE ns=$0 AND kind='withdrawn' AND id=$1", tx,
            lease.Owner.Namespace, CatalogWithdrawal(row.ContactConversationId,
            row.ScopeAccountId, row.ActivityConversationProjectionId)).FirstOrDefault() is { } fence &&
        Decimal((string)fence[0]!, row.Revision) >= 0;
    public async Task SaveCurrentPageAsync(
        ConversationCacheLease lease, LockedActivityConversation conversation,
        LockedCacheMessagePage page, string? anchor, string direction, CancellationToken ct)
    {
        RequireCurrentLease(lease);
        // A page must have a known direction, at most 20 items and unique ids, and all items must
        // belong to this conversation. When the conversation is account-scoped, every item must
        // also belong to that account.
        if (direction is not "older" and not "newer" and not "latest" and not "refresh" ||
            page.Page.Items.Count > 20 || page.Page.Items.Select(x => x.CommunicationId).Distinct(StringComparer.Ordinal).Count()
                != page.Page.Items.Count ||
            page.Page.Items.Any(x => x.ContactConversationId != conversation.ContactConversationId ||
                conversation.ScopeAccountId is not null && x.CommunicationAccountId != conversation.ScopeAccountId))
            throw new ConversationCacheScopeException();
        ConversationCacheWindow? original = null;
        // Older and newer pages extend an existing window, so that window must exist with the same
        // projection and snapshot revision.
        if (direction is "older" or "newer")
        {
            original = (await ReadCurrentPageAsync(lease, conversation.ContactConversationId,
                conversation.ScopeAccountId, ct))?.Window;
            if (original is null || original.CurrentConversation?.ActivityConversationProjectionId !=
                conversation.ActivityConversationProjectionId || original.SnapshotRevision != page.Page.SnapshotRevision)
                throw new ConversationCacheScopeException();
        }
        // Newer keeps the window's older cursor and takes the page's newer cursor. Older takes the
        // page's older cursor (or its next cursor) and keeps the window's newer cursor. Latest and
        // refresh take both cursors from the page.
        var continuation = direction == "newer" ? original!.OlderCursor
            : (page.Page.OlderCursor ?? page.Page.NextCursor);
        var newer = direction == "older" ? original!.NewerCursor : page.Page.NewerCursor;
        var snapshot = page.Page.SnapshotRevision;
        // The range id is reused when extending and is otherwise a new 32-hex-digit GUID. The
        // anchor offset comes only from the existing window.
        var window = new ConversationCacheWindow(continuation, newer, snapshot,
            anchor ?? original?.Anchor, original?.AnchorOffset, original?.RangeId ?? Guid.NewGuid().ToString("N"),
            lease.CurrentAuthority, conversation);
        await SavePageAsync(lease, conversation.ContactConversationId, page.Page, page.Contents, window,
            CurrentPurpose(conversation.ScopeAccountId), ct, currentRead: true);
    }

    /// <summary>
    /// Current-lease cursor read, fixed at 20 items under the account's current purpose.
    /// </summary>
    public Task<ConversationDiskPage?> ReadCurrentCursorAsync(
        ConversationCacheLease lease, string conversation, string? account, string cursor, CancellationToken ct)
    { RequireCurrentLease(lease); return ReadCursorAsync(lease, conversation, cursor, 20, ct, CurrentPurpose(account)); }
    /// <summary>
    /// Current-lease window read, fixed at 20 items under the account's current purpose.
    /// </summary>
    public Task<ConversationDiskPage?> ReadCurrentPageAsync(
        ConversationCacheLease lease, string conversation, string? account, CancellationToken ct)
    { RequireCurrentLease(lease); return ReadPageAsync(lease, conversation, CurrentPurpose(account), 20, ct); }
    public Task RetireCurrentMessageAsync(ConversationCacheLease lease, string id, CancellationToken ct) => Run(async () =>
    {
        Require(lease); RequireCurrentLease(lease);
        var tx = _db!.BeginTransaction();
        // The epoch is bumped only after commit. This invalidates every current lease, including
        // the caller's, so callers must reopen through OpenCurrentAsync.
        try { await Withdraw(id, lease, tx, ct); Require(lease); ct.ThrowIfCancellationRequested(); tx.Commit(); Interlocked.Increment(ref _currentEpoch); return true; }
        finally { tx?.Dispose(); }
    }, ct);

    public Task RetireCurrentConversationAsync(
        ConversationCacheLease lease, LockedActivityConversation conversation, CancellationToken ct) => Run(async () =>
    {
        Require(lease); RequireCurrentLease(lease);
        var tx = _db!.BeginTransaction();
        try
        {
            var fence = CatalogWithdrawal(conversation.ContactConversationId, conversation.ScopeAccountId,
                conversation.ActivityConversationProjectionId);
            // Overwrites the catalog entry with a null envelope, so its row stays present but
            // carries no conversation.
            await Write("catalog", CurrentPurpose(conversation.ScopeAccountId) + ":" + conversation.ContactConversationId +
                "\0" + conversation.ActivityConversationProjectionId, default(CacheCatalogEnvelope?), lease, tx, ct);
            // Messages are found by parent, which holds the contact conversation id.
            var rows = Rows("SELECT id FROM records WHERE ns=$0 AND kind='message' AND parent=$1", tx,
                lease.Owner.Namespace, conversation.ContactConversationId);
            foreach (var row in rows)
                await Withdraw((string)row[0]!, lease, tx, ct);
            // Records a fence at the conversation's revision, so CatalogRefused drops later saves
            // at or below that revision.
            await Write("withdrawn", fence, true, lease, tx, ct,
                conversation.Revision, "0", 0, conversation.ContactConversationId);
            Require(lease); ct.ThrowIfCancellationRequested(); tx.Commit();
            Interlocked.Increment(ref _currentEpoch);
            return true;
        }
        finally { tx?.Dispose(); }
    }, ct);
    /// <summary>
    /// Transactional wrapper that commits the withdrawals, then bumps the epoch so existing current
    /// leases lapse.
    /// </summary>
    public Task RecordWithdrawalsAsync(
        ConversationCacheLease lease, IReadOnlyList<ConversationCacheWithdrawal> withdrawals, CancellationToken ct) => Run(async () =>
    {
        Require(lease); RequireCurrentLease(lease);
        var tx = _db!.BeginTransaction();
        try
        {
            await RecordWithdrawalsCore(lease, withdrawals, tx, ct);
            Require(lease); ct.ThrowIfCancellationRequested(); tx.Commit();
            Interlocked.Increment(ref _currentEpoch);
            return true;
        }
        finally { tx?.Dispose(); }
    }, ct);

    private async Task RecordWithdrawalsCore(
        ConversationCacheLease lease, IReadOnlyList<ConversationCacheWithdrawal> withdrawals,
        SqliteTransaction tx, CancellationToken ct, bool retainAttachmentFiles = false,
        bool broadMessageFence = false)
    {
        Require(lease);
        RequireCurrentLease(lease);
        foreach (var withdrawal in withdrawals)
        {
            // Revisions must be positive integers. "0", "-3" or "abc" throw before anything is
            // written.
            if (!System.Numerics.BigInteger.TryParse(withdrawal.Revision, out var parsedWithdrawal) || parsedWithdrawal < 1)
                throw new ConversationCacheScopeException();
            if (withdrawal.ResourceType == "communication")
            {
                var existing = Rows("SELECT revision FROM records WHERE ns=$0 AND kind='message' AND id=$1", tx,
                    lease.Owner.Namespace, withdrawal.ResourceId).FirstOrDefault();
                // A message is withdrawn when no cached copy exists or the withdrawal revision is
                // at or above the cached one. A broad fence always withdraws it and records
                // deleted revision "0".
                if (broadMessageFence || existing is null || Decimal(withdrawal.Revision, (string)existing[0]!) >= 0)
                    await Withdraw(withdrawal.ResourceId, lease, tx, ct, deletedRevision: broadMessageFence ? "0" : withdrawal.Revision,
                        keepAttachmentFiles: retainAttachmentFiles);
            }
            else if (withdrawal.ResourceType == "activity_conversation")
            {
                if (string.IsNullOrWhiteSpace(withdrawal.ProjectionId)) throw new ConversationCacheScopeException();
                var fence = CatalogWithdrawal(withdrawal.ResourceId, withdrawal.AccountId, withdrawal.ProjectionId);
                var existing = Rows("SELECT revision FROM records WHERE ns=$0 AND kind='withdrawn' AND id=$1", tx,
                    lease.Owner.Namespace, fence).FirstOrDefault();
                // Conversation fences only move forward. They are written when none exists or the
                // new revision is strictly greater, and other resource types are ignored.
                if (existing is null || Decimal(withdrawal.Revision, (string)existing[0]!) > 0)
                    await Write("withdrawn", fence, true, lease, tx, ct, withdrawal.Revision, "0", 0, "");
            }
        }
        Require(lease); ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Throws when the disk probe is invalid or the bytes would exceed AdditionalBudget. For
    /// example, total 1000 and free 400 allow at most 250 bytes.
    /// </summary>
    private void Admit(long bytes)
    {
        var (total, free) = _capacity();
        if (total <= 0 || free < 0 || bytes > AdditionalBudget(total, free))
            throw new ConversationCacheCapacityException();
    }
    /// <summary>
    /// Compares revision strings as arbitrary-size integers, so "10" sorts above "9". Parse throws
    /// on non-numeric input.
    /// </summary>
    private static int Decimal(string a, string b) =>
        System.Numerics.BigInteger.Parse(a).CompareTo(System.Numerics.BigInteger.Parse(b));
    private async Task<byte[]> Seal<T>(T value, string identity, CancellationToken ct)
    {
        // Wrapping the value with its identity binds the ciphertext to one namespace, kind and id.
        // The plaintext buffer is zeroed even when protection fails.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new Envelope<T>(identity, value), Json);
        try { return await _protector.ProtectAsync(bytes, ct); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private async Task<T> Unseal<T>(byte[] bytes, string identity, CancellationToken ct)
    {
        var plain = await _protector.UnprotectAsync(bytes, ct);
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope<T>>(plain, Json)!;
            // A blob stored under a different identity is rejected, and the decrypted bytes are
            // zeroed in every case.
            if (envelope.Identity != identity) throw new ConversationCacheScopeException();
            return envelope.Value;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private const string CurrentJobSelect = "SELECT id,priority,retry,payload,current_authority,job_kind,conversation_id,scope_account_id,cursor_bytes,pages,completed,snapshot_revision,message_id,message_revision,attachment_id,sync_scope_id,representation_version FROM current_sync_jobs";

    public Task<ConversationCacheLease> AuthorizeAsync(
        ConversationCacheOwner owner, string generation, IReadOnlySet<string> communicationIds, CancellationToken ct,
        IReadOnlyDictionary<string, string>? revisions = null) => Run(async () =>
    {
        Open();
        // Clears the stored lease first, so canonical leases issued earlier fail Require during
        // and after a failed authorization.
        _lease = null;
        var nextLease = new ConversationCacheLease(owner, generation, ++_epoch);
        var tx = _db!.BeginTransaction();
        try
        {
            // Attachment files carry no namespace, so every attachment file is deleted when any
            // other namespace has records.
            if (Rows("SELECT ns FROM records WHERE ns<>$0 LIMIT 1", tx, owner.Namespace).Count != 0)
                foreach (var file in Directory.EnumerateFiles(_directory, "*.attachment*"))
                    File.Delete(file);
            Execute("DELETE FROM records WHERE ns<>$0", tx, owner.Namespace);
            Execute("DELETE FROM members WHERE ns<>$0", tx, owner.Namespace);
            Execute("DELETE FROM jobs WHERE ns<>$0", tx, owner.Namespace);
            // Cached messages outside the authorized set are withdrawn unless a current-authority
            // proof vouches for them.
            foreach (var row in Rows("SELECT id FROM records WHERE ns=$0 AND kind='message'", tx, owner.Namespace))
                if (!communicationIds.Contains((string)row[0]!) && !await HasCurrentProof((string)row[0]!, nextLease, tx, ct))
                    await Withdraw((string)row[0]!, nextLease, tx, ct);
            if (revisions is not null)
                foreach (var pair in revisions)
                    if (communicationIds.Contains(pair.Key))
                    {
                        var existing = Rows("SELECT revision,payload FROM records WHERE ns=$0 AND kind='message' AND id=$1", tx, owner.Namespace, pair.Key).FirstOrDefault();
                        // A cached copy older than the authorized revision is withdrawn with its
                        // files kept, and a repair job is queued for its conversation.
                        if (existing is not null && Decimal((string)existing[0]!, pair.Value) < 0)
                        {
                            // Read the persisted envelope with its typed boundary; never accept raw JSON.
                            var item = await Unseal<LockedActivityItem>((byte[])existing[1]!,
                                owner.Namespace + ":message:" + pair.Key, ct);
                            await Withdraw(pair.Key, nextLease, tx, ct, keepAttachmentFiles: true);
                            await WriteJob(nextLease, new ConversationCacheJob("repair:" + pair.Key,
                                item.ContactConversationId, null, 0, 0, pair.Key, false, 0, null), tx, ct);
                        }

                        var currentRead = Rows("SELECT revision FROM records WHERE ns=$0 AND kind='current_read' AND id=$1", tx, owner.Namespace, pair.Key).FirstOrDefault();
                        // A current_read proof at or below the new revision no longer vouches for
                        // the message, so it is removed.
                        if (currentRead is not null && Decimal(pair.Value, (string)currentRead[0]!) >= 0)
                            Execute("DELETE FROM records WHERE ns=$0 AND kind='current_read' AND id=$1", tx, owner.Namespace, pair.Key);
                        var floor = Rows("SELECT revision FROM records WHERE ns=$0 AND kind='revision_floor' AND id=$1", tx, owner.Namespace, pair.Key).FirstOrDefault();
                        // The floor only rises, as Write replaces the row. For example, floor 5
                        // with revision 7 becomes 7, and floor 9 with revision 7 stays 9.
                        if (floor is null || Decimal((string)floor[0]!, pair.Value) < 0)
                            await Write("revision_floor", pair.Key, pair.Value, nextLease, tx, ct, revision: pair.Value);
                    }
            // Authorized ids clear their own withdrawal records.
            foreach (var existing in Rows("SELECT id FROM records WHERE ns=$0 AND kind='withdrawn'", tx, owner.Namespace))
                if (communicationIds.Contains((string)existing[0]!))
                    Execute("DELETE FROM records WHERE ns=$0 AND kind='withdrawn' AND id=$1", tx, owner.Namespace, (string)existing[0]!);

            // Files named by surviving attachment records are kept, and every other attachment
            // file in the directory is deleted.
            var retainedFiles = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in Rows("SELECT id,payload FROM records WHERE ns=$0 AND kind='attachment'",
                tx, owner.Namespace))
                retainedFiles.Add(await Unseal<string>((byte[])row[1]!, owner.Namespace + ":attachment:" + (string)row[0]!, ct));
            foreach (var file in Directory.EnumerateFiles(_directory, "*.attachment*"))
                if (!retainedFiles.Contains(Path.GetFileName(file)))
                    File.Delete(file);

            // The new lease becomes the canonical lease only after the commit succeeds.
            RequireOwner(nextLease); ct.ThrowIfCancellationRequested(); tx.Commit(); _lease = nextLease; return nextLease;
        }
        finally { tx?.Dispose(); }
    }, ct);

    /// <summary>
    /// Checks the lease before and after sealing because sealing awaits the protector. Current
    /// leases also get the full epoch check. INSERT OR REPLACE overwrites any row with the same
    /// namespace, kind and id.
    /// </summary>
    private async Task Write<T>(
        string kind, string id, T value, ConversationCacheLease lease, SqliteTransaction tx, CancellationToken ct,
        string revision = "0", string snapshot = "0", long time = 0, string parent = "")
    {
        RequireOwner(lease);
        if (lease.CurrentAuthority is not null) Require(lease);
        var bytes = await Seal(value, lease.Owner.Namespace + ":" + kind + ":" + id, ct);
        RequireOwner(lease);
        if (lease.CurrentAuthority is not null) Require(lease);
        Execute("INSERT OR REPLACE INTO records VALUES($0,$1,$2,$3,$4,$5,$6,$7)", tx,
            lease.Owner.Namespace, kind, id, revision, snapshot, time, parent, bytes);
    }
}
