/*
 * Validates SMS thread-creation and send requests, serializes them as JSON and runs them through
 * the injected executor under a named operation with an Idempotency-Key header. Responses are
 * decoded strictly: the schema name, exact property sets, the meta block, account and thread scope
 * and enumerated states must all match, or a ContractViolationException is thrown. An
 * HttpRequestException, or a TaskCanceledException raised while the caller's token is not
 * cancelled, becomes OutcomeUnknown carrying the idempotency key. A decoded success becomes
 * Confirmed with the result and a strong ETag.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

public sealed class LockedSmsWorkflowService
{
    /// <summary>
    /// Web defaults give camelCase names and keep null members, so the anonymous request objects go
    /// out with their keys as written and explicit nulls included.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly LockedOperationExecutor executor;

    public LockedSmsWorkflowService(LockedOperationExecutor executor) { this.executor = executor; }

    /// <summary>
    /// All input checks run before the executor is called, so bad input throws instead of returning
    /// an outcome; the returned thread must belong to communicationAccountId.
    /// </summary>
    public async Task<LockedMutationOutcome<LockedSmsThreadResult>> CreateThreadAsync(LockedOrganizationContext context, string communicationAccountId, LockedSmsRecipient recipient, string idempotencyKey, CancellationToken cancellationToken)
    {
        LockedChannelThreadWorkflowService.RequireId(communicationAccountId, "SMS account");
        LockedChannelThreadWorkflowService.RequireIdempotencyKey(idempotencyKey); object wire = RequireRecipient(recipient);
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new { communicationAccountId, recipient = wire }, Json);
        // Exceptions from decoding, including ContractViolationException, are not caught here and
        // reach the caller even though the request was sent; the response is disposed once
        // decoding finishes.
        try { using var response = await executor.ExecuteAsync("sms.thread.create", new LockedOperationRequest(null,null,new Dictionary<string,string> { ["Idempotency-Key"] = idempotencyKey }, body), context, cancellationToken); return new LockedMutationOutcome<LockedSmsThreadResult>.Confirmed(DecodeThread(response, communicationAccountId)); }
        catch (HttpRequestException) { return new LockedMutationOutcome<LockedSmsThreadResult>.OutcomeUnknown(idempotencyKey); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return new LockedMutationOutcome<LockedSmsThreadResult>.OutcomeUnknown(idempotencyKey); }
    }

    /// <summary>
    /// The thread id and the attachment count are passed to decoding, so the acceptance must echo
    /// the same thread and the same number of attachments.
    /// </summary>
    public async Task<LockedMutationOutcome<LockedSmsAcceptance>> SendAsync(LockedOrganizationContext context, string channelThreadId, string? text, IReadOnlyList<string> attachmentIds, string idempotencyKey, CancellationToken cancellationToken)
    {
        // Both permissions are required; missing either one throws SessionGateException before any
        // other validation.
        if (!context.Permissions.Contains("communications_read") || !context.Permissions.Contains("communications_send_sms")) throw new SessionGateException("SMS send authorization is unavailable.");
        LockedChannelThreadWorkflowService.RequireId(channelThreadId, "SMS thread"); LockedChannelThreadWorkflowService.RequireIdempotencyKey(idempotencyKey);
        // Text is passed on unchanged; null means "no text", while an empty string is rejected.
        string? normalized = text; RequireSendContents(normalized, attachmentIds);
        // The attachment list is copied to an array, and traceStartId and signatureId are always
        // sent as explicit nulls.
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new { text = normalized, attachmentIds = attachmentIds.ToArray(), traceStartId = (string?)null, signatureId = (string?)null }, Json);
        try { using var response = await executor.ExecuteAsync("sms.message.send", new LockedOperationRequest(new Dictionary<string,string> { ["channelThreadId"] = channelThreadId }, null, new Dictionary<string,string> { ["Idempotency-Key"] = idempotencyKey }, body), context, cancellationToken); return new LockedMutationOutcome<LockedSmsAcceptance>.Confirmed(DecodeAcceptance(response, channelThreadId, attachmentIds.Count)); }
        catch (HttpRequestException) { return new LockedMutationOutcome<LockedSmsAcceptance>.OutcomeUnknown(idempotencyKey); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return new LockedMutationOutcome<LockedSmsAcceptance>.OutcomeUnknown(idempotencyKey); }
    }

    /// <summary>
    /// Each recipient subtype maps to an anonymous wire object with its own kind tag; a null
    /// recipient or any other subtype falls to the discard arm and throws.
    /// </summary>
    internal static object RequireRecipient(LockedSmsRecipient recipient) => recipient switch {
        LockedSmsRecipient.ContactEndpoint value => Contact(value),
        LockedSmsRecipient.PhoneNumber value => Phone(value),
        LockedSmsRecipient.ShortCode value => ShortCode(value),
        _ => throw new ContractViolationException("SMS recipient kind is invalid.")
    };

    /// <summary>
    /// Checks run in order: text, attachment count and duplicates, each attachment id, then the
    /// rule that at least one of text or attachments is present.
    /// </summary>
    internal static void RequireSendContents(string? normalizedText, IReadOnlyList<string> attachmentIds)
    {
        // Runes count code points, so an emoji made of a surrogate pair counts once toward 16000,
        // while the 65536 limit counts UTF-8 bytes; control characters other than CR, LF and tab
        // are rejected.
        if (normalizedText is not null && (normalizedText.Length == 0 || normalizedText.EnumerateRunes().Count() > 16000 || Encoding.UTF8.GetByteCount(normalizedText) > 65536 || normalizedText.Any(value => char.IsControl(value) && value is not ('\r' or '\n' or '\t'))))
            throw new ContractViolationException("SMS text is invalid.");
        // Duplicates are compared ordinally, so "a" and "A" are distinct; eleven ids, or
        // ["x","x"], fail.
        if (attachmentIds.Count > 10 || attachmentIds.Distinct(StringComparer.Ordinal).Count() != attachmentIds.Count) throw new ContractViolationException("SMS attachment selection is invalid.");
        foreach (string id in attachmentIds) LockedChannelThreadWorkflowService.RequireId(id, "SMS attachment");
        // For example, null text with one attachment passes, but null text with no attachments
        // throws here.
        if (normalizedText is null && attachmentIds.Count == 0) throw new ContractViolationException("SMS text or an attachment is required.");
    }

    /// <summary>
    /// Both ids must pass RequireId before the contact_endpoint object is built.
    /// </summary>
    private static object Contact(LockedSmsRecipient.ContactEndpoint value)
    {
        LockedChannelThreadWorkflowService.RequireId(value.ContactId, "SMS contact"); LockedChannelThreadWorkflowService.RequireId(value.ContactEndpointId, "SMS contact endpoint");
        return new { kind = "contact_endpoint", contactId = value.ContactId, contactEndpointId = value.ContactEndpointId };
    }
    private static object Phone(LockedSmsRecipient.PhoneNumber value)
    {
        // The raw value must parse back to the PhoneNumber kind; a value that ParseDirect
        // classifies as anything else is rejected.
        if (LockedSmsRecipient.ParseDirect(value.Value) is not LockedSmsRecipient.PhoneNumber) throw new ContractViolationException("SMS phone number is not E.164.");
        return new { kind = "phone_number", value = value.Value };
    }
    private static object ShortCode(LockedSmsRecipient.ShortCode value)
    {
        // Likewise the value must parse back to the ShortCode kind.
        if (LockedSmsRecipient.ParseDirect(value.Value) is not LockedSmsRecipient.ShortCode) throw new ContractViolationException("SMS short code must contain five or six ASCII digits.");
        return new { kind = "sms_short_code", value = value.Value };
    }

    /// <summary>
    /// Accepts either the created or the existing schema, then requires the body's disposition to
    /// agree with it.
    /// </summary>
    private static LockedSmsThreadResult DecodeThread(LockedOperationResponse response, string expectedAccountId)
    {
        if (response.Schema is not ("sms_thread_created.v1" or "sms_thread_existing.v1")) throw new ContractViolationException("SMS thread response schema changed.");
        JsonElement root = Parse(response); RequireExact(root, "success", "data", "meta"); ValidateMeta(root.GetProperty("meta"), response.Schema);
        if (root.GetProperty("success").ValueKind != JsonValueKind.True) throw new ContractViolationException("SMS thread creation was not successful.");
        JsonElement data = root.GetProperty("data"); RequireExact(data, "thread", "disposition", "replayed");
        // For example, schema sms_thread_existing.v1 with disposition "created" throws, and so
        // does any value other than "created" or "existing".
        string disposition = Required(data, "disposition"); if ((disposition == "created") != (response.Schema == "sms_thread_created.v1") || disposition is not ("created" or "existing")) throw new ContractViolationException("SMS thread disposition changed schema.");
        // The ETag must pass RequireStrongETag, so the result always carries a strong validator.
        return new(DecodeSmsThread(data.GetProperty("thread"), expectedAccountId), disposition, data.GetProperty("replayed").GetBoolean(), LockedChannelThreadWorkflowService.RequireStrongETag(response.ETag));
    }
    private static LockedChannelThreadSnapshot DecodeSmsThread(JsonElement value, string expectedAccountId)
    {
        // The thread object must have exactly these eleven properties, no more and no fewer.
        RequireExact(value, "channelThreadId", "revision", "channel", "communicationAccountId", "contactConversationId", "route", "remoteParticipant", "readState", "workflow", "createdAt", "updatedAt");
        // Both the thread and its route must name the sms channel and the expected account, so a
        // thread from another account is never returned.
        if (Required(value,"channel") != "sms" || Required(value,"communicationAccountId") != expectedAccountId) throw new ContractViolationException("SMS thread crossed account scope.");
        JsonElement route = value.GetProperty("route"), read = value.GetProperty("readState"), work = value.GetProperty("workflow");
        if (Required(route,"channel") != "sms" || Required(route,"communicationAccountId") != expectedAccountId) throw new ContractViolationException("SMS thread route crossed account scope.");
        LockedThreadReadState readState = Required(read,"state") switch { "read" => LockedThreadReadState.Read, "unread" => LockedThreadReadState.Unread, _ => throw new ContractViolationException("SMS thread read state is invalid.") };
        LockedThreadWorkflowState state = Required(work,"state") switch { "open" => LockedThreadWorkflowState.Open, "needs_reply" => LockedThreadWorkflowState.NeedsReply, "complete" => LockedThreadWorkflowState.Complete, _ => throw new ContractViolationException("SMS thread workflow state is invalid.") };
        // A missing or null assignee gives null; otherwise the assignee object must hold a
        // non-empty userId.
        string? assignee = null; if (work.TryGetProperty("assignee", out JsonElement assigneeElement) && assigneeElement.ValueKind != JsonValueKind.Null) assignee = Required(assigneeElement,"userId");
        // Channel and account come from the already verified values; the thread, read state and
        // workflow each carry their own decimal-string revision, and a cloned raw element keeps
        // fields such as remoteParticipant.
        return new(Required(value,"channelThreadId"), Revision(value,"revision"), "sms", expectedAccountId, Required(value,"contactConversationId"), readState, Revision(read,"revision"), state, Revision(work,"revision"), work.GetProperty("pinned").GetBoolean(), assignee, value.GetProperty("createdAt").GetDateTimeOffset(), value.GetProperty("updatedAt").GetDateTimeOffset(), value.Clone());
    }

    /// <summary>
    /// Confirms that the accepted message is the one just requested before building the acceptance.
    /// </summary>
    private static LockedSmsAcceptance DecodeAcceptance(LockedOperationResponse response, string expectedThreadId, int expectedAttachmentCount)
    {
        if (response.Schema != "sms_message_accepted.v1") throw new ContractViolationException("SMS acceptance schema changed.");
        JsonElement root = Parse(response); RequireExact(root, "success", "data", "meta"); ValidateMeta(root.GetProperty("meta"), "sms_message_accepted.v1");
        if (root.GetProperty("success").ValueKind != JsonValueKind.True) throw new ContractViolationException("SMS send was not accepted.");
        JsonElement data = root.GetProperty("data"); RequireExact(data, "communication", "acceptedAt", "replayed"); JsonElement comm = data.GetProperty("communication");
        RequireExact(comm, "communicationId", "revision", "channel", "channelThreadId", "communicationAccountId", "contactConversationId", "direction", "occurredAt", "preview", "contentState", "attachmentCount", "delivery", "route", "remoteParticipant");
        DateTimeOffset accepted = data.GetProperty("acceptedAt").GetDateTimeOffset(); DateTimeOffset occurred = comm.GetProperty("occurredAt").GetDateTimeOffset();
        // The message must be outbound sms on the expected thread with the requested attachment
        // count, and occurredAt must equal acceptedAt exactly.
        if (Required(comm,"channel") != "sms" || Required(comm,"direction") != "outbound" || Required(comm,"channelThreadId") != expectedThreadId || comm.GetProperty("attachmentCount").GetInt32() != expectedAttachmentCount || occurred != accepted) throw new ContractViolationException("SMS acceptance changed the requested target.");
        // Content state and delivery state are limited to closed sets; an unknown value throws
        // instead of being passed through.
        string content = Required(comm,"contentState"); if (content is not ("available" or "restricted" or "quarantined" or "unavailable")) throw new ContractViolationException("SMS content state is invalid.");
        string delivery = Required(comm.GetProperty("delivery"),"state"); if (delivery is not ("queued" or "submitted" or "delivered" or "failed" or "outcome_unknown")) throw new ContractViolationException("SMS delivery state is invalid.");
        // The thread id and attachment count come from the expected values, which the check above
        // already matched.
        var communication = new LockedSmsCommunication(Required(comm,"communicationId"), Revision(comm,"revision"), expectedThreadId, Required(comm,"communicationAccountId"), Required(comm,"contactConversationId"), content, delivery, occurred, Required(comm,"preview"), expectedAttachmentCount, comm.Clone());
        return new LockedSmsAcceptance(communication, accepted, data.GetProperty("replayed").GetBoolean(), LockedChannelThreadWorkflowService.RequireStrongETag(response.ETag));
    }

    private static JsonElement Parse(LockedOperationResponse response)
    {
        // Only a JSON response with bytes is accepted.
        if (response.Kind != LockedResponseKind.Json || response.Bytes is null) throw new ContractViolationException("SMS response is not locked JSON.");
        using JsonDocument document = JsonDocument.Parse(response.Bytes); return document.RootElement.Clone();
    }
    /// <summary>
    /// The schema inside meta must equal the schema the response reported; the authorization
    /// revision is parsed only to reject malformed values and is then discarded.
    /// </summary>
    private static void ValidateMeta(JsonElement meta, string schema) { RequireExact(meta, "requestId", "schema", "organizationId", "authorizationRevision"); if (Required(meta,"schema") != schema) throw new ContractViolationException("SMS meta schema changed."); LockedChannelThreadWorkflowService.RequireId(Required(meta,"requestId"), "request"); LockedChannelThreadWorkflowService.RequireId(Required(meta,"organizationId"), "Organization"); _ = Revision(meta, "authorizationRevision"); }
    /// <summary>
    /// JSON null returns null from GetString and is reported as absent; a non-string kind such as a
    /// number makes GetString throw InvalidOperationException.
    /// </summary>
    private static string Required(JsonElement value, string name) => value.GetProperty(name).GetString() is { Length: > 0 } result ? result : throw new ContractViolationException($"SMS {name} is absent.");
    /// <summary>
    /// NumberStyles.None allows digits only: "0012" parses as 12, while "-1", " 5" or a value above
    /// ulong.MaxValue is rejected.
    /// </summary>
    private static ulong Revision(JsonElement value, string name) => ulong.TryParse(Required(value,name), NumberStyles.None, CultureInfo.InvariantCulture, out ulong result) ? result : throw new ContractViolationException("SMS revision is invalid.");
    /// <summary>
    /// Set equality means an extra or a missing property name fails; for example {success,data}
    /// against success,data,meta throws.
    /// </summary>
    private static void RequireExact(JsonElement value, params string[] names) { if (value.ValueKind != JsonValueKind.Object || !value.EnumerateObject().Select(item => item.Name).ToHashSet(StringComparer.Ordinal).SetEquals(names)) throw new ContractViolationException("SMS response shape changed."); }
}
