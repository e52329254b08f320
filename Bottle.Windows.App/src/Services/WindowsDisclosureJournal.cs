/*
 * Runs one disclosure request under a process-wide lock and gives it an idempotency key that is
 * saved to a protected local file before the request is sent. The file maps each kind,
 * communication and revision binding to a key, and records the authority scope of the owner it
 * belongs to. The key is removed only after a Confirmed outcome or a 409 conflict, so any other
 * result, exception, epoch change or scope change leaves it for the next attempt with the same
 * binding. PurgeAsync deletes the file and its pending copy while holding the same lock.
 */
using Bottle.Windows.Core.Api;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Bottle.Windows.App.Services;

/// <summary>Stages one UUIDv4 disclosure identity before network and survives ambiguous outcomes.</summary>
public sealed class WindowsDisclosureJournal
{
    /// <summary>
    /// Serialized form of the file: the owner's scope string, and the key issued for each binding,
    /// compared by ordinal match.
    /// </summary>
    private sealed class Journal
    {
        public string Scope { get; set; } = "";
        public Dictionary<string, string> Keys { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Static, so every instance shares it, and only one read-modify-write of the single journal
    /// file runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static string JournalPath => Path.Combine(ApplicationData.Current.LocalFolder.Path, "locked-disclosures.v1.protected");

    public async Task<LockedDisclosureOutcome> ExecuteAsync(
        WindowsLockedProductApiRuntime runtime, LockedDisclosureKind kind, string communicationId, string revision,
        Func<string, Task<LockedDisclosureOutcome>> request, CancellationToken token)
    {
        // If the token cancels while waiting, the lock was never taken, and the finally that
        // releases it is not reached.
        await Gate.WaitAsync(token);
        try
        {
            RequireReady(runtime, token);
            var scope = AuthorityScope(runtime);
            // With no file on disk, the journal starts empty under the current scope.
            var journal = new Journal { Scope = scope };
            if (File.Exists(JournalPath))
            {
                var plain = await new WindowsUserCacheProtector().UnprotectAsync(await File.ReadAllBytesAsync(JournalPath, token),
                    token);
                try
                {
                    var retained = JsonSerializer.Deserialize<Journal>(plain) ??
                        throw new InvalidDataException("Disclosure retry state is invalid.");
                    // An exact scope match, or an equivalent owner, adopts the retained journal
                    // together with its stored Scope. Any other owner's file is left untouched and
                    // the call fails.
                    if (retained.Scope == scope || MatchesRetainedOwner(runtime, retained.Scope))
                    {
                        journal = retained;
                    }
                    else
                    {
                        throw new InvalidDataException("Disclosure retry state is preserved for another owner.");
                    }
                }
                finally { CryptographicOperations.ZeroMemory(plain); }
            }
            // A JSON array keeps the three parts distinct, so a comma or separator inside an id
            // cannot merge two bindings into the same key.
            var binding = JsonSerializer.Serialize(new[] { kind.ToString(), communicationId, revision });
            if (!journal.Keys.TryGetValue(binding, out var key))
            {
                // The prefix is followed by the 32 hex digits of a new Guid in "N" format.
                key = "windows_disclose_" + Guid.NewGuid().ToString("N");
                journal.Keys.Add(binding, key);
                // The key is saved before the request goes out, so if the outcome is lost, a retry
                // of the same binding sends the same key.
                await PersistAsync(journal, token);
            }

            // Readiness and scope are checked again because the file I/O above awaited and the
            // session may have changed in the meantime.
            RequireReady(runtime, token);
            if (scope != AuthorityScope(runtime))
            {
                throw new InvalidOperationException("Disclosure authority changed. Reopen the message.");
            }
            try
            {
                var admission = runtime.CaptureCurrentCommandEpoch();
                if (!runtime.IsCurrentCommandEpoch(admission))
                {
                    throw new IOException("Disclosure target needs current revalidation.");
                }
                // Any exception thrown by the request other than a 409 LockedOperationException
                // passes through with the key still stored.
                var outcome = await request(key);
                if (!runtime.IsCurrentCommandEpoch(admission))
                {
                    throw new IOException("Disclosure target changed; exact retry identity is preserved.");
                }
                RequireReady(runtime, token);
                if (scope != AuthorityScope(runtime))
                {
                    throw new InvalidOperationException("Disclosure authority changed; original retry is preserved.");
                }
                if (outcome is LockedDisclosureOutcome.Confirmed)
                {
                    // Only a confirmed disclosure retires its key; every other outcome is returned
                    // with the key kept.
                    journal.Keys.Remove(binding);
                    await PersistAsync(journal, token);
                }
                return outcome;
            }
            catch (LockedOperationException error) when (error.Status == System.Net.HttpStatusCode.Conflict)
            {
                // A conflict proves the original target is no longer viable.
                RequireReady(runtime, token);
                // If the scope has changed, the error becomes an IOException and the key stays;
                // otherwise the key is removed and the conflict is rethrown.
                if (scope != AuthorityScope(runtime))
                {
                    throw new IOException("Disclosure owner changed; original retry is preserved.");
                }
                journal.Keys.Remove(binding);
                await PersistAsync(journal, token);
                throw;
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Throws on cancellation, or while the runtime is not ready or has no current work scope.
    /// </summary>
    private static void RequireReady(WindowsLockedProductApiRuntime runtime, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!runtime.IsReady || runtime.CurrentWorkScope is null)
        {
            throw new InvalidOperationException("Waiting for secure synchronization.");
        }
    }

    private static string AuthorityScope(WindowsLockedProductApiRuntime runtime) =>
        LockedNativeSessionService.OwnedWorkScope(runtime.Context);

    /// <summary>
    /// Reads the retained scope as a seven-element JSON array. It compares elements 0 to 3 with the
    /// session, user, organization and authorization revision, and elements 5 and 6 with the sorted
    /// permissions and capabilities. Element 4 only has to be a string, so scopes that differ only
    /// there still match. A scope that is not JSON makes Parse throw.
    /// </summary>
    private static bool MatchesRetainedOwner(WindowsLockedProductApiRuntime runtime, string retained)
    {
        using var document = JsonDocument.Parse(retained);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() != 7)
        {
            return false;
        }
        var context = runtime.Context;
        return root[0].GetString() == context.SessionId &&
            root[1].GetString() == context.UserId &&
            root[2].GetString() == context.OrganizationId &&
            root[3].GetUInt64() == context.AuthorizationRevision &&
            root[4].ValueKind == JsonValueKind.String &&
            root[5].EnumerateArray().Select(item => item.GetString()).SequenceEqual(context.Permissions.Order()) &&
            root[6].EnumerateArray().Select(item => item.GetString()).SequenceEqual(context.Capabilities.Order());
    }

    /// <summary>
    /// Writes to a ".pending" file and then moves it over the journal, so the journal is only ever
    /// replaced by a complete file. A cancellation before the move leaves the old journal in place.
    /// </summary>
    private static async Task PersistAsync(Journal journal, CancellationToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(journal);
        try
        {
            var protectedBytes = await new WindowsUserCacheProtector().ProtectAsync(bytes, token);
            await File.WriteAllBytesAsync(JournalPath + ".pending", protectedBytes, token);
            token.ThrowIfCancellationRequested();
            File.Move(JournalPath + ".pending", JournalPath, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Takes no token and waits for any running ExecuteAsync to finish before it deletes anything.
    /// </summary>
    public static async Task PurgeAsync()
    {
        await Gate.WaitAsync();
        try { foreach (var path in new[] { JournalPath, JournalPath + ".pending" }) { if (File.Exists(path)) File.Delete(path); } }
        finally { Gate.Release(); }
    }
}
