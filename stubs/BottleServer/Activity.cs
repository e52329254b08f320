// Stand-in: the activity timeline computed from the stored communications: conversation pages (all
// accounts or one), a conversation's history, visits and read observations, the communication
// account catalog, the cache window of a conversation's messages, and how the user can answer it.
using System.Globalization;
using System.Text.Json;

namespace BottleServer;

/// <summary>A conversation as seen in one scope: all accounts (AccountId null) or one account.</summary>
internal sealed record StoredProjection(string ProjectionId, string ContactConversationId, string? AccountId);

/// <summary>A visit of a conversation, opened once.</summary>
internal sealed record StoredVisit(string VisitId, string ProjectionId, string OrganizationId, DateTimeOffset ExpiresAt);

public sealed partial class StandInState
{
    internal Dictionary<string, StoredProjection> Projections { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, StoredVisit> Visits { get; } = new(StringComparer.Ordinal);

    internal StoredProjection Projection(string contactConversationId, string? accountId)
    {
        var id = "acp_" + Hash(contactConversationId + "\n" + (accountId ?? "all"))[..32];
        if (!Projections.TryGetValue(id, out var projection))
            Projections[id] = projection = new StoredProjection(id, contactConversationId, accountId);
        return projection;
    }
}

/// <summary>The representations the client decodes, computed from the store.</summary>
internal static class Views
{
    public static string Text(ulong value) => value.ToString(CultureInfo.InvariantCulture);

    public static string Organization(LockedCall call) => call.RequireSession().ActiveOrganizationId!;

    public static void RequirePermission(LockedCall call, params string[] permissions)
    {
        var session = call.RequireSession();
        if (permissions.Any(x => !session.Permissions.Contains(x)))
            throw new LockedError(403, "permission_denied", "The user may not do this.");
    }

    public static StoredAccount Account(LockedCall call, string accountId) =>
        call.State.Account(Organization(call), accountId) ?? throw new LockedError(404, "resource_not_found", "No such communication account.");

    public static StoredConversation Conversation(LockedCall call, string id) =>
        call.State.Conversations.TryGetValue(id, out var conversation) && conversation.OrganizationId == Organization(call)
            ? conversation : throw new LockedError(404, "resource_not_found", "No such conversation.");

    public static StoredThread Thread(LockedCall call, string id) =>
        call.State.Threads.TryGetValue(id, out var thread) && thread.OrganizationId == Organization(call)
            ? thread : throw new LockedError(404, "resource_not_found", "No such channel thread.");

    public static StoredCommunication Communication(LockedCall call, string id) =>
        call.State.Communications.TryGetValue(id, out var communication) && communication.OrganizationId == Organization(call)
            ? communication : throw new LockedError(404, "resource_not_found", "No such communication.");

    public static StoredProjection Projection(LockedCall call, string id) =>
        call.State.Projections.TryGetValue(id, out var projection) && call.State.Conversations.TryGetValue(projection.ContactConversationId, out var conversation) &&
        conversation.OrganizationId == Organization(call)
            ? projection : throw new LockedError(404, "resource_not_found", "No such conversation projection.");

    /// <summary>The conversation's communications in the scope, newest first.</summary>
    public static StoredCommunication[] InScope(StandInState state, string contactConversationId, string? accountId) =>
        state.Newest(x => x.ContactConversationId == contactConversationId && (accountId is null || x.CommunicationAccountId == accountId)).ToArray();

    public static StoredThread[] ThreadsInScope(StandInState state, string contactConversationId, string? accountId) =>
        state.Threads.Values.Where(x => x.ContactConversationId == contactConversationId && (accountId is null || x.CommunicationAccountId == accountId))
            .OrderBy(x => x.ChannelThreadId, StringComparer.Ordinal).ToArray();

    public static object Route(StoredAccount account, string channel) => new
    {
        channel, communicationAccountId = account.CommunicationAccountId, displayName = account.DisplayName, address = account.Address,
    };

    public static string Preview(string text) => text.Length <= 280 ? text : text[..279] + "…";

