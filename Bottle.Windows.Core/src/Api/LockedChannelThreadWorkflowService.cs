/*
 * Reads and changes channel threads and creates internal notes through a LockedOperationExecutor,
 * checking permissions and identifiers before any request is sent. Reads and thread mutations
 * decode the JSON reply through DecodeThread, which checks the envelope, the meta block, the exact
 * property sets, and that the ids in the reply match the requested thread and its account. Note
 * creation decodes through DecodeNote. Thread mutations send the caller's strong ETag as If-Match,
 * and note creation sends an Idempotency-Key header. An HttpRequestException, or a
 * TaskCanceledException that the caller's token did not cause, becomes OutcomeUnknown instead of
 * an exception. The executor is the only instance state; every helper is static.
 */
using System.Buffers;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// The result of a mutation. Confirmed holds the decoded server reply. OutcomeUnknown holds the
/// string the request was keyed on: the idempotency key for note creation, and the If-Match ETag
/// for thread mutations.
/// </summary>
public abstract record LockedMutationOutcome<T>
{
    /// <summary>
    /// Because the constructor is private, only the two nested records can derive from this type,
    /// so Confirmed and OutcomeUnknown are the only cases a caller has to handle.
    /// </summary>
    private LockedMutationOutcome()
    {
    }

    public sealed record Confirmed(T Value) : LockedMutationOutcome<T>;
    public sealed record OutcomeUnknown(string IdempotencyKey) : LockedMutationOutcome<T>;
}

public sealed class LockedChannelThreadWorkflowService
{
    /// <summary>
    /// Used only to serialize request bodies. The Web defaults name properties in camelCase, so
    /// anonymous members such as userId and mentionUserIds go out with those names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly LockedOperationExecutor _executor;

    public LockedChannelThreadWorkflowService(LockedOperationExecutor executor)
    {
        _executor = executor;
    }

    public async Task<LockedChannelThreadVersion> ReadAsync(
        LockedOrganizationContext context,
        string channelThreadId,
        CancellationToken cancellationToken)
    {
        // Reading needs only communications_read, not the workflow-manage permission.
        RequirePermissions(context, manage: false);
        RequireId(channelThreadId, "channel-thread");
        // The response is disposed after decoding. This is safe for the result because Parse and
        // DecodeThread clone the JSON elements they keep.
        using var response = await _executor.ExecuteAsync(
            "channel_thread.read",
            new LockedOperationRequest(Path(channelThreadId)),
            context,
            cancellationToken);
        // The channel_thread.v1 schema is the only one for which DecodeThread makes ValidateMeta
        // require and check the metadata lease fields.
        return DecodeThread(response, "channel_thread.v1", channelThreadId);
    }

    /// <summary>
    /// Any state other than Read is sent as "unread", so the body is either {"state":"read"} or
    /// {"state":"unread"}.
    /// </summary>
    public Task<LockedMutationOutcome<LockedChannelThreadVersion>> PutReadStateAsync(
        LockedOrganizationContext context,
        string channelThreadId,
        LockedThreadReadState state,
        string etag,
        CancellationToken cancellationToken) => MutateThreadAsync(
            context,
            channelThreadId,
            "channel_thread.read_state.put",
            "read_state_updated.v1",
            etag,
            JsonSerializer.SerializeToUtf8Bytes(
                new { state = state == LockedThreadReadState.Read ? "read" : "unread" },
                Json),
            cancellationToken);

    /// <summary>
    /// The switch runs while the arguments are built, so an undefined enum value throws
    /// ContractViolationException before MutateThreadAsync checks permissions or the ETag.
    /// </summary>
    public Task<LockedMutationOutcome<LockedChannelThreadVersion>> PutWorkflowAsync(
        LockedOrganizationContext context,
        string channelThreadId,
        LockedThreadWorkflowState state,
        string etag,
        CancellationToken cancellationToken) => MutateThreadAsync(
            context,
            channelThreadId,
            "channel_thread.workflow.put",
            "workflow_state_updated.v1",
            etag,
            JsonSerializer.SerializeToUtf8Bytes(
                new
                {
                    state = state switch
                    {
                        LockedThreadWorkflowState.Open => "open",
                        LockedThreadWorkflowState.NeedsReply => "needs_reply",
                        LockedThreadWorkflowState.Complete => "complete",
                        _ => throw new ContractViolationException("Thread workflow state is invalid.")
                    }
                },
                Json),
            cancellationToken);

