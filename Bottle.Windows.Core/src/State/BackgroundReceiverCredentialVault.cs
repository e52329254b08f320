/*
 * Declares two contracts: a transport that enrolls, activates, refreshes and revokes a background
 * receiver, and a vault that keeps its refresh token keyed by receiver id. ActivateAsync takes the
 * enrollment that EnrollAsync returns. The token type RefreshAsync consumes is the one the vault
 * stores and restores.
 */
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.State;

public interface IBackgroundReceiverTransport
{
    Task<BackgroundReceiverEnrollment> EnrollAsync(
        AuthorizedOrganizationContext context,
        BackgroundReceiverEnrollmentRequest request,
        string idempotencyKey,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes the enrollment returned by EnrollAsync, so enrollment must come first.
    /// </summary>
    Task<BackgroundReceiverActivation> ActivateAsync(
        BackgroundReceiverEnrollment enrollment,
        BackgroundReceiverActivationRequest request,
        string idempotencyKey,
        CancellationToken cancellationToken);

    Task<BackgroundReceiverRefresh> RefreshAsync(
        string backgroundReceiverId,
        BackgroundRefreshToken refreshToken,
        string idempotencyKey,
        CancellationToken cancellationToken);

    Task RevokeAsync(
        AuthorizedOrganizationContext context,
        string backgroundReceiverId,
        CancellationToken cancellationToken);
}

public interface IBackgroundReceiverCredentialVault
{
    ValueTask StoreRefreshAsync(
        string backgroundReceiverId,
        BackgroundRefreshToken token,
        CancellationToken cancellationToken);

    /// <summary>
    /// The nullable result lets a caller tell an absent token apart from a stored one.
    /// </summary>
    ValueTask<BackgroundRefreshToken?> RestoreRefreshAsync(
        string backgroundReceiverId,
        CancellationToken cancellationToken);

    ValueTask PurgeAsync(
        string backgroundReceiverId,
        CancellationToken cancellationToken);
}
