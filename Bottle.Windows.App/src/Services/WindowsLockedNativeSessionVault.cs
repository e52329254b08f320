/*
 * Keeps one locked native session's credentials in the Windows PasswordVault as JSON entries under
 * a single resource, each named by a generated family_ stage, while a LocalSettings value points
 * at the current stage. Writers stage a successor, move the pointer, then retire the predecessor,
 * each step under one static lock and each first checking that the pointer still matches the stage
 * the caller expected. Reads deserialize and validate the payload, and storage failures surface as
 * two IOException subclasses for read and write. Maintenance removes other stages of the same
 * session whose revision is not newer than the current one.
 */
namespace Bottle.Windows.App.Services;

using System.Runtime.InteropServices;
using System.Text.Json;
using Bottle.Windows.Core.Api;
using global::Windows.Security.Credentials;
using global::Windows.Storage;

public sealed class WindowsLockedNativeSessionVault
{
    private const string FamilyResource = "Bottle.LockedProductSession.Family.v1";
    private const string CurrentFamilyKey = "Bottle.LockedProductSession.CurrentFamily.v1";
    private const string LegacyAccessResource = "Bottle.LockedProductSession.Access.v1";
    private const string LegacyRefreshResource = "Bottle.LockedProductSession.Refresh.v1";
    private const string LegacyMetadataKey = "Bottle.LockedProductSession.Metadata.v1";
    /// <summary>
    /// Static, so every instance in the process shares one commit lock. C# locks are reentrant on
    /// the same thread, which lets StoreCurrentRead call the other locked methods while it holds
    /// this lock.
    /// </summary>
    private static readonly object FamilyCommit = new();
    private readonly PasswordVault _vault = new();
    /// <summary>
    /// Entry count seen by the first ReclaimObsoleteStages call on this instance. It stays null
    /// until then, and MaintenanceSupportText reports "unobserved" while it is null.
    /// </summary>
    private int? _firstStageCount;
    private int _lastStageCount;
    private int _retiredStageCount;

    public bool HasCurrentFamily
    {
        get
        {
            try
            {
                // True only when a string value is present. A missing key or a value of another
                // type gives false.
                return ApplicationData.Current.LocalSettings.Values[CurrentFamilyKey] is string;
            }
            catch (Exception error) when (ProtectedReadUnavailable(error))
            {
                // A failed settings read reports true. ReadRetainedCurrent then calls
                // ExactCurrentStage, which raises a read-unavailable exception instead of
                // returning null as if no session existed.
                return true;
            }
        }
    }

    internal string ExactCurrentStage()
    {
        try
        {
            // A missing pointer is a plain InvalidOperationException. Only storage failures become
            // WindowsLockedSessionReadUnavailableException.
            return ApplicationData.Current.LocalSettings.Values[CurrentFamilyKey] as string ??
                throw new InvalidOperationException("No accepted family stage.");
        }
        catch (Exception error) when (ProtectedReadUnavailable(error))
        {
            throw new WindowsLockedSessionReadUnavailableException(error);
        }
    }

    internal LockedNativeSessionCredentials? ReadRetainedCurrent()
    {
        return HasCurrentFamily ? ReadExactStage(ExactCurrentStage()) : null;
    }

    internal LockedNativeSessionCredentials? TryReadExactStage(string stage)
    {
        try { return ReadExactStage(stage); }
        catch (WindowsLockedSessionReadUnavailableException error) when (error.InnerException?.HResult == unchecked((int)0x80070490)) { return null; }
    }

    internal LockedNativeSessionCredentials ReadExactStage(string stage)
    {
        string payload;
        try { payload = Retrieve(FamilyResource, stage).Password; }
        catch (Exception error) when (ProtectedReadUnavailable(error)) { throw new WindowsLockedSessionReadUnavailableException(error); }
        // A JSON null payload deserializes to null and is rejected here. Deadlines are not
        // checked, so an expired stage is still returned.
        var value = JsonSerializer.Deserialize<LockedNativeSessionCredentials>(payload) ?? throw new InvalidOperationException("Retained family stage is invalid.");
        ValidateStored(value);
        return value;
    }