    public Task<LockedMutationOutcome<LockedChannelThreadVersion>> PutAssignmentAsync(
        LockedOrganizationContext context,
        string channelThreadId,
        string userId,
        string etag,
        CancellationToken cancellationToken)
    {
        // The assignee id is checked before MutateThreadAsync checks permissions, the thread id
        // and the ETag, so a bad userId is reported first.
        RequireId(userId, "assignee");
        return MutateThreadAsync(
            context,
            channelThreadId,
            "channel_thread.assignment.put",
            "thread_assignment_updated.v1",
            etag,
            JsonSerializer.SerializeToUtf8Bytes(new { userId }, Json),
            cancellationToken);
    }

    /// <summary>
    /// The delete and pin operations send no body; the request carries only the path and the
    /// If-Match header.
    /// </summary>
    public Task<LockedMutationOutcome<LockedChannelThreadVersion>> DeleteAssignmentAsync(
        LockedOrganizationContext context,
        string channelThreadId,
        string etag,
        CancellationToken cancellationToken) => MutateThreadAsync(
            context,
            channelThreadId,
            "channel_thread.assignment.delete",
            "thread_assignment_removed.v1",
            etag,
            null,
            cancellationToken);

    /// <summary>
    /// Pin put and pin delete are the only mutations that need just communications_read (see
    /// MutateThreadAsync).
    /// </summary>
    public Task<LockedMutationOutcome<LockedChannelThreadVersion>> PutPinAsync(
        LockedOrganizationContext context,
        string channelThreadId,
        string etag,
        CancellationToken cancellationToken) => MutateThreadAsync(
            context,
            channelThreadId,
            "channel_thread.pin.put",
            "thread_pin_updated.v1",
            etag,
            null,
            cancellationToken);

    public Task<LockedMutationOutcome<LockedChannelThreadVersion>> DeletePinAsync(
        LockedOrganizationContext context,
        string channelThreadId,
        string etag,
        CancellationToken cancellationToken) => MutateThreadAsync(
            context,
            channelThreadId,
            "channel_thread.pin.delete",
            "thread_pin_removed.v1",
            etag,
            null,
            cancellationToken);

