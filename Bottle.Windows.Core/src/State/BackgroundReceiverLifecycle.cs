/*
 * Drives a Windows background notification receiver through enrollment, activation, credential
 * refresh and revocation. State and Active are the shared mutable result of these calls.
 * Enrollment validates each server response against the organization context before storing the
 * refresh token in the vault and publishing Active. RefreshAsync needs Active to exist, reads the
 * refresh token from the vault, and replaces it with the rotated one. Revocation purges the vault
 * entry and clears Active.
 */
namespace Bottle.Windows.Core.State;

using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

/// <summary>
/// The flag defaults to false, so the Default policy makes EnrollAsync throw in RequireEnabled.
/// </summary>
public sealed record WindowsNotificationFeaturePolicy(bool BackgroundNotificationsEnabled = false)
{
    public static WindowsNotificationFeaturePolicy Default { get; } = new();
}

public sealed record ActiveBackgroundReceiver(
    string BackgroundReceiverId,
    string OrganizationId,
    BackgroundAccessToken AccessToken,
    DateTimeOffset AccessExpiresAt,
    DateTimeOffset RefreshExpiresAt,
    long AuthorizationRevision);

public sealed class BackgroundReceiverCredentialRejectedException(string message) : Exception(message);

public sealed class BackgroundReceiverLifecycle(
    IBackgroundReceiverTransport transport,
    IBackgroundReceiverCredentialVault vault)
{
    public BackgroundReceiverState State { get; private set; }
    public ActiveBackgroundReceiver? Active { get; private set; }

    public async Task<ActiveBackgroundReceiver> EnrollAsync(
        AuthorizedOrganizationContext context,
        WindowsNotificationFeaturePolicy featurePolicy,
        string clientDeviceId,
        string agentInstallationId,
        string appVersion,
        string enrollmentIdempotencyKey,
        string activationIdempotencyKey,
        CancellationToken cancellationToken)
    {
        // These checks run before State changes. A rejected call leaves the previous State and
        // Active untouched.
        RequireEnabled(context, featurePolicy);
        RequireKey(enrollmentIdempotencyKey);
        RequireKey(activationIdempotencyKey);
        State = BackgroundReceiverState.Enrolling;
        try
        {
            var request = BackgroundNotificationContract.WindowsEnrollment(
                clientDeviceId,
                context.OrganizationId,
                agentInstallationId,
                appVersion);
            var enrollment = await transport.EnrollAsync(
                context,
                request,
                enrollmentIdempotencyKey,
                cancellationToken);
            ValidateEnrollment(context, enrollment);

            var activation = await transport.ActivateAsync(
                enrollment,
                new(agentInstallationId, clientDeviceId, appVersion),
                activationIdempotencyKey,
                cancellationToken);
            ValidateActivation(context, enrollment, activation);

            // Only the refresh token goes to the vault, keyed by receiver Id. The access token
            // lives in Active. Active is set only after the store succeeds, so a vault failure
            // leaves no half-enrolled receiver.
            var refreshToken = new BackgroundRefreshToken(activation.RefreshToken);
            await vault.StoreRefreshAsync(
                activation.BackgroundReceiverId,
                refreshToken,
                cancellationToken);
            Active = new(
                activation.BackgroundReceiverId,
                activation.OrganizationId,
                new BackgroundAccessToken(activation.AccessToken),
                activation.AccessExpiresAt,
                activation.RefreshExpiresAt,
                activation.AuthorizationRevision);
            State = BackgroundReceiverState.Active;
            return Active;
        }
        catch
        {
            // Any failure, including cancellation or a validation exception, clears Active and
            // disables the receiver before rethrowing. This also drops a receiver that was active
            // before this call.
            Active = null;
            State = BackgroundReceiverState.Disabled;
            throw;
        }
    }

    public async Task<ActiveBackgroundReceiver> RefreshAsync(
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        // A vault miss throws before State becomes Refreshing.
        ActiveBackgroundReceiver current = Active ??
            throw new SessionGateException("Background receiver is not active.");
        RequireKey(idempotencyKey);
        BackgroundRefreshToken token = await vault.RestoreRefreshAsync(
            current.BackgroundReceiverId,
            cancellationToken) ??
            throw new SessionGateException("Background refresh credential is absent.");

        State = BackgroundReceiverState.Refreshing;
        try
        {
            var refreshed = await transport.RefreshAsync(
                current.BackgroundReceiverId,
                token,
                idempotencyKey,
                cancellationToken);
            // Rotation may not change the receiver Id or the authorization revision. Refresh
            // expiry must be strictly after access expiry. For example, access and refresh both
            // expiring at 10:15 is rejected.
            if (refreshed.BackgroundReceiverId != current.BackgroundReceiverId ||
                refreshed.AuthorizationRevision != current.AuthorizationRevision ||
                refreshed.RefreshExpiresAt <= refreshed.AccessExpiresAt)
            {
                throw new ContractViolationException(
                    "Rotated receiver credentials violate their binding.");
            }

            // The rotated refresh token is persisted before Active is updated with the new access
            // token.
            await vault.StoreRefreshAsync(
                current.BackgroundReceiverId,
                new(refreshed.RefreshToken),
                cancellationToken);
            // The with-expression keeps the receiver Id, organization and revision from the
            // current record.
            Active = current with
            {
                AccessToken = new(refreshed.AccessToken),
                AccessExpiresAt = refreshed.AccessExpiresAt,
                RefreshExpiresAt = refreshed.RefreshExpiresAt
            };
            State = BackgroundReceiverState.Active;
            return Active;
        }
        catch (BackgroundReceiverCredentialRejectedException)
        {
            // Only a credential rejection purges the vault and moves to Revoked. The exception
            // still propagates.
            await vault.PurgeAsync(current.BackgroundReceiverId, cancellationToken);
            Active = null;
            State = BackgroundReceiverState.Revoked;
            throw;
        }
        catch
        {
            // Other failures, such as transport errors or contract violations, restore Active and
            // keep the previous credentials. The vault may already hold the new refresh token if
            // the failure came after the store.
            State = BackgroundReceiverState.Active;
            throw;
        }
    }

    public async Task RevokeAsync(
        AuthorizedOrganizationContext context,
        CancellationToken cancellationToken)
    {
        // With no active receiver, the state just becomes Revoked and the transport is not called.
        ActiveBackgroundReceiver? current = Active;
        if (current is null)
        {
            State = BackgroundReceiverState.Revoked;
            return;
        }
        // The organization check runs before State changes, so a mismatch leaves the receiver
        // active.
        if (current.OrganizationId != context.OrganizationId)
        {
            throw new SessionGateException("Receiver belongs to another Organization.");
        }
        State = BackgroundReceiverState.Revoking;
        // The server revocation happens first. If it throws, State stays Revoking and Active and
        // the vault entry remain.
        await transport.RevokeAsync(context, current.BackgroundReceiverId, cancellationToken);
        await vault.PurgeAsync(current.BackgroundReceiverId, cancellationToken);
        Active = null;
        State = BackgroundReceiverState.Revoked;
    }

    public async Task AuthorizationRevokedAsync(CancellationToken cancellationToken)
    {
        // This path revokes locally only and never calls the transport.
        if (Active is { } current)
        {
            await vault.PurgeAsync(current.BackgroundReceiverId, cancellationToken);
        }
        Active = null;
        State = BackgroundReceiverState.Revoked;
    }

    private static void RequireEnabled(
        AuthorizedOrganizationContext context,
        WindowsNotificationFeaturePolicy featurePolicy)
    {
        if (!featurePolicy.BackgroundNotificationsEnabled ||
            !context.Session.Capabilities.Contains("notifications.v1"))
        {
            throw new SessionGateException(
                "Windows background notifications are not enabled for this session.");
        }
    }

    private static void ValidateEnrollment(
        AuthorizedOrganizationContext context,
        BackgroundReceiverEnrollment enrollment)
    {
        // SequenceEqual is order-sensitive, so granted channels must match the contract list in
        // the same order. ActivationExpiresAt must still be in the future when checked.
        if (enrollment.OrganizationId != context.OrganizationId ||
            enrollment.AuthorizationRevision != context.AuthorizationRevision ||
            enrollment.ActivationExpiresAt <= DateTimeOffset.UtcNow ||
            !enrollment.GrantedChannels.SequenceEqual(BackgroundNotificationContract.Channels))
        {
            throw new ContractViolationException("Receiver enrollment binding is invalid.");
        }
    }

    private static void ValidateActivation(
        AuthorizedOrganizationContext context,
        BackgroundReceiverEnrollment enrollment,
        BackgroundReceiverActivation activation)
    {
        if (activation.BackgroundReceiverId != enrollment.BackgroundReceiverId ||
            activation.OrganizationId != context.OrganizationId ||
            activation.AuthorizationRevision != context.AuthorizationRevision ||
            activation.AccessExpiresAt <= DateTimeOffset.UtcNow ||
            activation.RefreshExpiresAt <= activation.AccessExpiresAt ||
            !activation.Capabilities.Order()
                .SequenceEqual(BackgroundNotificationContract.Capabilities.Order()) ||
            !activation.GrantedChannels.SequenceEqual(BackgroundNotificationContract.Channels))
        {
            throw new ContractViolationException("Receiver activation binding is invalid.");
        }
    }

    private static void RequireKey(string value)
    {
        // Any string Guid.TryParse accepts passes, including the braced and unhyphenated forms. A
        // null value fails the parse and throws.
        if (!Guid.TryParse(value, out _))
        {
            throw new ContractViolationException("A stable UUID idempotency key is required.");
        }
    }
}

public sealed record CatchupResult(
    string Domain,
    long AcceptedSequence,
    int SnapshotPages,
    int DeltaPages);
