/*
 * Sends communication search and workflow mutations through a LockedOperationExecutor and strictly
 * decodes the JSON replies. SearchAsync checks read permissions and its inputs, then builds query
 * parameters and turns the response into a LockedCommunicationSearchPage. Association and
 * reassignment each serialize a small body and share MutateAsync, which checks manage permissions,
 * the communication id and a strong ETag, then sends the ETag as If-Match. Each decoder throws
 * ContractViolationException if the response kind, schema, property set, success flag or meta is
 * not exactly as expected.
 */
using Bottle.Windows.Core;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// Result of a confirmed mutation: the requested id, the revision parsed from its decimal string,
/// the strong ETag from the response, and a clone of the communication JSON that outlives the
/// parsed document.
/// </summary>
public sealed record LockedCommunicationVersion(
    string CommunicationId,
    ulong Revision,
    string ETag,
    JsonElement Representation);

/// <summary>
/// NextCursor is null only when the server sent an explicit JSON null; otherwise it is a non-empty
/// string.
/// </summary>
public sealed record LockedCommunicationSearchPage(
    IReadOnlyList<LockedCommunicationSearchResult> Results,
    string? NextCursor,
    int Limit,
    ulong SnapshotRevision);

public sealed class LockedCommunicationDiscoveryService
{
    private readonly LockedOperationExecutor executor;

    public LockedCommunicationDiscoveryService(LockedOperationExecutor executor)
    {
        this.executor = executor;
    }