    public async Task<LockedMutationOutcome<LockedInternalNote>> CreateInternalNoteAsync(
        LockedOrganizationContext context,
        string channelThreadId,
        string text,
        IReadOnlyList<string> mentionUserIds,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        RequirePermissions(context, manage: true);
        RequireId(channelThreadId, "channel-thread");
        RequireIdempotencyKey(idempotencyKey);
        // The text must not be blank, must be at most 10,000 UTF-16 units and 40,000 UTF-8 bytes,
        // and may contain no control characters other than CR, LF and tab. For example, 9,000
        // three-byte characters count as 27,000 bytes and pass.
        if (string.IsNullOrWhiteSpace(text)
            || text.Length > 10_000
            || System.Text.Encoding.UTF8.GetByteCount(text) > 40_000
            || text.Any(value => char.IsControl(value) && value is not ('\r' or '\n' or '\t')))
        {
            throw new ContractViolationException("Internal-note text is invalid.");
        }

        // The request is rejected if it has more than 20 mentions or any ordinal duplicate. For
        // example, ["u1","u1"] has one distinct value against a count of two, so it throws.
        if (mentionUserIds.Count > 20 || mentionUserIds.Distinct(StringComparer.Ordinal).Count() != mentionUserIds.Count)
        {
            throw new ContractViolationException("Internal-note mentions are invalid.");
        }

        foreach (var mention in mentionUserIds)
        {
            RequireId(mention, "mention");
        }

        // With no mentions, the mentionUserIds key is left out entirely, so the body is
        // {"text":...} and not an empty array.
        var body = mentionUserIds.Count == 0
            ? JsonSerializer.SerializeToUtf8Bytes(new { text }, Json)
            : JsonSerializer.SerializeToUtf8Bytes(new { text, mentionUserIds = mentionUserIds.ToArray() }, Json);
        try
        {
            // The caller's idempotency key goes in the Idempotency-Key header, and the same key is
            // returned in OutcomeUnknown if the result cannot be known.
            using var response = await _executor.ExecuteAsync(
                "channel_thread.internal_note.create",
                new LockedOperationRequest(
                    Path(channelThreadId),
                    Headers: new Dictionary<string, string> { ["Idempotency-Key"] = idempotencyKey },
                    Body: body),
                context,
                cancellationToken);
            return new LockedMutationOutcome<LockedInternalNote>.Confirmed(
                DecodeNote(response, channelThreadId));
        }
        catch (HttpRequestException)
        {
            // After a transport failure, the server may or may not have created the note, so the
            // caller gets OutcomeUnknown instead of an exception. A ContractViolationException
            // from DecodeNote still propagates even when the request reached the server.
            return new LockedMutationOutcome<LockedInternalNote>.OutcomeUnknown(idempotencyKey);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation by the caller's own token is rethrown. Any other TaskCanceledException,
            // such as a client timeout, counts as an unknown outcome.
            return new LockedMutationOutcome<LockedInternalNote>.OutcomeUnknown(idempotencyKey);
        }
    }

    /// <summary>
    /// The common path for every thread mutation: it checks permissions, the thread id and the
    /// ETag, sends the request with If-Match, and decodes the reply against the schema expected for
    /// that operation.
    /// </summary>
    private async Task<LockedMutationOutcome<LockedChannelThreadVersion>> MutateThreadAsync(
        LockedOrganizationContext context,
        string channelThreadId,
        string operationId,
        string schema,
        string etag,
        byte[]? body,
        CancellationToken cancellationToken)
    {
        // Every operation id except the two pin operations also needs
        // communications_manage_workflow.
        RequirePermissions(context, manage: operationId is not ("channel_thread.pin.put" or "channel_thread.pin.delete"));
        RequireId(channelThreadId, "channel-thread");
        // The ETag is checked before any request is sent, so a weak or unquoted tag never reaches
        // the server.
        RequireStrongETag(etag);
        var request = new LockedOperationRequest(
            Path(channelThreadId),
            Headers: new Dictionary<string, string> { ["If-Match"] = etag },
            Body: body);
        try
        {
            using var response = await _executor.ExecuteAsync(
                operationId,
                request,
                context,
                cancellationToken);
            return new LockedMutationOutcome<LockedChannelThreadVersion>.Confirmed(
                DecodeThread(response, schema, channelThreadId));
        }
        catch (HttpRequestException)
        {
            // The ETag that was sent is returned here, because thread mutations have no
            // idempotency key.
            return new LockedMutationOutcome<LockedChannelThreadVersion>.OutcomeUnknown(etag);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new LockedMutationOutcome<LockedChannelThreadVersion>.OutcomeUnknown(etag);
        }
    }

