/*
 * Drives a Windows notification receiver through its server lifecycle: enrolment with a WNS push
 * address, activation with an activation credential, refresh, and revocation under the current
 * native session. Each public method checks its inputs locally, sends a named operation through
 * the shared executor, and decodes the JSON envelope. It rejects any response whose schema,
 * organization and authorization-revision scope, or DTO shape departs from the expected contract.
 * Activation and refresh also require the returned receiver to be a strict successor of the one
 * passed in. Transport failures that the caller did not cancel become outcome-unknown exceptions
 * bound to the operation, resource id and idempotency key.
 */
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

/// <summary>Owns native receiver authority without storing presentation or controller state.</summary>
public sealed class LockedNotificationReceiverService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Disallow makes deserializing
    /// ReceiverWire fail when the payload carries a member with no matching property. Serializing
    /// the enrolment request is unaffected by that setting.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// The only instance state; every call goes through it, so the class holds no receiver or
    /// credential between calls.
    /// </summary>
    private readonly LockedOperationExecutor executor;

    public LockedNotificationReceiverService(LockedOperationExecutor executor)
    {
        this.executor = executor;
    }

    /// <summary>
    /// Returns either a new pending receiver with its activation credential or a reused active
    /// receiver without one; only the first can be passed on to ActivateAsync.
    /// </summary>
    public async Task<LockedReceiverEnrollment> EnrollWindowsAsync(
        LockedOrganizationContext context,
        string appInstallationId,
        string canonicalWnsAddress,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        RequireCapability(context);
        RequireId(appInstallationId, "app installation");
        // Bounds are inclusive, so an address of 16 to 4096 characters passes and one of 15 fails.
        if (canonicalWnsAddress.Length is < 16 or > 4096)
        {
            throw new ContractViolationException("Canonical WNS push address is invalid.");
        }
        RequireKey(idempotencyKey);
        // The body is built before the try block so the finally clause can zero it after the call,
        // whatever the outcome.
        var body = JsonSerializer.SerializeToUtf8Bytes(
            new LockedReceiverEnrollmentRequest(
                appInstallationId,
                "windows",
                "wns",
                canonicalWnsAddress),
            Json);
        try
        {
            using var response = await executor.ExecuteAsync(
                "receiver.enroll",
                new LockedOperationRequest(null, null, Headers(idempotencyKey), body),
                context,
                cancellationToken);
            // Both enrolment schemas are accepted here, and the reply must carry the context's
            // organization id and authorization revision.
            var receiver = DecodeReceiver(
                response,
                context.OrganizationId,
                context.AuthorizationRevision,
                "notification_receiver_enrolled.v1",
                "notification_receiver_reused.v1");
            // A fresh enrolment must be pending and come with activation authority, while a reused
            // one must already be active and carry none.
            if (response.Schema == "notification_receiver_enrolled.v1")
            {
                if (receiver.State != "pending" || response.ReceiverActivation is null)
                {
                    throw new ContractViolationException("Pending receiver activation authority is absent.");
                }
                return new LockedReceiverEnrollment(
                    receiver,
                    new LockedReceiverActivationCredential(response.ReceiverActivation),
                    idempotencyKey);
            }
            if (receiver.State != "active" || response.ReceiverActivation is not null)
            {
                throw new ContractViolationException("Reused receiver state is invalid.");
            }
            return new LockedReceiverEnrollment(receiver, null, idempotencyKey);
        }
        catch (Exception error) when (OutcomeUnknown(error, cancellationToken))
        {
            throw Unknown("receiver.enroll", appInstallationId, idempotencyKey, error);
        }
        finally
        {
            // Clears the serialized request so the push address bytes do not stay in this buffer.
            Array.Clear(body);
        }
    }

    /// <summary>
    /// Exchanges the enrolment's activation credential for an active receiver and its first refresh
    /// credential. The scope to check is taken from the enrolled receiver, not from a live context.
    /// </summary>
    public async Task<LockedActiveReceiver> ActivateAsync(
        LockedReceiverEnrollment enrollment,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        // A reused enrolment has a null activation credential and is rejected here before any
        // request is sent.
        if (enrollment.Receiver.State != "pending" || enrollment.ActivationCredential is null)
        {
            throw new ContractViolationException("Only a pending receiver can be activated.");
        }
        RequireKey(idempotencyKey);
        try
        {
            // The activation credential is supplied both as the executor credential and as the
            // Bottle-Receiver-Activation header, and no organization context is passed.
            using var response = await executor.ExecuteAsync(
                "receiver.activate",
                new LockedCredential(LockedCredentialKind.ReceiverActivation, enrollment.ActivationCredential.Value),
                new LockedOperationRequest(
                    Path(enrollment.Receiver.ReceiverId),
                    null,
                    Headers(idempotencyKey, "Bottle-Receiver-Activation", enrollment.ActivationCredential.Value)),
                null,
                cancellationToken);
            var receiver = DecodeReceiver(
                response,
                enrollment.Receiver.OrganizationId,
                enrollment.Receiver.AuthorizationRevision,
                "notification_receiver_activated.v1");
            // For example, a pending receiver at revision 3 may be followed by an active one at
            // revision 4. A reply still at revision 3, or one with a changed address revision, is
            // rejected.
            RequireSuccessor(enrollment.Receiver, receiver, "active");
            // The returned LockedActiveReceiver carries this refresh credential, and it is the one
            // RefreshAsync uses next.
            if (response.ReceiverRefresh is null)
            {
                throw new ContractViolationException("Receiver refresh authority is absent.");
            }
            return new LockedActiveReceiver(
                receiver,
                new LockedReceiverRefreshCredential(response.ReceiverRefresh),
                idempotencyKey);
        }
        catch (Exception error) when (OutcomeUnknown(error, cancellationToken))
        {
            throw Unknown("receiver.activate", enrollment.Receiver.ReceiverId, idempotencyKey, error);
        }
    }

    /// <summary>
    /// Takes the current active receiver and returns a new one built from the reply, holding the
    /// refresh credential the server just returned. The credential in the input is not used
    /// afterwards by this class.
    /// </summary>
    public async Task<LockedActiveReceiver> RefreshAsync(
        LockedActiveReceiver current,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        if (current.Receiver.State != "active")
        {
            throw new ContractViolationException("Only an active receiver can be refreshed.");
        }
        RequireKey(idempotencyKey);
        try
        {
            using var response = await executor.ExecuteAsync(
                "receiver.refresh",
                new LockedCredential(LockedCredentialKind.ReceiverRefresh, current.RefreshCredential.Value),
                new LockedOperationRequest(
                    Path(current.Receiver.ReceiverId),
                    null,
                    Headers(idempotencyKey, "Bottle-Receiver-Refresh", current.RefreshCredential.Value)),
                null,
                cancellationToken);
            var receiver = DecodeReceiver(
                response,
                current.Receiver.OrganizationId,
                current.Receiver.AuthorizationRevision,
                "notification_receiver_refreshed.v1");
            // Refresh follows the same successor rule as activation, so each successful refresh
            // must raise the receiver revision and keep the state active.
            RequireSuccessor(current.Receiver, receiver, "active");
            if (response.ReceiverRefresh is null)
            {
                throw new ContractViolationException("Rotated receiver refresh authority is absent.");
            }
            return new LockedActiveReceiver(
                receiver,
                new LockedReceiverRefreshCredential(response.ReceiverRefresh),
                idempotencyKey);
        }
        catch (Exception error) when (OutcomeUnknown(error, cancellationToken))
        {
            throw Unknown("receiver.refresh", current.Receiver.ReceiverId, idempotencyKey, error);
        }
    }

    /// <summary>
    /// Unlike the other lifecycle calls, revocation is authorized by the session access token
    /// rather than a receiver credential, and it only needs the receiver id.
    /// </summary>
    public async Task<LockedReceiverRevocation> RevokeAsync(
        LockedNativeSessionCredentials session,
        string receiverId,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        RequireId(receiverId, "receiver");
        RequireKey(idempotencyKey);
        // Both the access token and the session must still be unexpired at call time, checked
        // against the local UTC clock.
        if (session.AccessTokenExpiresAt <= DateTimeOffset.UtcNow || session.Session.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new SessionGateException("Current native session is required to revoke a receiver.");
        }
        try
        {
            using var response = await executor.ExecuteAsync(
                "receiver.revoke",
                LockedCredential.Access(new ProductBearer(session.AccessToken)),
                new LockedOperationRequest(Path(receiverId), null, Headers(idempotencyKey)),
                null,
                cancellationToken);
            var root = Envelope(response, "notification_receiver_revoked.v1");
            var meta = root.GetProperty("meta");
            // The revision is compared as text, so session revision 7 must appear in meta as "7".
            // If the session has no active organization, any non-null organization id in the reply
            // fails this check.
            if (meta.GetProperty("organizationId").GetString() != session.Session.ActiveOrganization?.OrganizationId ||
                meta.GetProperty("authorizationRevision").GetString() != session.AuthorizationRevision.ToString())
            {
                throw new SessionGateException("Receiver revocation response crossed session scope.");
            }
            // The data object must contain exactly the acknowledged member, and that member must
            // be true.
            Exact(root.GetProperty("data"), "acknowledged");
            if (!root.GetProperty("data").GetProperty("acknowledged").GetBoolean())
            {
                throw new ContractViolationException("Receiver revocation was not acknowledged.");
            }
            return new LockedReceiverRevocation(receiverId, true, idempotencyKey);
        }
        catch (Exception error) when (OutcomeUnknown(error, cancellationToken))
        {
            throw Unknown("receiver.revoke", receiverId, idempotencyKey, error);
        }
    }

    /// <summary>
    /// Validates the envelope and scope, then the receiver DTO, and builds the domain receiver. A
    /// null organizationId or authorizationRevision skips that comparison, but a non-empty
    /// organization id and a positive revision are still required.
    /// </summary>
    private static LockedNotificationReceiver DecodeReceiver(
        LockedOperationResponse response,
        string? organizationId,
        ulong? authorizationRevision,
        params string[] schemas)
    {
        if (response.Schema is not { } schema || !schemas.Contains(schema, StringComparer.Ordinal))
        {
            throw new ContractViolationException("Unexpected receiver response schema.");
        }
        var root = Envelope(response, schema);
        var meta = root.GetProperty("meta");
        // The revision must parse as a positive unsigned integer string; "0", "-1" and "abc" all
        // fail here.
        if (string.IsNullOrWhiteSpace(meta.GetProperty("organizationId").GetString()) ||
            !ulong.TryParse(meta.GetProperty("authorizationRevision").GetString(), out var scopedRevision) ||
            scopedRevision == 0)
        {
            throw new ContractViolationException("Receiver response scope binding is absent.");
        }
        if (organizationId is not null && meta.GetProperty("organizationId").GetString() != organizationId)
        {
            throw new SessionGateException("Receiver response crossed Organization scope.");
        }
        if (authorizationRevision is not null && scopedRevision != authorizationRevision.Value)
        {
            throw new SessionGateException("Receiver authorization revision changed.");
        }
        var data = root.GetProperty("data");
        // Deserializing first already rejects unknown members through the serializer options. The
        // Exact checks below also reject missing members and extra members beside "receiver".
        var wire = data.GetProperty("receiver").Deserialize<ReceiverWire>(Json)
            ?? throw new ContractViolationException("Receiver payload is absent.");
        Exact(root.GetProperty("data"), "receiver");
        Exact(
            data.GetProperty("receiver"),
            "receiverId",
            "revision",
            "ownerUserId",
            "sessionFamilyId",
            "appInstallationId",
            "platform",
            "pushProvider",
            "addressRevision",
            "state",
            "expiresAt");
        // Both revisions arrive as decimal strings and must be above zero. The receiver must also
        // be Windows/WNS, in a known state, and not yet expired by the local clock.
        if (!ulong.TryParse(wire.Revision, out var receiverRevision) ||
            receiverRevision == 0 ||
            !ulong.TryParse(wire.AddressRevision, out var addressRevision) ||
            addressRevision == 0 ||
            wire.Platform != "windows" ||
            wire.PushProvider != "wns" ||
            wire.State is not ("pending" or "active" or "revoked") ||
            wire.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new ContractViolationException("Receiver payload is outside the Windows contract.");
        }
        RequireId(wire.ReceiverId, "receiver");
        RequireId(wire.OwnerUserId, "receiver owner");
        RequireId(wire.SessionFamilyId, "session family");
        RequireId(wire.AppInstallationId, "app installation");
        // The organization id and authorization revision come from the envelope meta, not from the
        // receiver payload.
        return new LockedNotificationReceiver(
            wire.ReceiverId,
            receiverRevision,
            meta.GetProperty("organizationId").GetString()!,
            scopedRevision,
            wire.OwnerUserId,
            wire.SessionFamilyId,
            wire.AppInstallationId,
            wire.Platform,
            wire.PushProvider,
            addressRevision,
            wire.State,
            wire.ExpiresAt);
    }

    /// <summary>
    /// The response must be JSON of the requested schema, with success true and the same schema
    /// repeated in meta.schema.
    /// </summary>
    private static JsonElement Envelope(LockedOperationResponse response, string schema)
    {
        if (response.Kind != LockedResponseKind.Json ||
            response.Schema != schema ||
            response.Bytes is null)
        {
            throw new ContractViolationException("Receiver JSON response is absent.");
        }
        using var document = JsonDocument.Parse(response.Bytes);
        var root = document.RootElement;
        if (!root.GetProperty("success").GetBoolean() ||
            root.GetProperty("meta").GetProperty("schema").GetString() != schema)
        {
            throw new ContractViolationException("Receiver response envelope is invalid.");
        }
        // Cloned because the parsed document is disposed when this method returns, which would
        // invalidate the root element.
        return root.Clone();
    }

    /// <summary>
    /// Everything that identifies the receiver and its scope must be unchanged, the revision must
    /// strictly increase, and the state must equal the target.
    /// </summary>
    private static void RequireSuccessor(
        LockedNotificationReceiver prior,
        LockedNotificationReceiver successor,
        string state)
    {
        if (successor.ReceiverId != prior.ReceiverId ||
            successor.OrganizationId != prior.OrganizationId ||
            successor.AuthorizationRevision != prior.AuthorizationRevision ||
            successor.OwnerUserId != prior.OwnerUserId ||
            successor.SessionFamilyId != prior.SessionFamilyId ||
            successor.AppInstallationId != prior.AppInstallationId ||
            successor.Platform != prior.Platform ||
            successor.PushProvider != prior.PushProvider ||
            successor.AddressRevision != prior.AddressRevision ||
            successor.Revision <= prior.Revision ||
            successor.State != state)
        {
            throw new ContractViolationException("Receiver lifecycle successor is invalid.");
        }
    }

    /// <summary>
    /// Compares property names as an ordinal set in both directions, so a missing name and an extra
    /// name both fail. Duplicate JSON property names collapse into one entry.
    /// </summary>
    private static void Exact(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            !value.EnumerateObject().Select(property => property.Name).ToHashSet(StringComparer.Ordinal).SetEquals(names))
        {
            throw new ContractViolationException("Receiver DTO shape is invalid.");
        }
    }

    /// <summary>
    /// Supplies the receiverId route value used by activate, refresh and revoke.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Path(string receiverId) =>
        new Dictionary<string, string>(StringComparer.Ordinal) { ["receiverId"] = receiverId };

    /// <summary>
    /// Every request carries Idempotency-Key. The credential header is added only when both its
    /// name and value are given.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Headers(
        string idempotencyKey,
        string? credentialName = null,
        string? credential = null)
    {
        var headers = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Idempotency-Key"] = idempotencyKey,
        };
        if (credentialName is not null && credential is not null)
        {
            headers[credentialName] = credential;
        }
        return headers;
    }

    /// <summary>
    /// Gates enrolment on the organization context advertising the native_omnichannel capability.
    /// </summary>
    private static void RequireCapability(LockedOrganizationContext context)
    {
        if (!context.Capabilities.Contains("native_omnichannel"))
        {
            throw new SessionGateException("Native omnichannel capability is required.");
        }
    }

    /// <summary>
    /// Accepts 1 to 160 characters drawn only from ASCII letters, digits, hyphen and underscore;
    /// for example "rcv_01-a" passes and "rcv 01" fails.
    /// </summary>
    private static void RequireId(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > 160 ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_')))
        {
            throw new ContractViolationException($"Locked {name} identity is invalid.");
        }
    }

    /// <summary>
    /// Keys must be 16 to 128 characters from the same alphabet as ids; a 15-character key fails.
    /// </summary>
    private static void RequireKey(string value)
    {
        if (value.Length is < 16 or > 128 ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_')))
        {
            throw new ContractViolationException("Locked receiver idempotency key is invalid.");
        }
    }

    /// <summary>
    /// A TaskCanceledException counts as unknown only when the caller's token was not cancelled,
    /// such as a timeout; caller cancellation propagates as is.
    /// </summary>
    private static bool OutcomeUnknown(Exception error, CancellationToken cancellationToken) =>
        error is HttpRequestException or IOException ||
        (error is TaskCanceledException && !cancellationToken.IsCancellationRequested);

    /// <summary>
    /// The binding records the operation name, the resource id and the idempotency key that were
    /// sent with the request.
    /// </summary>
    private static LockedOutcomeUnknownException Unknown(
        string operation,
        string resourceId,
        string idempotencyKey,
        Exception error) => new(
            new LockedRetryBinding(operation, resourceId, idempotencyKey),
            error);

    /// <summary>
    /// Revisions are read as strings and parsed in DecodeReceiver.
    /// </summary>
    private sealed record ReceiverWire(
        [property: JsonPropertyName("receiverId")] string ReceiverId,
        [property: JsonPropertyName("revision")] string Revision,
        [property: JsonPropertyName("ownerUserId")] string OwnerUserId,
        [property: JsonPropertyName("sessionFamilyId")] string SessionFamilyId,
        [property: JsonPropertyName("appInstallationId")] string AppInstallationId,
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("pushProvider")] string PushProvider,
        [property: JsonPropertyName("addressRevision")] string AddressRevision,
        [property: JsonPropertyName("state")] string State,
        [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);

    /// <summary>
    /// Serialized only to build the enrolment body.
    /// </summary>
    private sealed class LockedReceiverEnrollmentRequest(
        string appInstallationId,
        string platform,
        string pushProvider,
        string pushAddress)
    {
        [JsonPropertyName("appInstallationId")]
        public string AppInstallationId { get; } = appInstallationId;

        [JsonPropertyName("platform")]
        public string Platform { get; } = platform;

        [JsonPropertyName("pushProvider")]
        public string PushProvider { get; } = pushProvider;

        [JsonPropertyName("pushAddress")]
        public string PushAddress { get; } = pushAddress;

        /// <summary>
        /// Returns fixed text so formatting or logging this object does not print the push address.
        /// </summary>
        public override string ToString() => "[Bottle write-only receiver enrollment]";
    }
}
