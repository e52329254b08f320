/*
 * Turns the locked session endpoints' responses into checked session, credential and Organization
 * page records, and throws ContractViolationException or SessionGateException on any mismatch.
 * Each public call goes through journeys and then ParseEnvelope, which checks the response kind,
 * schema and success flag. DecodeSession, DecodeAuthorizationRevision and RequireStrongETag then
 * pull out the session, the revision and the ETag. Updated credentials are built with `with` from
 * the caller's record, so token fields carry over unless the response replaces them. The
 * OwnedWorkScope helpers build and match a pipe-joined key for work tied to one session, user,
 * Organization, revision and set of grants.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// Separated from the general product adapter because it intentionally works with sensitive
/// credential material. Successful token material is held only in memory; failed decodes do not echo
/// response bodies or credentials.
/// </summary>
public sealed class LockedNativeSessionService(LockedProductJourneys journeys)
{
    /// <summary>
    /// Web defaults match camelCase names. Disallow makes any JSON member with no matching property
    /// fail deserialization instead of being dropped.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    public async Task<LockedSessionReadResult> ReadAsync(ProductBearer bearer, CancellationToken cancellationToken)
    {
        using var response = await journeys.SessionReadAsync(bearer, cancellationToken);
        var root = ParseEnvelope(response, "session.v1");
        return new LockedSessionReadResult(DecodeSession(root), RequireStrongETag(response.ETag), DecodeAuthorizationRevision(root), response.BackendVersion);
    }

    public async Task<LockedNativeSessionCredentials> RefreshAsync(LockedNativeSessionCredentials current, string idempotencyKey, CancellationToken cancellationToken)
    {
        var response = await journeys.SessionRefreshAsync(current.RefreshToken, current.ETag, idempotencyKey, cancellationToken);
        // DecodeCredentials keeps the response's BackendVersion for this schema; when the response
        // has none, the value from current is kept.
        using (response) { var refreshed = DecodeCredentials(response, "native_session_refreshed.v1"); return refreshed with { BackendVersion = refreshed.BackendVersion ?? current.BackendVersion }; }
    }

    public async Task<LockedOrganizationPage> ListOrganizationsAsync(LockedNativeSessionCredentials current, string? cursor, CancellationToken cancellationToken)
    {
        var query = new Dictionary<string, string> { ["limit"] = "50" };
        if (cursor is not null)
        {
            // A null cursor asks for the first page. A given cursor must be non-blank and at most
            // 8192 characters, and is checked before any request is sent.
            if (string.IsNullOrWhiteSpace(cursor) || cursor.Length > 8192)
            {
                throw new ContractViolationException("Organization cursor is invalid.");
            }
            query["cursor"] = cursor;
        }
        using var response = await journeys.OrganizationsAsync(new ProductBearer(current.AccessToken), query, cancellationToken);
        var root = ParseEnvelope(response, "organization_page.v1");
        // Join on the current authorized Session in the catalog metadata. Never use a previously
        // selected Organization to identify a Session that has been deselected during recovery.
        if (DecodeAuthorizationRevision(root) != current.AuthorizationRevision)
        {
            throw new SessionGateException("Organization catalog authorization changed.");
        }

        var meta = root.GetProperty("meta");
        // A JSON null organizationId becomes null, so it equals a session with no active
        // Organization; the comparison is ordinal and case-sensitive.
        var joinedOrganizationId = meta.GetProperty("organizationId").ValueKind == JsonValueKind.Null ? null : meta.GetProperty("organizationId").GetString();
        if (!StringComparer.Ordinal.Equals(joinedOrganizationId, current.Session.ActiveOrganization?.OrganizationId))
        {
            throw new SessionGateException("Organization catalog crossed session scope.");
        }

        var organizations = root.GetProperty("data").GetProperty("organizations").EnumerateArray().Select(value => new LockedSessionOrganization(
            Required(value, "organizationId"), Required(value, "displayName"))).ToArray();
        // A repeated ID rejects the whole page, for example two entries with "org-a" give 1
        // distinct ID against a length of 2.
        if (organizations.Select(value => value.OrganizationId).Distinct(StringComparer.Ordinal).Count() != organizations.Length)
        {
            throw new ContractViolationException("Organization catalog repeated an identity.");
        }
        var page = meta.GetProperty("page");
        // A JSON null nextCursor marks the last page; otherwise the cursor must be a non-empty
        // string.
        return new LockedOrganizationPage(organizations, Required(page, "snapshotRevision"), page.GetProperty("nextCursor").ValueKind == JsonValueKind.Null? null : Required(page, "nextCursor"));
    }

    public async Task<LockedNativeSessionCredentials> SelectOrganizationAsync(LockedNativeSessionCredentials current, string organizationId, string idempotencyKey, CancellationToken cancellationToken)
    {
        using var response = await journeys.SelectOrganizationAsync(new ProductBearer(current.AccessToken), current.ETag, idempotencyKey, new OperationInput<string>(organizationId), cancellationToken);
        var root = ParseEnvelope(response, "session_organization_selected.v1");
        var session = DecodeSession(root);
        // Tokens and BackendVersion stay from current; only the ETag, the revision and the session
        // are replaced.
        return current with { ETag = RequireStrongETag(response.ETag), AuthorizationRevision = DecodeAuthorizationRevision(root), Session = session };
    }

    public static LockedNativeSessionCredentials DecodeCredentials(LockedOperationResponse response, string expectedSchema)
    {
        var root = ParseEnvelope(response, expectedSchema);
        var data = root.GetProperty("data").GetProperty("nativeSession");
        // Runs on the raw JSON because, once deserialized, a missing expiresAt and an explicit
        // null both read as null.
        ValidateWireSession(data.GetProperty("session"));
        var wire = JsonSerializer.Deserialize<NativeSessionWire>(data, Json)
            ?? throw new ContractViolationException("Native session payload is absent.");
        Validate(wire.Session);
        ValidateLifetime(wire.Session, wire.RefreshTokenExpiresAt);
        // Tokens must be exactly 64 and 86 characters long. With a session policy the refresh
        // expiry is null, so the >= comparison gives false and only the default check applies to
        // the access expiry.
        if (wire.TokenType != "Bearer" || wire.AccessToken.Length != 64 || wire.RefreshToken.Length != 86 || wire.AccessTokenExpiresAt == default || wire.AccessTokenExpiresAt >= wire.RefreshTokenExpiresAt)
        {
            throw new ContractViolationException("Native session credentials are invalid.");
        }
        // Only the refreshed schema keeps the response's BackendVersion; every other schema gives
        // null here.
        return new LockedNativeSessionCredentials(wire.AccessToken, wire.RefreshToken, wire.AccessTokenExpiresAt, wire.RefreshTokenExpiresAt, RequireStrongETag(response.ETag), DecodeAuthorizationRevision(root), wire.Session) { BackendVersion = expectedSchema == "native_session_refreshed.v1" ? response.BackendVersion : null };
    }

    internal static LockedNativeSessionCredentials DecodeSessionMutation(LockedOperationResponse response, string schema, LockedNativeSessionCredentials original)
    {
        var root = ParseEnvelope(response, schema);
        var session = DecodeSession(root);
        // The access and refresh tokens and their expiries come unchanged from original.
        return original with { Session = session, ETag = RequireStrongETag(response.ETag), AuthorizationRevision = DecodeAuthorizationRevision(root), BackendVersion = response.BackendVersion ?? original.BackendVersion };
    }

    private static LockedSessionRepresentation DecodeSession(JsonElement root)
    {
        var wire = root.GetProperty("data").GetProperty("session");
        ValidateWireSession(wire);
        var session = JsonSerializer.Deserialize<LockedSessionRepresentation>(wire, Json);
        if (session is null) { throw new ContractViolationException("Session payload is absent."); }
        Validate(session);
        return session;
    }

    private static ulong DecodeAuthorizationRevision(JsonElement root)
    {
        // The revision is a decimal string, not a JSON number; "0" or a non-numeric value is
        // rejected.
        if (!ulong.TryParse(root.GetProperty("meta").GetProperty("authorizationRevision").GetString(), out var value) || value == 0)
        {
            throw new ContractViolationException("Native authorization revision is invalid.");
        }
        return value;
    }

    /// <summary>
    /// GetProperty throws if the member is missing; a null or empty string throws
    /// ContractViolationException.
    /// </summary>
    private static string Required(JsonElement value, string name) => value.GetProperty(name).GetString() is { Length: > 0 } result ? result : throw new ContractViolationException($"Native session {name} is absent.");

    private static JsonElement ParseEnvelope(LockedOperationResponse response, string schema)
    {
        if (response.Kind != LockedResponseKind.Json || response.Schema != schema) { throw new ContractViolationException("Unexpected locked session response schema."); }
        if (response.Bytes is null) { throw new ContractViolationException("Locked session response body is absent."); }
        using var document = JsonDocument.Parse(response.Bytes);
        if (!document.RootElement.GetProperty("success").GetBoolean() || document.RootElement.GetProperty("meta").GetProperty("schema").GetString() != schema)
        {
            throw new ContractViolationException("Invalid locked session envelope.");
        }
        // The clone is needed because the document is disposed on return, and elements of a
        // disposed document cannot be read.
        return document.RootElement.Clone();
    }

    private static void Validate(LockedSessionRepresentation session)
    {
        ValidateSessionLifetime(session);
        // SessionRevision only has to parse as an unsigned integer; its value is not compared
        // here.
        if (session.ClientPlatform != "windows" || !ulong.TryParse(session.SessionRevision, out _) || string.IsNullOrWhiteSpace(session.SessionId) || string.IsNullOrWhiteSpace(session.User.UserId))
        {
            throw new ContractViolationException("Native Windows session identity is invalid.");
        }
        var selected = session.ScopeState == "selected";
        var required = session.ScopeState == "scope_selection_required";
        // "selected" needs an active Organization. "scope_selection_required" needs no
        // Organization, no permissions and no capabilities. Any other ScopeState fails.
        if ((!selected && !required) || (selected && session.ActiveOrganization is null) || (required && (session.ActiveOrganization is not null || session.Permissions.Count != 0 || session.Capabilities.Count != 0)))
        {
            throw new ContractViolationException("Native session Organization scope is invalid.");
        }
    }

    public static void ValidateLifetime(LockedSessionRepresentation session, DateTimeOffset? refreshExpiresAt)
    {
        ValidateSessionLifetime(session);
        // A policy and a refresh expiry are mutually exclusive: with no policy a refresh expiry is
        // required, and with a policy it must be null.
        if ((session.SessionPolicy is null) == refreshExpiresAt is null)
        {
            throw new ContractViolationException("Native refresh lifetime does not match the session policy.");
        }
    }

    private static void ValidateSessionLifetime(LockedSessionRepresentation session)
    {
        // A session without a policy must carry a finite expiry. A session with a policy must have
        // no expiry, and every policy field must match the fixed values, including an access
        // lifetime of 900 seconds.
        if (session.SessionPolicy is null)
        {
            if (session.ExpiresAt is null || session.ExpiresAt == DateTimeOffset.MinValue)
            {
                throw new ContractViolationException("Finite native session expiry is required.");
            }
        }
        else if (session.ExpiresAt is not null || session.SessionPolicy.Version != "bottle_long_lived_session.v1"
            || session.SessionPolicy.FamilyLifetime != "until_logout_or_confirmed_revocation"
            || session.SessionPolicy.IdleLifetimeSeconds is not null || session.SessionPolicy.NativeAccessLifetimeSeconds != 900
            || session.SessionPolicy.CacheSyncContract != "bottle_cache_sync.v1")
        {
            throw new ContractViolationException("Native session policy is invalid.");
        }
    }

    private static void ValidateWireSession(JsonElement wire)
    {
        if (!wire.TryGetProperty("expiresAt", out var expiresAt) || expiresAt.ValueKind is not (JsonValueKind.Null or JsonValueKind.String))
        {
            throw new ContractViolationException("Native session expiry is absent or invalid.");
        }
        var hasPolicy = wire.TryGetProperty("sessionPolicy", out var policy);
        // Reads as (expiry is null) != hasPolicy: a null expiry needs a sessionPolicy member, a
        // string expiry must have none, and a present policy must be a JSON object.
        if (expiresAt.ValueKind == JsonValueKind.Null != hasPolicy || hasPolicy && policy.ValueKind != JsonValueKind.Object)
        {
            throw new ContractViolationException("Native session expiry does not match its policy.");
        }
    }

    /// <summary>
    /// Permissions and capabilities are sorted ordinally, so the same grants in any order give the
    /// same key; for example ["b","a"] becomes "a,b".
    /// </summary>
    public static string OwnedWorkScope(LockedOrganizationContext context) => string.Join('|', context.SessionId, context.UserId, context.OrganizationId, context.AuthorizationRevision.ToString(System.Globalization.CultureInfo.InvariantCulture),
        string.Join(',', context.Permissions.Order(StringComparer.Ordinal)), string.Join(',', context.Capabilities.Order(StringComparer.Ordinal)));

    public static bool MatchesOwnedWorkScope(LockedOrganizationContext context, string retained)
    {
        // A six-field key must equal the current scope exactly. A seven-field key has an extra
        // token at index 4, which is checked and then dropped, so "s|u|o|3|tag|p|c" is compared as
        // "s|u|o|3|p|c".
        var fields = retained.Split('|');
        if (fields.Length == 6) { return retained == OwnedWorkScope(context); }
        if (fields.Length != 7 || fields[4].Length is < 1 or > 128 || fields[4].Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_'))
        {
            return false;
        }
        return string.Join('|', fields.Take(4).Concat(fields.Skip(5))) == OwnedWorkScope(context);
    }

    private static string RequireStrongETag(string? value)
    {
        // The length limits count both quotes. A weak ETag such as W/"session_…" fails the prefix
        // check.
        if (value is null || value.Length is < 42 or > 122 || !value.StartsWith("\"session_", StringComparison.Ordinal) || !value.EndsWith('"'))
        {
            throw new ContractViolationException("Strong session ETag is required.");
        }
        return value;
    }

    /// <summary>
    /// JsonRequired makes both expiry members mandatory in the JSON, though RefreshTokenExpiresAt
    /// may be an explicit null.
    /// </summary>
    private sealed record NativeSessionWire(
        string TokenType,
        string AccessToken,
        string RefreshToken,
        [property: JsonRequired] DateTimeOffset AccessTokenExpiresAt,
        [property: JsonRequired] DateTimeOffset? RefreshTokenExpiresAt,
        LockedSessionRepresentation Session);

}