    /// <summary>
    /// Decodes a thread reply. The root must contain exactly success, data and meta; the thread
    /// must match the requested id; and the reply's ETag must be strong.
    /// </summary>
    private static LockedChannelThreadVersion DecodeThread(
        LockedOperationResponse response,
        string schema,
        string expectedThreadId)
    {
        var root = Parse(response, schema);
        RequireExact(root, ["success", "data", "meta"]);
        // Meta is checked before success, so a reply with the wrong shape fails on shape even if
        // it reports an error.
        ValidateMeta(
            root.GetProperty("meta"),
            schema,
            includeMetadataLease: schema == "channel_thread.v1");
        // Only a JSON true passes; false, null, or a string "true" all throw.
        if (root.GetProperty("success").ValueKind != JsonValueKind.True)
        {
            throw new ContractViolationException("Channel-thread response was not successful.");
        }
        var data = root.GetProperty("data");
        RequireExact(data, ["thread"]);
        var thread = data.GetProperty("thread");
        var channel = Required(thread, "channel");
        // These ten names are required for every channel, and the switch adds the names for the
        // given channel. An sms or voice thread must have exactly 11 properties and an email
        // thread exactly 15; any missing or extra property fails RequireExact.
        var properties = new HashSet<string>(StringComparer.Ordinal)
        {
            "channelThreadId", "revision", "channel", "communicationAccountId",
            "contactConversationId", "route", "readState", "workflow", "createdAt", "updatedAt"
        };
        switch (channel)
        {
            case "sms" or "voice":
                properties.Add("remoteParticipant");
                break;
            case "email":
                foreach (var name in new[] { "party", "folderKey", "subject", "latestActivity", "messageCount" })
                {
                    properties.Add(name);
                }
                break;
            default:
                throw new ContractViolationException("Channel-thread channel is invalid.");
        }
        RequireExact(thread, properties);
        // The reply must describe the thread that was asked for. Otherwise a reply for another
        // thread would be accepted under this id.
        if (Required(thread, "channelThreadId") != expectedThreadId)
        {
            throw new ContractViolationException("Channel-thread response crossed thread scope.");
        }
        var account = Required(thread, "communicationAccountId");
        var route = thread.GetProperty("route");
        // The route's channel and account must equal the thread's own values.
        if (Required(route, "channel") != channel || Required(route, "communicationAccountId") != account)
        {
            throw new ContractViolationException("Channel-thread route crossed account scope.");
        }
        var readState = thread.GetProperty("readState");
        var workflow = thread.GetProperty("workflow");
        var state = Required(readState, "state") switch
        {
            "read" => LockedThreadReadState.Read,
            "unread" => LockedThreadReadState.Unread,
            _ => throw new ContractViolationException("Channel-thread read state is invalid.")
        };
        var workflowState = Required(workflow, "state") switch
        {
            "open" => LockedThreadWorkflowState.Open,
            "needs_reply" => LockedThreadWorkflowState.NeedsReply,
            "complete" => LockedThreadWorkflowState.Complete,
            _ => throw new ContractViolationException("Channel-thread workflow state is invalid.")
        };
        // An absent or JSON-null assignee leaves this null. Any other value must be an object with
        // a non-empty userId.
        string? assignee = null;
        if (workflow.TryGetProperty("assignee", out var assigneeProperty)
            && assigneeProperty.ValueKind != JsonValueKind.Null)
        {
            assignee = Required(assigneeProperty, "userId");
        }
        // The snapshot keeps a clone of the raw thread element next to the decoded fields, and it
        // pairs them with the reply's ETag. A missing or weak ETag throws here even after every
        // other check has passed.
        return new LockedChannelThreadVersion(
            new LockedChannelThreadSnapshot(
                expectedThreadId,
                Revision(thread, "revision"),
                channel,
                account,
                Required(thread, "contactConversationId"),
                state,
                Revision(readState, "revision"),
                workflowState,
                Revision(workflow, "revision"),
                workflow.GetProperty("pinned").GetBoolean(),
                assignee,
                thread.GetProperty("createdAt").GetDateTimeOffset(),
                thread.GetProperty("updatedAt").GetDateTimeOffset(),
                thread.Clone()),
            RequireStrongETag(response.ETag));
    }

