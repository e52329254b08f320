/*
 * Reads SMS message pages for one conversation and sends plain-text replies, checking every JSON
 * response against a fixed shape before using it. Reads go to the network unless the caller asks
 * for cache only. A successful decode is stored in the protected cache, and a transport failure
 * falls back to that cache. Before a send is posted, it is recorded in the durable workspace. A
 * later retry must reuse the same text and key, and the record is cleared only after a readback
 * shows the exact outbound message. An HTTP 401, 403 or 404 on either path purges the context's
 * cache and throws a session gate error. Response byte arrays are zeroed once decoded.
 */
using System.Net;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// Integrates native SMS reads and strict text sends with a protected response cache and durable
/// outcome-unknown reply ownership. Response shapes are checked exactly and prohibited fields are rejected.
/// </summary>
public sealed class NativeSmsMessagingService
{
    /// <summary>
    /// The receipt root must carry exactly these three names, no more and no fewer.
    /// </summary>
    private static readonly HashSet<string> ReceiptRootFields = ["success", "message", "data"];
    /// <summary>
    /// Receipt data may omit some of these names, but RequireExactObject still demands
    /// conversationId, failed, messageId, messageType and success, and rejects any name not listed.
    /// </summary>
    private static readonly HashSet<string> ReceiptDataFields = [
        "carrier", "conversationId", "failed", "guid", "idempotentReplay", "mediaUrls", "message", "messageId",
        "messageType", "numberId", "sendError", "success"];
    /// <summary>
    /// A legacy message object must have exactly this set of names, compared ordinally. One extra
    /// or missing name rejects the whole page.
    /// </summary>
    private static readonly HashSet<string> LegacyMessageFields = [
        "collectionName", "collectionId", "id", "Conversation", "source", "destination", "message", "incoming",
        "read", "IsCall", "IsNote", "created", "updated", "isMedia", "ReadTime", "ReadBy", "SentBy", "failed",
        "guid", "dlrStatus", "Draft", "timestamp", "mediaIds", "mediaUploaded", "expand"];
    /// <summary>
    /// Each fragment is matched as a substring of a property name that has been lowercased with
    /// underscores and hyphens removed, so "Auth_Token" becomes "authtoken" and is rejected.
    /// </summary>
    private static readonly string[] ProhibitedFieldFragments =
        ["password", "secret", "credential", "authorization", "token", "accountsid", "authtoken", "hostname", "internalurl"];

    private readonly IBottleJsonTransport transport;
    private readonly ScopedResponseCache cache;
    private readonly DurableSmsReplyWorkspace workspace;

    public NativeSmsMessagingService(IBottleJsonTransport transport, ScopedResponseCache cache, DurableSmsReplyWorkspace workspace)
    {
        this.transport = transport;
        this.cache = cache;
        this.workspace = workspace;
    }

    /// <summary>
    /// Exposes the same workspace instance that SendTextAndConfirmAsync records into and clears.
    /// </summary>
    public DurableSmsReplyWorkspace Workspace => workspace;

    /// <summary>
    /// Returns a validated page with a from-cache flag and a timestamp. A transport failure is
    /// served from cache instead, while authorization-style HTTP errors end the session scope.
    /// </summary>
    public async Task<CommunicationsReadResult<NativeSmsMessagePage>> ListAsync(
        AuthorizedOrganizationContext context, string conversationId, int page, int perPage,
        ReadConnectivity connectivity, CancellationToken cancellationToken)
    {
        RequireCapability(context);
        NativeSmsMessagingContract.RequireConversationId(conversationId);
        NativeSmsInitiationContract.RequirePage(page, perPage);

        // Page and page size are both part of the key, so page 1 at 100 per page is cached apart
        // from page 1 at 50.
        var cacheKey = $"sms-messages:{conversationId}:{page}:{perPage}";
        // Cache-only reads never touch the network; a miss surfaces as a non-retryable
        // BottleTransportException from ReadCached.
        if (connectivity == ReadConnectivity.ProtectedCacheOnly) return ReadCached(context, cacheKey, conversationId);

        try
        {
            var response = await transport.SendAsync(
                HttpMethod.Get, BottleApiRoutes.SmsConversationMessages(conversationId, page, perPage),
                context, null, null, null, cancellationToken);
            try
            {
                // Decoding and validation run before storing, so a body that fails the shape or
                // scope checks never reaches the cache.
                var value = DecodePage(response.Body, conversationId);
                await cache.StoreAndPersistAsync(context, cacheKey, response.Body, response.ETag, DateTimeOffset.UtcNow, cancellationToken);
                return new(value, false, DateTimeOffset.UtcNow);
            }
            finally { Array.Clear(response.Body); }
        }
        catch (BottleTransportException) { return ReadCached(context, cacheKey, conversationId); }
        catch (BottleHttpException error) when (error.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            // The whole cache for this context is purged, not just this key, before the failure is
            // reported as a session gate.
            await cache.PurgeAndPersistAsync(context, cancellationToken);
            throw new SessionGateException("SMS disclosure authorization was revoked.");
        }
    }

