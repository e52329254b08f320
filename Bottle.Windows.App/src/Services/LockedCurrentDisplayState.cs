namespace Bottle.Windows.App.Services;

/// <summary>
/// How far the locked workspace has recovered: nothing presentable, the protected saved
/// presentation only, or a valid session whose current windows can be read.
/// </summary>
public enum LockedStartupRecoveryState
{
    Unavailable,
    ProtectedPresentation,
    ValidSession,
}

/// <summary>
/// The signed-in person as the account controls show them. ProductAccountId is the user id of the
/// session, so an identity never outlives a change of user.
/// </summary>
public sealed record LockedDisplayIdentity(string ProductAccountId, string Name, string Email);

/// <summary>
/// What the account controls may show now: the recovery state, and the identity only for a valid
/// session.
/// </summary>
public sealed record LockedCurrentDisplayState(LockedStartupRecoveryState RecoveryState, LockedDisplayIdentity? Identity);
