/*
 * Manages the locked native session held in the vault: restoring it, accepting its contract,
 * selecting an organization, resuming interrupted accept or refresh attempts, and signing out.
 * Most public methods that change the session take one semaphore first, so only one of them
 * changes the vault at a time. An accept or refresh is first recorded as an attempt in the
 * protected disk cache. It is then carried through these steps: stage the successor in the vault,
 * install it, mark the attempt installed, acknowledge, complete, and retire the predecessor. Each
 * step is checked again when the attempt resumes, so an interrupted attempt can continue with the
 * same key.
 */
using System.Net.Http;
using System.Collections.Generic;
using System.Text.Json;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using Bottle.Windows.App.Services;

namespace Bottle.Windows.App.Services;

public sealed partial class WindowsLockedSessionBootstrap
{
    private HttpClient _http; private WindowsLockedNativeSessionVault _vault;
    /// <summary>
    /// Holds the last step label reached by CompleteAttempt; it keeps "attempt.complete" after a
    /// successful run and the failing step's label after an exception.
    /// </summary>
    internal string RecoverySupportStage { get; private set; } = "unobserved";
    internal string CredentialMaintenanceSupportText => _vault.MaintenanceSupportText;

    public WindowsLockedSessionBootstrap(HttpClient http, WindowsLockedNativeSessionVault vault)
    {
        _http = http;
        _vault = vault;
    }