    /// <summary>One activity item as LockedActivityService.DecodeActivity reads it.</summary>
    public static Dictionary<string, object?> Activity(StandInState state, StoredCommunication c)
    {
        var item = new Dictionary<string, object?>
        {
            ["communicationId"] = c.CommunicationId,
            ["contactConversationId"] = c.ContactConversationId,
            ["channelThreadId"] = c.ChannelThreadId,
            ["communicationAccountId"] = c.CommunicationAccountId,
            ["channel"] = c.Channel,
            ["kind"] = c.Kind,
            ["occurredAt"] = c.OccurredAt,
            ["preview"] = Preview(c.Channel == "email" && c.Text.Length == 0 ? c.Subject ?? "" : c.Text),
            ["communicationRevision"] = Text(c.Revision),
        };
        if (c.Channel == "internal") return item;
        item["direction"] = c.Direction;
        item["route"] = Route(state.Accounts[c.CommunicationAccountId], c.Channel);
        if (c.Channel == "email")
        {
            item["header"] = new { subject = c.Subject ?? "" };
            item["remoteParticipant"] = new { kind = "email_address", address = c.Counterpart };
        }
        else item["remoteParticipant"] = new { kind = c.Counterpart.StartsWith('+') ? "phone_number" : "sms_short_code", address = c.Counterpart };
        if (c.Channel is "sms" or "email")
        {
            item["delivery"] = new { state = c.Delivery };
            item["readReceipt"] = c.Direction == "inbound" && c.ReadBy is { } read
                ? new { readBy = new { userId = read.UserId, displayName = read.DisplayName }, readAt = read.At }
                : null;
        }
        if (c.Channel == "voice")
        {
            item["durationSeconds"] = c.Recording?.DurationSeconds ?? 0;
            item["recordingState"] = c.Recording is null ? "unavailable" : "available";
            item["transcriptState"] = c.Transcript is null ? "unavailable" : "available";
        }
        return item;
    }

    public static object Scope(string? accountId) => accountId is null
        ? new { kind = "all" }
        : new { kind = "account", communicationAccountId = accountId };

    public static string Disposition(StoredConversation conversation, string? accountId) =>
        conversation.Dispositions.TryGetValue(accountId ?? "all", out var value) ? value : "active";

    private static object Party(StandInState state, StoredConversation conversation)
    {
        var name = conversation.CounterpartName;
        if (conversation.ContactId is { } contactId)
            return new { kind = "contact", contact = new { contactId, displayName = LiveShell.ContactName(state, conversation) ?? name ?? conversation.Counterpart } };
        if (conversation.Counterpart.Contains('@'))
            return new Dictionary<string, object?>
            {
                ["kind"] = "email_visible_parties",
                ["parties"] = new[] { name is null ? new Dictionary<string, object?> { ["address"] = conversation.Counterpart }
                    : new Dictionary<string, object?> { ["address"] = conversation.Counterpart, ["displayName"] = name } },
            };
        if (!conversation.Counterpart.StartsWith('+'))
            return new { kind = "sms_short_code", address = conversation.Counterpart, displayName = name ?? conversation.Counterpart };
        return new { kind = "phone_number", address = conversation.Counterpart, displayName = name };
    }

    /// <summary>The conversation in a scope as DecodeConversation reads it; null when the scope holds none of it.</summary>
    public static Dictionary<string, object?>? Conversation(StandInState state, StoredConversation conversation, string? accountId)
    {
        var communications = InScope(state, conversation.ContactConversationId, accountId);
        if (communications.Length == 0) return null;
        var threads = ThreadsInScope(state, conversation.ContactConversationId, accountId);
        var unread = threads.Count(x => x.Unread);
        return new Dictionary<string, object?>
        {
            ["activityConversationProjectionId"] = state.Projection(conversation.ContactConversationId, accountId).ProjectionId,
            ["contactConversationId"] = conversation.ContactConversationId,
            ["revision"] = Text(conversation.Revision),
            ["disposition"] = Disposition(conversation, accountId),
            ["updatedAt"] = communications[0].OccurredAt > conversation.UpdatedAt ? communications[0].OccurredAt : conversation.UpdatedAt,
            ["activityCount"] = communications.Length,
            ["channelThreadCount"] = threads.Length,
            ["unreadThreadCount"] = unread,
            ["unreadIndicator"] = unread > 0 ? "unread" : "read",
            ["needsReplyThreadCount"] = threads.Count(x => x.Workflow == "needs_reply"),
            ["pinnedThreadCount"] = threads.Count(x => x.Pinned),
            ["scope"] = Scope(accountId),
            ["party"] = Party(state, conversation),
            ["latestActivity"] = Activity(state, communications[0]),
        };
    }

