/*
 * Runs the session admission operations through a shared locked operation executor: accepting the
 * long-lived session contract, acknowledging an installed attempt, selecting a communication
 * account, and registering or reading cache admission. Each call builds headers and a web-style
 * JSON body, runs a named operation, and checks the reply envelope and data against the captured
 * session or organization context. Envelope, Exact, Text and Id are a strict parsing layer.
 * Objects must have exactly the expected property names, text must be non-null, and identifiers
 * must match a fixed character set and length. Shape errors throw ContractViolationException, and
 * a changed owner or authority throws SessionGateException.
 */
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;
/// <summary>
/// Client, organization and user come from the caller's context; domain, scope and representation
/// version come from the reply after Id validation.
/// </summary>
public sealed record LockedCacheAdmission(string ClientId, string DomainId, string ScopeId, string RepresentationVersion, string OrganizationId, string UserId, string AuthorizationRevision, LockedAccountSelection Selected);
public sealed class LockedSessionAdmissionService
{
    private LockedOperationExecutor _executor;
    /// <summary>
    /// Used by Body for every request payload.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public const string Contract = "bottle_long_lived_session.v1";
    public LockedSessionAdmissionService(LockedOperationExecutor executor) => _executor = executor;

    /// <summary>
    /// Key validates the idempotency key first, so a malformed key throws before any request is
    /// sent.
    /// </summary>
    static IReadOnlyDictionary<string, string> Headers(string etag, string key) => new Dictionary<string, string> { ["If-Match"] = etag, ["Idempotency-Key"] = Key(key) };
    static byte[] Body(object value) => JsonSerializer.SerializeToUtf8Bytes(value, Json);
    internal static string Key(string value)
    {
        // Accepts 16 to 128 characters of ASCII letters, digits, '-' or '_'. For example, a
        // 15-character key or one containing a space throws.
        int length = value.Length;
        if (length < 16 || length > 128 || !value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new ContractViolationException("Session attempt identity is invalid.");
        return value;
    }
    public async Task<LockedNativeSessionCredentials> AcceptAsync(LockedNativeSessionCredentials original, string key, CancellationToken ct)
    {
        using var response = await _executor.ExecuteAsync("session.contract.accept", LockedCredential.Access(new(original.AccessToken)),
            new(Headers: Headers(original.ETag, key), Body: Body(new { acceptedContract = Contract })), null, ct);
        var updated = LockedNativeSessionService.DecodeSessionMutation(response, "session_contract_accepted.v1", original);
        // The accepted session must have a policy and no expiry, and keep its session, user and
        // active organization. Because the organization ids are compared as nullable values, a
        // session without an organization passes only if it still has none.
        if (updated.Session.SessionPolicy is null || updated.Session.ExpiresAt is not null || updated.Session.SessionId != original.Session.SessionId || updated.Session.User.UserId != original.Session.User.UserId || updated.Session.ActiveOrganization?.OrganizationId != original.Session.ActiveOrganization?.OrganizationId)
            throw new ContractViolationException("Accepted session changed its captured owner.");
        // The refresh-token expiry is cleared before ValidateLifetime runs, so the returned
        // credentials are checked with no refresh expiry.
        var result = updated with { RefreshTokenExpiresAt = null }; LockedNativeSessionService.ValidateLifetime(result.Session, result.RefreshTokenExpiresAt); return result;
    }
    public async Task AcknowledgeAsync(LockedNativeSessionCredentials installed, string operation, string originalKey, string ackKey, CancellationToken ct)
    {
        // Only these two operations can be acknowledged, and only on a session that carries a
        // policy.
        if (operation is not ("session.contract.accept" or "session.refresh.native") || installed.Session.SessionPolicy is null) throw new ContractViolationException("Session acknowledgement is not admitted.");
        // The original attempt key goes in the body, and ackKey serves as this call's own
        // idempotency key.
        using var response = await _executor.ExecuteAsync("session.attempt.ack", new LockedCredential(LockedCredentialKind.RefreshToken, installed.RefreshToken, null),
            new(Headers: Headers(installed.ETag, ackKey), Body: Body(new { operationId = operation, idempotencyKey = Key(originalKey) })), null, ct);
        // A null revision makes Envelope skip the revision comparison, but the revision must still
        // parse as a non-zero number.
        var data = Envelope(response, "session_attempt_acknowledged.v1", installed.Session.ActiveOrganization?.OrganizationId, null).GetProperty("data");
        // The data must echo the same operation and original key with acknowledged true. The reply
        // ETag must be 42 to 122 characters long, start with a quote and session_, and end with a
        // quote.
        Exact(data, "operationId", "idempotencyKey", "acknowledged"); if (Text(data, "operationId") != operation || Text(data, "idempotencyKey") != originalKey || !data.GetProperty("acknowledged").GetBoolean() || response.ETag is not { Length: >= 42 and <= 122 } || !response.ETag.StartsWith("\"session_", StringComparison.Ordinal) || !response.ETag.EndsWith('"')) throw new ContractViolationException("Session acknowledgement changed the installed attempt.");
    }
    public async Task<LockedAccountSelection> SelectAsync(LockedOrganizationContext context, string? selectedAccount, CancellationToken ct)
    {
        // A null account requests the all selection; otherwise Id validates the account id before
        // it is sent.
        var body = selectedAccount is null ? Body(new { type = "all", id = "all" }) : Body(new { communicationAccountId = Id(selectedAccount) });
        using var response = await _executor.ExecuteAsync("session.communication_account.select", new(Body: body), context, ct);
        var selected = Selection(Envelope(response, "communication_account_selected.v1", context).GetProperty("data"), context);
        // The parsed selection must pass Matches against the requested value, so a reply naming a
        // different account throws.
        if (!selected.Matches(selectedAccount)) throw new ContractViolationException("Selected account does not match the current UI scope.");
        return selected;
    }
    public async Task<LockedCacheAdmission> RegisterAsync(LockedOrganizationContext context, string client, string selectedAccount, CancellationToken ct)
    {
        // Register sends the client id in the body, while ReadAsync sends it as a query value;
        // both validate it with Id and share Admission.
        using var response = await _executor.ExecuteAsync("session.cache_installation.register", new(Body: Body(new { clientId = Id(client) })), context, ct);
        return Admission(Envelope(response, "cache_installation.v1", context), context, client, selectedAccount);
    }
    public async Task<LockedCacheAdmission> ReadAsync(LockedOrganizationContext context, string client, string selectedAccount, CancellationToken ct)
    {
        using var response = await _executor.ExecuteAsync("session.cache_admission.read", new(Query: new Dictionary<string, string> { ["clientId"] = Id(client) }), context, ct);
        return Admission(Envelope(response, "cache_admission.v1", context), context, client, selectedAccount);
    }
    static LockedCacheAdmission Admission(JsonElement root, LockedOrganizationContext context, string client, string account)
    {
        // selectedCommunicationAccount may be JSON null, which leaves selected null and fails the
        // owner check below when admission is available.
        var data = root.GetProperty("data"); Exact(data, "admission", "selectedCommunicationAccount"); var rawSelected = data.GetProperty("selectedCommunicationAccount");
        var selected = rawSelected.ValueKind == JsonValueKind.Null ? null : Selection(rawSelected, context);
        var value = data.GetProperty("admission");
        // An unavailable admission must contain only the available flag, and the method then
        // returns null instead of a record.
        if (!value.GetProperty("available").GetBoolean())
        { Exact(value, "available"); return null; }
        Exact(value, "available", "clientId", "authority");
        var authority = value.GetProperty("authority"); Exact(authority, "domainId", "scopeId", "representationVersion", "organizationId", "userId", "authorizationRevision");
        // The revision is compared as invariant-culture text, so a context revision of 7 must
        // appear as the string "7".
        if (selected is null || !selected.Matches(account) || Text(value, "clientId") != client || Text(authority, "organizationId") != context.OrganizationId || Text(authority, "userId") != context.UserId || Text(authority, "authorizationRevision") != context.AuthorizationRevision.ToString(System.Globalization.CultureInfo.InvariantCulture)) throw new SessionGateException("Cache admission differs from the captured owner and selection.");
        return new(client, Id(Text(authority, "domainId")), Id(Text(authority, "scopeId")), Id(Text(authority, "representationVersion")), context.OrganizationId, context.UserId, Text(authority, "authorizationRevision"), selected);
    }
    static LockedAccountSelection Selection(JsonElement data, LockedOrganizationContext context)
    {
        Exact(data, "activeCommunicationAccount", "accountScope");
        var selected = data.GetProperty("activeCommunicationAccount"); Exact(selected, "id", "type", "organizationId");
        // An all selection skips Id because its id is the three-letter "all", which is below the
        // 16-character minimum.
        var type = Text(selected, "type"); var id = Text(selected, "id"); if (type != "all") Id(id);
        if (Text(selected, "organizationId") != context.OrganizationId) throw new SessionGateException("Selected account changed Organization.");
        var scope = data.GetProperty("accountScope"); var kind = Text(scope, "kind");
        // The all case allows only kind in the scope and requires both id and kind to be "all".
        // The result has no account id.
        if (type == "all") { Exact(scope, "kind"); if (id != "all" || kind != "all") throw new ContractViolationException("All selection is invalid."); return new(id, type, context.OrganizationId, null); }
        // Other selections must be number or mailbox with kind account, and the scope's account id
        // must itself pass Id.
        Exact(scope, "kind", "communicationAccountId"); if (type is not ("number" or "mailbox") || kind != "account") throw new ContractViolationException("Account selection is invalid.");
        return new(id, type, context.OrganizationId, Id(Text(scope, "communicationAccountId")));
    }
    static JsonElement Envelope(LockedOperationResponse response, string schema, LockedNativeSessionCredentials current)
        => Envelope(response, schema, current.Session.ActiveOrganization?.OrganizationId, current.AuthorizationRevision);
    static JsonElement Envelope(LockedOperationResponse response, string schema, LockedOrganizationContext context)
        => Envelope(response, schema, context.OrganizationId, context.AuthorizationRevision);
    static JsonElement Envelope(LockedOperationResponse response, string schema, string organization, ulong? revision)
    {
        // Kind, schema and the presence of bytes are checked before parsing, so a non-JSON or
        // mismatched reply never reaches the parser.
        if (response.Kind != LockedResponseKind.Json || response.Schema != schema || response.Bytes is null) throw new ContractViolationException("Unexpected session admission response.");
        using var document = JsonDocument.Parse(response.Bytes); var root = document.RootElement; Exact(root, "success", "data", "meta");
        var meta = root.GetProperty("meta"); Exact(meta, "schema", "requestId", "organizationId", "authorizationRevision");
        // The comparison against the expected revision is skipped when revision is null. In every
        // case the meta revision must parse as a ulong other than zero, so "0" or "-1" fails.
        if (!root.GetProperty("success").GetBoolean() || Text(meta, "schema") != schema || meta.GetProperty("organizationId").GetString() != organization ||
            (revision is not { } expected ? false : Text(meta, "authorizationRevision") != expected.ToString(System.Globalization.CultureInfo.InvariantCulture)) ||
            !ulong.TryParse(Text(meta, "authorizationRevision"), out var authorization) || authorization is 0)
            throw new SessionGateException("Session admission response changed authority.");
        // Clone copies the root out of the document, which is disposed when the method returns, so
        // callers can still read it.
        Id(Text(meta, "requestId")); return root.Clone();
    }
    static string Id(string s)
    {
        int length = s.Length;
        if (length < 16 || length > 128 || !s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) throw new ContractViolationException("Session admission identity is invalid.");
        return s;
    }
    /// <summary>
    /// A property holding JSON null is rejected, and a missing property throws from GetProperty.
    /// </summary>
    static string Text(JsonElement value, string key) => value.GetProperty(key).GetString() ?? throw new ContractViolationException("Session admission text is absent.");
    static void Exact(JsonElement value, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new ContractViolationException("Session admission object required.");
        // Duplicate property names stay in this list, so {"a":1,"a":2} checked against the single
        // field "a" fails the length comparison.
        var names = value.EnumerateObject().Select(x => x.Name).ToArray();
        // Names are compared ordinally, so a difference in case only, such as "Data" for "data",
        // is rejected.
        if (names.Length != fields.Length || !names.ToHashSet(StringComparer.Ordinal).SetEquals(fields)) throw new ContractViolationException("Session admission object is not closed.");
    }
}
