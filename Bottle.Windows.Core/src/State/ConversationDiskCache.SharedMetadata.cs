/*
 * Validates and creates the shared-sync metadata schema in the SQLite cache, tracks per-owner
 * negative witnesses that decide whether cached items may be served, and stores shared-sync tokens
 * encrypted together with an identity string. InitializeSharedSchema runs once per instance. It
 * creates the shared tables, indexes and current-proof compatibility objects only when none of
 * them exist, and otherwise requires their stored SQL to match the expected definitions.
 * CurrentNegativeWitness reads the owner's negative page digest from shared_sync_state,
 * HasCurrentWitness compares it with the lease and any row in current_read_proofs, and
 * StampCurrentWitness writes or clears that row. SharedState and SharedProgress load one client's
 * shared_sync_state row, check that it belongs to the lease's owner, and decrypt its checkpoint,
 * continuation and ack tokens.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Bottle.Windows.Core.State;

public sealed partial class ConversationDiskCache
{
    public event Action<SharedSyncWithdrawalNotice>? SharedWithdrawalCommitted;
    /// <summary>
    /// Normalizes schema SQL for comparison by removing "IF NOT EXISTS", all whitespace and
    /// trailing semicolons, so "CREATE TABLE IF NOT EXISTS t (a)" and "CREATE TABLE t(a);" compare
    /// equal.
    /// </summary>
    static string SharedSqlShape(string sql) => Regex.Replace(
        sql.Replace("IF NOT EXISTS", "", StringComparison.Ordinal), @"\s+",
        "").TrimEnd(';');
    void InitializeSharedSchema(ConversationCacheLease lease)
    {
        // The flag is set only after a successful commit, so a failed attempt is retried on the
        // next call.
        if (_sharedSchemaReady) return;
        Open();
        using var tx = _db!.BeginTransaction();
        var expected = SharedTables.Concat(SharedIndexes).ToArray();
        var names = expected.Select(x => (object)x.Key).ToArray();
        var rows = Rows("SELECT type,name,sql FROM sqlite_master WHERE name IN($0,$1,$2,$3,$4,$5)", tx, names);
        // Creation happens only when none of the expected names exist. The DDL runs without "IF
        // NOT EXISTS", so a conflicting object makes it fail instead of being skipped, and the
        // rows are read again so the new objects are validated too.
        if (rows.Count == 0)
        {
            Admit(262144);
            foreach (var item in expected)
                Execute(item.Value.Replace("IF NOT EXISTS ", "", StringComparison.Ordinal), tx);
            rows = Rows("SELECT type,name,sql FROM sqlite_master WHERE name IN($0,$1,$2,$3,$4,$5)", tx, names);
        }
        // Finding some but not all of the objects is rejected rather than completed.
        if (rows.Count != expected.Length)
            throw new InvalidDataException("Partial shared metadata schema; repair is not startup work.");
        foreach (var (name, sql) in expected)
        {
            // Each expected name must appear exactly once, with the right type (table or index)
            // and a matching SQL shape.
            var found = rows.Where(x => (string)x[1] == name).ToArray();
            var type = SharedTables.ContainsKey(name) ? "table" : "index";
            if (found.Length != 1 || (string)found[0][0] != type || found[0][2] is not string currentSql ||
                SharedSqlShape(currentSql) != SharedSqlShape(sql))
                throw new InvalidDataException("Unsupported shared metadata schema.");
        }
        EnsureCurrentCompatibilityTables(tx);
        foreach (var table in SharedTables.Keys)
        {
            var columns = Rows("PRAGMA table_info(" + table + ")", tx).Count;
            if (columns is < 1 or > 32) throw new InvalidDataException(
                "Shared column layout bound.");
        }
        // The lease is checked just before commit; if this throws, the transaction is disposed
        // without committing and schema created under a lost lease is rolled back.
        Require(lease);
        tx.Commit();
        // EnsureCurrentCompatibilityTables already succeeded inside this transaction, so the
        // compatibility objects are known to be present.
        _currentProofSchemaPresent = true; _sharedSchemaReady = true;
    }
    /// <summary>
    /// Sets _currentProofSchemaPresent without throwing. It is true only when the row count equals
    /// the number of compatibility objects and each one matches its expected name, type and SQL
    /// after trailing semicolons and whitespace are trimmed.
    /// </summary>
    void ReadCurrentProofSchema()
    {
        var rows = Rows("SELECT name,type,sql FROM sqlite_master WHERE name IN ('current_read_proofs','current_sync_jobs','current_proof_record_insert','current_proof_record_update','current_proof_record_delete')", null);
        _currentProofSchemaPresent = rows.Count == CurrentCompatibilityObjects.Length &&
            CurrentCompatibilityObjects.All(expected => rows.Any(found =>
                (string)found[0] == expected.Name && (string)found[1] == expected.Type &&
                found[2] is string sql && sql.TrimEnd(';').Trim() == expected.Sql.TrimEnd(';').Trim()));
    }
    (bool Known, string? Digest) CurrentNegativeWitness(string owner, string fingerprint,
        SqliteTransaction? tx = null)
    {
        // Returns (Known, Digest). With no shared_sync_state table, the witness is known and has
        // no digest. It is unknown when the proof schema is missing, when the negative_page_sha256
        // column is missing, when there are more than 32 columns, or when the owner has more than
        // one row. No row gives a known null digest, and a single row gives its digest, which must
        // be 64 lowercase hex characters.
        if (Rows("SELECT name FROM sqlite_master WHERE type='table' AND " +
            "name='shared_sync_state'", tx).Count == 0) return (true, null);
        if (!_currentProofSchemaPresent) return (false, null);
        var columns = Rows("PRAGMA table_info(shared_sync_state)", tx);
        if (columns.Count > 32 || !columns.Any(x => (string)x[1] == "negative_page_sha256"))
            return (false, null);
        var rows = Rows("SELECT negative_page_sha256 FROM shared_sync_state WHERE " +
            "owner_ns=$0 AND owner_fingerprint=$1 LIMIT 2", tx, owner, fingerprint);
        if (rows.Count > 1) return (false, null);
        var digest = rows.Count == 0 ? null : S(rows[0][0]);
        if (digest is not null && !Regex.IsMatch(digest, @"^[a-f0-9]{64}$"))
            throw new InvalidDataException("Invalid local negative witness.");
        return (true, digest);
    }
    /// <summary>
    /// Decides whether a cached item of this kind and id may be served under the lease, and a lease
    /// with a canonical generation always passes. Otherwise the lease's local witness and the
    /// stored witness must both be known and equal. Without the proof schema, only a null digest
    /// passes. A stored proof row must name the lease's current authority and that digest. With no
    /// proof row, only non-"content" kinds pass, and only when the digest is null.
    /// </summary>
    bool HasCurrentWitness(ConversationCacheLease lease, string kind, string id,
        SqliteTransaction? tx = null, (bool Known, string? Digest)? validated = null)
    {
        if (lease.CanonicalGeneration is not null) return true;
        // The validated argument lets a caller reuse a witness already read in the same
        // transaction instead of querying again.
        var current = validated ?? CurrentNegativeWitness(lease.Owner.Namespace,
            lease.CurrentAuthority, tx!);
        if (!lease.LocalWitnessKnown || !current.Known ||
            current.Digest != lease.LocalNegativeWitness) return false;
        if (!_currentProofSchemaPresent) return current.Digest is null;
        var rows = Rows("SELECT owner_fingerprint,negative_page_sha256 FROM " +
            "current_read_proofs WHERE ns=$0 AND kind=$1 AND id=$2", tx,
            lease.Owner.Namespace, kind, id);
        if (rows.Count != 0) return rows.Count == 1 && S(rows[0][0]) ==
            lease.CurrentAuthority && S(rows[0][1]) == current.Digest;
        return kind != "content" && current.Digest is null;
    }
    /// <summary>
    /// Records the witness under which an item was written. If either side's witness is unknown,
    /// the proof row is removed, so later HasCurrentWitness calls fall back to the no-row rules. A
    /// known but differing digest throws ConversationCacheScopeException; otherwise the row is
    /// inserted or overwritten with the current authority and digest.
    /// </summary>
    void StampCurrentWitness(ConversationCacheLease lease, string kind, string id,
        SqliteTransaction tx, (bool Known, string? Digest)? validated = null)
    {
        Require(lease);
        RequireCurrentLease(lease);
        var current = validated ?? CurrentNegativeWitness(lease.Owner.Namespace,
            lease.CurrentAuthority, tx);
        if (!current.Known || !lease.LocalWitnessKnown)
        {
            if (_currentProofSchemaPresent)
                Execute("DELETE FROM current_read_proofs WHERE ns=$0 AND kind=$1 AND id=$2",
                    tx, lease.Owner.Namespace, kind, id);
            return;
        }
        if (current.Digest != lease.LocalNegativeWitness)
            throw new ConversationCacheScopeException();
        if (_currentProofSchemaPresent)
            Execute("INSERT INTO current_read_proofs(ns,kind,id,owner_fingerprint," +
                "negative_page_sha256) VALUES($0,$1,$2,$3,$4) ON CONFLICT(ns,kind,id) DO UPDATE " +
                "SET owner_fingerprint=excluded.owner_fingerprint," +
                "negative_page_sha256=excluded.negative_page_sha256", tx,
                lease.Owner.Namespace, kind, id, lease.CurrentAuthority,
                Db(current.Digest));
    }
    /// <summary>
    /// Applies the shared schema's all-or-none rule to the compatibility objects. They are created
    /// from CurrentCompatibilityObjects only when none exist, and each must then match by name,
    /// type and SQL with trailing semicolons and whitespace trimmed.
    /// </summary>
    void EnsureCurrentCompatibilityTables(SqliteTransaction tx)
    {
        const string where = " WHERE name IN ('current_read_proofs','current_sync_jobs'," +
            "'current_proof_record_insert','current_proof_record_update'," +
            "'current_proof_record_delete')";
        var rows = Rows("SELECT name,type,sql FROM sqlite_master" + where, tx);
        if (rows.Count == 0)
        {
            Admit(131072);
            foreach (var item in CurrentCompatibilityObjects) Execute(item.Sql, tx);
            rows = Rows("SELECT name,type,sql FROM sqlite_master" + where, tx);
        }
        if (rows.Count != CurrentCompatibilityObjects.Length)
            throw new InvalidDataException("Partial current compatibility metadata.");
        foreach (var expected in CurrentCompatibilityObjects)
        {
            var found = rows.SingleOrDefault(x => (string)x[0] == expected.Name);
            if (found is null || (string)found[1] != expected.Type ||
                ((string)found[2]).TrimEnd(';').Trim() != expected.Sql.TrimEnd(';').Trim())
                throw new InvalidDataException("Current compatibility definition differs.");
        }
    }
    /// <summary>
    /// Accepts 16 to 128 letters, digits, underscores or hyphens, and returns the value unchanged.
    /// </summary>
    static string SharedId(string value)
    {
        if (!Regex.IsMatch(value, @"^[A-Za-z0-9_-]{16,128}$", RegexOptions.CultureInvariant))
            throw new InvalidDataException("Invalid shared identifier.");
        return value;
    }
    /// <summary>
    /// Accepts only canonical unsigned decimals of 1 to 20 digits that fit in a ulong. "42" passes.
    /// "+42" and " 42" fail because NumberStyles.None forbids signs and spaces, and "042" fails
    /// because 42 round-trips to "42".
    /// </summary>
    static string SharedDecimal(string value)
    {
        if (value.Length is < 1 or > 20 || !ulong.TryParse(value,
            NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ||
            parsed.ToString(CultureInfo.InvariantCulture) != value)
            throw new InvalidDataException("Invalid shared decimal.");
        return value;
    }
    /// <summary>
    /// A token must be 43 to 2048 letters, digits, underscores or hyphens.
    /// </summary>
    static string SharedToken(string value)
    {
        if (!Regex.IsMatch(value, "^[A-Za-z0-9_-]{43,2048}$", RegexOptions.CultureInvariant))
            throw new InvalidDataException("Invalid shared token.");
        return value;
    }
    /// <summary>
    /// These helpers map null to DBNull for SQLite parameters and DBNull back to null for results.
    /// </summary>
    static object Db(string? value) => value is null ? DBNull.Value : value;
    static object Db(byte[]? value) => value is null ? DBNull.Value : value;
    static string? S(object value) => value is DBNull ? null : (string)value;
    /// <summary>
    /// Loads the shared_sync_state row for one client. Exactly one row must exist, and its owner
    /// namespace, authority fingerprint, user id and organization id must match the lease.
    /// SharedProgress reads fields from the returned row by their index in this query's column
    /// order.
    /// </summary>
    object?[] SharedState(ConversationCacheLease lease, string client,
        SqliteTransaction? tx = null)
    {
        Require(lease);
        RequireCurrentLease(lease);
        SharedId(client);
        var rows = Rows("SELECT owner_ns,owner_fingerprint,session_id,user_id,organization_id,authorization_revision,scope_id,representation_version,checkpoint_position,checkpoint_token,continuation_token,baseline_key,baseline_request_sha256,view_id,view_position,view_expires_at,ack_key,ack_position,ack_token,last_page_sha256,pending_unit_id,pending_unit_position,pending_next_part,negative_page_sha256 FROM shared_sync_state WHERE client_id=$0", tx, client);
        if (rows.Count != 1) throw new ConversationCacheScopeException();
        var row = rows[0];
        if ((string)row[0] != lease.Owner.Namespace || (string)row[1] != lease.CurrentAuthority ||
            (string)row[3] != lease.Owner.UserId || (string)row[4] != lease.Owner.OrganizationId)
            throw new ConversationCacheScopeException();
        return row;
    }
    /// <summary>
    /// Writes the identity and the token as two length-prefixed UTF-8 strings, encrypts them with
    /// _protector, and zeroes the plaintext buffer whether or not encryption succeeds.
    /// </summary>
    async Task<byte[]> ProtectSharedToken(string token, string identity, CancellationToken ct)
    {
        SharedToken(token);
        using var raw = new MemoryStream();
        using (var writer = new BinaryWriter(raw, Encoding.UTF8, true))
        { writer.Write(identity); writer.Write(token); }
        var bytes = raw.ToArray();
        try { return await _protector.ProtectAsync(bytes, ct); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    /// <summary>
    /// Reverses ProtectSharedToken, and DBNull means no token. A stored identity that differs from
    /// the expected one throws ConversationCacheScopeException, so a token encrypted for another
    /// owner, client or kind cannot be read back. Bytes left over after the token are rejected.
    /// </summary>
    async Task<string?> ReadSharedToken(object value, string identity, CancellationToken ct)
    {
        if (value is DBNull) return null;
        var bytes = await _protector.UnprotectAsync((byte[])value, ct);
        try
        {
            using var raw = new MemoryStream(bytes, false);
            using var reader = new BinaryReader(raw, Encoding.UTF8);
            if (reader.ReadString() != identity) throw new ConversationCacheScopeException();
            var token = SharedToken(reader.ReadString());
            if (raw.Position != raw.Length) throw new InvalidDataException(
                "Invalid protected token boundary.");
            return token;
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    /// <summary>
    /// For example, namespace "ns", authority "a", client "c" and kind "ack" give
    /// "ns:a:shared:c:ack".
    /// </summary>
    static string TokenIdentity(ConversationCacheLease lease, string client, string kind) =>
        lease.Owner.Namespace + ":" + lease.CurrentAuthority + ":shared:" + client + ":" + kind;
    /// <summary>
    /// Decrypts the checkpoint, continuation and ack tokens with identities bound to this lease and
    /// client, and checks the lease again after the awaits. The remaining fields are taken by their
    /// index in SharedState's query, such as 6 for scope_id and 5 for authorization_revision.
    /// </summary>
    async Task<SharedSyncProgress?> SharedProgress(ConversationCacheLease lease,
        string client, CancellationToken ct)
    {
        var row = SharedState(lease, client);
        var checkpoint = await ReadSharedToken(row[9], TokenIdentity(lease, client,
            "checkpoint"), ct);
        var continuation = await ReadSharedToken(row[10], TokenIdentity(lease, client,
            "continuation"), ct);
        var ack = await ReadSharedToken(row[18], TokenIdentity(lease, client,
            "ack"), ct);
        Require(lease);
        return new SharedSyncProgress(client, S(row[6]), S(row[7]), S(row[8]),
            checkpoint, continuation, S(row[11]), S(row[12]), S(row[16]), S(row[17]),
            ack, S(row[5]));
    }
}
