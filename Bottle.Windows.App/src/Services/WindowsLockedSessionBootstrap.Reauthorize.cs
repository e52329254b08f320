using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.App.Services;

public sealed partial class WindowsLockedSessionBootstrap
{
    /// <summary>
    /// The access token is renewed once it is this close to expiry; the app's session watch wakes
    /// at the same distance.
    /// </summary>
    private static readonly TimeSpan AccessRenewalLead = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Runs under the mutation lock. The caller's credentials must still be the vault's current
    /// family. A pending attempt is finished first; an access token near expiry is then renewed
    /// through a prepared attempt (reusing a retained refresh request's key, so a replayed refresh
    /// takes effect once), as is one the server refuses before its expiry; last, the server's
    /// session is read and stored as the current stage, so a changed revision, permission or
    /// capability set reaches the caller.
    /// </summary>
    private async Task<LockedNativeSessionCredentials> ReauthorizeCoreAsync(LockedNativeSessionCredentials current, CancellationToken ct)
    {
        RecoverySupportStage = "reauthorize.family";
        var retained = _vault.ReadRetainedCurrent() ?? throw new SessionGateException("Native family is unavailable.");
        if (!SameFamily(current, retained)) throw new SessionGateException("Native family changed before reauthorization.");
        current = await ResumePending(retained, ct);
        var refreshed = current.AccessTokenExpiresAt - DateTimeOffset.UtcNow <= AccessRenewalLead;
        if (refreshed) current = await RefreshCoreAsync(current, ct);
        RecoverySupportStage = "reauthorize.read";
        var service = new LockedNativeSessionService(new LockedProductJourneys(new LockedOperationExecutor(_http)));
        LockedSessionReadResult read;
        try { read = await service.ReadAsync(new ProductBearer(current.AccessToken), ct); }
        catch (LockedOperationException error) when (!refreshed && error.Status == System.Net.HttpStatusCode.Unauthorized)
        {
            // The access token was refused before its expiry; the refresh token renews it once.
            current = await RefreshCoreAsync(current, ct);
            RecoverySupportStage = "reauthorize.read";
            read = await service.ReadAsync(new ProductBearer(current.AccessToken), ct);
        }
        // A session read may change the revision, permissions and capabilities, never the family.
        if (read.Session.SessionId != current.Session.SessionId ||
            read.Session.User.UserId != current.Session.User.UserId ||
            read.Session.ActiveOrganization?.OrganizationId != current.Session.ActiveOrganization?.OrganizationId)
            throw new SessionGateException("Session read changed the native family.");
        var updated = current with
        {
            Session = read.Session,
            ETag = read.ETag,
            AuthorizationRevision = read.AuthorizationRevision,
            BackendVersion = read.BackendVersion ?? current.BackendVersion,
        };
        RecoverySupportStage = "reauthorize.store";
        var stage = _vault.ExactCurrentStage();
        // Stored inside the protected-stage transaction, so a stage a pending attempt still names
        // is never replaced by the read.
        await MaintainProtectedStages(current, protectedStages =>
        {
            _vault.StoreCurrentRead(stage, updated, protectedStages);
            return true;
        }, ct);
        RecoverySupportStage = "reauthorized";
        return updated;
    }

    private Task<LockedNativeSessionCredentials> RefreshCoreAsync(LockedNativeSessionCredentials current, CancellationToken ct)
    {
        RecoverySupportStage = "reauthorize.refresh";
        return ExecuteAttempt(current, "session.refresh.native", ReadRefreshIntent(current)?.IdempotencyKey, ct);
    }
}
