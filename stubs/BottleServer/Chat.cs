// Stand-in: internal chat between the organization's members: direct threads between two users
// and crew threads among a crew's members, their messages and each participant's read mark. A
// message notifies the other participants.
using System.Globalization;
using System.Text.Json;

namespace BottleServer;

internal sealed record ChatMessage(string MessageId, string ThreadId, string SenderId, string Text, string[] Mentions, DateTimeOffset SentAt);

internal sealed class ChatThread
{
    public required string ThreadId { get; init; }
    public required string OrganizationId { get; init; }
    public required string Kind { get; init; }
    public string? CrewId { get; init; }
    public required IReadOnlyList<string> ParticipantIds { get; init; }
    public ulong Revision { get; set; } = 1;
    public List<ChatMessage> Messages { get; } = [];
    /// <summary>Each participant's read mark: how many messages they have read, and its revision.</summary>
    public Dictionary<string, (int Through, ulong Revision, DateTimeOffset ChangedAt)> Reads { get; } = new(StringComparer.Ordinal);

    public string ETag => StandInState.Tag("ict", ThreadId, Revision);

    public (int Through, ulong Revision, DateTimeOffset ChangedAt) Read(string userId) =>
        Reads.TryGetValue(userId, out var read) ? read : (0, 1, DateTimeOffset.UnixEpoch);

    public string ReadETag(string userId) => StandInState.Tag("icr", ThreadId + ":" + userId, Read(userId).Revision);

    public int Unread(string userId) => Messages.Skip(Read(userId).Through).Count(x => x.SenderId != userId);
}

public sealed partial class StandInState
{
    internal Dictionary<string, ChatThread> ChatThreads { get; } = new(StringComparer.Ordinal);

    internal ChatThread? DirectThread(string organizationId, string userId, string otherUserId) =>
        ChatThreads.Values.FirstOrDefault(x => x.OrganizationId == organizationId && x.Kind == "direct"
            && x.ParticipantIds.Contains(userId) && x.ParticipantIds.Contains(otherUserId));

    internal ChatThread? CrewThread(string organizationId, string crewId) =>
        ChatThreads.Values.FirstOrDefault(x => x.OrganizationId == organizationId && x.CrewId == crewId);

    /// <summary>The direct thread of two members, made on first use.</summary>
    internal ChatThread OpenDirectThread(string organizationId, string userId, string otherUserId) =>
        DirectThread(organizationId, userId, otherUserId)
            ?? AddChatThread(new ChatThread { ThreadId = NewId("ict_"), OrganizationId = organizationId, Kind = "direct", ParticipantIds = [userId, otherUserId] });

    /// <summary>The crew's thread, made on first use.</summary>
    internal ChatThread OpenCrewThread(string organizationId, StandInCrew crew) =>
        CrewThread(organizationId, crew.CrewId)
            ?? AddChatThread(new ChatThread { ThreadId = NewId("ict_"), OrganizationId = organizationId, Kind = "crew", CrewId = crew.CrewId, ParticipantIds = crew.MemberUserIds });

    private ChatThread AddChatThread(ChatThread thread)
    {
        ChatThreads[thread.ThreadId] = thread;
        PeopleRevision++;
        return thread;
    }

    /// <summary>Posts a message: the sender has read what they sent, and the other participants are notified.</summary>
    internal ChatMessage PostChat(ChatThread thread, string senderId, string text, string[] mentions)
    {
        var message = new ChatMessage(NewId("icm_"), thread.ThreadId, senderId, text, mentions, Now);
        thread.Messages.Add(message);
        thread.Revision++;
        var read = thread.Read(senderId);
        thread.Reads[senderId] = (thread.Messages.Count, read.Revision + 1, message.SentAt);
        PeopleRevision++;
        foreach (var participant in thread.ParticipantIds.Where(x => x != senderId))
            BottleServer.Notifications.NotifyChat(this, thread.OrganizationId, participant, thread, message, mentions.Contains(participant));
        return message;
    }
}

internal static class Chat
{
    public static void Register(Dictionary<string, LockedHandler> handlers)
    {
        handlers["internal_chat.recipient.list"] = Recipients;
        handlers["internal_chat.thread.list"] = Threads;
        handlers["internal_chat.thread.create"] = CreateThread;
        handlers["internal_chat.thread.read"] = ReadThread;
        handlers["internal_chat.read_state.put"] = MarkRead;
        handlers["internal_chat.message.list"] = Messages;
        handlers["internal_chat.message.create"] = Send;
        handlers["internal_chat.message.read"] = ReadMessage;
    }