    /// <summary>
    /// The permission check runs before any argument check, so a caller without read rights gets
    /// SessionGateException even for bad input. For example, a 501-character query or a limit of 0
    /// or 101 is rejected before any request is sent.
    /// </summary>
    public async Task<LockedCommunicationSearchPage> SearchAsync(
        LockedOrganizationContext context,
        string query,
        string? communicationAccountId,
        string? resultType,
        string? cursor,
        int limit,
        CancellationToken cancellationToken)
    {
        RequireRead(context);
        if (string.IsNullOrWhiteSpace(query) || query.Length > 500) throw new ContractViolationException("Communication search query is invalid.");
        if (limit is < 1 or > 100) throw new ContractViolationException("Communication search limit is invalid.");
        if (communicationAccountId is not null) LockedChannelThreadWorkflowService.RequireId(communicationAccountId, "communication-account");
        if (cursor is not null && cursor.Length > 4096) throw new ContractViolationException("Communication search cursor is invalid.");
        if (resultType is not (null or "sms" or "email" or "internal_note"))
            throw new ContractViolationException("Communication search result type is invalid.");
        // Optional filters are added only when non-null, so unset filters are left out of the
        // request instead of being sent empty. The limit is formatted with the invariant culture
        // so the digits do not depend on the machine's locale.
        var queryParameters = new Dictionary<string, string>
        {
            ["query"] = query,
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture)
        };
        if (communicationAccountId is not null) queryParameters["communicationAccountId"] = communicationAccountId;
        if (resultType is not null) queryParameters["resultType"] = resultType;
        if (cursor is not null) queryParameters["cursor"] = cursor;
        // Disposal of the response waits until DecodeSearch has copied everything it needs.
        using var response = await executor.ExecuteAsync("communication.search", new LockedOperationRequest(
            Query: queryParameters), context, cancellationToken);
        return DecodeSearch(response);
    }

    /// <summary>
    /// Only the contact ids are checked here; MutateAsync checks the communication id, the ETag and
    /// the permissions.
    /// </summary>
    public Task<LockedMutationOutcome<LockedCommunicationVersion>> PutAssociationAsync(
        LockedOrganizationContext context, string communicationId, string contactId, string contactEndpointId,
        string communicationETag, CancellationToken cancellationToken)
    {
        LockedChannelThreadWorkflowService.RequireId(contactId, "contact");
        LockedChannelThreadWorkflowService.RequireId(contactEndpointId, "contact-endpoint");
        // Web serializer defaults give camelCase JSON property names for the body.
        var body = JsonSerializer.SerializeToUtf8Bytes(new { contactId, contactEndpointId }, Json);
        return MutateAsync(context, "communication.association.put", "communication_association_updated.v1",
            communicationId, communicationETag, body, cancellationToken);
    }

    public Task<LockedMutationOutcome<LockedCommunicationVersion>> PutReassignmentAsync(
        LockedOrganizationContext context, string communicationId, string contactConversationId,
        string communicationETag, CancellationToken cancellationToken)
    {
        LockedChannelThreadWorkflowService.RequireId(contactConversationId, "contact-conversation");
        var body = JsonSerializer.SerializeToUtf8Bytes(new { contactConversationId }, Json);
        return MutateAsync(context, "communication.reassignment.put",
            "communication_reassignment_updated.v1", communicationId, communicationETag, body,
            cancellationToken);
    }

    /// <summary>
    /// Permission, id and ETag checks run before any request, so a bad argument never reaches the
    /// server.
    /// </summary>
    private async Task<LockedMutationOutcome<LockedCommunicationVersion>> MutateAsync(
        LockedOrganizationContext context, string operationId, string schema, string communicationId,
        string etag, byte[] body, CancellationToken cancellationToken)
    {
        RequireManage(context);
        LockedChannelThreadWorkflowService.RequireId(communicationId, "communication");
        LockedChannelThreadWorkflowService.RequireStrongETag(etag);
        // Transport failures and timeouts become OutcomeUnknown carrying the ETag that was sent,
        // because the server may have applied the change. Cancellation by the caller's own token
        // is filtered out and propagates. Decoding errors also propagate.
        try
        {
            using var response = await executor.ExecuteAsync(operationId, new LockedOperationRequest(
                Path: new Dictionary<string, string> { ["communicationId"] = communicationId },
                Headers: new Dictionary<string, string> { ["If-Match"] = etag }, Body: body), context, cancellationToken);
            return new LockedMutationOutcome<LockedCommunicationVersion>.Confirmed(
                DecodeMutation(response, schema, communicationId));
        }
        catch (HttpRequestException) { return new LockedMutationOutcome<LockedCommunicationVersion>.OutcomeUnknown(etag); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        { return new LockedMutationOutcome<LockedCommunicationVersion>.OutcomeUnknown(etag); }
    }

    /// <summary>
    /// A search page must have exactly success, data and meta at the top. Data holds only results,
    /// and meta adds a page object to the usual four fields.
    /// </summary>
    private static LockedCommunicationSearchPage DecodeSearch(LockedOperationResponse response)
    {
        using var document = Parse(response, "communication_search_page.v1");
        var root = document.RootElement;
        RequireExact(root, "success", "data", "meta");
        RequireSuccess(root);
        var data = root.GetProperty("data"); RequireExact(data, "results");
        // ToArray materializes every result before the document is disposed at the end of this
        // method.
        var results = data.GetProperty("results").EnumerateArray().Select(DecodeResult).ToArray();
        var meta = root.GetProperty("meta");
        RequireExact(meta, "requestId", "schema", "organizationId", "authorizationRevision", "page");
        ValidateMeta(meta, "communication_search_page.v1");
        var page = meta.GetProperty("page"); RequireExact(page, "limit", "nextCursor", "snapshotRevision");
        var limit = page.GetProperty("limit").GetInt32();
        // The server's page limit must fall in the same 1 to 100 range that SearchAsync accepts.
        if (limit is < 1 or > 100) throw new ContractViolationException("Communication search page limit is invalid.");
        return new LockedCommunicationSearchPage(results,
            page.GetProperty("nextCursor").ValueKind == JsonValueKind.Null ? null : Required(page, "nextCursor"),
            limit, Revision(page, "snapshotRevision"));
    }

    /// <summary>
    /// Each result needs exactly seven properties. Its target may carry an optional kind on top of
    /// four required ids, and RequireExact is given the matching name list.
    /// </summary>
    private static LockedCommunicationSearchResult DecodeResult(JsonElement value)
    {
        RequireExact(value, "resultType", "relevance", "matchedField", "snippet", "occurredAt", "target", "activity");
        var target = value.GetProperty("target"); var hasKind = target.TryGetProperty("kind", out var kind);
        RequireExact(target, hasKind
            ? ["channel", "channelThreadId", "communicationId", "contactConversationId", "kind"]
            : ["channel", "channelThreadId", "communicationId", "contactConversationId"]);
        var resultType = Required(value, "resultType");
        // The decoded resultType must be one of the three values SearchAsync accepts as a filter.
        if (resultType is not ("sms" or "email" or "internal_note")) throw new ContractViolationException("Communication search result type changed.");
        // Activity is cloned because the JsonDocument it comes from is disposed once DecodeSearch
        // returns.
        return new LockedCommunicationSearchResult(resultType, value.GetProperty("relevance").GetInt32(),
            Required(value, "matchedField"), Required(value, "snippet"), value.GetProperty("occurredAt").GetDateTimeOffset(),
            new LockedCommunicationSearchTarget(Required(target, "channel"), Required(target, "channelThreadId"),
                Required(target, "communicationId"), Required(target, "contactConversationId"), hasKind ? kind.GetString() : null),
            value.GetProperty("activity").Clone());
    }

    /// <summary>
    /// The returned ETag comes from the response's ETag field rather than the body and must be
    /// strong, so it can feed the next If-Match.
    /// </summary>
    private static LockedCommunicationVersion DecodeMutation(LockedOperationResponse response, string schema, string expectedCommunicationId)
    {
        using var document = Parse(response, schema);
        var root = document.RootElement; RequireExact(root, "success", "data", "meta"); RequireSuccess(root);
        var meta = root.GetProperty("meta"); RequireExact(meta, "requestId", "schema", "organizationId", "authorizationRevision");
        ValidateMeta(meta, schema);
        var data = root.GetProperty("data"); RequireExact(data, "communication");
        var communication = data.GetProperty("communication");
        // A reply about a different communication than the one requested is rejected instead of
        // being returned as this one's new version.
        if (Required(communication, "communicationId") != expectedCommunicationId) throw new ContractViolationException("Communication mutation crossed resource scope.");
        return new LockedCommunicationVersion(expectedCommunicationId, Revision(communication, "revision"),
            LockedChannelThreadWorkflowService.RequireStrongETag(response.ETag), communication.Clone());
    }

    /// <summary>
    /// The caller owns and disposes the returned document. A non-JSON kind, a schema mismatch or
    /// missing bytes are all rejected before parsing.
    /// </summary>
    private static JsonDocument Parse(LockedOperationResponse response, string schema)
    {
        if (response.Kind != LockedResponseKind.Json || response.Schema != schema || response.Bytes is null)
            throw new ContractViolationException("Communication response binding changed.");
        return JsonDocument.Parse(response.Bytes);
    }

    private static void RequireSuccess(JsonElement root)
    {
        if (root.GetProperty("success").ValueKind != JsonValueKind.True)
            throw new ContractViolationException("Communication response was not successful.");
    }

    /// <summary>
    /// Search needs both communication and internal chat read rights.
    /// </summary>
    private static void RequireRead(LockedOrganizationContext context)
    {
        if (!context.Permissions.Contains("communications_read") || !context.Permissions.Contains("internal_chat_read"))
            throw new SessionGateException("Communication search authorization is unavailable.");
    }

    /// <summary>
    /// Mutations need read rights plus workflow management rights.
    /// </summary>
    private static void RequireManage(LockedOrganizationContext context)
    {
        if (!context.Permissions.Contains("communications_read") || !context.Permissions.Contains("communications_manage_workflow"))
            throw new SessionGateException("Communication workflow authorization is unavailable.");
    }

    /// <summary>
    /// A JSON null or an empty string counts as absent. GetProperty is only reached after
    /// RequireExact has confirmed the name exists.
    /// </summary>
    private static string Required(JsonElement value, string name)
    {
        var text = value.GetProperty(name).GetString();
        return text is { Length: > 0 } ? text : throw new ContractViolationException($"Communication {name} is absent.");
    }
    /// <summary>
    /// Revisions are carried as decimal strings, for example "42" gives 42, while "-1" or "abc"
    /// fail to parse into a ulong and are rejected.
    /// </summary>
    private static ulong Revision(JsonElement value, string name)
        => ulong.TryParse(Required(value, name), out var number)
            ? number : throw new ContractViolationException($"Communication {name} is invalid.");

    /// <summary>
    /// The authorization revision is parsed only to check its format; its value is discarded.
    /// </summary>
    private static void ValidateMeta(JsonElement meta, string schema)
    {
        if (Required(meta, "schema") != schema) throw new ContractViolationException("Communication response schema changed.");
        LockedChannelThreadWorkflowService.RequireId(Required(meta, "requestId"), "request");
        LockedChannelThreadWorkflowService.RequireId(Required(meta, "organizationId"), "Organization");
        Revision(meta, "authorizationRevision");
    }

    /// <summary>
    /// The match is an ordinal set equality, so one missing or one extra property both fail. For
    /// example, an object with success and data checked against success, data and meta fails. A
    /// non-object value also fails.
    /// </summary>
    private static void RequireExact(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            !value.EnumerateObject().Select(item => item.Name).ToHashSet(StringComparer.Ordinal).SetEquals(names))
            throw new ContractViolationException("Communication response shape changed.");
    }

    /// <summary>
    /// Shared web-default options reused for every request body.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
