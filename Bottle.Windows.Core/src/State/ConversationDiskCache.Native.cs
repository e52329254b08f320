/*
 * Keeps at most one retained native-session attempt per owner namespace and session in the
 * native_session_attempts table, and moves it through a fixed lifecycle.
 * PrepareNativeSessionAttemptAsync inserts the attempt with installed=0,
 * MarkNativeSessionInstalledAsync sets installed=1 once the stored keys and stages match the
 * caller's attempt, and CompleteNativeSessionAttemptAsync deletes it only after that. Each entry
 * point runs inside Run and checks the lease with NativeAttemptSchema first, then calls
 * RequireNativeAttemptOwner again after its database work.
 * ReadNativeSessionAttemptForRecoveryAsync re-validates a retained row against the stage the
 * caller now observes. WithProtectedNativeSessionStagesAsync hands maintenance code the set of
 * stages that retained attempts still name.
 */
using System.Globalization;
using Bottle.Windows.Core.Api;
using Microsoft.Data.Sqlite;

namespace Bottle.Windows.Core.State;

public sealed partial class ConversationDiskCache
{
    /// <summary>
    /// Returns the retained attempt for the lease's session, or null when none is stored. If the
    /// session differs from lease.SessionId, ConversationCacheScopeException is thrown before any
    /// query runs. The read uses no transaction, and the owner and cancellation checks run after
    /// the query, so a lease lost during the read still fails the call.
    /// </summary>
    public Task<NativeSessionAttempt?> ReadNativeSessionAttemptAsync(NativeSessionAttemptOwner lease,
        string session, CancellationToken ct) => Run(() =>
        {
            NativeAttemptSchema(lease);
            if (session != lease.SessionId) throw new ConversationCacheScopeException();
            LockedSessionAdmissionService.Key(session);
            var row = Rows("SELECT operation_id,attempt_key,original_stage,original_etag," +
                "successor_stage,ack_key,installed FROM native_session_attempts WHERE " +
                "owner_ns=$0 AND session_id=$1", null, lease.Namespace, session)
                .SingleOrDefault();
            RequireNativeAttemptOwner(lease);
            ct.ThrowIfCancellationRequested();
            // The installed column is stored as an integer and any nonzero value maps to true, so
            // the 1 written by MarkNativeSessionInstalledAsync reads back as installed.
            return Task.FromResult(row is null ? null : new NativeSessionAttempt(
                (string)row[0], (string)row[1], (string)row[2], (string)row[3],
                (string)row[4], (string)row[5],
                Convert.ToInt64(row[6], CultureInfo.InvariantCulture) != 0));
        }, ct);

