/*
 * Runs a cache-sync protocol through a LockedOperationExecutor: baseline and reconcile requests,
 * paged change reads, checkpoint acknowledgements, batched resource resolution, realtime tickets,
 * heartbeats and a server-sent event stream. Each HTTP request goes through Call, which checks the
 * JSON envelope and the response owner against the organization context and returns a cloned data
 * element. The public static validators return their input or throw, so they are chained inline to
 * check and compare in one expression. Owner or scope mismatches raise SessionGateException, while
 * malformed shapes raise ContractViolationException. SharedSyncProgress supplies the client id,
 * checkpoint, position and scope that requests carry and that responses are checked against.
 */
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Numerics;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Core.Api;

/// <summary>Exhaustive closed endpoint/schema service; owner authority is recomputed and classified locally.</summary>
public sealed class LockedSharedCacheService
{
    private readonly LockedOperationExecutor executor;
    public LockedSharedCacheService(LockedOperationExecutor executor) => this.executor = executor;
    /// <summary>
    /// Maps each typed communication schema to Closed, the full set of allowed property names, and
    /// Required, the names that must be present. The SMS entry's readReceipt is the only name in
    /// Closed that is missing from Required, so it is the only field that may be omitted.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string[] Closed, string[] Required)>
        CommunicationFields = new Dictionary<string, (string[] Closed, string[] Required)>(StringComparer.Ordinal)
        {
            ["smsCommunication"] = (new[] { "attachmentCount", "channel", "channelThreadId", "communicationAccountId", "communicationId", "contactConversationId", "contentState", "delivery", "direction", "occurredAt", "preview", "remoteParticipant", "revision", "route", "readReceipt" }, new[] { "channel", "communicationId", "revision", "contactConversationId", "channelThreadId", "communicationAccountId", "direction", "occurredAt", "route", "remoteParticipant", "preview", "delivery", "contentState", "attachmentCount" }),
            ["emailInboundCommunication"] = (new[] { "attachmentCount", "channel", "channelThreadId", "communicationAccountId", "communicationId", "contactConversationId", "contentState", "delivery", "direction", "header", "occurredAt", "preview", "revision", "route" }, new[] { "channel", "communicationId", "revision", "contactConversationId", "channelThreadId", "communicationAccountId", "occurredAt", "route", "header", "preview", "contentState", "attachmentCount", "direction", "delivery" }),
            ["emailOutboundCommunication"] = (new[] { "attachmentCount", "channel", "channelThreadId", "communicationAccountId", "communicationId", "contactConversationId", "contentState", "delivery", "direction", "header", "occurredAt", "preview", "revision", "route", "sourceDraft" }, new[] { "channel", "communicationId", "revision", "contactConversationId", "channelThreadId", "communicationAccountId", "occurredAt", "route", "header", "preview", "contentState", "attachmentCount", "direction", "sourceDraft", "delivery" }),
            ["voiceCommunication"] = (new[] { "channel", "channelThreadId", "communicationAccountId", "communicationId", "contactConversationId", "direction", "durationSeconds", "kind", "occurredAt", "recordingState", "remoteParticipant", "revision", "route", "transcriptState" }, new[] { "channel", "communicationId", "revision", "contactConversationId", "channelThreadId", "communicationAccountId", "kind", "direction", "occurredAt", "route", "remoteParticipant", "durationSeconds", "transcriptState", "recordingState" }),
            ["internalNoteCommunication"] = (new[] { "author", "channel", "channelThreadId", "communicationAccountId", "communicationId", "contactConversationId", "contentState", "kind", "occurredAt", "preview", "revision" }, new[] { "channel", "communicationId", "revision", "contactConversationId", "channelThreadId", "communicationAccountId", "kind", "occurredAt", "author", "preview", "contentState" })
        };
    /// <summary>
    /// Accepts 16 to 128 characters drawn from letters, digits, underscore and hyphen, and returns
    /// the value unchanged so callers can compare the result directly.
    /// </summary>
    public static string Id(string value) => Regex.IsMatch(value, "^[A-Za-z0-9_-]{16,128}$") ? value : throw new ContractViolationException("Shared ID invalid.");
    /// <summary>
    /// Accepts only canonical unsigned decimals of 1 to 20 digits. NumberStyles.None rejects signs
    /// and whitespace. The round-trip comparison rejects leading zeros: "007" parses to 7, and "7"
    /// differs from "007", so it throws. Values above ulong's range fail TryParse. Because the
    /// accepted text is canonical, later code can compare positions as plain strings.
    /// </summary>
    public static string Decimal(string value) { int l = value.Length; return l is > 0 and <= 20 && ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed.ToString(CultureInfo.InvariantCulture) == value ? value : throw new ContractViolationException("Shared decimal invalid."); }
    /// <summary>
    /// Uses the same alphabet as Id but accepts lengths from 43 to 2048.
    /// </summary>
    public static string Token(string value) => Regex.IsMatch(value, "^[A-Za-z0-9_-]{43,2048}$") ? value : throw new ContractViolationException("Shared token invalid.");
    public static DateTimeOffset Timestamp(string value)
    {
        // The length cap and regex run before parsing, so only an ISO 8601 form with a seconds
        // field and an explicit Z or ±hh:mm offset reaches DateTimeOffset.TryParse. RoundtripKind
        // keeps the stated offset.
        if (value.Length <= 40 && Regex.IsMatch(value, @"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(\.[0-9]+)?(Z|[+-][0-9]{2}:[0-9]{2})$") && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)) return parsed;
        throw new ContractViolationException("Shared timestamp invalid.");
    }
    /// <summary>
    /// A missing property makes GetProperty throw KeyNotFoundException, and a non-string value
    /// makes GetString throw InvalidOperationException. Only a JSON null reaches the
    /// ContractViolationException branch.
    /// </summary>
    public static string Text(JsonElement value, string name) => value.GetProperty(name).GetString() ?? throw new ContractViolationException("Shared string absent.");
    public static void Exact(JsonElement value, params string[] names)
    {
        // Requires an object whose property names match names exactly, with nothing extra and
        // nothing missing.
        if (value.ValueKind != JsonValueKind.Object) throw new ContractViolationException("Shared object required.");
        var actual = value.EnumerateObject().Select(x => x.Name).ToArray();
        // JsonDocument keeps duplicate property names, so the distinct count catches them. With
        // names {"a","b"} and actual {"a","a"}, the lengths match but the distinct count is 1, so
        // it throws. Sorting both sides makes the comparison ignore order.
        if (actual.Length != names.Length || actual.Distinct(StringComparer.Ordinal).Count() != names.Length || !actual.Order(StringComparer.Ordinal).SequenceEqual(names.Order(StringComparer.Ordinal))) throw new ContractViolationException("Shared closed shape invalid.");
    }
    /// <summary>
    /// Checks an authority object. User, organization and authorization revision must equal the
    /// context. Scope and representation version are always shape-checked, but they are compared
    /// with progress only when progress is supplied.
    /// </summary>
    internal static void Authority(JsonElement authority, LockedOrganizationContext context, SharedSyncProgress? progress = null)
    {
        Exact(authority, "userId", "organizationId", "authorizationRevision", "scopeId", "representationVersion");
        if (Id(Text(authority, "userId")) != context.UserId || Id(Text(authority, "organizationId")) != context.OrganizationId || Decimal(Text(authority, "authorizationRevision")) != context.AuthorizationRevision.ToString(CultureInfo.InvariantCulture)) throw new SessionGateException("Shared owner authority differs.");
        var scope = Id(Text(authority, "scopeId")); var representation = Id(Text(authority, "representationVersion"));
        if (progress is not null && (scope != progress.ScopeId || representation != progress.RepresentationVersion)) throw new SessionGateException("Shared scope differs.");
    }
    /// <summary>
    /// Builds the wire checkpoint. Explicit token and position arguments override progress, and a
    /// missing value throws. The authorization revision comes from the one recorded with the
    /// checkpoint when present, otherwise from the current context.
    /// </summary>
    internal static object Checkpoint(LockedOrganizationContext context, SharedSyncProgress progress, string? token = null, string? position = null) => new { token = Token(token ?? progress.CheckpointToken ?? throw new ContractViolationException("Checkpoint absent.")), position = Decimal(position ?? progress.Position ?? throw new ContractViolationException("Position absent.")), authority = new { userId = context.UserId, organizationId = context.OrganizationId, authorizationRevision = progress.CheckpointAuthorizationRevision ?? context.AuthorizationRevision.ToString(CultureInfo.InvariantCulture), scopeId = Id(progress.ScopeId), representationVersion = Id(progress.RepresentationVersion) } };
    /// <summary>
    /// Sends one operation and checks the response envelope. It returns the data, the executor's
    /// realtime ticket, the server time and the elapsed time measured from before the request until
    /// after validation.
    /// </summary>
    private async Task<(JsonElement Data, string Ticket, DateTimeOffset ServerTime, TimeSpan RequestDuration)> Call(string id, LockedOrganizationContext context, object body, CancellationToken ct, string? key = null, IReadOnlyDictionary<string, string>? path = null)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        // The Idempotency-Key header is sent only when a key is given, and the key is validated as
        // an Id first.
        using var response = await executor.ExecuteAsync(id, new LockedOperationRequest(path, null, key is null ? null : new Dictionary<string, string> { ["Idempotency-Key"] = Id(key) }, JsonSerializer.SerializeToUtf8Bytes(body)), context, ct);
        // Rejects non-JSON responses, absent bodies and bodies over 1 MiB before any parsing.
        if (response.Kind != LockedResponseKind.Json || response.Bytes is null || response.Bytes.Length > 1_048_576) throw new ContractViolationException("Shared bounded JSON required.");
        using var document = JsonDocument.Parse(response.Bytes);
        // The envelope must have exactly success, data and meta, and success must be true. A
        // non-boolean success makes GetBoolean throw.
        var root = document.RootElement; Exact(root, "success", "data", "meta"); if (!root.GetProperty("success").GetBoolean()) throw new ContractViolationException("Shared success flag differs.");
        // The request id is only shape-checked. The server time is kept for TicketAsync's lifetime
        // check.
        var meta = root.GetProperty("meta"); Exact(meta, "requestId", "schema", "organizationId", "authorizationRevision", "serverTime"); Id(Text(meta, "requestId")); var serverTime = Timestamp(Text(meta, "serverTime"));
        // The response must name the same organization and authorization revision as the context.
        // A mismatch raises SessionGateException rather than a contract violation.
        if (Id(Text(meta, "organizationId")) != context.OrganizationId || Decimal(Text(meta, "authorizationRevision")) != context.AuthorizationRevision.ToString(CultureInfo.InvariantCulture)) throw new SessionGateException("Shared response owner differs.");
        // Data is cloned because the JsonDocument is disposed when this method returns.
        return (root.GetProperty("data").Clone(), response.RealtimeTicket, serverTime, System.Diagnostics.Stopwatch.GetElapsedTime(started));
    }
    /// <summary>
    /// Passes the caller's JSON through as the body with a required idempotency key. Only the
    /// envelope is checked.
    /// </summary>
    public async Task<JsonElement> BaselineAsync(LockedOrganizationContext context, JsonElement request, string key, CancellationToken ct) => (await Call("cache_sync.baseline.create", context, request, ct, key)).Data;
    public async Task<JsonElement> ReconcileAsync(LockedOrganizationContext context, JsonElement request, string key, CancellationToken ct) => (await Call("cache_sync.reconcile.create", context, request, ct, key)).Data;
    /// <summary>
    /// Checks one changes page against the state that requested it and returns the communication
    /// and activity_conversation references it upserts. The returned list has one entry per
    /// identity.
    /// </summary>
    public IReadOnlyList<SharedSyncReference> PresentedReferences(JsonElement page, SharedSyncProgress state, LockedOrganizationContext context)
    {
        Exact(page, "clientId", "authority", "fromPosition", "throughPosition", "currentHeadPosition", "nextCheckpoint", "hasMore", "units", "continuationCursor"); Authority(page.GetProperty("authority"), context, state);
        // The page must answer this client at exactly the stored position, so a page for another
        // cursor is rejected.
        if (Text(page, "clientId") != state.ClientId || Decimal(Text(page, "fromPosition")) != state.Position) throw new ContractViolationException("Shared page request differs.");
        var from = BigInteger.Parse(Text(page, "fromPosition")); var through = BigInteger.Parse(Decimal(Text(page, "throughPosition")));
        var head = BigInteger.Parse(Decimal(Text(page, "currentHeadPosition")));
        // Positions must satisfy from ≤ through ≤ head, compared numerically as BigInteger.
        if (from > through || through > head) throw new ContractViolationException("Shared page order differs.");
        var checkpoint = page.GetProperty("nextCheckpoint"); Exact(checkpoint, "token", "position", "authority"); Authority(checkpoint.GetProperty("authority"), context, state);
        Token(Text(checkpoint, "token"));
        // The position is compared as text with throughPosition, which Decimal has already
        // checked, so only the same canonical number passes.
        if (Text(checkpoint, "position") != Text(page, "throughPosition")) throw new ContractViolationException("Shared checkpoint cut differs.");
        var units = page.GetProperty("units").EnumerateArray().ToArray();
        // A page may hold at most 100 units.
        if (units.Length > 100) throw new ContractViolationException("Shared per-page headers bound.");
        var refs = new Dictionary<(string type, string id, string representation), SharedSyncReference>();
        var seenEventIds = new HashSet<string>(StringComparer.Ordinal);
        int transitions = 0;
        foreach (var unit in units)
        {
            Exact(unit, "unitId", "position", "partIndex", "lastPart", "changes"); Id(Text(unit, "unitId"));
            var unitPosition = BigInteger.Parse(Decimal(Text(unit, "position")));
            // Each unit's position must lie in the half-open range (from, head], and partIndex
            // must not be negative.
            if (unitPosition <= from || unitPosition > head || unit.GetProperty("partIndex").GetInt32() < 0) throw new ContractViolationException("Shared part bound differs.");
            var changes = unit.GetProperty("changes").EnumerateArray().ToArray();
            // A unit may hold at most 100 changes. An empty unit is allowed only as a closing part
            // after the first, meaning lastPart is true and partIndex is greater than 0.
            if (changes.Length > 100 || (changes.Length == 0 && (!unit.GetProperty("lastPart").GetBoolean() || unit.GetProperty("partIndex").GetInt32() == 0))) throw new ContractViolationException("Shared part empty/size invalid.");
            foreach (var change in changes)
            {
                // The transitions counter spans the whole page, so a 17th change in any unit
                // throws, which matches the limit of 16 sent by ChangesAsync. Event ids must be
                // unique within the page, and each change must sit at its unit's position.
                if (++transitions > 16 || !seenEventIds.Add(Id(Text(change, "eventId"))) || Decimal(Text(change, "position")) != Text(unit, "position")) throw new ContractViolationException("Shared request16 change binding differs.");
                var kind = Text(change, "kind");
                if (kind == "upsert")
                {
                    Exact(change, "position", "eventId", "kind", "reference"); var r = change.GetProperty("reference"); Exact(r, "identity", "revision", "payloadSchema", "publishedPosition");
                    // The resource id, representation id and revision are validated here even for
                    // resource types that are later dropped.
                    var i = r.GetProperty("identity"); Exact(i, "resourceType", "resourceId", "representationId"); Id(Text(i, "resourceId")); Id(Text(i, "representationId")); Decimal(Text(r, "revision"));
                    // An upsert must be published at the position of the unit that carries it.
                    if (Text(r, "publishedPosition") != Text(unit, "position")) throw new ContractViolationException("Shared publication position differs.");
                    var type = Text(i, "resourceType"); if (type is "communication" or "activity_conversation")
                    {
                        // Keyed by identity, so a later upsert of the same resource and
                        // representation replaces the earlier one and the last revision seen wins.
                        // Reference re-checks the shape and also requires the matching
                        // payloadSchema.
                        var reference = Reference(r); refs[(reference.ResourceType, reference.ResourceId, reference.RepresentationId)] = reference;
                    }
                }
                else if (kind == "withdraw") Exact(change, "position", "eventId", "kind", "withdrawal");
                else throw new ContractViolationException("Shared change kind invalid.");
            }
        }
        return refs.Values.ToArray();
    }
    /// <summary>
    /// Checks an authority control message against the session and the current scope.
    /// </summary>
    internal static void ValidateScopeControl(JsonElement control, LockedOrganizationContext context, SharedSyncProgress progress)
    {
        Exact(control, "authority", "target", "action", "reason"); Authority(control.GetProperty("authority"), context, progress);
        var target = control.GetProperty("target"); var kind = Text(target, "kind");
        // A retired_scope target must name the scope currently in progress, otherwise
        // SessionGateException is raised. An account target only needs a well-formed account id.
        if (kind == "retired_scope") { Exact(target, "kind", "scopeId"); if (Id(Text(target, "scopeId")) != progress.ScopeId) throw new SessionGateException("Retired scope differs."); }
        else if (kind == "account") { Exact(target, "kind", "communicationAccountId"); Id(Text(target, "communicationAccountId")); }
        else throw new ContractViolationException("Authority target unknown.");
        var action = Text(control, "action");
        // Both the action and the reason must come from fixed sets. Any other combination throws,
        // even when the target is valid.
        if ((action is not ("protect_and_reconcile" or "purge_and_close")) || (Text(control, "reason") is not ("scope_changed" or "scope_revoked" or "session_revoked"))) throw new ContractViolationException("Authority disposition unknown.");
    }
    /// <summary>
    /// Requests at most 16 changes from the stored checkpoint, with the stored continuation token,
    /// which may be null. No idempotency key is sent. The returned page is checked only at the
    /// envelope level, and PresentedReferences performs the page checks.
    /// </summary>
    public async Task<JsonElement> ChangesAsync(LockedOrganizationContext context, SharedSyncProgress progress, CancellationToken ct) => (await Call("cache_sync.changes.page", context, new { clientId = Id(progress.ClientId), checkpoint = Checkpoint(context, progress), limit = 16, continuationToken = progress.ContinuationToken }, ct)).Data;
    public async Task AckAsync(LockedOrganizationContext context, SharedSyncProgress progress, CancellationToken ct)
    {
        // An ACK replays a recorded attempt. The key, position and token must all be stored in
        // progress before sending, so a retry reuses the same idempotency key and checkpoint.
        if (progress.AckKey is null || progress.AckPosition is null || progress.AckToken is null) throw new ContractViolationException("Durable ACK attempt absent.");
        var data = (await Call("cache_sync.checkpoint.ack", context, new { clientId = Id(progress.ClientId), checkpoint = Checkpoint(context, progress, progress.AckToken, progress.AckPosition) }, ct, progress.AckKey)).Data;
        Exact(data, "clientId", "acknowledgedPosition", "authority"); Authority(data.GetProperty("authority"), context, progress);
        // The receipt must echo this client and exactly the position that was sent.
        if (Text(data, "clientId") != progress.ClientId || Decimal(Text(data, "acknowledgedPosition")) != progress.AckPosition) throw new ContractViolationException("ACK receipt differs from durable attempt.");
    }
    /// <summary>
    /// Parses a reference object and accepts only the two resolvable types, each with its fixed
    /// schema name: communication with "communication", and activity_conversation with
    /// "activityConversation".
    /// </summary>
    internal static SharedSyncReference Reference(JsonElement value)
    {
        Exact(value, "identity", "revision", "payloadSchema", "publishedPosition"); var i = value.GetProperty("identity"); Exact(i, "resourceType", "resourceId", "representationId");
        var type = Text(i, "resourceType"); var schema = Text(value, "payloadSchema");
        if (type is not ("communication" or "activity_conversation") || schema != (type == "communication" ? "communication" : "activityConversation")) throw new ContractViolationException("Unrequested resolved projection type.");
        return new SharedSyncReference(type, Id(Text(i, "resourceId")), Id(Text(i, "representationId")), Decimal(Text(value, "revision")), schema, Decimal(Text(value, "publishedPosition")));
    }
    /// <summary>
    /// Produces the same shape that Reference parses, so a reference can be sent and read back
    /// unchanged.
    /// </summary>
    internal static object WireReference(SharedSyncReference value) => new { identity = new { resourceType = value.ResourceType, resourceId = value.ResourceId, representationId = value.RepresentationId }, revision = value.Revision, payloadSchema = value.PayloadSchema, publishedPosition = value.PublishedPosition };
    public async Task<SharedSyncResolveBatch> ResolveAsync(LockedOrganizationContext context, SharedSyncProgress progress, IReadOnlyList<SharedSyncReference> references, CancellationToken ct)
    {
        // A batch must hold 1 to 100 references, with no identity repeated. Repeats are judged on
        // type, id and representation, ignoring revision.
        if (references.Count is < 1 or > 100 || references.Select(x => (x.ResourceType, x.ResourceId, x.RepresentationId)).Distinct().Count() != references.Count) throw new ContractViolationException("Resolve request bound/identity invalid.");
        // The authority is built from the current context revision, not the checkpoint's, and no
        // continuation token is sent.
        var data = (await Call("cache_sync.resources.resolve", context, new { clientId = Id(progress.ClientId), authority = new { userId = context.UserId, organizationId = context.OrganizationId, authorizationRevision = context.AuthorizationRevision.ToString(CultureInfo.InvariantCulture), scopeId = Id(progress.ScopeId), representationVersion = Id(progress.RepresentationVersion) }, continuationToken = (string?)null, references = references.Select(WireReference).ToArray() }, ct)).Data;
        return DecodeResolved(data, context, progress, references);
    }
    /// <summary>
    /// Results must match the request one for one and in the same order. Each result is sorted into
    /// a value, a withdrawal, or a superseded entry, which is checked and then discarded.
    /// </summary>
    internal static SharedSyncResolveBatch DecodeResolved(JsonElement value, LockedOrganizationContext context, SharedSyncProgress progress, IReadOnlyList<SharedSyncReference> references)
    {
        Exact(value, "authority", "results"); Authority(value.GetProperty("authority"), context, progress);
        var results = value.GetProperty("results").EnumerateArray().ToArray();
        if (results.Length != references.Count) throw new ContractViolationException("Resolve count differs.");
        var values = new List<SharedSyncResolvedValue>(); var withdrawn = new List<SharedSyncResolvedWithdrawal>();
        for (var i = 0; i < results.Length; i++)
        {
            // Withdrawn results parse their requested reference with
            // ConversationDiskCache.ParseSharedReference. All other kinds use Reference, which
            // admits only the two resolvable types.
            var result = results[i]; var kind = Text(result, "kind"); var requested = kind == "withdrawn" ? ConversationDiskCache.ParseSharedReference(result.GetProperty("requested")) : Reference(result.GetProperty("requested"));
            if (requested != references[i]) throw new ContractViolationException("Resolve order/identity differs.");
            if (kind == "value") { Exact(result, "kind", "requested", "value"); ValidateValue(requested, result.GetProperty("value")); values.Add(new SharedSyncResolvedValue(requested, result.GetProperty("value").Clone())); }
            else if (kind == "superseded")
            {
                Exact(result, "kind", "requested", "current"); var current = Reference(result.GetProperty("current"));
                // A superseded result must point to the same identity with a strictly higher
                // revision and a strictly later published position. For example, requested
                // revision 3 at position 10 needs current revision ≥ 4 at position ≥ 11. Neither
                // the value nor the withdrawal list receives it.
                if (current.ResourceType != requested.ResourceType || current.ResourceId != requested.ResourceId || current.RepresentationId != requested.RepresentationId || BigInteger.Parse(current.Revision) <= BigInteger.Parse(requested.Revision) || BigInteger.Parse(current.PublishedPosition) <= BigInteger.Parse(requested.PublishedPosition)) throw new ContractViolationException("Superseded reference invalid.");
            }
            else if (kind == "withdrawn") { Exact(result, "kind", "requested", "withdrawal", "publishedPosition"); withdrawn.Add(ValidateResolvedWithdrawal(result, requested)); }
            else throw new ContractViolationException("Resolve disposition unknown.");
        }
        return new SharedSyncResolveBatch(values, withdrawn);
    }
    /// <summary>
    /// Checks a withdrawn result against the reference that was requested and returns the
    /// withdrawal body together with its published position.
    /// </summary>
    internal static SharedSyncResolvedWithdrawal ValidateResolvedWithdrawal(JsonElement result, SharedSyncReference requested)
    {
        Exact(result, "kind", "requested", "withdrawal", "publishedPosition"); if (Text(result, "kind") != "withdrawn" || ConversationDiskCache.ParseSharedReference(result.GetProperty("requested")) != requested) throw new ContractViolationException("Resolved withdrawal request differs.");
        var publishedPosition = Decimal(Text(result, "publishedPosition"));
        // The withdrawal may be published no earlier than the requested reference. Its revision
        // must be positive, and its reason must come from a fixed set.
        var withdrawal = result.GetProperty("withdrawal"); Exact(withdrawal, "target", "revision", "reason"); if (BigInteger.Parse(publishedPosition) < BigInteger.Parse(requested.PublishedPosition) || BigInteger.Parse(Decimal(Text(withdrawal, "revision"))) <= 0 || Text(withdrawal, "reason") is not ("deleted" or "archived" or "spam" or "authority_withdrawn")) throw new ContractViolationException("Resolved withdrawal bound invalid.");
        var target = withdrawal.GetProperty("target"); var kind = Text(target, "kind");
        if (kind == "resource")
        {
            Exact(target, "kind", "identity"); var identity = target.GetProperty("identity"); Exact(identity, "resourceType", "resourceId", "representationId");
            // A resource withdrawal must target the requested identity with a revision no lower
            // than the requested one. The revision was already checked by Decimal above, so
            // parsing it cannot fail here.
            if (Text(identity, "resourceType") != requested.ResourceType || Id(Text(identity, "resourceId")) != requested.ResourceId || Id(Text(identity, "representationId")) != requested.RepresentationId || BigInteger.Parse(Text(withdrawal, "revision")) < BigInteger.Parse(requested.Revision)) throw new ContractViolationException("Resolved resource withdrawal differs.");
        }
        else if (kind == "message")
        {
            // A message withdrawal is accepted only for the two listed resource types and must
            // name the requested resource id. A representation is not compared.
            Exact(target, "kind", "resourceType", "resourceId"); if (requested.ResourceType is not ("communication" or "internal_chat_message") || Text(target, "resourceType") != requested.ResourceType || Id(Text(target, "resourceId")) != requested.ResourceId) throw new ContractViolationException("Resolved message withdrawal differs.");
        }
        else throw new ContractViolationException("Resolved withdrawal kind unknown.");
        return new SharedSyncResolvedWithdrawal(requested, withdrawal.Clone(), publishedPosition);
    }
    /// <summary>
    /// Confirms that a resolved value decodes as its reference's type and describes the same
    /// resource.
    /// </summary>
    internal static void ValidateValue(SharedSyncReference reference, JsonElement value)
    {
        if (reference.ResourceType == "activity_conversation")
        {
            var conversation = LockedActivityService.DecodeConversation(value);
            // When the conversation is scoped to an account, its latest activity must belong to
            // that account.
            if (conversation.ContactConversationId != reference.ResourceId || (conversation.ScopeAccountId is { } account && conversation.LatestActivity.CommunicationAccountId != account)) throw new ContractViolationException("Resolved conversation identity differs.");
        }
        else if (reference.ResourceType == "communication")
        {
            var channel = Text(value, "channel");
            if (channel is not ("sms" or "email" or "voice" or "internal")) throw new ContractViolationException("Resolved communication channel unknown.");
            // Email is split by direction: only "inbound" selects the inbound schema, and any
            // other direction selects outbound. The range check two lines above guarantees one of
            // the four branches applies.
            var typed = channel == "sms" ? "smsCommunication" : channel == "email" ? (Text(value, "direction") == "inbound" ? "emailInboundCommunication" : "emailOutboundCommunication") : channel == "voice" ? "voiceCommunication" : "internalNoteCommunication";
            var allowed = CommunicationFields[typed];
            var actual = value.EnumerateObject().Select(x => x.Name).ToArray();
            // Rejects duplicate names, names outside Closed and missing Required names. Optional
            // Closed fields may be absent, so this check is looser than Exact.
            if (actual.Distinct(StringComparer.Ordinal).Count() != actual.Length || actual.Any(x => !allowed.Closed.Contains(x, StringComparer.Ordinal)) || allowed.Required.Any(x => !value.TryGetProperty(x, out _))) throw new ContractViolationException("Resolved communication closed fields differ.");
            Decimal(Text(value, "revision"));
            // Renames revision to communicationRevision before passing the value to
            // DecodeActivity. Add cannot collide, because communicationRevision is in no Closed
            // list and was rejected above.
            var flat = value.EnumerateObject().Where(x => x.Name != "revision").ToDictionary(x => x.Name, x => x.Value.Clone(), StringComparer.Ordinal); flat.Add("communicationRevision", value.GetProperty("revision").Clone());
            if (LockedActivityService.DecodeActivity(JsonSerializer.SerializeToElement(flat)).CommunicationId != reference.ResourceId) throw new ContractViolationException("Resolved communication identity differs.");
        }
        else throw new ContractViolationException("Resolved type has no admitted native projection decoder.");
    }
    /// <summary>
    /// Requests a realtime ticket for the stored checkpoint. The returned descriptor must point at
    /// this API origin and expire within a bound. The transport credential comes from the
    /// response's RealtimeTicket, not from the data, and requestStarted is returned as a raw
    /// Stopwatch timestamp.
    /// </summary>
    public async Task<(JsonElement Data, string Ticket, DateTimeOffset ServerTime, long RequestStarted)> TicketAsync(LockedOrganizationContext context, SharedSyncProgress progress, string key, CancellationToken ct)
    {
        var requestStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        var (data, ticket, serverTime, duration) = await Call("cache_sync.realtime.ticket.create", context, new { clientId = Id(progress.ClientId), protocol = "bottle_cache_sync.v1", checkpoint = Checkpoint(context, progress) }, ct, key);
        Exact(data, "connectionId", "protocol", "streamUrl", "expiresAt");
        var connection = Id(Text(data, "connectionId")); var expiry = Timestamp(Text(data, "expiresAt")) - serverTime;
        // The lifetime is expiresAt minus serverTime. It must outlast the request's own duration
        // and be at most 60 seconds. With serverTime 12:00:00Z and expiresAt 12:00:30Z the
        // lifetime is 30 seconds, which passes when the call took under 30 seconds. An expiresAt
        // of 12:01:30Z gives 90 seconds and throws.
        if (Text(data, "protocol") != "bottle_cache_sync.v1" || expiry <= duration || expiry > TimeSpan.FromSeconds(60)) throw new ContractViolationException("Shared ticket lifetime invalid.");
        // With UriKind.Absolute, the constructor throws UriFormatException for a relative or
        // malformed URL.
        var uri = new Uri(Text(data, "streamUrl"), UriKind.Absolute);
        // GetLeftPart(Authority) includes scheme, host and port, so all three must equal the
        // shared API origin. The path must be exactly the stream route for this connection, with
        // no user info, query or fragment.
        if (uri.GetLeftPart(UriPartial.Authority) != executor.SharedApiOrigin.GetLeftPart(UriPartial.Authority) || uri.Scheme != "https" || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/api/v2/cache-sync/v1/realtime/connections/" + connection + "/stream") throw new ContractViolationException("Shared stream URL differs.");
        var credential = ticket ?? throw new ContractViolationException("Shared transport credential absent.");
        if (!Regex.IsMatch(credential, "^[A-Za-z0-9_-]{43,256}$")) throw new ContractViolationException("Shared ticket shape invalid.");
        return (data, credential, serverTime, requestStarted);
    }
    /// <summary>
    /// Acknowledges one heartbeat. The connection id goes in the path and the heartbeat id in the
    /// body, with no idempotency key, and the receipt must echo both ids exactly.
    /// </summary>
    public async Task HeartbeatAsync(LockedOrganizationContext context, string connection, string heartbeat, CancellationToken ct) { var (data, _, _, _) = await Call("cache_sync.realtime.heartbeat.ack", context, new { heartbeatId = Id(heartbeat) }, ct, null, new Dictionary<string, string> { ["connectionId"] = Id(connection) }); Exact(data, "connectionId", "heartbeatId"); if (Text(data, "connectionId") != connection || Text(data, "heartbeatId") != heartbeat) throw new ContractViolationException("Heartbeat receipt mismatch."); }
    /// <summary>
    /// Parses a strict LF-only server-sent event stream into validated event envelopes. Frames must
    /// end with a blank line and carry exactly id, event and data lines. The finally block disposes
    /// the response when the stream ends, fails, or the consumer stops iterating early.
    /// </summary>
    public async IAsyncEnumerable<JsonElement> StreamAsync(LockedOrganizationContext context, JsonElement descriptor, string ticket, [EnumeratorCancellation] CancellationToken ct)
    {
        LockedOperationResponse? response = null;
        try
        {
            response = await executor.OpenSharedStreamAsync(context, Id(Text(descriptor, "connectionId")), ticket, ct);
            var buffer = new byte[4096]; using var raw = new MemoryStream(); int previous = -1;
            while (true)
            {
                // A zero-byte read means the stream has ended. Any partial frame left over is
                // rejected below.
                var count = await response.Stream.ReadAsync(buffer, ct); if (count == 0) break;
                for (int i = 0; i < count; i++)
                {
                    // Any carriage return is rejected, so CRLF framing never parses.
                    var b = buffer[i]; if (b == '\r') throw new ContractViolationException("Shared SSE requires LF.");
                    // The bound is per frame, because raw is cleared after each complete frame.
                    raw.WriteByte(b); if (raw.Length > 65_536) throw new ContractViolationException("Shared SSE frame exceeds producer bound.");
                    if (previous == '\n' && b == '\n')
                    {
                        // Resetting previous stops the frame's closing LF from pairing with the
                        // next byte and ending an empty frame.
                        var frame = raw.ToArray(); raw.SetLength(0); previous = -1;
                        // A frame of exactly ":\n\n" is a comment-only keep-alive and is skipped.
                        if (frame.AsSpan().SequenceEqual(":\n\n"u8)) continue;
                        // The trailing two LFs are dropped before splitting. The decoder throws on
                        // invalid UTF-8.
                        var lines = new UTF8Encoding(false, true).GetString(frame, 0, frame.Length - 2).Split('\n');
                        if (lines.Length != 3 || !lines[0].StartsWith("id: ", StringComparison.Ordinal) || !lines[1].StartsWith("event: ", StringComparison.Ordinal) || !lines[2].StartsWith("data: ", StringComparison.Ordinal)) throw new ContractViolationException("Shared SSE wire invalid.");
                        // The data after "data: " must be JSON, and the root is cloned because the
                        // document is disposed when this block exits.
                        using var document = JsonDocument.Parse(lines[2][6..]); var root = document.RootElement.Clone();
                        Exact(root, "eventId", "type", "protocol", "payload");
                        // The envelope's eventId and type must repeat the id and event lines, and
                        // the type must be one of five listed values.
                        if (Id(Text(root, "eventId")) != lines[0][4..] || Text(root, "type") != lines[1][7..] || Text(root, "protocol") != "bottle_cache_sync.v1" || Text(root, "type") is not ("ready" or "changes" or "heartbeat" or "authority" or "draining")) throw new ContractViolationException("Shared SSE identity differs.");
                        yield return root; continue;
                    }
                    previous = b;
                }
            }
            // Leftover bytes at end of stream mean the last frame never completed with a blank
            // line.
            if (raw.Length != 0) throw new ContractViolationException("Shared SSE truncated.");
        }
        finally { if (response is not null) await response.DisposeAsync(); }
    }
}
