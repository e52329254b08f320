// Stand-in: the native session after sign-in: read, refresh, sign-out, the organization choice, and
// the five session admission operations (long-lived contract, attempt acknowledgement, account
// selection, cache installation and cache admission).
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BottleServer;

internal static class Sessions
{
    public const string LongLivedContract = "bottle_long_lived_session.v1";
    private const string CacheDomain = "bottle_communications_cache";
    internal const string RepresentationVersion = "bottle_cache_sync_v1";
    private static readonly Regex OpaqueId = new("^[A-Za-z0-9_-]{16,128}$", RegexOptions.CultureInvariant);

    public static void Register(Dictionary<string, LockedHandler> handlers)
    {
        handlers["session.read.native"] = call => Current(call, 200);
        handlers["session.refresh.native"] = Refresh;
        handlers["session.logout.native"] = Logout;
        handlers["organization.list"] = Organizations;
        handlers["session.organization.select"] = SelectOrganization;
        handlers["session.contract.accept"] = Accept;
        handlers["session.attempt.ack"] = Acknowledge;
        handlers["session.communication_account.select"] = SelectAccount;
        handlers["session.cache_installation.register"] = RegisterInstallation;
        handlers["session.cache_admission.read"] = ReadAdmission;
    }

    /// <summary>The session as the client's LockedSessionRepresentation reads it.</summary>
    public static Dictionary<string, object?> Representation(NativeSession session)
    {
        var organization = session.Organizations.SingleOrDefault(x => x.OrganizationId == session.ActiveOrganizationId);
        var value = new Dictionary<string, object?>
        {
            ["sessionId"] = session.SessionId,
            ["sessionRevision"] = session.Revision.ToString(CultureInfo.InvariantCulture),
            ["clientPlatform"] = "windows",
            ["scopeState"] = session.ScopeState,
            ["user"] = new { userId = session.User.UserId, displayName = session.User.DisplayName },
            ["activeOrganization"] = organization is null ? null : new { organizationId = organization.OrganizationId, displayName = organization.DisplayName },
            ["permissions"] = session.ActiveOrganizationId is null ? [] : session.Permissions,
            ["capabilities"] = session.ActiveOrganizationId is null ? [] : session.Capabilities,
            ["expiresAt"] = session.LongLived ? null : session.ExpiresAt,
        };
        if (session.LongLived)
            value["sessionPolicy"] = new
            {
                version = LongLivedContract,
                familyLifetime = "until_logout_or_confirmed_revocation",
                idleLifetimeSeconds = (int?)null,
                nativeAccessLifetimeSeconds = (int)StandInState.AccessLifetime.TotalSeconds,
                cacheSyncContract = "bottle_cache_sync.v1",
            };
        return value;
    }

    /// <summary>The tokens and the session, as sign-in and refresh return them.</summary>
    public static object Grant(NativeSession session) => new
    {
        tokenType = "Bearer",
        accessToken = session.AccessToken,
        refreshToken = session.RefreshToken,
        accessTokenExpiresAt = session.AccessTokenExpiresAt,
        refreshTokenExpiresAt = session.RefreshTokenExpiresAt,
        session = Representation(session),
    };

    private static LockedReply Current(LockedCall call, int status)
    {
        var session = call.RequireSession();
        return new LockedReply(status, new { session = Representation(session) }, session, session.ETag);
    }

    private static LockedReply Refresh(LockedCall call)
    {
        var session = call.RequireSession();
        call.RequireIfMatch(session.ETag);
        call.State.IssueTokens(session);
        session.Revision++;
        session.Attempts.Add(new SessionAttempt(call.Operation.OperationId, call.IdempotencyKey!, call.ReplayKey!));
        return new LockedReply(200, new { nativeSession = Grant(session) }, session, session.ETag);
    }

    private static LockedReply Logout(LockedCall call)
    {
        var session = call.RequireSession();
        call.RequireIfMatch(session.ETag);
        call.State.Revoke(session);
        return new LockedReply(204);
    }

    private static LockedReply Organizations(LockedCall call)
    {
        var session = call.RequireSession();
        var all = session.Organizations;
        var snapshot = "orgs_" + StandInState.Hash(string.Join('\n', all.Select(x => x.OrganizationId + "\t" + x.DisplayName)))[..32];
        var page = Pages.Cut(call, all, snapshot);
        return new LockedReply(200,
            new { organizations = page.Items.Select(x => new { organizationId = x.OrganizationId, displayName = x.DisplayName }) },
            session, Meta: page.MetaBlock);
    }

    private static LockedReply SelectOrganization(LockedCall call)
    {
        var session = call.RequireSession();
        call.RequireIfMatch(session.ETag);
        var organizationId = LockedCall.Text(call.RequireBody("value"), "value");
        if (session.Organizations.All(x => x.OrganizationId != organizationId))
            throw new LockedError(403, "permission_denied", "The user is not a member of that organization.");
        call.State.Enter(session, organizationId);
        session.AuthorizationRevision++;
        session.Revision++;
        return new LockedReply(200, new { session = Representation(session) }, session, session.ETag);
    }