    /// <summary>
    /// Stricter than SameFamily: besides session, user and organization, the authorization revision
    /// and the permission and capability sets must match. Both sides go through
    /// RequireProtectedOrganization at the current time.
    /// </summary>
    private static bool SameOwner(LockedNativeSessionCredentials a, LockedNativeSessionCredentials b) { var x = a.RequireProtectedOrganization(DateTimeOffset.UtcNow); var y = b.RequireProtectedOrganization(DateTimeOffset.UtcNow); return x.SessionId == y.SessionId && x.UserId == y.UserId && x.OrganizationId == y.OrganizationId && x.AuthorizationRevision == y.AuthorizationRevision && x.Permissions.SetEquals(y.Permissions) && x.Capabilities.SetEquals(y.Capabilities); }
    /// <summary>
    /// One permit, so session-changing public methods run one at a time; every WaitAsync is paired
    /// with a Release in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _sessionMutation = new(1, 1);
    /// <summary>
    /// Attempt records live under the app's local folder in "ConversationCache.v1", protected by
    /// WindowsUserCacheProtector.
    /// </summary>
    private readonly ConversationDiskCache _attemptStore = new(
        Path.Combine(global::Windows.Storage.ApplicationData.Current.LocalFolder.Path, "ConversationCache.v1"),
        new WindowsUserCacheProtector()
    );
    /// <summary>
    /// The lease key is the lowercase hex SHA-256 (64 characters) of JSON holding the base
    /// address's scheme, host and port, plus the session, user and organization ids; the
    /// organization is serialized as null when there is none. The lease's callback reports true
    /// only while the vault's retained current session is in the same family, and any read error
    /// counts as false.
    /// </summary>
    private Task<NativeSessionAttemptOwner> AttemptLease(LockedNativeSessionCredentials owner, CancellationToken ct) { var key=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { cache=_http.BaseAddress.GetLeftPart(UriPartial.Authority), session=owner.Session.SessionId, user=owner.Session.User.UserId, organization=owner.Session.ActiveOrganization?.OrganizationId }))).ToLowerInvariant(); ct.ThrowIfCancellationRequested(); return Task.FromResult(new NativeSessionAttemptOwner(key, owner.Session.SessionId, () => { try { var current=_vault.ReadRetainedCurrent(); return current is not null && SameFamily(owner, current); } catch { return false; } })); }
    /// <summary>
    /// Family means same session, user and active organization id. Two sessions with no active
    /// organization compare equal on that field.
    /// </summary>
    private static bool SameFamily(LockedNativeSessionCredentials a, LockedNativeSessionCredentials b) { return a.Session.SessionId==b.Session.SessionId && a.Session.User.UserId==b.Session.User.UserId && a.Session.ActiveOrganization?.OrganizationId==b.Session.ActiveOrganization?.OrganizationId; }
    /// <summary>
    /// SQLite and invalid-data failures from the protected-stage callback become
    /// WindowsLockedSessionReadUnavailableException. Other exceptions pass through unchanged.
    /// </summary>
    private async Task<T> MaintainProtectedStages<T>(LockedNativeSessionCredentials owner, Func<IReadOnlySet<string>, T> maintenance, CancellationToken ct) { try { var lease=await AttemptLease(owner, ct); return await _attemptStore.WithProtectedNativeSessionStagesAsync(lease, maintenance, ct); } catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidDataException) { throw new WindowsLockedSessionReadUnavailableException(ex); } }
    /// <summary>
    /// The vault's current stage is read before the callback runs, so the vault reclaims stages
    /// against that pointer and the set of stages the attempt store still protects.
    /// </summary>
    private async Task ReclaimObsoleteStages(LockedNativeSessionCredentials current, CancellationToken ct) { var stage=_vault.ExactCurrentStage(); await MaintainProtectedStages(current, protectedStages => _vault.ReclaimObsoleteStages(stage, protectedStages), ct); }
    /// <summary>
    /// The pointer must still be the attempt's original or successor, and the original must keep
    /// its family and ETag. If no successor is staged, the network call runs only when the attempt
    /// is not installed and the pointer is still the original, and it reuses attempt.Key. A new
    /// lease is taken after install because the successor may hash to a different key.
    /// Acknowledgement is sent only when the successor carries a session policy. Failure to retire
    /// the predecessor is ignored for COM, access and IO errors, since the successor is already
    /// installed.
    /// </summary>
    private async Task<LockedNativeSessionCredentials> CompleteAttempt(LockedNativeSessionCredentials current, NativeSessionAttempt attempt, CancellationToken ct) { RecoverySupportStage="credential.maintain"; await ReclaimObsoleteStages(current, ct); RecoverySupportStage="attempt.retained"; RetireImportedRefreshIntent(attempt, current.Session.SessionId); var stage=_vault.ExactCurrentStage(); if(stage!=attempt.OriginalStage&&stage!=attempt.SuccessorStage) throw new SessionGateException("Retained session attempt belongs to a retired pointer."); var original=_vault.ReadExactStage(attempt.OriginalStage); if(!SameFamily(current,original)||original.ETag!=attempt.OriginalETag) throw new SessionGateException("Retained session attempt changed owner or request."); var admission=new LockedSessionAdmissionService(new LockedOperationExecutor(_http)); var successor=_vault.TryReadExactStage(attempt.SuccessorStage); if(successor is null){ if(attempt.Installed||stage!=attempt.OriginalStage) throw new SessionGateException("Installed exact successor is unavailable."); RecoverySupportStage=attempt.Operation=="session.contract.accept"?"attempt.accept":"attempt.refresh"; successor=attempt.Operation=="session.contract.accept" ? await admission.AcceptAsync(original,attempt.Key,ct) : await new LockedNativeSessionService(new LockedProductJourneys(new LockedOperationExecutor(_http))).RefreshAsync(original,attempt.Key,ct); if(!SameFamily(original,successor)) throw new SessionGateException("Native successor changed the captured owner."); RecoverySupportStage="successor.stage"; _vault.StageExactSuccessor(attempt.OriginalStage,attempt.SuccessorStage,successor);} if(!SameFamily(original,successor)) throw new SessionGateException("Retained native successor changed owner."); RecoverySupportStage="successor.install"; _vault.InstallExactSuccessor(attempt.OriginalStage,attempt.SuccessorStage); var lease=await AttemptLease(successor,ct); RecoverySupportStage="successor.mark-installed"; await _attemptStore.MarkNativeSessionInstalledAsync(lease,successor.Session.SessionId,attempt,ct); if(successor.Session.SessionPolicy is not null){ RecoverySupportStage="attempt.acknowledge"; await admission.AcknowledgeAsync(successor,attempt.Operation,attempt.Key,attempt.AckKey,ct);} lease=await AttemptLease(successor,ct); RecoverySupportStage="attempt.complete"; await _attemptStore.CompleteNativeSessionAttemptAsync(lease,successor.Session.SessionId,attempt,ct); try{_vault.RetireExactPredecessor(attempt.SuccessorStage,attempt.OriginalStage);}catch(Exception old) when(old is System.Runtime.InteropServices.COMException or UnauthorizedAccessException or IOException){} return successor; }
    /// <summary>
    /// Shape of the JSON kept in local settings under RefreshIntentKey.
    /// </summary>
    private sealed record RefreshIntent(string SessionId, string ETag, string IdempotencyKey);
    private const string RefreshIntentKey = "Bottle.LockedProductSession.RefreshIntent.v1";
    /// <summary>
    /// With no stored intent this returns without doing anything. A stored intent must match a
    /// "session.refresh.native" attempt's session, original ETag and key, or it throws without
    /// removing anything. The removal is then read back, and an IOException is thrown if the value
    /// is still present.
    /// </summary>
    private static void RetireImportedRefreshIntent(NativeSessionAttempt attempt, string session) { if (global::Windows.Storage.ApplicationData.Current.LocalSettings.Values[RefreshIntentKey] is not string raw) return; var imported = JsonSerializer.Deserialize<RefreshIntent>(raw) ?? throw new InvalidOperationException("Retained refresh request malformed."); if (attempt.Operation!="session.refresh.native"||imported.SessionId!=session||imported.ETag!=attempt.OriginalETag||imported.IdempotencyKey!=attempt.Key) throw new InvalidOperationException("Retained refresh request differs; neither identity was replaced."); global::Windows.Storage.ApplicationData.Current.LocalSettings.Values.Remove(RefreshIntentKey); if (global::Windows.Storage.ApplicationData.Current.LocalSettings.Values[RefreshIntentKey] is not null) throw new IOException("Refresh request handover was not committed."); }
    /// <summary>
    /// Returns current unchanged when the store has no pending attempt for its session; otherwise
    /// that attempt is finished first.
    /// </summary>
    private async Task<LockedNativeSessionCredentials> ResumePending(LockedNativeSessionCredentials current, CancellationToken ct) { var lease=await AttemptLease(current,ct); var pending=await _attemptStore.ReadNativeSessionAttemptAsync(lease,current.Session.SessionId,ct); return pending is null?current:await CompleteAttempt(current,pending,ct); }
    /// <summary>
    /// The attempt is persisted with the current stage and ETag before CompleteAttempt makes any
    /// network call, so an interrupted run can be resumed from the store.
    /// </summary>
    private async Task<LockedNativeSessionCredentials> ExecuteAttempt(LockedNativeSessionCredentials current, string operation, string legacyKey, CancellationToken ct) { var lease=await AttemptLease(current,ct); var stage=_vault.ExactCurrentStage(); if(!SameFamily(current,_vault.ReadExactStage(stage))) throw new SessionGateException("Native family changed before preparation."); var attempt=await _attemptStore.PrepareNativeSessionAttemptAsync(lease,current.Session.SessionId,operation,stage,current.ETag,legacyKey,ct); return await CompleteAttempt(current,attempt,ct); }
    /// <summary>
    /// The captured credentials must still match the vault under SameOwner. Any pending attempt is
    /// finished first, and accept runs only if the result still lacks a session policy, with no
    /// legacy key.
    /// </summary>
    public async Task<LockedNativeSessionCredentials> EnsureSharedSessionAcceptedAsync(LockedNativeSessionCredentials captured, CancellationToken ct) { await _sessionMutation.WaitAsync(ct); try { var current=_vault.Restore(DateTimeOffset.UtcNow)??throw new SessionGateException("Accepted family unavailable."); if(!SameOwner(captured,current)) throw new SessionGateException("Accepted family changed."); current=await ResumePending(current,ct); if(current.Session.SessionPolicy is null) current=await ExecuteAttempt(current,"session.contract.accept",null,ct); return current; } finally { _sessionMutation.Release(); } }
    /// <summary>
    /// The runtime gets callbacks that reread the vault and run the shared accept for these
    /// credentials, rather than holding a fixed session.
    /// </summary>
    public WindowsLockedProductApiRuntime CreateRuntime(LockedNativeSessionCredentials credentials, DateTimeOffset now) => WindowsLockedProductApiRuntime.Create(_http, credentials, now, () => _vault.Restore(DateTimeOffset.UtcNow), ct => EnsureSharedSessionAcceptedAsync(credentials, ct));

    /// <summary>
    /// Runs without the semaphore. It returns null when nothing is stored or an organization must
    /// still be chosen; RequireProtectedOrganization is called only for its checks, and its result
    /// is discarded.
    /// </summary>
    public Task<LockedNativeSessionCredentials?> RestoreCachedAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var credentials = _vault.Restore(DateTimeOffset.UtcNow);
        if (credentials is null || credentials.RequiresOrganizationSelection)
            return Task.FromResult<LockedNativeSessionCredentials?>(null);
        credentials.RequireProtectedOrganization(DateTimeOffset.UtcNow);
        return Task.FromResult<LockedNativeSessionCredentials?>(credentials);
    }

    private async Task<LockedNativeSessionCredentials?> RecoverRetainedPendingOnlyAsync(LockedNativeSessionCredentials? expected, CancellationToken ct)
    {
        // Used when the vault yields no session, and returns null if there is no current family or
        // no pending attempt. If an uncertain renewal failure occurs, the vault and store are read
        // again. When every attempt field and the pointer are unchanged, the attempt stays intact
        // and RecoveryUnavailable is thrown so a later call can retry it. If anything differs, a
        // SessionGateException is thrown instead.
        if(!_vault.HasCurrentFamily)return null;var stage=_vault.ExactCurrentStage();var retained=_vault.ReadExactStage(stage);if(expected is not null&&!SameFamily(expected,retained))throw new SessionGateException("Retained session owner changed.");var lease=await AttemptLease(retained,ct);var pending=await _attemptStore.ReadNativeSessionAttemptForRecoveryAsync(lease,retained.Session.SessionId,stage,retained.ETag,ct);if(pending is null)return null;if(_vault.ExactCurrentStage()!=stage)throw new SessionGateException("Retained session pointer changed.");try{return await CompleteAttempt(retained,pending,ct);}catch(Exception ex) when(LockedNativeSessionCredentials.IsUncertainRenewalFailure(ex)){var actualStage=_vault.ExactCurrentStage();var actual=_vault.ReadExactStage(actualStage);if(!SameFamily(retained,actual))throw new SessionGateException("Receipt recovery owner changed.");var actualLease=await AttemptLease(actual,ct);var actualPending=await _attemptStore.ReadNativeSessionAttemptForRecoveryAsync(actualLease,actual.Session.SessionId,actualStage,actual.ETag,ct);if(actualPending is null||actualPending.Operation!=pending.Operation||actualPending.Key!=pending.Key||actualPending.OriginalStage!=pending.OriginalStage||actualPending.SuccessorStage!=pending.SuccessorStage||actualPending.OriginalETag!=pending.OriginalETag||actualPending.AckKey!=pending.AckKey||_vault.ExactCurrentStage()!=actualStage)throw new SessionGateException("Exact receipt recovery proof changed.");throw new WindowsLockedSessionAttemptRecoveryUnavailableException(ex);}
    }
    public async Task<LockedNativeSessionCredentials?> RestoreAsync(CancellationToken cancellationToken)
    {
        await _sessionMutation.WaitAsync(cancellationToken);
        // A vault restore is tried first, then recovery of a retained pending attempt; only a
        // non-null result goes on to ReauthorizeCoreAsync.
        try{var credentials=_vault.Restore(DateTimeOffset.UtcNow);if(credentials is null)credentials=await RecoverRetainedPendingOnlyAsync(null,cancellationToken);if(credentials is null)return null;return await ReauthorizeCoreAsync(credentials,cancellationToken);}finally{_sessionMutation.Release();}
    }

    /// <summary>
    /// Same as the reauthorization inside RestoreAsync, but for credentials the caller already
    /// holds, under the semaphore.
    /// </summary>
    public async Task<LockedNativeSessionCredentials> ReauthorizeAsync(
        LockedNativeSessionCredentials current,
        CancellationToken cancellationToken
    )
    {
        await _sessionMutation.WaitAsync(cancellationToken);
        try
        {
            return await ReauthorizeCoreAsync(current, cancellationToken);
        }
        finally
        {
            _sessionMutation.Release();
        }
    }

    public async Task<LockedNativeSessionCredentials> SelectOrganizationAsync(LockedNativeSessionCredentials current, string organizationId, CancellationToken cancellationToken)
    {
        await _sessionMutation.WaitAsync(cancellationToken);
        try{
        // Pending work is finished and stale stages are reclaimed before selection. Each selection
        // sends a fresh random idempotency key. After the selected session is stored, stages are
        // reclaimed against it and any retained refresh intent is dropped.
        var service=new LockedNativeSessionService(new LockedProductJourneys(new LockedOperationExecutor(_http))); current=await ResumePending(current,cancellationToken); await ReclaimObsoleteStages(current,cancellationToken); var selected=await service.SelectOrganizationAsync(current,organizationId,"windows_org_select_"+Guid.NewGuid().ToString("N"),cancellationToken); _vault.Store(selected); await ReclaimObsoleteStages(selected,cancellationToken); global::Windows.Storage.ApplicationData.Current.LocalSettings.Values.Remove(RefreshIntentKey); return selected;
        }finally{
        _sessionMutation.Release();
        }
    }

    /// <summary>
    /// Read-only listing, so it does not take the semaphore.
    /// </summary>
    public Task<LockedOrganizationPage> ListOrganizationsAsync(LockedNativeSessionCredentials current, string? cursor, CancellationToken cancellationToken) =>
        new LockedNativeSessionService(new LockedProductJourneys(new LockedOperationExecutor(_http))).ListOrganizationsAsync(current,cursor,cancellationToken);

    public async Task LogoutAsync(LockedNativeSessionCredentials current, CancellationToken cancellationToken)
    {
        var journeys = new LockedProductJourneys(new LockedOperationExecutor(_http));
        try
        {
            // The shared sync's accept rewrites the session and its ETag in the vault only, so
            // sign-out sends the session as the vault holds it when it has the same owner.
            if (_vault.Restore(DateTimeOffset.UtcNow) is { } stored && SameOwner(current, stored)) current = stored;
            // The server call happens outside the semaphore and uses a fresh random idempotency
            // key.
            using var logout = await journeys.SessionLogoutAsync(new Bottle.Windows.Core.Session.ProductBearer(current.AccessToken), current.ETag, "windows_logout_" + Guid.NewGuid().ToString("N"), cancellationToken);
            // Any reply other than an empty body is treated as a contract violation, but local
            // data is still purged below.
            if (logout.Kind != LockedResponseKind.Empty) throw new Bottle.Windows.Core.Contracts.ContractViolationException("Locked logout acknowledgement is invalid.");
        }
        finally
        {
            // Waits without the cancellation token, so a cancelled or failed sign-out still purges
            // the vault and the refresh intent.
            await _sessionMutation.WaitAsync();
            try
            {
                _vault.Purge();
                global::Windows.Storage.ApplicationData.Current.LocalSettings.Values.Remove(RefreshIntentKey);
            }
            finally
            {
                _sessionMutation.Release();
            }
        }
    }

    private static RefreshIntent? ReadRefreshIntent(LockedNativeSessionCredentials current)
    {
        // A missing or non-string value means there is no intent.
        if (global::Windows.Storage.ApplicationData.Current.LocalSettings.Values[RefreshIntentKey] is not string raw) return null;
        try
        {
            var intent = JsonSerializer.Deserialize<RefreshIntent>(raw);
            // The intent is returned only when both session id and ETag match; a JSON "null" or
            // any mismatch falls through to the throw below.
            if (intent?.SessionId == current.Session.SessionId && intent.ETag == current.ETag) return intent;
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("Retained refresh request cannot be read.", ex);
        }
        throw new InvalidOperationException("Retained refresh request differs from the current family; it was not replaced.");
    }

    /// <summary>
    /// Clears the vault and the refresh intent without taking the semaphore.
    /// </summary>
    public void Purge()
    {
        _vault.Purge();
        global::Windows.Storage.ApplicationData.Current.LocalSettings.Values.Remove(RefreshIntentKey);
    }
}

/// <summary>
/// Signals that the attempt is still recorded and unchanged but could not be finished now; the
/// underlying failure is the inner exception.
/// </summary>
internal sealed class WindowsLockedSessionAttemptRecoveryUnavailableException:Exception{public WindowsLockedSessionAttemptRecoveryUnavailableException(Exception inner):base("Exact session recovery is temporarily unavailable.",inner){}}