    public static string ConversationETag(StandInState state, StoredConversation conversation, string? accountId) =>
        StandInState.Tag("cnv", state.Projection(conversation.ContactConversationId, accountId).ProjectionId, conversation.Revision);

    /// <summary>A conversation reply: the representation, its tag, in the session's scope.</summary>
    public static LockedReply ConversationReply(LockedCall call, int status, string name, StoredConversation conversation, string? accountId)
    {
        var value = Conversation(call.State, conversation, accountId) ?? throw new LockedError(404, "resource_not_found", "The conversation has nothing in this scope.");
        return new LockedReply(status, new Dictionary<string, object?> { [name] = value }, call.Session, ConversationETag(call.State, conversation, accountId));
    }

    /// <summary>
    /// A window of a history (newest first): an anchor gives the window around it; an older
    /// ("o"+sequence) or newer ("n"+sequence) cursor continues from the window it was cut from.
    /// </summary>
    public static (StoredCommunication[] Page, Dictionary<string, object?> Meta) Window(LockedCall call, StoredCommunication[] all, int limit)
    {
        var start = 0;
        if (call.Query.TryGetValue("anchorCommunicationId", out var anchor))
        {
            start = Array.FindIndex(all, x => x.CommunicationId == anchor);
            if (start < 0) throw new LockedError(404, "resource_not_found", "The anchor is not in this history.");
            start = Math.Max(0, start - limit / 2);
        }
        else if (call.Query.TryGetValue("cursor", out var cursor))
        {
            if (cursor.Length < 2 || cursor[0] is not ('o' or 'n') || !long.TryParse(cursor[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var sequence))
                throw new LockedError(400, "invalid_request", "The cursor is not valid.");
            start = cursor[0] == 'o' ? all.TakeWhile(x => x.Sequence >= sequence).Count() : Math.Max(0, all.TakeWhile(x => x.Sequence > sequence).Count() - limit);
        }
        var page = all.Skip(start).Take(limit).ToArray();
        var older = start + page.Length < all.Length ? "o" + page[^1].Sequence.ToString(CultureInfo.InvariantCulture) : null;
        var newer = start > 0 && page.Length > 0 ? "n" + page[0].Sequence.ToString(CultureInfo.InvariantCulture) : null;
        var meta = new Dictionary<string, object?>
        {
            ["limit"] = limit, ["snapshotRevision"] = Text(call.State.CommunicationsRevision),
            ["nextCursor"] = older, ["olderCursor"] = older, ["newerCursor"] = newer,
        };
        return (page, new Dictionary<string, object?> { ["page"] = meta });
    }

    /// <summary>The meta block with the server time and a short metadata lease, never past the access token.</summary>
    public static Dictionary<string, object?> Lease(LockedCall call, IReadOnlyDictionary<string, object?>? meta = null)
    {
        var now = call.State.Now;
        var end = now.AddMinutes(1);
        if (call.RequireSession().AccessTokenExpiresAt < end) end = call.RequireSession().AccessTokenExpiresAt;
        return new Dictionary<string, object?>(meta ?? new Dictionary<string, object?>())
        {
            ["serverTime"] = now,
            ["metadataLeaseExpiresAt"] = end,
        };
    }
}

internal static class Activity
{
    public static void Register(Dictionary<string, LockedHandler> handlers)
    {
        handlers["activity_conversation.list.all"] = call => List(call, null, "activity_conversation_page.v1");
        handlers["activity_conversation.list.account"] = call => List(call, Views.Account(call, call.Path["communicationAccountId"]).CommunicationAccountId, null);
        handlers["activity_conversation.read"] = Read;
        handlers["activity_conversation.activity.list"] = call => History(call, false);
        handlers["cache.conversation.messages.list"] = call => History(call, true);
        handlers["activity_conversation.visit.create"] = CreateVisit;
        handlers["activity_conversation.visit.open"] = OpenVisit;
        handlers["activity_conversation.read_observation.create"] = ObserveRead;
        handlers["communication_account.list"] = Accounts;
        handlers["activity_conversation.response_options.read"] = ResponseOptions;
    }