    /// <summary>
    /// Builds the set of original and successor stages across all retained attempts, for every
    /// owner, and runs maintain with that set inside one open transaction. The callback's result is
    /// returned only after the owner and cancellation checks pass again and the transaction
    /// commits.
    /// </summary>
    public Task<T> WithProtectedNativeSessionStagesAsync<T>(
        NativeSessionAttemptOwner owner,
        Func<IReadOnlySet<string>, T> maintain, CancellationToken ct) => Run(() =>
    {
        NativeAttemptSchema(owner);
        using var tx = _db!.BeginTransaction();
        // Asking for one row beyond the bound of 128 lets the next check detect an oversized
        // inventory without reading the whole table: 129 rows returned means at least 129 exist,
        // and the call fails.
        var rows = Rows("SELECT original_stage,successor_stage FROM " +
            "native_session_attempts LIMIT 129", tx);
        if (rows.Count > 128)
            throw new InvalidDataException(
                "Protected attempt inventory exceeds maintenance bound.");
        var protectedStages = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Both selected columns are stages, so every cell is validated and added. The ordinal
            // set collapses a stage named by two attempts into one entry.
            foreach (var cell in row.Cast<string>())
            {
                RequireNativeFamilyStage(cell);
                protectedStages.Add(cell);
            }
        }
        RequireNativeAttemptOwner(owner);
        ct.ThrowIfCancellationRequested();
        var result = maintain(protectedStages);
        RequireNativeAttemptOwner(owner);
        ct.ThrowIfCancellationRequested();
        tx.Commit();
        return Task.FromResult(result);
    }, ct);

    /// <summary>
    /// Adds checks on top of ReadNativeSessionAttemptAsync. The operation must be one of the two
    /// known names, and the keys and stages go through LockedSessionAdmissionService.Key. The
    /// original and successor stages must differ, and the stored ETag must have the shape that
    /// PrepareNativeSessionAttemptAsync accepts.
    /// </summary>
    public async Task<NativeSessionAttempt?> ReadNativeSessionAttemptForRecoveryAsync(
        NativeSessionAttemptOwner owner,
        string session, string currentStage, string currentETag, CancellationToken ct)
    {
        var row = await ReadNativeSessionAttemptAsync(owner, session, ct);
        if (row is null) return null;
        if (row.Operation is not ("session.contract.accept" or "session.refresh.native"))
            throw new InvalidDataException("Retained session operation is invalid.");
        LockedSessionAdmissionService.Key(row.Key);
        LockedSessionAdmissionService.Key(row.AckKey);
        RequireNativeFamilyStage(row.OriginalStage);
        RequireNativeFamilyStage(row.SuccessorStage);
        RequireNativeFamilyStage(currentStage);
        if (row.OriginalStage == row.SuccessorStage ||
            row.OriginalETag.Length is < 42 or > 122 ||
            !row.OriginalETag.StartsWith("\"session_", StringComparison.Ordinal) ||
            !row.OriginalETag.EndsWith('"'))
            throw new InvalidDataException("Retained session proof is invalid.");
        // Strips the 9-character prefix (a quote plus "session_") and the closing quote. A
        // 42-character ETag leaves a 32-character inner value, and a 122-character one leaves 112.
        LockedSessionAdmissionService.Key(row.OriginalETag[9..^1]);
        // The caller's stage must be the original or the successor. The original stage is accepted
        // only while the attempt is not installed and the ETag still equals the stored one. For
        // example, an installed attempt whose current stage is still the original fails, while the
        // successor stage passes whatever the installed flag or ETag.
        if (currentStage != row.OriginalStage && currentStage != row.SuccessorStage ||
            currentStage == row.OriginalStage &&
            (row.Installed || currentETag != row.OriginalETag))
            throw new ConversationCacheScopeException();
        ct.ThrowIfCancellationRequested();
        return row;
    }

    /// <summary>
    /// Accepts either a plain key or "family_attempt_" followed by a key, which is the form
    /// PrepareNativeSessionAttemptAsync builds for successor stages. Only the part after the prefix
    /// is passed to LockedSessionAdmissionService.Key.
    /// </summary>
    static void RequireNativeFamilyStage(string value)
    {
        if (value.StartsWith("family_attempt_", StringComparison.Ordinal))
        {
            var digest = value["family_attempt_".Length..];
            LockedSessionAdmissionService.Key(digest);
        }
        else LockedSessionAdmissionService.Key(value);
    }

    /// <summary>
    /// Creates and stores a new attempt for the session, failing if one is already retained for
    /// this owner namespace and session. The caller later passes the returned attempt to
    /// MarkNativeSessionInstalledAsync and CompleteNativeSessionAttemptAsync, which compare its
    /// keys against the stored row.
    /// </summary>
    public Task<NativeSessionAttempt> PrepareNativeSessionAttemptAsync(
        NativeSessionAttemptOwner lease,
        string session, string operation, string originalStage, string etag,
        string? retainedLegacyKey,
        CancellationToken ct) => Run(() =>
    {
        NativeAttemptSchema(lease);
        if (session != lease.SessionId) throw new ConversationCacheScopeException();
        LockedSessionAdmissionService.Key(session);
        RequireNativeFamilyStage(originalStage);
        // The ETag must be 42 to 122 characters long, start with a quote followed by "session_",
        // and end with a quote: the same shape the recovery read demands later.
        if (operation is not ("session.contract.accept" or "session.refresh.native") ||
            etag.Length is < 42 or > 122 || !etag.StartsWith("\"session_", StringComparison.Ordinal) ||
            !etag.EndsWith('"'))
            throw new InvalidDataException("Native attempt request invalid.");
        // A supplied legacy key is replaced by the result of LockedSessionAdmissionService.Key.
        // Without one, a fresh key is made from "windows_session_" plus a 32-digit hex GUID.
        var key = retainedLegacyKey is null
            ? "windows_session_" + Guid.NewGuid().ToString("N")
            : LockedSessionAdmissionService.Key(retainedLegacyKey);
        // The successor stage is derived from the key as "family_attempt_" plus the lowercase hex
        // SHA-256 of the key's ASCII bytes (64 hex digits), so one key always yields the same
        // successor stage. The ack key is a separate random GUID.
        var result = new NativeSessionAttempt(
            operation,
            key,
            originalStage,
            etag,
            "family_attempt_" + Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.ASCII.GetBytes(key))).ToLowerInvariant(),
            "windows_session_ack_" + Guid.NewGuid().ToString("N"), false);
        Admit(8192);
        using var tx = _db!.BeginTransaction();
        // The existence check and the insert share one transaction, so the one-attempt-per-session
        // rule is checked in the same transaction that writes the row.
        if (Rows("SELECT 1 FROM native_session_attempts WHERE owner_ns=$0 AND session_id=$1",
                tx, lease.Namespace, session).Count != 0)
            throw new InvalidOperationException("A native attempt is already retained.");
        Execute(
            "INSERT INTO native_session_attempts(owner_ns,session_id,operation_id," +
            "attempt_key,original_stage,original_etag,successor_stage,ack_key,installed) " +
            "VALUES($0,$1,$2,$3,$4,$5,$6,$7,0)", tx, lease.Namespace, session, operation,
            key, originalStage, etag, result.SuccessorStage, result.AckKey);
        RequireNativeAttemptOwner(lease);
        ct.ThrowIfCancellationRequested();
        tx.Commit();
        return Task.FromResult(result);
    }, ct);

    /// <summary>
    /// Sets installed=1 only when the stored attempt key, original stage, successor stage and ack
    /// key all equal the caller's attempt. Single throws when no row is retained.
    /// </summary>
    public Task MarkNativeSessionInstalledAsync(NativeSessionAttemptOwner lease,
        string session, NativeSessionAttempt attempt, CancellationToken ct) =>
        Run(() =>
        {
            NativeAttemptSchema(lease);
            if (session != lease.SessionId) throw new ConversationCacheScopeException();
            using var tx = _db!.BeginTransaction();
            var row = Rows("SELECT attempt_key,original_stage,successor_stage,ack_key " +
                "FROM native_session_attempts WHERE owner_ns=$0 AND session_id=$1", tx,
                lease.Namespace, session).Single();
            if ((string)row[0] != attempt.Key || (string)row[1] != attempt.OriginalStage ||
                (string)row[2] != attempt.SuccessorStage || (string)row[3] != attempt.AckKey)
                throw new ConversationCacheScopeException();
            Execute("UPDATE native_session_attempts SET installed=1 WHERE owner_ns=$0 AND " +
                "session_id=$1", tx, lease.Namespace, session);
            RequireNativeAttemptOwner(lease);
            ct.ThrowIfCancellationRequested();
            tx.Commit();
            return Task.FromResult(true);
        }, ct);

    /// <summary>
    /// Deletes the retained attempt only when it is installed and its attempt key and ack key match
    /// the caller's. A row still at installed=0 is rejected with ConversationCacheScopeException,
    /// so MarkNativeSessionInstalledAsync must be called first.
    /// </summary>
    public Task CompleteNativeSessionAttemptAsync(NativeSessionAttemptOwner lease,
        string session, NativeSessionAttempt attempt, CancellationToken ct) =>
        Run(() =>
        {
            NativeAttemptSchema(lease);
            if (session != lease.SessionId) throw new ConversationCacheScopeException();
            using var tx = _db!.BeginTransaction();
            var row = Rows("SELECT attempt_key,ack_key,installed FROM " +
                "native_session_attempts WHERE owner_ns=$0 AND session_id=$1", tx,
                lease.Namespace, session).Single();
            if ((string)row[0] != attempt.Key || (string)row[1] != attempt.AckKey ||
                Convert.ToInt64(row[2], CultureInfo.InvariantCulture) != 1)
                throw new ConversationCacheScopeException();
            Execute("DELETE FROM native_session_attempts WHERE owner_ns=$0 AND session_id=$1",
                tx, lease.Namespace, session);
            RequireNativeAttemptOwner(lease);
            ct.ThrowIfCancellationRequested();
            tx.Commit();
            return Task.FromResult(true);
        }, ct);
}