    internal void StageExactSuccessor(string expectedCurrent, string stage, LockedNativeSessionCredentials value)
    {
        // The new value is checked for current deadlines before the lock is taken. The pointer is
        // not touched, so the staged entry stays inactive until InstallExactSuccessor moves the
        // pointer to it.
        ValidateCurrent(value, DateTimeOffset.UtcNow);
        lock (FamilyCommit)
        {
            if (ExactCurrentStage() != expectedCurrent) throw new InvalidOperationException("Family changed before staging.");
            try { _vault.Add(new PasswordCredential(FamilyResource, stage, JsonSerializer.Serialize(value))); }
            catch (Exception error) when (error is COMException or UnauthorizedAccessException or IOException) { throw new WindowsLockedSessionWriteUnavailableException(error); }
        }
    }

    internal void InstallExactSuccessor(string original, string successor)
    {
        lock (FamilyCommit)
        {
            var current = ExactCurrentStage();
            // Returning when the pointer already names the successor makes a repeated install a
            // no-op rather than a "Family changed" failure.
            if (current == successor) return;
            if (current != original) throw new InvalidOperationException("Family changed before pointer commit.");
            // Re-reads the staged successor and requires unexpired deadlines before the pointer
            // may move to it.
            ValidateCurrent(ReadExactStage(successor), DateTimeOffset.UtcNow);
            try { ApplicationData.Current.LocalSettings.Values[CurrentFamilyKey] = successor; }
            catch (Exception error) when (error is COMException or UnauthorizedAccessException or IOException) { throw new WindowsLockedSessionWriteUnavailableException(error); }
            // Reads the pointer back after writing it and fails unless it now names the successor.
            if (ExactCurrentStage() != successor) throw new InvalidOperationException("Family pointer commit not proved.");
        }
    }

    internal void RetireExactPredecessor(string successor, string original)
    {
        lock (FamilyCommit)
        {
            // Removal is allowed only once the pointer has moved to the successor.
            if (ExactCurrentStage() != successor) throw new InvalidOperationException("Family changed before exact predecessor retirement.");
            try { _vault.Remove(Retrieve(FamilyResource, original)); }
            catch (Exception error) when (error.HResult == unchecked((int)0x80070490)) { return; }
            catch (Exception error) when (error is COMException or UnauthorizedAccessException or IOException) { throw new WindowsLockedSessionWriteUnavailableException(error); }
        }
    }

    /// <summary>
    /// Example: if the first maintenance pass sees 12 entries and removes 9, this reads "first=12;
    /// current=3; obsolete retired=9".
    /// </summary>
    internal string MaintenanceSupportText => _firstStageCount is int first
        ? $" Credential stages: first={first}; current={_lastStageCount}; obsolete retired={_retiredStageCount}."
        : " Credential stages: unobserved.";

    internal int ReclaimObsoleteStages(string expectedCurrent, IReadOnlySet<string> protectedStages)
    {
        lock (FamilyCommit)
        {
            if (ExactCurrentStage() != expectedCurrent) throw new InvalidOperationException("Family changed before maintenance.");
            // The current stage's revision must parse as an invariant-culture ulong, or
            // maintenance throws before anything is removed.
            var current = ReadExactStage(expectedCurrent); var revision = ulong.Parse(current.Session.SessionRevision, System.Globalization.CultureInfo.InvariantCulture);
            IReadOnlyList<PasswordCredential> credentials;
            try { credentials = _vault.FindAllByResource(FamilyResource).ToArray(); }
            catch (Exception error) when (ProtectedReadUnavailable(error)) { throw new WindowsLockedSessionReadUnavailableException(error); }
            // The counts cover every entry under the family resource, including the current and
            // protected stages.
            _firstStageCount ??= credentials.Count;
            _lastStageCount = credentials.Count;
            var removed = 0;
            foreach (var item in credentials)
            {
                // At most 256 entries are removed per call. The rest wait for a later call.
                if (removed == 256) break;
                var stage = item.UserName;
                // A stage name is eligible only if it has 39 characters: "family_" (7) plus the 32
                // lowercase hex digits that Guid "N" formatting produces in StoreCore. The current
                // stage and protected stages are always kept.
                if (stage == expectedCurrent || protectedStages.Contains(stage) || stage.Length != 39 || !stage.StartsWith("family_", StringComparison.Ordinal) || stage[7..].Any(c => !(c is >= '0' and <= '9' or >= 'a' and <= 'f'))) continue;
                LockedNativeSessionCredentials value;
                try { value = ReadExactStage(stage); }
                catch (Exception error) when (error is JsonException or InvalidOperationException or Bottle.Windows.Core.Contracts.ContractViolationException) { continue; }
                // Only stages with the same session, user and organization are removed, and only
                // when their revision is not newer. Example: with a current revision of 5, stages
                // at 3 or 5 are removed, while a stage at 7 or an unparsable revision is kept.
                if (value.Session.SessionId != current.Session.SessionId || value.Session.User.UserId != current.Session.User.UserId || value.Session.ActiveOrganization?.OrganizationId != current.Session.ActiveOrganization?.OrganizationId || !ulong.TryParse(value.Session.SessionRevision, out var candidate) || candidate > revision) continue;
                // The pointer is checked again before each removal.
                if (ExactCurrentStage() != expectedCurrent) throw new InvalidOperationException("Family changed during maintenance.");
                try { _vault.Remove(item); }
                catch (Exception error) when (error is COMException or UnauthorizedAccessException or IOException) { throw new WindowsLockedSessionWriteUnavailableException(error); }
                removed++; _retiredStageCount++; _lastStageCount--;
            }
            // Returns the running count: entries seen minus those removed in this call.
            return _lastStageCount;
        }
    }