    /// <summary>
    /// How the user can answer a conversation: per channel (SMS, email) the thread of its newest
    /// message, and for email that message to reply to; a route is available when the
    /// conversation has one and the user may send on it. The default is the channel of the newest
    /// available route, or "none".
    /// </summary>
    private static LockedReply ResponseOptions(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read");
        var conversation = Views.Conversation(call, call.Path["contactConversationId"]);
        var permissions = call.RequireSession().Permissions;
        var newest = Views.InScope(call.State, conversation.ContactConversationId, null);
        var routes = new[] { ("sms", "communications_send_sms"), ("email", "communications_send_email") }.ToDictionary(x => x.Item1, x =>
        {
            var latest = newest.FirstOrDefault(c => c.Channel == x.Item1);
            var route = new Dictionary<string, object?>
            {
                ["channel"] = x.Item1, ["available"] = latest is not null && permissions.Contains(x.Item2), ["channelThreadId"] = latest?.ChannelThreadId,
            };
            if (x.Item1 == "email") route["sourceCommunicationId"] = latest?.CommunicationId;
            return route;
        });
        var defaultChannel = newest.Select(x => x.Channel).FirstOrDefault(x => routes.TryGetValue(x, out var route) && (bool)route["available"]!) ?? "none";
        return new LockedReply(200, new
        {
            responseOptions = new { contactConversationId = conversation.ContactConversationId, defaultChannel, sms = routes["sms"], email = routes["email"] },
        }, call.Session);
    }

    private static LockedReply List(LockedCall call, string? accountId, string? schema)
    {
        Views.RequirePermission(call, "communications_read");
        var organization = Views.Organization(call);
        var all = call.State.Conversations.Values.Where(x => x.OrganizationId == organization)
            .Select(x => Views.Conversation(call.State, x, accountId)).OfType<Dictionary<string, object?>>()
            .OrderByDescending(x => (DateTimeOffset)x["updatedAt"]!).ToArray();
        var page = Pages.Cut(call, all, call.State.CommunicationsRevision);
        return new LockedReply(200, new { conversations = page.Items }, call.Session, Meta: page.MetaBlock, Schema: schema);
    }

    private static LockedReply Read(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read");
        var conversation = Views.Conversation(call, call.Path["contactConversationId"]);
        string? accountId = call.Query.TryGetValue("communicationAccountId", out var account) ? Views.Account(call, account).CommunicationAccountId : null;
        return Views.ConversationReply(call, 200, "conversation", conversation, accountId);
    }

    /// <summary>
    /// A conversation's history, newest first. An anchor gives the page that holds it; older and
    /// newer cursors name the sequence they continue from.
    /// </summary>
    private static LockedReply History(LockedCall call, bool withContents)
    {
        Views.RequirePermission(call, "communications_read");
        var conversation = Views.Conversation(call, call.Path["contactConversationId"]);
        string? accountId = call.Query.TryGetValue("communicationAccountId", out var account) ? Views.Account(call, account).CommunicationAccountId : null;
        var (page, meta) = Views.Window(call, Views.InScope(call.State, conversation.ContactConversationId, accountId), Pages.Limit(call));
        var activities = page.Select(x => Views.Activity(call.State, x)).ToArray();
        if (!withContents) return new LockedReply(200, new { activities }, call.Session, Meta: meta);
        // The bodies go with the window only for a user who may see content.
        var contents = call.RequireSession().Permissions.Contains("communications_disclose_content")
            ? page.Select(x => Content.Body(call.State, x)).ToArray()
            : [];
        return new LockedReply(200, new { activities, contents }, call.Session, Meta: meta);
    }

    private static LockedReply CreateVisit(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read");
        var projection = Views.Projection(call, call.Path["activityConversationProjectionId"]);
        var body = call.Body!.Value;
        if (body.ValueKind != JsonValueKind.Object) throw new LockedError(400, "invalid_request", "A JSON object is required.");
        if (body.TryGetProperty("channelThreadId", out var threadId))
        {
            var thread = Views.Thread(call, threadId.GetString() ?? "");
            if (thread.ContactConversationId != projection.ContactConversationId)
                throw new LockedError(422, "validation_failed", "The thread is not in this conversation.");
        }
        var firstUnread = Views.InScope(call.State, projection.ContactConversationId, projection.AccountId)
            .Where(x => x.Direction == "inbound" && x.ReadBy is null).Select(x => x.CommunicationId).LastOrDefault();
        var visit = new StoredVisit(StandInState.NewId("vis_"), projection.ProjectionId, Views.Organization(call), call.State.Now.AddMinutes(30));
        call.State.Visits[visit.VisitId] = visit;
        return new LockedReply(201, new
        {
            visit = new
            {
                visitId = visit.VisitId, activityConversationProjectionId = projection.ProjectionId,
                contactConversationId = projection.ContactConversationId, firstUnreadCommunicationId = firstUnread, expiresAt = visit.ExpiresAt,
            },
        }, call.Session);
    }