    /// <summary>
    /// Decodes the reply to note creation. It uses its own schema and checks no lease, and the note
    /// must belong to the requested thread.
    /// </summary>
    private static LockedInternalNote DecodeNote(LockedOperationResponse response, string expectedThreadId)
    {
        var root = Parse(response, "internal_note_created.v1");
        RequireExact(root, ["success", "data", "meta"]);
        ValidateMeta(root.GetProperty("meta"), "internal_note_created.v1", includeMetadataLease: false);
        if (root.GetProperty("success").ValueKind != JsonValueKind.True)
        {
            throw new ContractViolationException("Internal-note response was not successful.");
        }
        var data = root.GetProperty("data");
        RequireExact(data, ["communication"]);
        var communication = data.GetProperty("communication");
        // The communication object must have exactly these eleven properties, no more and no
        // fewer.
        RequireExact(
            communication,
            "author",
            "channel",
            "channelThreadId",
            "communicationAccountId",
            "communicationId",
            "contactConversationId",
            "contentState",
            "kind",
            "occurredAt",
            "preview",
            "revision");
        if (Required(communication, "channel") != "internal"
            || Required(communication, "kind") != "internal_note"
            || Required(communication, "channelThreadId") != expectedThreadId)
        {
            throw new ContractViolationException("Internal-note response crossed thread scope.");
        }
        var contentState = Required(communication, "contentState");
        // Only these four content states are accepted; any other value throws.
        if (contentState is not ("available" or "restricted" or "quarantined" or "unavailable"))
        {
            throw new ContractViolationException("Internal-note content state is invalid.");
        }
        var preview = Required(communication, "preview");
        // The preview may be at most 280 UTF-16 units. An empty preview has already been rejected
        // by Required.
        if (preview.Length > 280)
        {
            throw new ContractViolationException("Internal-note preview is invalid.");
        }
        return new LockedInternalNote(
            Required(communication, "communicationId"),
            expectedThreadId,
            Required(communication, "communicationAccountId"),
            Required(communication, "contactConversationId"),
            Revision(communication, "revision"),
            Required(communication.GetProperty("author"), "userId"),
            preview,
            contentState,
            communication.GetProperty("occurredAt").GetDateTimeOffset());
    }

    /// <summary>
    /// The response must be tagged as JSON, carry exactly the expected schema name, and have bytes;
    /// only then is the body parsed.
    /// </summary>
    private static JsonElement Parse(LockedOperationResponse response, string schema)
    {
        if (response.Kind != LockedResponseKind.Json
            || response.Schema != schema
            || response.Bytes is null)
        {
            throw new ContractViolationException("Channel-thread response schema changed.");
        }
        using var document = JsonDocument.Parse(response.Bytes);
        // The clone is needed because disposing the JsonDocument invalidates its RootElement.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Checks the meta block. With the lease, six names are required and the lease may not end
    /// before serverTime; the two may be equal. Without it, the same first four names are required.
    /// </summary>
    private static void ValidateMeta(
        JsonElement meta,
        string schema,
        bool includeMetadataLease)
    {
        if (includeMetadataLease)
        {
            RequireExact(meta, "requestId", "schema", "organizationId", "authorizationRevision", "serverTime", "metadataLeaseExpiresAt");
            var serverTime = meta.GetProperty("serverTime").GetDateTimeOffset();
            var leaseExpiresAt = meta.GetProperty("metadataLeaseExpiresAt").GetDateTimeOffset();
            // For example, a serverTime of 10:00 with a lease ending at 09:59 throws, while a
            // lease ending at 10:00 passes.
            if (leaseExpiresAt < serverTime)
            {
                throw new ContractViolationException("Channel-thread metadata lease is invalid.");
            }
        }
        else
        {
            RequireExact(meta, "requestId", "schema", "organizationId", "authorizationRevision");
        }
        if (Required(meta, "schema") != schema)
        {
            throw new ContractViolationException("Channel-thread meta schema changed.");
        }
        // requestId and organizationId must pass the identifier rules. authorizationRevision must
        // parse as an unsigned revision, but its value is discarded.
        RequireId(Required(meta, "requestId"), "request");
        RequireId(Required(meta, "organizationId"), "Organization");
        Revision(meta, "authorizationRevision");
    }

    private static void RequirePermissions(LockedOrganizationContext context, bool manage)
    {
        // The && is evaluated before the ||. So the check fails when read is missing, or when
        // manage is requested and the manage permission is missing.
        if (!context.Permissions.Contains("communications_read")
            || manage && !context.Permissions.Contains("communications_manage_workflow"))
        {
            throw new SessionGateException("Channel-thread workflow authorization is unavailable.");
        }
    }

    /// <summary>
    /// The executor receives a single route value, keyed channelThreadId, with ordinal key
    /// comparison.
    /// </summary>
    private static Dictionary<string, string> Path(string value) =>
        new(StringComparer.Ordinal) { ["channelThreadId"] = value };

    /// <summary>
    /// An identifier must be 1 to 200 characters, using only ASCII letters, digits, '-', '_', '.'
    /// and ':'. For example, "thr_01:a.b" passes, while "a b" fails on the space.
    /// </summary>
    internal static void RequireId(string value, string label)
    {
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > 200
            || value.Any(static character => !(char.IsAsciiLetterOrDigit(character)
                || character is '-' or '_' or '.' or ':')))
        {
            throw new ContractViolationException($"Locked {label} identifier is invalid.");
        }
    }