    /// <summary>
    /// Sends one text reply and returns only once an authoritative readback shows it. Any failure
    /// after RememberAsync leaves the workspace record in place for a retry.
    /// </summary>
    public async Task<NativeSmsSendConfirmation> SendTextAndConfirmAsync(
        AuthorizedOrganizationContext context, string conversationId, string body, string idempotencyKey,
        CancellationToken cancellationToken)
    {
        RequireCapability(context);
        NativeSmsMessagingContract.RequireConversationId(conversationId);
        NativeSmsMessagingContract.RequireText(body);
        NativeSmsInitiationContract.RequireIdempotencyKey(idempotencyKey);

        // A pending reply for this conversation pins both text and key. For example, retrying with
        // a new key but the same text is rejected before anything is sent.
        if (workspace.TryRestore(context, conversationId, out var restored) && restored is not null)
        {
            if (restored.Body != body || restored.IdempotencyKey != idempotencyKey)
                throw new ContractViolationException("An outcome-unknown SMS reply must be retried without changing its text or key.");
        }
        // The reply is recorded before the POST, so an interruption between sending and confirming
        // still leaves a record to restore.
        if (restored is null)
        {
            await workspace.RememberAsync(context, new(conversationId, body, idempotencyKey, DateTimeOffset.UtcNow), cancellationToken);
        }

        try
        {
            // The "SMS" message type here is the same value DecodeReceipt insists on in the
            // receipt's messageType.
            var request = new SendNativeSmsTextRequest(body, idempotencyKey, "SMS");
            var response = await transport.SendAsync(
                HttpMethod.Post, BottleApiRoutes.SmsConversationMessagesSend(conversationId),
                context, request, idempotencyKey, null, cancellationToken);
            (string MessageId, bool Replay) receipt;
            // The response body is zeroed even when receipt decoding throws.
            try { receipt = DecodeReceipt(response.Body, conversationId); }
            finally { Array.Clear(response.Body); }

            // Confirmation reads only page 1 at 100 per page over the network. A sent message that
            // does not appear there fails confirmation, and this read may itself fall back to
            // cache on transport failure.
            var visible = await ListAsync(context, conversationId, 1, 100, ReadConnectivity.NetworkPreferred, cancellationToken);
            // SingleOrDefault also throws if the page holds two messages with the receipt's id.
            var confirmed = visible.Value.Data.SingleOrDefault(value => value.Id == receipt.MessageId)
                ?? throw new ContractViolationException("Bottle did not return the sent SMS in authoritative readback.");
            // The readback must match direction, exact body text and a non-failed state. A sent
            // but failed message still counts as unconfirmed.
            if (confirmed.Direction != "outbound" || confirmed.Body != body || confirmed.Failed)
                throw new ContractViolationException("SMS readback did not confirm the exact reply.");

            // Clearing happens only after readback succeeds, so every earlier exception keeps the
            // outcome-unknown record.
            await workspace.ClearAsync(context, conversationId, cancellationToken);
            // Aggregate entries under "all:" and "activity:" are dropped. The conversation's first
            // page was just re-stored by the readback.
            await cache.InvalidatePrefixesAndPersistAsync(context, ["all:", "activity:"], cancellationToken);
            return new(idempotencyKey, confirmed, receipt.Replay);
        }
        catch (BottleHttpException error) when (error.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            // Purges the context's cache before throwing, same as the read path.
            await cache.PurgeAndPersistAsync(context, cancellationToken);
            throw new SessionGateException("SMS reply authorization was revoked.");
        }
    }

