/*
 * Wraps the internal-chat operations of a remote API. Each public method validates its inputs,
 * gives the shared executor an operation name and a LockedOperationRequest made of path values,
 * query values, headers and body, then parses and cross-checks the JSON reply. There are two
 * families of overloads. Those taking a LockedOrganizationContext check capabilities and
 * permissions first, while those taking an AuthorizedOrganizationContext pass an access credential
 * built from the session bearer; both feed the same private static workers through a send
 * delegate. A reply is accepted only under its expected schema name, and any mismatch between what
 * was asked and what came back raises ContractViolationException. Writes that fail in transport
 * raise LockedOutcomeUnknownException with a retry binding, so the caller can repeat them with the
 * same idempotency key or ETag.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
namespace Bottle.Windows.Core.Api;
public sealed partial class LockedInternalChatService
{
    /// <summary>
    /// Every request goes through this one executor; the service keeps no other state between
    /// calls.
    /// </summary>
    private readonly LockedOperationExecutor executor;

    public LockedInternalChatService(LockedOperationExecutor executor)
    {
        this.executor = executor;
    }

    /// <summary>
    /// Reads one thread by id and returns it with two strong tags taken from the response: one
    /// versions the thread, and the other versions the caller's read state, which MarkReadAsync
    /// later sends in If-Match.
    /// </summary>
    public async Task<LockedChatThreadRead> ReadThreadAsync(LockedOrganizationContext context, string threadId, CancellationToken ct)
    {
        RequireAccess(context, false);
        RequireId(threadId);
        var path = new Dictionary<string, string>
        {
            ["internalChatThreadId"] = threadId
        };
        using var response = await executor.ExecuteAsync("internal_chat.thread.read",
            new LockedOperationRequest(path, null, null, null), context, ct);
        var root = Parse(response, "internal_chat_thread.v1");
        var thread = Thread(root.GetProperty("data").GetProperty("thread"));
        // A reply for a different thread, or one that does not list the current user as a
        // participant, is refused rather than returned.
        if (thread.ThreadId != threadId || !thread.Participants.Any(p => p.UserId == context.UserId))
        {
            throw new ContractViolationException("Internal-chat thread escaped current participation.");
        }

        // Both tags must pass StrongETag, so a missing or weak read-state tag fails the whole read
        // even when the thread itself parsed correctly.
        return new LockedChatThreadRead(thread, StrongETag(response.ETag), StrongETag(response.ReadStateETag));
    }

    /// <summary>
    /// Moves the caller's read marker to throughMessageId with a conditional PUT. If-Match carries
    /// the read-state tag from ReadThreadAsync or an earlier MarkReadAsync, so a stale tag lets the
    /// server reject the write. The returned state carries the new tag for the next call.
    /// </summary>
    public async Task<LockedChatReadState> MarkReadAsync(LockedOrganizationContext context, string threadId, string throughMessageId, string readStateETag, CancellationToken ct)
    {
        RequireAccess(context, false);
        RequireId(threadId);
        RequireId(throughMessageId);
        try
        {
            using var response = await executor.ExecuteAsync("internal_chat.read_state.put",
                new LockedOperationRequest(
                    new Dictionary<string, string> { ["internalChatThreadId"] = threadId },
                    null,
                    new Dictionary<string, string> { ["If-Match"] = StrongETag(readStateETag) },
                    JsonSerializer.SerializeToUtf8Bytes(new { throughMessageId })),
                context, ct);
            var readState = Parse(response, "internal_chat_read_state_updated.v1")
                .GetProperty("data").GetProperty("readState");
            var state = new LockedChatReadState(
                Required(readState, "internalChatThreadId"),
                Required(readState, "ownerUserId"),
                Required(readState, "throughMessageId"),
                readState.GetProperty("unreadCount").GetInt32(),
                readState.GetProperty("changedAt").GetDateTimeOffset(),
                StrongETag(response.ETag));
            // The echoed state must match the thread, the owner, the message and a non-negative
            // unread count exactly; a reply for another user or another marker is treated as a
            // contract breach.
            if (state.ThreadId != threadId || state.OwnerUserId != context.UserId
                || state.ThroughMessageId != throughMessageId || state.UnreadCount < 0)
            {
                throw new ContractViolationException("Internal-chat read state changed its scope.");
            }

            return state;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException)
        {
            // Only transport-level failures arrive here; ContractViolationException and other
            // errors pass through unchanged. The binding records the operation, the thread and the
            // tag that was sent, so a retry can repeat the same conditional write.
            throw new LockedOutcomeUnknownException(
                new LockedRetryBinding("internal_chat.read_state.put", threadId, null, readStateETag), exception);
        }
    }

    /// <summary>
    /// The AuthorizedOrganizationContext overloads do no capability or permission check of their
    /// own. Each one passes an access credential built from the session bearer to the executor,
    /// then shares the private worker with its LockedOrganizationContext counterpart.
    /// </summary>
    public Task<LockedCursorPage<LockedChatRecipient>> ListRecipientsAsync(AuthorizedOrganizationContext context, string query, string cursor, CancellationToken ct)
    {
        return RecipientsAsync(request => executor.ExecuteAsync("internal_chat.recipient.list",
            LockedCredential.Access(context.Session.Bearer), request, context, ct), query, cursor);
    }

    public Task<LockedCursorPage<LockedChatThread>> ListThreadsAsync(AuthorizedOrganizationContext context, string cursor, CancellationToken ct)
    {
        return ThreadsAsync(request => executor.ExecuteAsync("internal_chat.thread.list",
            LockedCredential.Access(context.Session.Bearer), request, context, ct), cursor);
    }

    public Task<LockedCursorPage<LockedChatMessage>> ListMessagesAsync(AuthorizedOrganizationContext context, string threadId, string cursor, CancellationToken ct)
    {
        // This overload always asks for 50 messages; only the LockedOrganizationContext overload
        // lets the caller choose the limit.
        return MessagesAsync(request => executor.ExecuteAsync("internal_chat.message.list",
            LockedCredential.Access(context.Session.Bearer), request, context, ct), threadId, cursor, 50);
    }

    public Task<LockedChatMessage> SendAsync(AuthorizedOrganizationContext context, string threadId, string text, IReadOnlyList<string> mentionUserIds, string idempotencyKey, CancellationToken ct)
    {
        return SendAsync(request => executor.ExecuteAsync("internal_chat.message.create",
            LockedCredential.Access(context.Session.Bearer), request, context, ct),
            threadId, text, mentionUserIds, idempotencyKey);
    }

    public Task<LockedChatThreadCreation> CreateThreadAsync(AuthorizedOrganizationContext context, string recipientKind, string recipientId, string initialMessage, IReadOnlyList<string> mentionUserIds, string idempotencyKey, CancellationToken ct)
    {
        return CreateThreadAsync(request => executor.ExecuteAsync("internal_chat.thread.create",
            LockedCredential.Access(context.Session.Bearer), request, context, ct),
            recipientKind, recipientId, initialMessage, mentionUserIds, idempotencyKey);
    }

    public Task<LockedCursorPage<LockedChatRecipient>> ListRecipientsAsync(LockedOrganizationContext context, string query, string cursor, CancellationToken ct)
    {
        // Listing and reading need the internal_chat capability and the read permission only; here
        // the executor call carries no explicit credential.
        RequireAccess(context, false);
        return RecipientsAsync(request => executor.ExecuteAsync("internal_chat.recipient.list", request, context, ct),
            query, cursor);
    }

    public Task<LockedCursorPage<LockedChatThread>> ListThreadsAsync(LockedOrganizationContext context, string cursor, CancellationToken ct)
    {
        RequireAccess(context, false);
        return ThreadsAsync(request => executor.ExecuteAsync("internal_chat.thread.list", request, context, ct),
            cursor);
    }

    /// <summary>
    /// limit defaults to 50 and is range-checked to 1 through 100 inside MessagesAsync.
    /// </summary>
    public Task<LockedCursorPage<LockedChatMessage>> ListMessagesAsync(LockedOrganizationContext context, string threadId, string cursor, CancellationToken ct, int limit = 50)
    {
        RequireAccess(context, false);
        return MessagesAsync(request => executor.ExecuteAsync("internal_chat.message.list", request, context, ct),
            threadId, cursor, limit);
    }

    /// <summary>
    /// Fetches a single message by thread id and message id. Message() always leaves ETag null, so
    /// the response's strong tag is attached afterwards with a with-expression, and only once the
    /// reply names exactly the requested thread and message.
    /// </summary>
    public async Task<LockedChatMessage> ReadMessageAsync(LockedOrganizationContext context, string threadId, string messageId, CancellationToken ct)
    {
        RequireAccess(context, false);
        RequireId(threadId);
        RequireId(messageId);
        var path = new Dictionary<string, string>
        {
            ["internalChatThreadId"] = threadId,
            ["internalChatMessageId"] = messageId
        };
        using var response = await executor.ExecuteAsync("internal_chat.message.read",
            new LockedOperationRequest(path, null, null, null), context, ct);
        var message = Message(Parse(response, "internal_chat_message.v1")
            .GetProperty("data").GetProperty("message"));
        if (message.ThreadId != threadId || message.MessageId != messageId)
        {
            throw new ContractViolationException("Internal-chat message escaped its exact target.");
        }

        return message with { ETag = StrongETag(response.ETag) };
    }

    public Task<LockedChatMessage> SendAsync(LockedOrganizationContext context, string threadId, string text, IReadOnlyList<string> mentionUserIds, string idempotencyKey, CancellationToken ct)
    {
        // Passing write true makes RequireAccess demand the write permission in addition to the
        // read permission.
        RequireAccess(context, true);
        return SendAsync(request => executor.ExecuteAsync("internal_chat.message.create", request, context, ct),
            threadId, text, mentionUserIds, idempotencyKey);
    }

    public Task<LockedChatThreadCreation> CreateThreadAsync(LockedOrganizationContext context, string recipientKind, string recipientId, string initialMessage, IReadOnlyList<string> mentionUserIds, string idempotencyKey, CancellationToken ct)
    {
        RequireAccess(context, true);
        return CreateThreadAsync(request => executor.ExecuteAsync("internal_chat.thread.create", request, context, ct),
            recipientKind, recipientId, initialMessage, mentionUserIds, idempotencyKey);
    }

    /// <summary>
    /// A null query lists without filtering. Otherwise the query must be at most 200 UTF-8 bytes
    /// with no control characters: 100 two-byte characters (200 bytes) pass, while 67 three-byte
    /// characters (201 bytes) fail. A whitespace-only query passes this check, but Query leaves it
    /// out of the request.
    /// </summary>
    private static async Task<LockedCursorPage<LockedChatRecipient>> RecipientsAsync(Func<LockedOperationRequest, Task<LockedOperationResponse>> send, string query, string cursor)
    {
        if (query != null && (Encoding.UTF8.GetByteCount(query) > 200 || query.Any(char.IsControl)))
        {
            throw new ContractViolationException("Internal-chat query is invalid.");
        }

        using var response = await send(new LockedOperationRequest(null, Query(cursor, query), null, null));
        var root = Parse(response, "internal_chat_recipient_page.v1");
        var recipients = root.GetProperty("data").GetProperty("recipients");
        // Each item's kind selects its shape. A user recipient takes its id and name from a nested
        // user object, and a crew recipient takes them from the item itself. Any other kind value,
        // including null, throws. ToArray makes these throws happen here, before the page is
        // built.
        return Page(recipients.EnumerateArray().Select(item => item.GetProperty("kind").GetString() switch
        {
            "user" => new LockedChatRecipient("user", Required(item.GetProperty("user"), "userId"),
                Required(item.GetProperty("user"), "displayName")),
            "crew" => new LockedChatRecipient("crew", Required(item, "crewId"), Required(item, "displayName")),
            _ => throw new ContractViolationException("Internal-chat recipient kind is invalid.")
        }).ToArray(), root);
    }

    /// <summary>
    /// Lists one page of threads with the default limit of 50. Every item passes through Thread(),
    /// so one malformed thread fails the whole page.
    /// </summary>
    private static async Task<LockedCursorPage<LockedChatThread>> ThreadsAsync(Func<LockedOperationRequest, Task<LockedOperationResponse>> send, string cursor)
    {
        using var response = await send(new LockedOperationRequest(null, Query(cursor), null, null));
        var root = Parse(response, "internal_chat_thread_page.v1");
        var threads = root.GetProperty("data").GetProperty("threads");
        return Page(threads.EnumerateArray().Select(Thread).ToArray(), root);
    }

    private static async Task<LockedCursorPage<LockedChatMessage>> MessagesAsync(Func<LockedOperationRequest, Task<LockedOperationResponse>> send, string threadId, string cursor, int limit = 50)
    {
        // The thread id and limit are checked before any request is sent.
        RequireId(threadId);
        if (limit < 1 || limit > 100)
        {
            throw new ContractViolationException("Internal-chat page limit is invalid.");
        }

        var path = new Dictionary<string, string> { ["internalChatThreadId"] = threadId };
        // Query(cursor) already sets limit to 50. Copying that result into a new dictionary and
        // assigning limit replaces it with the caller's value, so a limit of 20 sends limit=20
        // plus any cursor.
        var query = new Dictionary<string, string>(Query(cursor))
        {
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture)
        };
        using var response = await send(new LockedOperationRequest(path, query, null, null));
        var root = Parse(response, "internal_chat_message_page.v1");
        var messages = root.GetProperty("data").GetProperty("messages").EnumerateArray().Select(Message).ToArray();
        // The page is refused if it holds more items than were asked for, repeats a message id
        // under ordinal comparison, or contains a message from another thread.
        if (messages.Length > limit
            || messages.Select(item => item.MessageId).Distinct(StringComparer.Ordinal).Count() != messages.Length
            || messages.Any(item => item.ThreadId != threadId))
        {
            throw new ContractViolationException("Internal-chat messages crossed thread scope.");
        }

        return Page(messages, root);
    }

    private static async Task<LockedChatMessage> SendAsync(Func<LockedOperationRequest, Task<LockedOperationResponse>> send, string threadId, string text, IReadOnlyList<string> mentionUserIds, string idempotencyKey)
    {
        // All input checks run outside the try block, so bad input throws
        // ContractViolationException without contacting the server and without the unknown-outcome
        // wrapping.
        RequireId(threadId);
        RequireIdempotency(idempotencyKey);
        ValidateText(text);
        RequireMentions(mentionUserIds);

        try
        {
            // Web defaults give camelCase names, so the body is {text, mentionUserIds}. Mentions
            // are sorted ordinally, turning ["u2","u1"] into ["u1","u2"], so the same logical send
            // produces the same bytes under one idempotency key.
            var body = JsonSerializer.SerializeToUtf8Bytes(
                new { text, mentionUserIds = mentionUserIds.Order(StringComparer.Ordinal).ToArray() },
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            using var response = await send(new LockedOperationRequest(
                new Dictionary<string, string> { ["internalChatThreadId"] = threadId },
                null,
                new Dictionary<string, string> { ["Idempotency-Key"] = idempotencyKey },
                body));
            var root = Parse(response, "internal_chat_message_created.v1");
            var message = Message(root.GetProperty("data").GetProperty("message")) with
            {
                ETag = StrongETag(response.ETag)
            };
            // The created message must be in the target thread and carry exactly the text sent;
            // mentions are not compared.
            if (message.ThreadId != threadId || message.Text != text)
            {
                throw new ContractViolationException("Internal-chat send response changed input.");
            }

            return message;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException)
        {
            // The binding keeps the idempotency key so that a retry can reuse the same key and
            // body.
            throw new LockedOutcomeUnknownException(
                new LockedRetryBinding("internal_chat.message.create", threadId, idempotencyKey, null), exception);
        }
    }

    /// <summary>
    /// Opens a direct thread with a user or a crew thread, carrying its first message. The body is
    /// {recipient: {kind, id}, initialMessage: {text, mentionUserIds}}; mentions are sorted as in
    /// SendAsync so a retry under the same key sends the same body.
    /// </summary>
    private static async Task<LockedChatThreadCreation> CreateThreadAsync(Func<LockedOperationRequest, Task<LockedOperationResponse>> send, string recipientKind, string recipientId, string initialMessage, IReadOnlyList<string> mentionUserIds, string idempotencyKey)
    {
        // Only the two recipient kinds are accepted, and this is checked before any other
        // validation.
        if (recipientKind is not ("user" or "crew"))
        {
            throw new ContractViolationException("Internal-chat recipient kind is invalid.");
        }

        RequireId(recipientId);
        RequireIdempotency(idempotencyKey);
        ValidateText(initialMessage);
        RequireMentions(mentionUserIds);

        try
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(
                new
                {
                    recipient = new { kind = recipientKind, id = recipientId },
                    initialMessage = new { text = initialMessage, mentionUserIds = mentionUserIds.Order(StringComparer.Ordinal).ToArray() }
                },
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            using var response = await send(new LockedOperationRequest(
                null,
                null,
                new Dictionary<string, string> { ["Idempotency-Key"] = idempotencyKey },
                body));
            var data = Parse(response, "internal_chat_thread_created.v1").GetProperty("data");
            var thread = Thread(data.GetProperty("thread"));
            var message = Message(data.GetProperty("message"));
            // The thread must be the one asked for: a crew thread names the crew, a direct thread
            // holds the user. The first message must belong to it and carry the text sent.
            if ((recipientKind == "crew" ? thread.Kind != "crew" || thread.CrewId != recipientId
                    : thread.Kind != "direct" || !thread.Participants.Any(p => p.UserId == recipientId))
                || message.ThreadId != thread.ThreadId || message.Text != initialMessage)
            {
                throw new ContractViolationException("Internal-chat thread creation changed input.");
            }

            // The response tag versions the thread; the first message carries none until it is
            // read on its own.
            return new LockedChatThreadCreation(thread, message, StrongETag(response.ETag), null);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException)
        {
            // The thread may already exist; a retry must reuse the same key.
            throw new LockedOutcomeUnknownException(
                new LockedRetryBinding("internal_chat.thread.create", recipientId, idempotencyKey), exception);
        }
    }

    /// <summary>
    /// Parses one thread object. The kind and crewId must agree: a crew thread needs a crewId and a
    /// direct thread must have none, so kind "direct" with crewId "c1" throws. An explicit JSON
    /// null crewId counts as absent.
    /// </summary>
    private static LockedChatThread Thread(JsonElement item)
    {
        var kind = Required(item, "kind");
        var crewId = item.TryGetProperty("crewId", out var crew) ? crew.GetString() : null;
        if ((kind == "crew") != (crewId != null) || kind is not ("crew" or "direct"))
        {
            throw new ContractViolationException("Internal-chat thread kind is invalid.");
        }

        var participants = item.GetProperty("participants").EnumerateArray()
            .Select(x => new LockedChatParticipant(Required(x, "userId"), Required(x, "displayName")))
            .ToArray();
        // At least one participant is required, and no userId may repeat.
        if (participants.Length == 0
            || participants.Select(x => x.UserId).Distinct(StringComparer.Ordinal).Count() != participants.Length)
        {
            throw new ContractViolationException("Internal-chat participants are invalid.");
        }

        // latestMessageAt must be present but may be JSON null, which becomes a null timestamp.
        var latestMessage = item.GetProperty("latestMessageAt");
        DateTimeOffset? latestMessageAt = latestMessage.ValueKind != JsonValueKind.Null
            ? latestMessage.GetDateTimeOffset()
            : null;
        return new LockedChatThread(
            Required(item, "internalChatThreadId"),
            Required(item, "revision"),
            kind,
            crewId,
            Required(item, "title"),
            participants,
            latestMessageAt,
            item.GetProperty("unreadCount").GetInt32());
    }

    /// <summary>
    /// Parses one message and applies the outgoing text rules to incoming text as well, so a
    /// received text over 16000 characters, or one with stray control characters, is refused. ETag
    /// is left null; callers that have a response tag set it with a with-expression.
    /// </summary>
    private static LockedChatMessage Message(JsonElement item)
    {
        var sender = item.GetProperty("sender");
        // A JSON null entry in mentionUserIds becomes an empty string rather than failing the
        // parse.
        var mentions = item.GetProperty("mentionUserIds").EnumerateArray()
            .Select(x => x.GetString() ?? "")
            .ToArray();
        var text = Required(item, "text");
        ValidateText(text);
        return new LockedChatMessage(
            Required(item, "internalChatMessageId"),
            Required(item, "internalChatThreadId"),
            Required(item, "revision"),
            new LockedChatParticipant(Required(sender, "userId"), Required(sender, "displayName")),
            text,
            mentions,
            item.GetProperty("sentAt").GetDateTimeOffset(),
            null);
    }

    private static JsonElement Parse(LockedOperationResponse response, string schema)
    {
        // Every reply passes this gate: the response kind must be its default value, the schema
        // must equal the expected name, and a body must be present.
        if (response.Kind != default || response.Schema != schema || response.Bytes == null)
        {
            throw new ContractViolationException("Internal-chat response schema changed.");
        }

        using var document = JsonDocument.Parse(response.Bytes);
        // The root is cloned because the JsonDocument is disposed when this method returns, and
        // the clone stays usable after that.
        return document.RootElement.Clone();
    }

    private static LockedCursorPage<T> Page<T>(IReadOnlyList<T> items, JsonElement root)
    {
        // snapshotRevision is required. A JSON null nextCursor marks the last page and becomes
        // null, while a present cursor must be a non-empty string.
        var page = root.GetProperty("meta").GetProperty("page");
        return new LockedCursorPage<T>(items, Required(page, "snapshotRevision"),
            page.GetProperty("nextCursor").ValueKind == JsonValueKind.Null ? null : Required(page, "nextCursor"));
    }

    private static Dictionary<string, string> Query(string cursor, string query = null)
    {
        // Every list request starts with limit 50. The cursor is added only when non-null, and the
        // query only when it has non-whitespace content, so a query of "  " sends no filter.
        var values = new Dictionary<string, string> { ["limit"] = "50" };
        if (cursor != null)
        {
            values["cursor"] = cursor;
        }

        if (!string.IsNullOrWhiteSpace(query))
        {
            values["query"] = query;
        }

        return values;
    }

    /// <summary>
    /// Returns a non-empty string property. A JSON null or empty string throws
    /// ContractViolationException naming the field. A missing property or a non-string value fails
    /// earlier, in GetProperty or GetString.
    /// </summary>
    private static string Required(JsonElement value, string name)
    {
        var text = value.GetProperty(name).GetString();
        if (string.IsNullOrEmpty(text))
        {
            throw new ContractViolationException("Internal-chat " + name + " is absent.");
        }

        return text;
    }

    /// <summary>
    /// The internal_chat capability and the read permission are always needed, and write
    /// additionally needs internal_chat_write, so a writer without read permission is still
    /// refused. Failure raises SessionGateException rather than a contract error.
    /// </summary>
    private static void RequireAccess(LockedOrganizationContext context, bool write)
    {
        if (!context.Capabilities.Contains("internal_chat")
            || !context.Permissions.Contains("internal_chat_read")
            || write && !context.Permissions.Contains("internal_chat_write"))
        {
            throw new SessionGateException("Internal-chat authorization is unavailable.");
        }
    }

    /// <summary>
    /// Allows up to 20 distinct ids, each of which must pass RequireId. An empty list passes, while
    /// a repeated id such as ["u1","u1"] fails.
    /// </summary>
    private static void RequireMentions(IReadOnlyList<string> mentionUserIds)
    {
        if (mentionUserIds.Count > 20 || mentionUserIds.Distinct(StringComparer.Ordinal).Count() != mentionUserIds.Count)
        {
            throw new ContractViolationException("Internal-chat mentions are invalid.");
        }

        foreach (var mentionUserId in mentionUserIds)
        {
            RequireId(mentionUserId);
        }
    }

    /// <summary>
    /// Text must contain non-whitespace content, be at most 16000 UTF-16 characters, and have no
    /// control characters other than newline, carriage return and tab. For example, "hi" followed
    /// by a newline passes, while text containing a NUL character fails.
    /// </summary>
    private static void ValidateText(string value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > 16000
            || Encoding.UTF8.GetByteCount(value) > 65536
            || value.Any(c => char.IsControl(c) && c is not ('\n' or '\r' or '\t')))
        {
            throw new ContractViolationException("Internal-chat text is invalid.");
        }
    }

    /// <summary>
    /// Identifiers are checked only for non-whitespace content and a length of at most 200
    /// characters; their format is not checked.
    /// </summary>
    private static void RequireId(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 200)
        {
            throw new ContractViolationException("Internal-chat identifier is invalid.");
        }
    }

    /// <summary>
    /// Applies the same rule as RequireId but reports an idempotency-key error.
    /// </summary>
    private static void RequireIdempotency(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 200)
        {
            throw new ContractViolationException("Internal-chat idempotency key is invalid.");
        }
    }

    /// <summary>
    /// Accepts only a tag that starts and ends with a double quote and is at least four characters
    /// long. The quoted ab (4 characters) passes, while the quoted a (3 characters), null, or a
    /// weak tag starting with W/ throws. A value that passes is returned unchanged.
    /// </summary>
    private static string StrongETag(string value)
    {
        if (value == null || value.Length < 4 || value[0] != '"' || value[^1] != '"'
            || value.StartsWith("W/", StringComparison.Ordinal))
        {
            throw new ContractViolationException("Internal-chat ETag is invalid.");
        }

        return value;
    }
}
