/*
 * Holds a locked native session's credentials and turns them into an organization context that
 * gates API calls. RequireProtectedOrganization checks selection state, lifetimes and revision,
 * then builds the context. RequireOrganization adds an access-token expiry check on top. After a
 * failed renewal, CanRetainPresentationAfterRenewalFailure compares contexts built from these and
 * the given credentials.
 */
using System.Text.Json.Serialization;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

public sealed record LockedNativeSessionCredentials(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresAt,
    DateTimeOffset? RefreshTokenExpiresAt,
    string ETag,
    ulong AuthorizationRevision,
    LockedSessionRepresentation Session)
{
    /// <summary>
    /// The JSON serializer neither writes nor reads this property.
    /// </summary>
    [JsonIgnore]
    public string? BackendVersion { get; init; }

    /// <summary>
    /// Both tokens print as [redacted], because a record's generated ToString would otherwise print
    /// every property.
    /// </summary>
    public override string ToString() => $"{nameof(LockedNativeSessionCredentials)} " +
        $"{{ {nameof(AccessToken)} = [redacted], {nameof(RefreshToken)} = [redacted], " +
        $"{nameof(AccessTokenExpiresAt)} = {AccessTokenExpiresAt:O}, {nameof(RefreshTokenExpiresAt)} = {RefreshTokenExpiresAt:O}, " +
        $"{nameof(ETag)} = {ETag}, {nameof(AuthorizationRevision)} = {AuthorizationRevision}, {nameof(Session)} = {Session} }}";

    public bool RequiresOrganizationSelection =>
        Session.ScopeState == "scope_selection_required";

    /// <summary>
    /// Uses the protected check, so an expired access token alone does not block retention. Any
    /// gate exception from either side yields false.
    /// </summary>
    public bool CanRetainPresentationAfterRenewalFailure(Exception failure, LockedNativeSessionCredentials? actual, DateTimeOffset now)
    {
        if (!IsUncertainRenewalFailure(failure) || actual is null) return false;
        try
        {
            var expected = RequireProtectedOrganization(now);
            var observed = actual.RequireProtectedOrganization(now);
            return expected.SessionId == observed.SessionId && expected.UserId == observed.UserId &&
                expected.OrganizationId == observed.OrganizationId && expected.AuthorizationRevision == observed.AuthorizationRevision &&
                expected.Permissions.SetEquals(observed.Permissions) && expected.Capabilities.SetEquals(observed.Capabilities);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// 401 and 403 are definite rejections. Any other HttpRequestException counts as uncertain,
    /// including one with status 500 or none. For example, a LockedOperationException with 503
    /// gives true and one with 404 gives false.
    /// </summary>
    public static bool IsUncertainRenewalFailure(Exception failure) => failure switch
    {
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden } => false,
        HttpRequestException => true,
        TaskCanceledException => true,
        LockedOperationException terminal => (int)terminal.Status is (>= 500 and <= 599) or 408 or 425 or 429,
        _ => false,
    };

    public LockedOrganizationContext RequireOrganization(DateTimeOffset now)
    {
        var organization = RequireProtectedOrganization(now);
        // Expiry exactly at now counts as expired.
        if (AccessTokenExpiresAt <= now)
            throw new SessionGateException("A current selected locked Organization session is required.");
        return organization;
    }

    public LockedOrganizationContext RequireProtectedOrganization(DateTimeOffset now)
    {
        LockedNativeSessionService.ValidateLifetime(Session, RefreshTokenExpiresAt);
        // A limit equal to now counts as expired. Null limits are not checked.
        if (RequiresOrganizationSelection || Session.ActiveOrganization is null ||
            (RefreshTokenExpiresAt is { } refreshLimit && refreshLimit <= now) ||
            (Session.ExpiresAt is { } sessionLimit && sessionLimit <= now))
            throw new SessionGateException("A current selected locked Organization session is required.");
        if (AuthorizationRevision == 0) throw new SessionGateException("Locked authorization revision is invalid.");
        // The context expires at the earlier of the session and access-token expiry. For example,
        // a session at 10:00 and a token at 10:15 give 10:00. A null or later session limit gives
        // the token's expiry.
        var limit = Session.ExpiresAt is { } expiresAt && expiresAt < AccessTokenExpiresAt ? expiresAt : AccessTokenExpiresAt;
        // The sets are copied with ordinal comparison, so permission matching is case-sensitive.
        return new LockedOrganizationContext(new(AccessToken), Session.ActiveOrganization.OrganizationId, AuthorizationRevision,
            Session.Permissions.ToHashSet(StringComparer.Ordinal), Session.Capabilities.ToHashSet(StringComparer.Ordinal),
            limit, Session.User.UserId, Session.SessionId);
    }
}

public sealed record LockedOrganizationContext(
    ProductBearer Bearer,
    string OrganizationId,
    ulong AuthorizationRevision,
    System.Collections.Generic.IReadOnlySet<string> Permissions,
    System.Collections.Generic.IReadOnlySet<string> Capabilities,
    DateTimeOffset ExpiresAt,
    string UserId,
    string SessionId);

public sealed record LockedSessionReadResult(
    LockedSessionRepresentation Session,
    string ETag,
    ulong AuthorizationRevision,
    string? BackendVersion = null);

public sealed record LockedOrganizationPage(
    System.Collections.Generic.IReadOnlyList<LockedSessionOrganization> Organizations,
    string SnapshotRevision,
    string NextCursor);
