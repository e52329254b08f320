/*
 * Describes the signed-in product session and checks it in stages. The communications gate checks
 * expiry, an exact organization match, the capability, the revision and the cache generation, and
 * it rejects any telephony-like entry. It returns a context that the mail gates then check for
 * read or compose rights. Each failure throws `SessionGateException`, whose recovery reason
 * defaults to authority rejected.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace Bottle.Windows.Core.Session;

public sealed record ProductSession(
    ProductBearer Bearer,
    string UserId,
    string OrganizationId,
    IReadOnlySet<string> Capabilities,
    long AuthorizationRevision,
    string CacheGeneration,
    DateTimeOffset ExpiresAt,
    IReadOnlySet<string> Permissions = null,
    IReadOnlySet<string> Features = null,
    string ClientDeviceId = "")
{
    /// <summary>
    /// One shared empty set, so a missing Permissions or Features value reads as empty instead of
    /// null.
    /// </summary>
    private static IReadOnlySet<string> Empty { get; } = new HashSet<string>();

    public IReadOnlySet<string> PermissionSet => Permissions ?? Empty;
    public IReadOnlySet<string> FeatureSet => Features ?? Empty;
}

public sealed record AuthorizedOrganizationContext(
    ProductSession Session,
    string OrganizationId,
    long AuthorizationRevision,
    string CacheGeneration);

public static class ProductSessionGate
{
    public static AuthorizedOrganizationContext RequireCommunications(
        ProductSession session, string selectedOrganizationId, DateTimeOffset now)
    {
        // Expiry equal to `now` already counts as unavailable.
        if (session is null || session.ExpiresAt <= now)
            throw new SessionGateException("Bottle product session is unavailable.");
        // Ordinal comparison, so organization IDs that differ only in case are rejected.
        if (!StringComparer.Ordinal.Equals(session.OrganizationId, selectedOrganizationId))
            throw new SessionGateException("Selected Organization is unauthorized.");
        // The revision must be at least 1, and the cache generation must contain non-whitespace
        // text.
        if (!session.Capabilities.Contains("communications.v1") || session.AuthorizationRevision < 1 ||
            string.IsNullOrWhiteSpace(session.CacheGeneration))
            throw new SessionGateException("Communications capability or authorization context is absent.");
        // Searches capabilities, permissions and features for case-insensitive substrings.
        // "Calling.Queue" fails, and so does "gossip.v1" because it contains "sip".
        if (session.Capabilities.Concat(session.PermissionSet).Concat(session.FeatureSet).Any(value =>
            value.Contains("sip", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("telephony", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("calling", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("dialer", StringComparison.OrdinalIgnoreCase)))
            throw new SessionGateException("Session advertises excluded live telephony.");
        // Copies the organization, revision and generation out of the session that passed the
        // checks.
        return new AuthorizedOrganizationContext(
            session, session.OrganizationId, session.AuthorizationRevision, session.CacheGeneration);
    }
}

public static class MailCapabilityGate
{
    /// <summary>
    /// All four entries are required, and the check reads only `context.Session`.
    /// </summary>
    public static void RequireRead(AuthorizedOrganizationContext context)
    {
        var session = context.Session;
        if (!session.PermissionSet.Contains("mail:read") || !session.FeatureSet.Contains("mailRead") ||
            !session.FeatureSet.Contains("mailInbox") ||
            !session.Capabilities.Contains("communications.v1"))
            throw new SessionGateException("Mail read capability is unavailable.");
    }

    public static void RequireCompose(AuthorizedOrganizationContext context)
    {
        // Read rights are checked first, so a session without them fails with the read message
        // even when compose is asked for.
        RequireRead(context);
        var session = context.Session;
        if (!session.PermissionSet.Contains("mail:send") ||
            !session.FeatureSet.Contains("mailCompose") ||
            !session.Capabilities.Contains("mail-compose.v1"))
            throw new SessionGateException("Mail compose capability is unavailable.");
    }
}

/// <summary>
/// RecoveryReason is the recovery the gate failure asks for; a plain gate failure means the
/// authority was rejected.
/// </summary>
public sealed class SessionGateException(
    string message,
    Realtime.LockedSessionRecoveryReason recoveryReason = Realtime.LockedSessionRecoveryReason.AuthorityRejected)
    : Exception(message)
{
    /// <summary>
    /// Without an explicit reason, the gate failure reports that the authority was rejected.
    /// </summary>
    public Realtime.LockedSessionRecoveryReason RecoveryReason { get; } = recoveryReason;
}