    internal void StoreCurrentRead(string expectedCurrent, LockedNativeSessionCredentials value, IReadOnlySet<string> protectedStages)
    {
        lock (FamilyCommit)
        {
            // Refused when the current stage is protected, for example while a successor is still
            // pending.
            if (ExactCurrentStage() != expectedCurrent || protectedStages.Contains(expectedCurrent)) throw new InvalidOperationException("Pending family cannot be replaced by a session read.");
            var current = ReadExactStage(expectedCurrent);
            // A session read may refresh metadata but may not change the owner or either token.
            if (current.Session.SessionId != value.Session.SessionId || current.Session.User.UserId != value.Session.User.UserId || current.Session.ActiveOrganization?.OrganizationId != value.Session.ActiveOrganization?.OrganizationId || current.AccessToken != value.AccessToken || current.RefreshToken != value.RefreshToken) throw new InvalidOperationException("Session read changed credential owner.");
            ReclaimObsoleteStages(expectedCurrent, protectedStages);
            // Identical serialized JSON means nothing changed, so no new stage is written.
            // Maintenance has already run by this point.
            if (JsonSerializer.Serialize(current) == JsonSerializer.Serialize(value)) return;
            StoreCore(value);
            // StoreCore moves the pointer to a fresh stage. The pointer's new value is read back
            // so that exact predecessor can be retired and the reclaim pass keyed to it.
            var successor = ExactCurrentStage(); RetireExactPredecessor(successor, expectedCurrent);
            ReclaimObsoleteStages(successor, protectedStages);
        }
    }

    /// <summary>
    /// Unlike StoreCurrentRead, this leaves the previous stage in the vault. A later
    /// ReclaimObsoleteStages can remove it if its revision is not newer.
    /// </summary>
    public void Store(LockedNativeSessionCredentials value) { lock (FamilyCommit) StoreCore(value); }
    private void StoreCore(LockedNativeSessionCredentials value)
    {
        ValidateCurrent(value, DateTimeOffset.UtcNow);
        // Each store gets a fresh, unique stage name, so it never overwrites an existing entry.
        var successor = "family_" + Guid.NewGuid().ToString("N");
        var credential = new PasswordCredential(FamilyResource, successor, JsonSerializer.Serialize(value));
        try
        {
            _vault.Add(credential);
            // The pointer is written only after the vault add succeeds, so it never names a stage
            // that was never added.
            ApplicationData.Current.LocalSettings.Values[CurrentFamilyKey] = successor;
            if (ExactCurrentStage() != successor) throw new IOException("Family pointer commit not proved.");
        }
        catch (Exception error) when (error is COMException or UnauthorizedAccessException or IOException)
        {
            throw new WindowsLockedSessionWriteUnavailableException(error);
        }
        // The legacy-named resources and metadata are cleared best-effort only after the new stage
        // is committed. RemoveAll swallows its own errors.
        RemoveAll(LegacyAccessResource); RemoveAll(LegacyRefreshResource);
        ApplicationData.Current.LocalSettings.Values.Remove(LegacyMetadataKey);
    }