    private static LockedReply OpenVisit(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read");
        if (!call.State.Visits.TryGetValue(call.Path["visitId"], out var visit) || visit.OrganizationId != Views.Organization(call))
            throw new LockedError(404, "resource_not_found", "No such visit.");
        if (visit.ExpiresAt <= call.State.Now) throw new LockedError(410, "resource_expired", "The visit has expired.");
        var projection = call.State.Projections[visit.ProjectionId];
        return Views.ConversationReply(call, 200, "conversation", call.State.Conversations[projection.ContactConversationId], projection.AccountId);
    }

    /// <summary>The user has seen these inbound messages: they are read, and so is each thread with nothing else unread.</summary>
    private static LockedReply ObserveRead(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read");
        var projection = Views.Projection(call, call.Path["activityConversationProjectionId"]);
        var ids = call.RequireBody("communicationIds").GetProperty("communicationIds");
        if (ids.ValueKind != JsonValueKind.Array || ids.GetArrayLength() is < 1 or > 100)
            throw new LockedError(422, "validation_failed", "1 to 100 communication ids are required.");
        var session = call.RequireSession();
        var communications = ids.EnumerateArray().Select(x => Views.Communication(call, x.GetString() ?? "")).ToArray();
        if (communications.Any(x => x.ContactConversationId != projection.ContactConversationId || projection.AccountId is { } a && x.CommunicationAccountId != a))
            throw new LockedError(422, "validation_failed", "A communication is outside this conversation.");
        foreach (var communication in communications.Where(x => x.Direction == "inbound" && x.ReadBy is null))
        {
            communication.ReadBy = (session.User.UserId, session.User.DisplayName, call.State.Now);
            communication.Revision++;
        }
        foreach (var thread in communications.Select(x => call.State.Threads[x.ChannelThreadId]).Distinct())
        {
            if (thread.Unread && !call.State.Communications.Values.Any(x => x.ChannelThreadId == thread.ChannelThreadId && x.Direction == "inbound" && x.ReadBy is null))
            {
                thread.Unread = false;
                thread.ReadRevision++;
            }
            call.State.Touch(thread);
        }
        return Views.ConversationReply(call, 201, "conversation", call.State.Conversations[projection.ContactConversationId], projection.AccountId);
    }

    private static LockedReply Accounts(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read");
        var session = call.RequireSession();
        var page = Pages.Cut(call, call.State.AccountsOf(Views.Organization(call)), call.State.CommunicationsRevision);
        return new LockedReply(200, new { catalog = new { accounts = page.Items.Select(x => Account(x, session)).ToArray() } }, session,
            Meta: page.MetaBlock);
    }

    public static object Account(StoredAccount account, NativeSession session)
    {
        var workflow = session.Permissions.Contains("communications_manage_workflow");
        if (account.Type == "mailbox")
            return new
            {
                communicationAccountId = account.CommunicationAccountId, displayName = account.DisplayName, kind = "email",
                state = "active", revision = "1", primaryAddress = account.Address,
                access = new { canRead = true, canManageWorkflow = workflow, canSendSms = false },
            };
        return new
        {
            communicationAccountId = account.CommunicationAccountId, displayName = account.DisplayName, kind = "phone",
            state = "active", revision = "1", address = account.Address, enabledChannels = new[] { "sms", "voice" },
            access = new { canRead = true, canManageWorkflow = workflow, canSendSms = session.Permissions.Contains("communications_send_sms") },
            smsSendConstraints = new
            {
                mmsSupported = true, maxTextCodePoints = 1600, maxTextUtf8Bytes = 6400, maxAttachmentCount = 10,
                maxAttachmentBytes = 5_242_880L, maxTotalAttachmentBytes = 5_242_880L,
                allowedMediaTypes = new[] { "image/jpeg", "image/png", "image/gif" },
            },
        };
    }
}