    private static LockedReply Accept(LockedCall call)
    {
        var session = call.RequireSession();
        call.RequireIfMatch(session.ETag);
        if (LockedCall.Text(call.RequireBody("acceptedContract"), "acceptedContract") != LongLivedContract)
            throw new LockedError(422, "validation_failed", "Unknown session contract.");
        if (session.ActiveOrganizationId is null) throw new LockedError(409, "state_conflict", "An organization must be selected first.");
        session.LongLived = true;
        session.ExpiresAt = null;
        session.RefreshTokenExpiresAt = null;
        session.Revision++;
        session.Attempts.Add(new SessionAttempt(call.Operation.OperationId, call.IdempotencyKey!, call.ReplayKey!));
        return new LockedReply(200, new { session = Representation(session) }, session, session.ETag);
    }

    /// <summary>
    /// The client has installed what an accept or refresh attempt returned: that attempt's answer
    /// is no longer replayed.
    /// </summary>
    private static LockedReply Acknowledge(LockedCall call)
    {
        var session = call.RequireSession();
        call.RequireIfMatch(session.ETag);
        var body = call.RequireBody("operationId", "idempotencyKey");
        var operation = LockedCall.Text(body, "operationId");
        var key = LockedCall.Text(body, "idempotencyKey");
        var attempt = session.Attempts.SingleOrDefault(x => x.OperationId == operation && x.IdempotencyKey == key)
            ?? throw new LockedError(409, "state_conflict", "No such attempt awaits acknowledgement.");
        session.Attempts.Remove(attempt);
        call.State.Replies.Remove(attempt.ReplayKey);
        return new LockedReply(200, new { operationId = operation, idempotencyKey = key, acknowledged = true }, session, session.ETag);
    }

    private static LockedReply SelectAccount(LockedCall call)
    {
        var session = call.RequireSession();
        var organizationId = session.ActiveOrganizationId!;
        var body = call.Body ?? throw new LockedError(400, "invalid_request", "A body is required.");
        string? accountId;
        if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("communicationAccountId", out _))
            accountId = LockedCall.Text(call.RequireBody("communicationAccountId"), "communicationAccountId");
        else
        {
            var selector = call.RequireBody("id", "type");
            var type = LockedCall.Text(selector, "type");
            var id = LockedCall.Text(selector, "id");
            accountId = type == "all" && id == "all" ? null
                : type is "number" or "mailbox" ? id
                : throw new LockedError(422, "validation_failed", "Unknown account selector.");
        }
        if (accountId is null)
        {
            if (!session.Capabilities.Contains("all_communications") || !session.Permissions.Contains("communications_read"))
                throw new LockedError(403, "permission_denied", "All accounts are not available to this user.");
            session.Selection = new AccountSelection("all", "all", organizationId, null);
        }
        else
        {
            var account = call.State.Account(organizationId, accountId)
                ?? throw new LockedError(422, "validation_failed", "The account is not in this organization.");
            session.Selection = new AccountSelection(account.CommunicationAccountId, account.Type, organizationId, account.CommunicationAccountId);
        }
        return new LockedReply(200, Selection(session.Selection), session);
    }

    private static LockedReply RegisterInstallation(LockedCall call)
    {
        var session = call.RequireSession();
        var client = Client(LockedCall.Text(call.RequireBody("clientId"), "clientId"));
        session.Installations.Add((session.ActiveOrganizationId!, client));
        return new LockedReply(200, Admission(session, client), session);
    }

    private static LockedReply ReadAdmission(LockedCall call) =>
        new(200, Admission(call.RequireSession(), Client(call.Query["clientId"])), call.Session);

    /// <summary>The cache scope of a user's account selection in an organization.</summary>
    internal static string ScopeId(string organizationId, string userId, string selectionId) =>
        "scope_" + StandInState.Hash(string.Join('\n', organizationId, userId, selectionId))[..40];

    private static string Client(string value) =>
        OpaqueId.IsMatch(value) ? value : throw new LockedError(400, "invalid_request", "clientId is not an opaque id.");

    private static object Selection(AccountSelection selection) => new
    {
        activeCommunicationAccount = new { id = selection.Id, type = selection.Type, organizationId = selection.OrganizationId },
        accountScope = selection.CommunicationAccountId is null
            ? (object)new { kind = "all" }
            : new { kind = "account", communicationAccountId = selection.CommunicationAccountId },
    };

    /// <summary>
    /// A cache is admitted for an installed client once an account is selected; its scope is
    /// computed from the owner and the selection.
    /// </summary>
    private static object Admission(NativeSession session, string client)
    {
        var organizationId = session.ActiveOrganizationId!;
        var selection = session.Selection is { } selected && selected.OrganizationId == organizationId ? selected : null;
        object admission = selection is null || !session.Installations.Contains((organizationId, client))
            ? new { available = false }
            : new
            {
                available = true,
                clientId = client,
                authority = new
                {
                    domainId = CacheDomain,
                    scopeId = ScopeId(organizationId, session.User.UserId, selection.Id),
                    representationVersion = RepresentationVersion,
                    organizationId,
                    userId = session.User.UserId,
                    authorizationRevision = session.AuthorizationRevision.ToString(CultureInfo.InvariantCulture),
                },
            };
        return new { admission, selectedCommunicationAccount = selection is null ? null : Selection(selection) };
    }
}