    /// <summary>
    /// A key must be 16 to 128 characters of ASCII letters, digits, '-' or '_'. An empty key fails
    /// on length.
    /// </summary>
    internal static void RequireIdempotencyKey(string value)
    {
        if (value.Length is < 16 or > 128
            || value.Any(static character => !(char.IsAsciiLetterOrDigit(character)
                || character is '-' or '_')))
        {
            throw new ContractViolationException("Locked idempotency key is invalid.");
        }
    }

    /// <summary>
    /// Accepts only a quoted tag of 3 to 202 characters with no CR or LF. For example, "\"a\""
    /// passes, "\"\"" fails on length, and W/"a" fails. The value is returned so that callers can
    /// validate and use it in one expression.
    /// </summary>
    internal static string RequireStrongETag(string? value)
    {
        if (value is null
            || value.Length is < 3 or > 202
            || value[0] != '"'
            || value[^1] != '"'
            || value.StartsWith("W/", StringComparison.Ordinal)
            || value.Contains('\r')
            || value.Contains('\n'))
        {
            throw new ContractViolationException("Locked ETag is invalid.");
        }
        return value;
    }

    /// <summary>
    /// The property must exist, be a JSON string, and be non-empty. A JSON null or "" throws
    /// ContractViolationException, while a missing property or a non-string value throws from
    /// System.Text.Json itself.
    /// </summary>
    private static string Required(JsonElement value, string name)
    {
        var text = value.GetProperty(name).GetString();
        if (text is not { Length: > 0 })
        {
            throw new ContractViolationException($"Channel-thread {name} is absent.");
        }
        return text;
    }

    /// <summary>
    /// Revisions arrive as strings. For example, "42" becomes 42, while "-1" or a value above
    /// ulong.MaxValue throws.
    /// </summary>
    private static ulong Revision(JsonElement value, string name)
    {
        if (!ulong.TryParse(Required(value, name), out var revision))
        {
            throw new ContractViolationException("Channel-thread revision is invalid.");
        }
        return revision;
    }

    /// <summary>
    /// Convenience overload that builds an ordinal set from the listed names.
    /// </summary>
    private static void RequireExact(JsonElement value, params string[] names)
    {
        RequireExact(value, names.ToHashSet(StringComparer.Ordinal));
    }

    /// <summary>
    /// The value must be an object whose property names, compared ordinally, form exactly the given
    /// set. Order does not matter, but a missing name or an extra name fails.
    /// </summary>
    private static void RequireExact(JsonElement value, IReadOnlySet<string> names)
    {
        if (value.ValueKind != JsonValueKind.Object
            || !value.EnumerateObject().Select(static item => item.Name).ToHashSet(StringComparer.Ordinal)
                .SetEquals(names))
        {
            throw new ContractViolationException("Channel-thread response shape changed.");
        }
    }
}
