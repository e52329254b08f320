/*
 * Wraps a LockedOperationExecutor so realtime tickets, heartbeats, stream opening and catch-up
 * sync calls become typed results. Each method checks its inputs, sends a named operation through
 * the executor, and passes the reply to Root, which checks the schema, the success flag and the
 * organization authority. The method then decodes the data, and Exact rejects any object whose
 * property set differs from the expected one. The catch-up reads are linked only by the catch-up
 * id, the cache generation and the binding that every reply must repeat. Authority or expiry
 * mismatches raise SessionGateException, and malformed data raises ContractViolationException.
 */
using System.Net.Http;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
namespace Bottle.Windows.Core.Api;
/// <summary>Exact authenticated realtime, catch-up, delta, and resource adapter.</summary>
public sealed class LockedRealtimeSyncService
{
    /// <summary>
    /// The only instance state. Every request, including stream opening, goes through this
    /// executor.
    /// </summary>
    readonly LockedOperationExecutor _executor;
    /// <summary>
    /// Web defaults give camelCase names. Disallowing unmapped members makes deserializing
    /// acceptedClientState fail on unknown properties. WhenWritingNull leaves null fields out of
    /// bodies, so a cold-start state is sent without its empty fields.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// 16 KiB cap per server-sent event frame, handed to each LockedRealtimeEventStream that
    /// OpenStreamAsync returns.
    /// </summary>
    const int MaxSseFrameBytes = 16 * 1024;
    /// <summary>Creates an adapter around the ordered production executor.</summary>
    public LockedRealtimeSyncService(LockedOperationExecutor executor) { _executor = executor; }
    /// <summary>Atomically creates one exact in-process realtime connection and ticket.</summary>
    public async Task<LockedRealtimeTicketAdmission> CreateTicketAsync(LockedOrganizationContext context, LockedRealtimeClientState state, string idempotencyKey, CancellationToken cancellationToken)
    {
        // All checks run before serialization, so a bad context, state or key never produces a
        // request body.
        RequireContext(context); ValidateClientState(state, context); RequireOpaque(idempotencyKey, "realtime ticket idempotency key");
        // The body holds the client's cache position. It is zeroed in the finally block whether
        // the call succeeds or fails.
        var body = JsonSerializer.SerializeToUtf8Bytes(new { schemaVersion = "bottle_realtime.v1", clientState = state }, Json);
        // The catch turns transport failures and timeouts not caused by the caller into
        // LockedOutcomeUnknownException. That exception carries the idempotency key, because the
        // ticket may or may not have been created.
        try
        {
            // The request arguments are path parameters, query, headers and body. Here only the
            // Idempotency-Key header and the body are set.
            using var response = await _executor.ExecuteAsync("realtime.ticket.create", new(null, null, new Dictionary<string, string> { ["Idempotency-Key"] = idempotencyKey }, body), context, cancellationToken).ConfigureAwait(false);
            var root = Root(response, "realtime_ticket_created.v1", context);
            var data = root.GetProperty("data");
            // The ticket object must have exactly these four properties.
            var ticket = data.GetProperty("ticket"); Exact(ticket, "connectionId", "expiresAt", "protocol", "streamUrl");
            var descriptor = new LockedRealtimeTicketDescriptor(Text(ticket, "connectionId"), ticket.GetProperty("expiresAt").GetDateTimeOffset(), Text(ticket, "protocol"), new(Text(ticket, "streamUrl"), UriKind.Absolute));
            // The descriptor is rejected if the protocol differs, it has already expired, or the
            // stream URL is not plain HTTPS. The URL must have no user info, no query, and exactly
            // the stream path for the escaped connection id. For connection "abc" the path must be
            // "/api/v2/realtime/connections/abc/stream".
            if (descriptor.Protocol != "bottle_realtime.v1" || descriptor.ExpiresAt <= DateTimeOffset.UtcNow || descriptor.StreamUrl.Scheme != Uri.UriSchemeHttps || descriptor.StreamUrl.UserInfo.Length != 0 || descriptor.StreamUrl.Query.Length != 0 || descriptor.StreamUrl.AbsolutePath != "/api/v2/realtime/connections/" + Uri.EscapeDataString(descriptor.ConnectionId) + "/stream") throw new ContractViolationException("Realtime ticket descriptor is invalid.");
            // The ticket secret comes from the response object, not from the JSON body.
            var secret = response.RealtimeTicket;
            // The secret must be exactly 43 characters, each an ASCII letter, digit, '-' or '_'.
            // Anything else counts as absent.
            if (secret is null || secret.Length != 43 || secret.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_'))) throw new ContractViolationException("Realtime ticket credential is absent.");
            // The admission keeps the submitted state and idempotency key alongside the descriptor
            // and secret.
            return new(descriptor, state, secret, idempotencyKey);
        }
        catch (Exception error) when (OutcomeUnknown(error, cancellationToken)) { throw new LockedOutcomeUnknownException(new("realtime.ticket.create", state.Kind, idempotencyKey, null), error); }
        finally { Array.Clear(body); }
    }
    /// <summary>Acknowledges one server-issued heartbeat on its source connection.</summary>
    public async Task<bool> AcknowledgeHeartbeatAsync(LockedOrganizationContext context, string connectionId, string heartbeatId, CancellationToken cancellationToken)
    {
        // Unlike CreateTicketAsync, this method does not map transport failures to an unknown
        // outcome. Such exceptions reach the caller unchanged.
        RequireContext(context); RequireOpaque(connectionId, "connection"); RequireOpaque(heartbeatId, "heartbeat");
        var body = JsonSerializer.SerializeToUtf8Bytes(new { heartbeatId }, Json);
        try
        {
            // The connection id goes into the path, and the body carries only the heartbeat id.
            using var response = await _executor.ExecuteAsync("realtime.heartbeat.ack", new(Path("connectionId", connectionId), null, null, body), context, cancellationToken).ConfigureAwait(false);
            var root = Root(response, "operation_acknowledged.v1", context);
            var data = root.GetProperty("data"); Exact(data, "acknowledged");
            // Returns the server's acknowledged flag as sent. A false value is returned, not
            // thrown.
            return data.GetProperty("acknowledged").GetBoolean();
        }
        finally { Array.Clear(body); }
    }
    /// <summary>Reads one exact catch-up manifest and its complete bounding resources.</summary>
    public async Task<LockedSyncManifest> ReadManifestAsync(LockedOrganizationContext context, string catchupId, string expectedCacheGenerationId, CancellationToken cancellationToken)
    {
        // Path() rejects a blank or over-long catch-up id before the read is sent.
        using var response = await ReadAsync("sync.manifest.read", context, new(Path("catchupId", catchupId), null, null, null), cancellationToken).ConfigureAwait(false);
        var root = Root(response, "sync_manifest.v1", context);
        var manifest = root.GetProperty("data").GetProperty("manifest");
        // The binding must name this catch-up, this context and the expected cache generation, or
        // decoding throws.
        var binding = DecodeBinding(manifest.GetProperty("binding"), context, catchupId, expectedCacheGenerationId);
        var resources = manifest.GetProperty("resources").EnumerateArray().Select(item =>
        {
            // resourceType and mode are required, and snapshotPath is optional.
            Exact(item, ["resourceType", "mode"], ["snapshotPath"]);
            var mode = Text(item, "mode"); if (mode is not ("delta_only" or "full_snapshot")) throw new ContractViolationException("Sync resource mode is invalid.");
            // A missing snapshotPath becomes null. The check below decides whether null is allowed
            // for the resource's mode.
            return new LockedSyncManifestResource(Text(item, "resourceType"), mode, item.TryGetProperty("snapshotPath", out var path) ? path.GetString() : null);
        }).ToArray();
        // Resource types must equal LockedSyncCacheState.ResourceTypes in the same order. A
        // full_snapshot resource needs "/api/v2/sync/catchups/{id}/snapshots/{type}", and
        // delta_only must have no snapshot path. A cold start allows only full snapshots. The
        // delta path must be "/api/v2/sync/catchups/{id}/delta".
        if (!resources.Select(x => x.ResourceType).SequenceEqual(LockedSyncCacheState.ResourceTypes) || resources.Any(x => x.Mode == "full_snapshot" ? x.SnapshotPath != "/api/v2/sync/catchups/" + catchupId + "/snapshots/" + x.ResourceType : x.SnapshotPath is not null) || binding.AcceptedClientState.Kind == "cold_start" && resources.Any(x => x.Mode != "full_snapshot") || Text(manifest, "deltaPath") != "/api/v2/sync/catchups/" + catchupId + "/delta") throw new ContractViolationException("Sync manifest resources are invalid.");
        return new(binding, resources, Text(manifest, "deltaPath"));
    }
    /// <summary>Reads one exact snapshot page for a declared resource type.</summary>
    public async Task<LockedSyncSnapshotPage> ReadSnapshotAsync(LockedOrganizationContext context, string catchupId, string expectedCacheGenerationId, string resourceType, string? cursor, int limit, CancellationToken cancellationToken)
    {
        // The limit and cursor are checked before any request is sent.
        var query = PageQuery(cursor, limit);
        using var response = await ReadAsync("sync.snapshot.read", context, new(new Dictionary<string, string> { ["catchupId"] = catchupId, ["resourceType"] = resourceType }, query, null, null), cancellationToken).ConfigureAwait(false);
        var root = Root(response, "sync_snapshot_page.v1", context);
        var data = root.GetProperty("data");
        // Each snapshot page repeats the binding, so a page from another catch-up or generation is
        // rejected.
        var binding = DecodeBinding(data.GetProperty("binding"), context, catchupId, expectedCacheGenerationId);
        if (Text(data, "resourceType") != resourceType) throw new ContractViolationException("Snapshot resource type changed.");
        // Every resource must belong to the expected generation and resource type. Keys are not
        // checked here.
        var resources = data.GetProperty("resources").EnumerateArray().Select(x => DecodeResource(x, expectedCacheGenerationId, resourceType)).ToArray();
        // nextCursor is null on the last page. snapshotRevision comes from meta.page.
        var (next, revision) = DecodePage(root.GetProperty("meta"), limit);
        return new(binding, resourceType, resources, next, revision);
    }
    /// <summary>Reads one ordered delta page beyond the completed baseline.</summary>
    public async Task<LockedSyncDeltaPage> ReadDeltaAsync(LockedOrganizationContext context, string catchupId, string expectedCacheGenerationId, string? cursor, int limit, CancellationToken cancellationToken)
    {
        // Cursor and limit are checked by PageQuery before the request is built.
        using var response = await ReadAsync("sync.delta.read", context, new(Path("catchupId", catchupId), PageQuery(cursor, limit), null, null), cancellationToken).ConfigureAwait(false);
        var root = Root(response, "sync_delta_page.v1", context);
        var data = root.GetProperty("data");
        var binding = DecodeBinding(data.GetProperty("binding"), context, catchupId, expectedCacheGenerationId);
        var changes = new List<LockedSyncChange>();
        // The set holds position and eventId joined by a NUL character. Each pair may appear only
        // once on a page.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // Both sequence strings were already proven to parse by ValidateBinding inside
        // DecodeBinding.
        ulong.TryParse(binding.FromSequence, out var previous); ulong.TryParse(binding.ThroughSequence, out var throughSequence);
        foreach (var change in data.GetProperty("changes").EnumerateArray())
        {
            var generation = Text(change, "cacheGenerationId"); var eventId = Text(change, "eventId"); var position = Text(change, "position"); var changeKind = Text(change, "changeKind");
            // An upsert must carry resource. A delete must instead carry resourceId and
            // deletedRevision. Any other property, or any missing one, fails Exact.
            Exact(change, changeKind == "upsert" ? ["changeKind", "eventId", "sequence", "position", "cacheGenerationId", "resourceType", "resourceKey", "resource", "stagedCacheCommitId", "stagedCacheSha256"] : ["changeKind", "eventId", "sequence", "position", "cacheGenerationId", "resourceType", "resourceKey", "resourceId", "deletedRevision", "stagedCacheCommitId", "stagedCacheSha256"]);
            var sequenceText = Text(change, "sequence");
            // Sequences must be non-decreasing and inside the binding range. With from "10" and
            // through "15", the run 10, 12, 12, 15 passes. A change at 9 or 16 fails, and so does
            // 13 after 15. A wrong generation, an unknown kind or a repeated position and eventId
            // pair also fails.
            if (!ulong.TryParse(sequenceText, out var sequence) || sequence < previous || sequence > throughSequence || generation != expectedCacheGenerationId || changeKind is not ("upsert" or "delete") || !keys.Add(position + "\0" + eventId)) throw new ContractViolationException("Sync delta change is invalid.");
            previous = sequence; var resourceType = Text(change, "resourceType"); var resourceKey = Text(change, "resourceKey");
            // A delete has no resource key, so its resource stays null. An upsert resource must
            // match the change's type and key.
            var resource = change.TryGetProperty("resource", out var value) && value.ValueKind != JsonValueKind.Null ? DecodeResource(value, expectedCacheGenerationId, resourceType, resourceKey) : null;
            // Catches an upsert whose resource is JSON null, since Exact only checks that the name
            // is present.
            if ((changeKind == "upsert") != (resource is not null)) throw new ContractViolationException("Sync delta resource disposition is invalid.");
            // Delete-only fields are filled only for deletes. The raw change element is cloned
            // into the record.
            changes.Add(new(sequenceText, eventId, position, changeKind, resourceType, resourceKey, generation, Text(change, "stagedCacheCommitId"), Sha(change, "stagedCacheSha256"), resource, changeKind == "delete" ? Text(change, "resourceId") : null, changeKind == "delete" ? Text(change, "deletedRevision") : null, change.Clone()));
        }
        // The exhaustion receipt is optional. An explicit null is treated the same as absent.
        var exhaustion = data.TryGetProperty("exhaustionReceipt", out var receipt) && receipt.ValueKind != JsonValueKind.Null ? receipt.Clone() : (JsonElement?)null;
        var (next, revision) = DecodePage(root.GetProperty("meta"), limit);
        return new(binding, changes, exhaustion, next, revision);
    }
    /// <summary>Reads exact current resource bytes for staging.</summary>
    public async Task<LockedSyncResourceRead> ReadResourceAsync(LockedOrganizationContext context, string cacheGenerationId, string resourceType, string resourceKey, string eventId, string position, string resourceRevision, CancellationToken cancellationToken)
    {
        // Unlike the paged reads, the cache generation is checked here, because this call has no
        // binding to check it against.
        RequireContext(context); RequireOpaque(cacheGenerationId, "cache generation");
        using var response = await ReadAsync("sync.resource.read", context, new(new Dictionary<string, string> { ["cacheGenerationId"] = cacheGenerationId, ["resourceType"] = resourceType, ["resourceKey"] = resourceKey }, new Dictionary<string, string> { ["eventId"] = eventId, ["position"] = position, ["resourceRevision"] = resourceRevision }, null, null), cancellationToken).ConfigureAwait(false);
        var root = Root(response, "sync_resource.v1", context);
        var data = root.GetProperty("data");
        // The server must echo the requested event id and position, which ties the bytes to one
        // delta change.
        if (Text(data, "eventId") != eventId || Text(data, "position") != position) throw new ContractViolationException("Sync resource event binding changed.");
        var resource = DecodeResource(data.GetProperty("resource"), cacheGenerationId, resourceType, resourceKey);
        // A newer or older revision than requested is rejected, so the staged bytes match the
        // change being applied.
        if (resource.Revision != resourceRevision) throw new ContractViolationException("Sync resource revision changed.");
        return new(eventId, position, resource);
    }
    /// <summary>Completes one exactly bound catch-up after its transaction commit proof exists.</summary>
    public async Task<LockedMutationOutcome<LockedSyncCompletion>> CompleteAsync(LockedOrganizationContext context, LockedSyncBinding binding, string appliedThroughSequence, string appliedThroughPosition, string idempotencyKey, CancellationToken cancellationToken)
    {
        // The binding's own ids are passed as the expected ones. This re-checks context, lease
        // expiry, the sequence range and the predecessor state.
        ValidateBinding(binding, context, binding.CatchupId, binding.CacheGenerationId);
        // Completion is allowed only at the binding's exact through point. Stopping partway, for
        // example at sequence 12 of a 10 to 15 range, throws.
        if (appliedThroughSequence != binding.ThroughSequence || appliedThroughPosition != binding.ThroughPosition) throw new ContractViolationException("Only the exact fully staged catch-up can complete.");
        var body = JsonSerializer.SerializeToUtf8Bytes(new { appliedThroughPosition, appliedThroughSequence, authorizationRevision = binding.AuthorizationRevision, cacheGenerationId = binding.CacheGenerationId }, Json);
        // On an unknown outcome this returns OutcomeUnknown with the idempotency key instead of
        // throwing, so the caller can retry with the same key.
        try
        {
            using var response = await _executor.ExecuteAsync("sync.catchup.complete", new(Path("catchupId", binding.CatchupId), null, new Dictionary<string, string> { ["Idempotency-Key"] = idempotencyKey }, body), context, cancellationToken).ConfigureAwait(false);
            var root = Root(response, "sync_completion.v1", context);
            var completion = root.GetProperty("data").GetProperty("completion");
            var value = new LockedSyncCompletion(Text(completion, "organizationId"), Text(completion, "authorizationRevision"), Text(completion, "cacheGenerationId"), Text(completion, "ownerSessionId"), Text(completion, "ownerUserId"), Text(completion, "throughSequence"), Text(completion, "throughPosition"), Text(completion, "cacheCommitId"), Sha(completion, "cacheSha256"), completion.GetProperty("metadataLeaseExpiresAt").GetDateTimeOffset());
            // Every identity field must match the context and binding, and the new metadata lease
            // must still be in the future.
            if (value.OrganizationId != context.OrganizationId || value.AuthorizationRevision != context.AuthorizationRevision.ToString() || value.CacheGenerationId != binding.CacheGenerationId || value.OwnerSessionId != context.SessionId || value.OwnerUserId != context.UserId || value.ThroughSequence != appliedThroughSequence || value.ThroughPosition != appliedThroughPosition || value.MetadataLeaseExpiresAt <= DateTimeOffset.UtcNow) throw new SessionGateException("Catch-up completion authority changed.");
            return new LockedMutationOutcome<LockedSyncCompletion>.Confirmed(value);
        }
        catch (Exception error) when (OutcomeUnknown(error, cancellationToken)) { return new LockedMutationOutcome<LockedSyncCompletion>.OutcomeUnknown(idempotencyKey); }
        finally { Array.Clear(body); }
    }
    /// <summary>Opens one exact realtime stream ticket and owns the response descriptor.</summary>
    public async Task<LockedRealtimeEventStream> OpenStreamAsync(string connectionId, string realtimeTicket, string? expectedCacheGenerationId, LockedOrganizationContext expectedContext, CancellationToken cancellationToken)
    {
        // The expected generation is optional. When it is given, it must be a valid opaque value.
        RequireContext(expectedContext); RequireOpaque(connectionId, "connection"); RequireOpaque(realtimeTicket, "realtime ticket"); if (expectedCacheGenerationId is not null) RequireOpaque(expectedCacheGenerationId, "cache generation");
        // The realtime ticket is passed as the credential, with no organization context. The
        // expected context goes to the returned stream instead.
        var response = await _executor.ExecuteAsync("realtime.stream.open", new LockedCredential(LockedCredentialKind.RealtimeTicket, realtimeTicket, null), new(Path("connectionId", connectionId), null, null, null), null, cancellationToken).ConfigureAwait(false);
        // The response is disposed here because no stream object will take ownership of it on this
        // path.
        if (response.Kind != LockedResponseKind.EventStream || response.Stream is null) { response.Dispose(); throw new ContractViolationException("Realtime stream response is invalid."); }
        // The stream object takes ownership of the response and must dispose it.
        return new(response, expectedContext, expectedCacheGenerationId, MaxSseFrameBytes);
    }
    /// <summary>
    /// Shared by the read methods so that an expired or incomplete context fails before the
    /// executor is called.
    /// </summary>
    Task<LockedOperationResponse> ReadAsync(string operation, LockedOrganizationContext context, LockedOperationRequest request, CancellationToken token) { RequireContext(context); return _executor.ExecuteAsync(operation, request, context, token); }
    static JsonElement Root(LockedOperationResponse response, string schema, LockedOrganizationContext context)
    {
        // The response kind and schema name come from the response object and must match before
        // any parsing.
        if (response.Kind != LockedResponseKind.Json || response.Schema != schema || response.Bytes is null) throw new ContractViolationException("Locked JSON response is invalid.");
        // The parsed document is disposed when this method returns, so the root must be cloned
        // before it is returned.
        using var parsed = JsonDocument.Parse(response.Bytes);
        var root = parsed.RootElement;
        if (root.GetProperty("success").ValueKind != JsonValueKind.True) throw new ContractViolationException("Locked response was unsuccessful.");
        var meta = root.GetProperty("meta");
        // Revisions are compared as text. A context revision of 7 requires meta to carry "7".
        if (Text(meta, "organizationId") != context.OrganizationId || Text(meta, "authorizationRevision") != context.AuthorizationRevision.ToString()) throw new SessionGateException("Locked response authority changed.");
        // The metadata lease in meta is optional, but if present it must not have passed.
        if (meta.TryGetProperty("metadataLeaseExpiresAt", out var expires) && expires.GetDateTimeOffset() <= DateTimeOffset.UtcNow) throw new SessionGateException("Metadata lease expired.");
        return root.Clone();
    }
    /// <summary>
    /// Decodes every binding field, then runs ValidateBinding, so callers never receive an
    /// unchecked binding.
    /// </summary>
    public static LockedSyncBinding DecodeBinding(JsonElement value, LockedOrganizationContext context, string catchupId, string generation)
    {
        Exact(value, "catchupId", "ownerSessionId", "ownerUserId", "organizationId", "authorizationRevision", "cacheGenerationId", "acceptedClientState", "fromSequence", "fromPosition", "throughSequence", "throughPosition", "priorCacheCommitId", "priorCacheSha256", "metadataLeaseExpiresAt");
        // The accepted client state is deserialized with the strict options, so unknown properties
        // fail. A JSON null throws as absent.
        var binding = new LockedSyncBinding(Text(value, "catchupId"), Text(value, "organizationId"), Text(value, "authorizationRevision"), Text(value, "cacheGenerationId"), Text(value, "ownerSessionId"), Text(value, "ownerUserId"), Text(value, "fromSequence"), Text(value, "throughSequence"), NullableText(value, "fromPosition"), Text(value, "throughPosition"), value.GetProperty("metadataLeaseExpiresAt").GetDateTimeOffset(), JsonSerializer.Deserialize<LockedRealtimeClientState>(value.GetProperty("acceptedClientState"), Json) ?? throw new ContractViolationException("Catch-up accepted state is absent."), NullableText(value, "priorCacheCommitId"), NullableText(value, "priorCacheSha256"));
        ValidateBinding(binding, context, catchupId, generation); return binding;
    }
    static void ValidateBinding(LockedSyncBinding value, LockedOrganizationContext context, string catchupId, string generation)
    {
        RequireContext(context);
        // The lease must be in the future and must not outlast the context's own expiry. Otherwise
        // the binding is treated as an authority change.
        if (value.CatchupId != catchupId || value.OrganizationId != context.OrganizationId || value.AuthorizationRevision != context.AuthorizationRevision.ToString() || value.CacheGenerationId != generation || value.OwnerSessionId != context.SessionId || value.OwnerUserId != context.UserId || value.MetadataLeaseExpiresAt <= DateTimeOffset.UtcNow || value.MetadataLeaseExpiresAt > context.ExpiresAt) throw new SessionGateException("Sync binding authority changed or expired.");
        // The sequences must parse as unsigned 64-bit values with from ≤ through. For example,
        // from "20" with through "19" fails.
        if (!ulong.TryParse(value.FromSequence, out var from) || !ulong.TryParse(value.ThroughSequence, out var through) || through < from) throw new ContractViolationException("Sync binding sequence is invalid.");
        ValidateClientState(value.AcceptedClientState, context);
        var state = value.AcceptedClientState;
        // A cold start requires from 0 and no prior position, commit or hash. A resume requires
        // the state's generation, last sequence, last position, commit and hash to equal the
        // binding's from values.
        if (state.Kind == "cold_start" ? from != 0 || value.FromPosition is not null || value.PriorCacheCommitId is not null || value.PriorCacheSha256 is not null : state.CacheGenerationId != value.CacheGenerationId || state.LastAppliedSequence != value.FromSequence || state.LastAppliedPosition != value.FromPosition || state.CacheCommitId != value.PriorCacheCommitId || state.CacheSha256 != value.PriorCacheSha256) throw new ContractViolationException("Catch-up predecessor does not match accepted state.");
    }
    static LockedSyncResource DecodeResource(JsonElement value, string generation, string expectedType, string? expectedKey = null)
    {
        // Every resource object has exactly these six properties.
        Exact(value, "resourceType", "resourceKey", "resourceId", "revision", "cacheGenerationId", "payload");
        var resource = new LockedSyncResource(Text(value, "resourceType"), Text(value, "resourceKey"), Text(value, "resourceId"), Text(value, "revision"), Text(value, "cacheGenerationId"), value.GetProperty("payload").Clone());
        // The key is checked only when the caller supplies one. The revision must parse as an
        // unsigned 64-bit number.
        if (resource.CacheGenerationId != generation || resource.ResourceType != expectedType || expectedKey is not null && resource.ResourceKey != expectedKey || !ulong.TryParse(resource.Revision, out _)) throw new ContractViolationException("Sync resource binding is invalid.");
        return resource;
    }
    static (string? Next, string Revision) DecodePage(JsonElement meta, int limit)
    {
        var page = meta.GetProperty("page");
        // The server must echo the requested limit, so a reduced page size is rejected.
        if (page.GetProperty("limit").GetInt32() != limit) throw new ContractViolationException("Sync page limit changed.");
        var next = page.GetProperty("nextCursor").ValueKind == JsonValueKind.Null ? null : page.GetProperty("nextCursor").GetString();
        // A present cursor gets the same opaque check as one supplied by the caller.
        if (next is not null) RequireOpaque(next, "sync cursor");
        return (next, Text(page, "snapshotRevision"));
    }
    static Dictionary<string, string> PageQuery(string? cursor, int limit)
    {
        // Page limits range from 1 to 100 inclusive.
        if (limit is < 1 or > 100) throw new ContractViolationException("Sync page limit is invalid.");
        var result = new Dictionary<string, string> { ["limit"] = limit.ToString() };
        // A null cursor means the first page, and no cursor parameter is sent.
        if (cursor is not null) { RequireOpaque(cursor, "sync cursor"); result["cursor"] = cursor; }
        return result;
    }
    static void ValidateClientState(LockedRealtimeClientState state, LockedOrganizationContext context)
    {
        // A cold-start state must have all six resume fields null.
        if (state.Kind == "cold_start") { if (state.AuthorizationRevision is not null || state.CacheGenerationId is not null || state.LastAppliedSequence is not null || state.LastAppliedPosition is not null || state.CacheCommitId is not null || state.CacheSha256 is not null) throw new ContractViolationException("Cold-start realtime state must be empty."); return; }
        // Any kind other than "resume" fails here. A resume needs the current authorization
        // revision, a numeric last sequence, non-blank generation, position and commit, and a
        // 64-character hex hash.
        if (state.Kind != "resume" || state.AuthorizationRevision != context.AuthorizationRevision.ToString() || string.IsNullOrWhiteSpace(state.CacheGenerationId) || !ulong.TryParse(state.LastAppliedSequence, out _) || string.IsNullOrWhiteSpace(state.LastAppliedPosition) || string.IsNullOrWhiteSpace(state.CacheCommitId) || state.CacheSha256?.Length != 64 || !state.CacheSha256.All(Uri.IsHexDigit)) throw new SessionGateException("Realtime resume authority is invalid.");
    }
    /// <summary>
    /// A context is rejected if it is expired, has revision 0, or has a blank organization, session
    /// or user.
    /// </summary>
    static void RequireContext(LockedOrganizationContext context) { if (context.ExpiresAt <= DateTimeOffset.UtcNow || context.AuthorizationRevision == 0 || string.IsNullOrWhiteSpace(context.OrganizationId) || string.IsNullOrWhiteSpace(context.SessionId) || string.IsNullOrWhiteSpace(context.UserId)) throw new SessionGateException("Current locked Organization context is required."); }
    /// <summary>
    /// GetString throws for non-string values and returns null for JSON null. RequireOpaque then
    /// rejects null, blank and over-long text.
    /// </summary>
    internal static string Text(JsonElement value, string property) { var text = value.GetProperty(property).GetString(); RequireOpaque(text, property); return text!; }
    /// <summary>
    /// JSON null becomes C# null, and any other value goes through the same checks as Text.
    /// </summary>
    static string? NullableText(JsonElement value, string property) => value.GetProperty(property).ValueKind == JsonValueKind.Null ? null : Text(value, property);
    /// <summary>
    /// The hex check accepts both upper and lower case.
    /// </summary>
    static string Sha(JsonElement value, string property) { var text = Text(value, property); if (text.Length != 64 || !text.All(Uri.IsHexDigit)) throw new ContractViolationException(property + " is invalid."); return text; }
    /// <summary>
    /// Blank or whitespace-only text, or text over 8192 characters, is rejected and the given name
    /// is used in the message.
    /// </summary>
    static void RequireOpaque(string? value, string name) { if (string.IsNullOrWhiteSpace(value) || value.Length > 8192) throw new ContractViolationException(name + " is invalid."); }
    static Dictionary<string, string> Path(string key, string value) { RequireOpaque(value, key); return new() { [key] = value }; }
    static void Exact(JsonElement value, params string[] required) => Exact(value, required, []);
    static void Exact(JsonElement value, string[] required, string[] optional)
    {
        // JsonDocument keeps repeated property names. Collapsing the names into a set lets the
        // count comparison below detect them.
        var keys = value.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal);
        // Given {"a":1,"a":2}, the set holds one name but the enumeration yields two, so the
        // object is rejected. Names outside the required and optional lists also fail.
        if (keys.Count != value.EnumerateObject().Count() || !required.All(keys.Contains) || keys.Any(x => !required.Contains(x, StringComparer.Ordinal) && !optional.Contains(x, StringComparer.Ordinal))) throw new ContractViolationException("Locked object shape is invalid.");
    }
    /// <summary>
    /// Transport errors, and cancellations the caller did not request (such as timeouts), count as
    /// unknown outcomes. A caller-requested cancellation propagates unchanged.
    /// </summary>
    static bool OutcomeUnknown(Exception error, CancellationToken caller) => error is HttpRequestException or IOException || error is OperationCanceledException && !caller.IsCancellationRequested;
}
