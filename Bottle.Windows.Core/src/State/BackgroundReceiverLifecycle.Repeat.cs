// Repeats IBackgroundReceiverTransport and IBackgroundReceiverCredentialVault (Task form), built once in BackgroundReceiverCredentialVault.cs.
public interface IBackgroundReceiverTransport
{
    /// <summary>
    /// Enrolment is the one step here that starts from an organization context and a request body,
    /// and its result type is what ActivateAsync takes.
    /// </summary>
    Task<BackgroundReceiverEnrollment> EnrollAsync(
        AuthorizedOrganizationContext context,
        BackgroundReceiverEnrollmentRequest request,
        string idempotencyKey,
        CancellationToken cancellationToken);

    Task<BackgroundReceiverActivation> ActivateAsync(
        BackgroundReceiverEnrollment enrollment,
        BackgroundReceiverActivationRequest request,
        string idempotencyKey,
        CancellationToken cancellationToken);

    /// <summary>
    /// Refresh names the receiver by id and carries its refresh token, with no organization
    /// context; every call in this interface except RevokeAsync takes an idempotency key.
    /// </summary>
    Task<BackgroundReceiverRefresh> RefreshAsync(
        string backgroundReceiverId,
        BackgroundRefreshToken refreshToken,
        string idempotencyKey,
        CancellationToken cancellationToken);

    /// <summary>
    /// Revocation takes the organization context and the receiver id, and no idempotency key.
    /// </summary>
    Task RevokeAsync(
        AuthorizedOrganizationContext context,
        string backgroundReceiverId,
        CancellationToken cancellationToken);
}

/// <summary>
/// Holds refresh tokens keyed by background receiver id; RestoreRefreshAsync has a nullable result,
/// which leaves room for an id with no token stored.
/// </summary>
public interface IBackgroundReceiverCredentialVault
{
    Task StoreRefreshAsync(
        string backgroundReceiverId,
        BackgroundRefreshToken refreshToken,
        CancellationToken cancellationToken);

    Task<BackgroundRefreshToken?> RestoreRefreshAsync(
        string backgroundReceiverId,
        CancellationToken cancellationToken);

    Task PurgeAsync(string backgroundReceiverId, CancellationToken cancellationToken);
}