    /// <summary>
    /// Chooses the decoder from the first element of "data". An object with a "Conversation"
    /// property selects the legacy path; an empty array or any other shape uses strict
    /// deserialization. Both results then pass the same contract validation.
    /// </summary>
    public static NativeSmsMessagePage DecodePage(byte[] bytes, string conversationId)
    {
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 32
        });
        var root = document.RootElement;
        // A root without "data" throws from GetProperty before either decoder runs.
        var data = root.GetProperty("data");
        var firstMessage = data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0 ? data[0] : default;
        var value = firstMessage.ValueKind == JsonValueKind.Object && firstMessage.TryGetProperty("Conversation", out _)
            ? DecodeProtectedLegacyPage(root, conversationId)
            : JsonSerializer.Deserialize<NativeSmsMessagePage>(bytes, CommunicationsJson.StrictOptions)
                ?? throw new ContractViolationException("SMS message page decoded to null.");
        NativeSmsMessagingContract.Validate(value, conversationId);
        return value;
    }

    private static NativeSmsMessagePage DecodeProtectedLegacyPage(JsonElement root, string conversationId)
    {
        // The legacy page root must have exactly success, data and pagination.
        RequireExactObject(root, new HashSet<string>(["success", "data", "pagination"]), "SMS message page");
        if (!root.GetProperty("success").GetBoolean()) throw new ContractViolationException("SMS message page reported failure.");
        var pagination = JsonSerializer.Deserialize<NativeSmsPagination>(root.GetProperty("pagination"), CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException("SMS pagination decoded to null.");
        List<NativeSmsMessage> messages = [];
        foreach (var message in root.GetProperty("data").EnumerateArray())
        {
            RequireExactObject(message, LegacyMessageFields, "protected SMS message");
            RejectProhibitedFields(message);
            // Each message must belong to the Messages collection and to this conversation, and
            // must not be a note, call or draft.
            if (message.GetProperty("collectionName").GetString() != "Messages" ||
                message.GetProperty("collectionId").GetString() != "Messages" ||
                message.GetProperty("Conversation").GetString() != conversationId ||
                message.GetProperty("IsNote").GetBoolean() || message.GetProperty("IsCall").GetBoolean() ||
                message.GetProperty("Draft").GetBoolean())
                throw new ContractViolationException("Protected SMS message crossed scope.");
            var mediaIds = message.GetProperty("mediaIds");
            // Media is refused both by flag and by a non-empty mediaIds array; either one alone
            // rejects the page.
            if (message.GetProperty("isMedia").GetBoolean() || mediaIds.GetArrayLength() != 0)
                throw new ContractViolationException("MMS content is not available through the closed Windows text boundary.");
            // A null id becomes an empty string, and the later contract validation runs on it.
            var id = message.GetProperty("id").GetString() ?? string.Empty;
            // A delivery status is built only when dlrStatus is non-null, carrying that status and
            // the message guid.
            var deliveryStatus = NullableString(message, "dlrStatus") is { } status
                ? new NativeSmsDeliveryStatus(null, status, null, NullableString(message, "guid"), null) : null;
            // Direction comes from "incoming" (true means inbound). The three false flags and the
            // empty element array are fixed values, not read from the message.
            messages.Add(new NativeSmsMessage(id, conversationId,
                message.GetProperty("source").GetString() ?? string.Empty,
                message.GetProperty("destination").GetString() ?? string.Empty,
                message.GetProperty("message").GetString() ?? string.Empty,
                message.GetProperty("incoming").GetBoolean() ? "inbound" : "outbound",
                message.GetProperty("read").GetBoolean(), NullableString(message, "ReadBy"), NullableDate(message, "ReadTime"),
                NullableString(message, "SentBy"), false, false, false,
                message.GetProperty("failed").GetBoolean(), Array.Empty<JsonElement>(), deliveryStatus,
                NullableString(message, "guid"), message.GetProperty("created").GetDateTimeOffset(),
                message.GetProperty("updated").GetDateTimeOffset()));
        }
        // The success flag is constant because a false "success" was already rejected above.
        return new(true, messages, pagination);
    }

    /// <summary>
    /// Parses a send receipt strictly and returns the message id plus whether the server reported
    /// an idempotent replay.
    /// </summary>
    internal static (string MessageId, bool IdempotentReplay) DecodeReceipt(byte[] bytes, string conversationId)
    {
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 32
        });
        var root = document.RootElement;
        RequireExactObject(root, ReceiptRootFields, "SMS send receipt");
        RejectProhibitedFields(root);
        if (!root.GetProperty("success").GetBoolean()) throw new ContractViolationException("SMS send receipt reported failure.");
        var data = root.GetProperty("data");
        // allowSubset lets optional receipt fields such as idempotentReplay or sendError be
        // absent.
        RequireExactObject(data, ReceiptDataFields, "SMS send receipt data", allowSubset: true);
        if (data.GetProperty("conversationId").GetString() != conversationId ||
            data.GetProperty("messageType").GetString() != "SMS" || !data.GetProperty("success").GetBoolean() ||
            data.GetProperty("failed").GetBoolean())
            throw new ContractViolationException("SMS send receipt changed target or outcome.");
        var messageId = data.GetProperty("messageId").GetString() ?? string.Empty;
        ClientDeviceContract.RequireIdentifier(messageId, "SMS message");
        // Replay is true only for a literal JSON true; a missing value, false or any other kind
        // yields false.
        var replay = data.TryGetProperty("idempotentReplay", out var value) && value.ValueKind == JsonValueKind.True;
        return (messageId, replay);
    }

    /// <summary>
    /// Cached bytes go through the same DecodePage checks as fresh ones. The result is flagged as
    /// cached and stamped with the stored time, and the bytes are zeroed afterwards.
    /// </summary>
    private CommunicationsReadResult<NativeSmsMessagePage> ReadCached(AuthorizedOrganizationContext context, string cacheKey, string conversationId)
    {
        if (!cache.TryRead(context, cacheKey, out var cached) || cached is null)
            throw new BottleTransportException("protected_cache_miss", false);
        try { return new(DecodePage(cached.Bytes, conversationId), true, cached.StoredAt); }
        finally { Array.Clear(cached.Bytes); }
    }

    /// <summary>
    /// Names are compared ordinally. Without allowSubset the set must equal the allowed set
    /// exactly. With it, any allowed subset passes if it holds the five fixed receipt-data names,
    /// e.g. {messageId, success} alone fails.
    /// </summary>
    private static void RequireExactObject(JsonElement value, IReadOnlySet<string> allowed, string label, bool allowSubset = false)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new ContractViolationException(label + " is not an object.");
        var names = value.EnumerateObject().Select(property => property.Name).ToHashSet(StringComparer.Ordinal);
        if (names.Any(name => !allowed.Contains(name)) ||
            (!allowSubset && !names.SetEquals(allowed)) ||
            (allowSubset && !new[] { "conversationId", "failed", "messageId", "messageType", "success" }.All(names.Contains)))
            throw new ContractViolationException(label + " shape changed.");
    }

    /// <summary>
    /// Walks nested objects and arrays recursively and checks only property names, never values.
    /// </summary>
    private static void RejectProhibitedFields(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in value.EnumerateObject())
            {
                var normalized = property.Name.Replace("_", string.Empty, StringComparison.Ordinal)
                    .Replace("-", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
                if (ProhibitedFieldFragments.Any(normalized.Contains))
                    throw new ContractViolationException("SMS receipt contained a prohibited field.");
                RejectProhibitedFields(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray()) RejectProhibitedFields(item);
        }
    }

    /// <summary>
    /// The property must exist, since GetProperty throws otherwise. JSON null maps to null, and a
    /// non-string, non-null value makes GetString throw.
    /// </summary>
    private static string? NullableString(JsonElement value, string name)
    {
        var field = value.GetProperty(name);
        return field.ValueKind == JsonValueKind.Null ? null : field.GetString();
    }
    /// <summary>
    /// Same as NullableString, but a non-null value must parse as a DateTimeOffset.
    /// </summary>
    private static DateTimeOffset? NullableDate(JsonElement value, string name)
    {
        var field = value.GetProperty(name);
        return field.ValueKind == JsonValueKind.Null ? null : field.GetDateTimeOffset();
    }

    /// <summary>
    /// Both public operations check this capability on the session before any validation or network
    /// call.
    /// </summary>
    private static void RequireCapability(AuthorizedOrganizationContext context)
    {
        if (!context.Session.Capabilities.Contains("communications.v1"))
            throw new SessionGateException("SMS messaging capability is unavailable.");
    }
}