    private static LockedReply Recipients(LockedCall call)
    {
        var session = call.RequireSession();
        var state = call.State;
        var query = call.Query.TryGetValue("query", out var text) ? text.Trim() : "";
        var users = state.Members.Where(x => x.UserId != session.User.UserId)
            .Select(x => (Name: x.DisplayName, Item: (object)new { kind = "user", user = new { userId = x.UserId, displayName = x.DisplayName } }));
        var crews = state.Options.Crews.Where(x => x.MemberUserIds.Contains(session.User.UserId))
            .Select(x => (Name: x.DisplayName, Item: (object)new { kind = "crew", crewId = x.CrewId, displayName = x.DisplayName }));
        var all = users.Concat(crews).Where(x => x.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(x => x.Item).ToArray();
        var page = Pages.Cut(call, all, state.PeopleRevision);
        return new LockedReply(200, new { recipients = page.Items }, session, Meta: page.MetaBlock);
    }

    private static LockedReply Threads(LockedCall call)
    {
        var session = call.RequireSession();
        var userId = session.User.UserId;
        var all = call.State.ChatThreads.Values
            .Where(x => x.OrganizationId == session.ActiveOrganizationId && x.ParticipantIds.Contains(userId))
            .OrderByDescending(x => x.Messages.LastOrDefault()?.SentAt).ThenBy(x => x.ThreadId, StringComparer.Ordinal).ToArray();
        var page = Pages.Cut(call, all, call.State.PeopleRevision);
        return new LockedReply(200, new { threads = page.Items.Select(x => Thread(call.State, x, userId)) }, session, Meta: page.MetaBlock);
    }

    private static LockedReply CreateThread(LockedCall call)
    {
        var session = call.RequireSession();
        var state = call.State;
        var userId = session.User.UserId;
        var body = call.RequireBody("recipient", "initialMessage");
        var recipient = body.GetProperty("recipient");
        var kind = LockedCall.Text(recipient, "kind");
        var id = LockedCall.Text(recipient, "id");
        ChatThread thread;
        if (kind == "user")
        {
            if (id == userId) throw new LockedError(422, "validation_failed", "A direct thread needs another user.");
            state.Member(id);
            thread = state.OpenDirectThread(session.ActiveOrganizationId!, userId, id);
        }
        else if (kind == "crew")
        {
            var crew = state.Options.Crews.FirstOrDefault(x => x.CrewId == id) ?? throw new LockedError(422, "validation_failed", "No such crew.");
            if (!crew.MemberUserIds.Contains(userId)) throw new LockedError(403, "permission_denied", "Only the crew's members chat in it.");
            thread = state.OpenCrewThread(session.ActiveOrganizationId!, crew);
        }
        else throw new LockedError(422, "validation_failed", "Unknown recipient kind.");
        var message = Post(state, thread, session, body.GetProperty("initialMessage"));
        return new LockedReply(201, new { thread = Thread(state, thread, userId), message = Message(state, message) }, session, thread.ETag);
    }

    private static ChatThread Find(LockedCall call, NativeSession session)
    {
        if (!call.State.ChatThreads.TryGetValue(call.Path["internalChatThreadId"], out var thread)
            || thread.OrganizationId != session.ActiveOrganizationId || !thread.ParticipantIds.Contains(session.User.UserId))
            throw new LockedError(404, "resource_not_found", "No such thread.");
        return thread;
    }

    private static LockedReply ReadThread(LockedCall call)
    {
        var session = call.RequireSession();
        var thread = Find(call, session);
        call.Http.Response.Headers["Bottle-Read-State-ETag"] = thread.ReadETag(session.User.UserId);
        return new LockedReply(200, new { thread = Thread(call.State, thread, session.User.UserId) }, session, thread.ETag);
    }

    private static LockedReply MarkRead(LockedCall call)
    {
        var session = call.RequireSession();
        var userId = session.User.UserId;
        var thread = Find(call, session);
        call.RequireIfMatch(thread.ReadETag(userId));
        var through = LockedCall.Text(call.RequireBody("throughMessageId"), "throughMessageId");
        var index = thread.Messages.FindIndex(x => x.MessageId == through);
        if (index < 0) throw new LockedError(422, "validation_failed", "The message is not in this thread.");
        var read = thread.Read(userId);
        thread.Reads[userId] = (Math.Max(read.Through, index + 1), read.Revision + 1, call.State.Now);
        call.State.PeopleRevision++;
        Notifications.SeeChat(call.State, userId, thread, index + 1);
        return new LockedReply(200, new
        {
            readState = new
            {
                internalChatThreadId = thread.ThreadId, ownerUserId = userId, throughMessageId = through,
                unreadCount = thread.Unread(userId), changedAt = thread.Reads[userId].ChangedAt,
            },
        }, session, thread.ReadETag(userId));
    }

    /// <summary>The newest messages first page by page, each page in the order they were sent.</summary>
    private static LockedReply Messages(LockedCall call)
    {
        var session = call.RequireSession();
        var thread = Find(call, session);
        var newestFirst = Enumerable.Reverse(thread.Messages).ToArray();
        var page = Pages.Cut(call, newestFirst, thread.Revision);
        return new LockedReply(200, new { messages = page.Items.Reverse().Select(x => Message(call.State, x)) }, session, Meta: page.MetaBlock);
    }

    private static LockedReply Send(LockedCall call)
    {
        var session = call.RequireSession();
        var thread = Find(call, session);
        var message = Post(call.State, thread, session, call.RequireBody("text", "mentionUserIds"));
        return new LockedReply(201, new { message = Message(call.State, message) }, session, MessageETag(message));
    }

    private static LockedReply ReadMessage(LockedCall call)
    {
        var session = call.RequireSession();
        var thread = Find(call, session);
        var message = thread.Messages.FirstOrDefault(x => x.MessageId == call.Path["internalChatMessageId"])
            ?? throw new LockedError(404, "resource_not_found", "No such message.");
        return new LockedReply(200, new { message = Message(call.State, message) }, session, MessageETag(message));
    }

    private static ChatMessage Post(StandInState state, ChatThread thread, NativeSession session, JsonElement body)
    {
        var text = LockedCall.Text(body, "text");
        if (!body.TryGetProperty("mentionUserIds", out var mentionList) || mentionList.ValueKind != JsonValueKind.Array)
            throw new LockedError(400, "invalid_request", "mentionUserIds must be an array.");
        var mentions = mentionList.EnumerateArray().Select(x => x.GetString() ?? "").ToArray();
        if (mentions.Any(x => !thread.ParticipantIds.Contains(x)))
            throw new LockedError(422, "validation_failed", "Only participants can be mentioned.");
        return state.PostChat(thread, session.User.UserId, text, mentions);
    }

    private static string MessageETag(ChatMessage message) => StandInState.Tag("icm", message.MessageId, 1);

    private static object Thread(StandInState state, ChatThread thread, string userId)
    {
        var title = thread.Kind == "crew"
            ? state.Options.Crews.First(x => x.CrewId == thread.CrewId).DisplayName
            : string.Join(", ", thread.ParticipantIds.Where(x => x != userId).Select(x => state.Member(x).DisplayName));
        var value = new Dictionary<string, object?>
        {
            ["internalChatThreadId"] = thread.ThreadId,
            ["revision"] = thread.Revision.ToString(CultureInfo.InvariantCulture),
            ["kind"] = thread.Kind,
            ["title"] = title,
            ["participants"] = thread.ParticipantIds.Select(x => new { userId = x, displayName = state.Member(x).DisplayName }),
            ["latestMessageAt"] = thread.Messages.LastOrDefault()?.SentAt,
            ["unreadCount"] = thread.Unread(userId),
        };
        if (thread.CrewId is not null) value["crewId"] = thread.CrewId;
        return value;
    }

    private static object Message(StandInState state, ChatMessage message) => new
    {
        internalChatMessageId = message.MessageId,
        internalChatThreadId = message.ThreadId,
        revision = "1",
        sender = new { userId = message.SenderId, displayName = state.Member(message.SenderId).DisplayName },
        text = message.Text,
        mentionUserIds = message.Mentions,
        sentAt = message.SentAt,
    };
}