    public LockedNativeSessionCredentials? Restore(DateTimeOffset now)
    {
        string payload;
        try
        {
            // A missing pointer means no session. This read takes no lock.
            if (ApplicationData.Current.LocalSettings.Values[CurrentFamilyKey] is not string stage) return null;
            payload = Retrieve(FamilyResource, stage).Password;
        }
        catch (Exception error) when (ProtectedReadUnavailable(error))
        {
            throw new WindowsLockedSessionReadUnavailableException(error);
        }
        try
        {
            var value = JsonSerializer.Deserialize<LockedNativeSessionCredentials>(payload) ?? throw new InvalidOperationException("Locked native session family is absent.");
            ValidateStored(value);
            // A deadline equal to now counts as expired. Expired data is reported as null but left
            // in place.
            return value.RefreshTokenExpiresAt <= now || value.Session.ExpiresAt <= now ? null : value;
        }
        catch (Exception error) when (error is JsonException or Bottle.Windows.Core.Contracts.ContractViolationException or InvalidOperationException)
        {
            // A malformed or invalid current payload wipes every stage and legacy entry before
            // null is returned.
            Purge();
            return null;
        }
    }

    public void Purge()
    {
        lock (FamilyCommit) PurgeCore();
    }

    private void PurgeCore()
    {
        RemoveAll(FamilyResource); RemoveAll(LegacyAccessResource); RemoveAll(LegacyRefreshResource);
        ApplicationData.Current.LocalSettings.Values.Remove(CurrentFamilyKey);
        ApplicationData.Current.LocalSettings.Values.Remove(LegacyMetadataKey);
    }

    private static bool ProtectedReadUnavailable(Exception error)
    {
        // Also matches the two wrapper exceptions, since they derive from IOException.
        return error is COMException or UnauthorizedAccessException or IOException || error.HResult == unchecked((int)0x80070490);
    }

    private PasswordCredential Retrieve(string resource, string userName)
    {
        var credential = _vault.Retrieve(resource, userName);
        // Fills in Password before the caller reads it.
        credential.RetrievePassword();
        return credential;
    }

    private void RemoveAll(string resource)
    {
        // ToArray takes a snapshot so removals do not disturb the enumeration. Every failure is
        // ignored, which makes this best-effort.
        try { foreach (var credential in _vault.FindAllByResource(resource).ToArray()) _vault.Remove(credential); }
        catch (Exception) { }
    }

    private void RemoveAllExcept(string resource, string retainedUserName)
    {
        try { foreach (var credential in _vault.FindAllByResource(resource).ToArray()) if (!StringComparer.Ordinal.Equals(credential.UserName, retainedUserName)) _vault.Remove(credential); }
        catch (Exception) { }
    }

    private static void ValidateCurrent(LockedNativeSessionCredentials value, DateTimeOffset now)
    {
        ValidateStored(value);
        // Stored validation plus both deadlines strictly after now. Writers use this check, while
        // Restore applies the deadlines itself and returns null instead of throwing.
        if (value.RefreshTokenExpiresAt <= now || value.Session.ExpiresAt <= now)
        {
            throw new InvalidOperationException("Native family deadline is not current.");
        }
    }

    private static void ValidateStored(LockedNativeSessionCredentials value)
    {
        if (value.Session is null || value.AccessToken is null || value.RefreshToken is null) throw new InvalidOperationException("Locked native session family is incomplete.");
        LockedNativeSessionService.ValidateLifetime(value.Session, value.RefreshTokenExpiresAt);
        // Requires the windows client platform, fixed token lengths and a non-blank ETag.
        if (value.Session.ClientPlatform != "windows" || value.AccessToken.Length != 64 || value.RefreshToken.Length != 86 || string.IsNullOrWhiteSpace(value.ETag)) throw new InvalidOperationException("Locked native session cannot be persisted.");
    }
}

/// <summary>
/// Derives from IOException, so callers that catch IOException also catch both wrappers. The
/// underlying failure is kept as InnerException.
/// </summary>
internal sealed class WindowsLockedSessionReadUnavailableException(Exception inner) : IOException("Protected sign-in is temporarily unavailable.", inner);
internal sealed class WindowsLockedSessionWriteUnavailableException(Exception inner) : IOException("Protected sign-in could not be saved temporarily.", inner);
