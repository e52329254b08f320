// Stand-in: each member's notification center: a notification for every chat message sent to
// them (a mention when they are named) and for every message that arrives from outside, within
// their notification preferences; reading and marking seen; and the preferences themselves.
using System.Globalization;

namespace BottleServer;

internal sealed class StoredNotification
{
    public required string NotificationId { get; init; }
    public required string OrganizationId { get; init; }
    public required string UserId { get; init; }
    /// <summary>"internal_chat", "mention" or "new_communication".</summary>
    public required string Category { get; init; }
    /// <summary>The target: its kind and the ids it names.</summary>
    public required IReadOnlyDictionary<string, string> Target { get; init; }
    public required string Title { get; init; }
    public required string Body { get; init; }
    /// <summary>What the notification groups under (a thread).</summary>
    public required string Group { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? SeenAt { get; set; }
    public ulong Revision { get; set; } = 1;
    /// <summary>Position in the order notifications changed, for push delivery.</summary>
    public long Sequence { get; set; }
    public string ETag => StandInState.Tag("ntf", NotificationId, Revision);
}

internal sealed class StoredPreferences
{
    public required string PreferencesId { get; init; }
    public ulong Revision { get; set; } = 1;
    public DateTimeOffset UpdatedAt { get; set; }
    public bool Assignments { get; set; } = true;
    public bool DeliveryFailures { get; set; } = true;
    public bool InternalChat { get; set; } = true;
    public bool Mentions { get; set; } = true;
    public bool NewCommunications { get; set; } = true;
    public string ETag => StandInState.Tag("npf", PreferencesId, Revision);
}

public sealed partial class StandInState
{
    internal List<StoredNotification> Notifications { get; } = [];
    internal Dictionary<(string OrganizationId, string UserId), StoredPreferences> NotificationPreferences { get; } = new();
    internal long NotificationSequence { get; set; }

    internal StoredPreferences Preferences(string organizationId, string userId)
    {
        if (!NotificationPreferences.TryGetValue((organizationId, userId), out var preferences))
            NotificationPreferences[(organizationId, userId)] = preferences = new StoredPreferences { PreferencesId = NewId("npf_"), UpdatedAt = Now };
        return preferences;
    }
}

internal static class Notifications
{
    public static void Register(Dictionary<string, LockedHandler> handlers, StandInState state)
    {
        handlers["notification.list"] = List;
        handlers["notification.read"] = call => { var s = call.RequireSession(); var n = Find(call, s); return new LockedReply(200, new { notification = Item(n) }, s, n.ETag); };
        handlers["notification.read_state.put"] = MarkSeen;
        handlers["notification.preference.read"] = call => Preferences(call, false);
        handlers["notification.preference.put"] = call => Preferences(call, true);
        state.CommunicationStored += communication => Arrived(state, communication);
    }

    private static string Preview(string text, int runes) =>
        string.Concat(text.ReplaceLineEndings(" ").EnumerateRunes().Take(runes).Select(x => x.ToString()));

    private static void Add(StandInState state, StoredNotification notification)
    {
        notification.Sequence = ++state.NotificationSequence;
        state.Notifications.Add(notification);
        state.PeopleRevision++;
    }

    public static void NotifyChat(StandInState state, string organizationId, string userId, ChatThread thread, ChatMessage message, bool mentioned)
    {
        var preferences = state.Preferences(organizationId, userId);
        if (mentioned ? !preferences.Mentions : !preferences.InternalChat) return;
        var sender = state.Member(message.SenderId).DisplayName;
        Add(state, new StoredNotification
        {
            NotificationId = StandInState.NewId("ntf_"), OrganizationId = organizationId, UserId = userId,
            Category = mentioned ? "mention" : "internal_chat",
            Target = new Dictionary<string, string> { ["kind"] = "internal_chat", ["internalChatThreadId"] = thread.ThreadId, ["internalChatMessageId"] = message.MessageId },
            Title = Preview((mentioned ? "Mentioned by " : "Message from ") + sender, 120), Body = Preview(message.Text, 320),
            Group = thread.ThreadId, CreatedAt = message.SentAt,
        });
    }

    /// <summary>Reading a chat through a message sees the notifications of the messages read.</summary>
    public static void SeeChat(StandInState state, string userId, ChatThread thread, int throughCount)
    {
        var read = thread.Messages.Take(throughCount).Select(x => x.MessageId).ToHashSet(StringComparer.Ordinal);
        foreach (var notification in state.Notifications.Where(x => x.UserId == userId && x.SeenAt is null
            && x.Target.GetValueOrDefault("internalChatThreadId") == thread.ThreadId && read.Contains(x.Target["internalChatMessageId"])))
            See(state, notification);
    }

    private static void See(StandInState state, StoredNotification notification)
    {
        notification.SeenAt = state.Now;
        notification.Revision++;
        notification.Sequence = ++state.NotificationSequence;
        state.PeopleRevision++;
    }

    /// <summary>A message from outside notifies every member who wants new communications.</summary>
    private static void Arrived(StandInState state, StoredCommunication communication)
    {
        if (communication.Direction != "inbound") return;
        foreach (var member in state.Members)
        {
            if (!state.Preferences(communication.OrganizationId, member.UserId).NewCommunications) continue;
            var from = communication.CounterpartName ?? communication.Counterpart;
            Add(state, new StoredNotification
            {
                NotificationId = StandInState.NewId("ntf_"), OrganizationId = communication.OrganizationId, UserId = member.UserId,
                Category = "new_communication",
                Target = new Dictionary<string, string> { ["kind"] = "communication", ["channelThreadId"] = communication.ChannelThreadId, ["communicationId"] = communication.CommunicationId },
                Title = Preview(communication.Kind switch { "email" => "Email from ", "sms" => "Text from ", _ => "Call from " } + from, 120),
                Body = Preview(communication.Subject is { Length: > 0 } subject ? subject : communication.Text, 320),
                Group = communication.ChannelThreadId, CreatedAt = communication.OccurredAt,
            });
        }
    }

    public static IEnumerable<StoredNotification> Of(StandInState state, string organizationId, string userId) =>
        state.Notifications.Where(x => x.OrganizationId == organizationId && x.UserId == userId);

    private static StoredNotification Find(LockedCall call, NativeSession session) =>
        Of(call.State, session.ActiveOrganizationId!, session.User.UserId).FirstOrDefault(x => x.NotificationId == call.Path["notificationId"])
            ?? throw new LockedError(404, "resource_not_found", "No such notification.");

    private static object Item(StoredNotification x) => new
    {
        notificationId = x.NotificationId, category = x.Category, target = x.Target, createdAt = x.CreatedAt, seenAt = x.SeenAt,
        revision = x.Revision.ToString(CultureInfo.InvariantCulture),
    };

    private static LockedReply List(LockedCall call)
    {
        var session = call.RequireSession();
        // The client's notification list presents chat and mention notifications only; those of
        // messages from outside reach it through push and notification.read.
        var mine = Of(call.State, session.ActiveOrganizationId!, session.User.UserId).Where(x => x.Category is "internal_chat" or "mention").ToArray();
        var selected = (call.Query.GetValueOrDefault("state") ?? "all") switch
        {
            "all" => mine,
            "unseen" => mine.Where(x => x.SeenAt is null).ToArray(),
            _ => throw new LockedError(400, "invalid_request", "state is all or unseen."),
        };
        var page = Pages.Cut(call, selected.OrderByDescending(x => x.CreatedAt).ToArray(), call.State.PeopleRevision, maximum: 200);
        return new LockedReply(200, new { notifications = page.Items.Select(Item), unseenCount = mine.Count(x => x.SeenAt is null) }, session, Meta: page.MetaBlock);
    }

    private static LockedReply MarkSeen(LockedCall call)
    {
        var session = call.RequireSession();
        var notification = Find(call, session);
        call.RequireIfMatch(notification.ETag);
        if (LockedCall.Text(call.RequireBody("state"), "state") != "seen") throw new LockedError(422, "validation_failed", "state must be seen.");
        if (notification.SeenAt is null) See(call.State, notification);
        return new LockedReply(200, new { notification = Item(notification) }, session, notification.ETag);
    }

    private static LockedReply Preferences(LockedCall call, bool replace)
    {
        var session = call.RequireSession();
        var preferences = call.State.Preferences(session.ActiveOrganizationId!, session.User.UserId);
        if (replace)
        {
            call.RequireIfMatch(preferences.ETag);
            var body = call.RequireBody("assignments", "deliveryFailures", "internalChat", "mentions", "newCommunications");
            preferences.Assignments = body.GetProperty("assignments").GetBoolean();
            preferences.DeliveryFailures = body.GetProperty("deliveryFailures").GetBoolean();
            preferences.InternalChat = body.GetProperty("internalChat").GetBoolean();
            preferences.Mentions = body.GetProperty("mentions").GetBoolean();
            preferences.NewCommunications = body.GetProperty("newCommunications").GetBoolean();
            preferences.Revision++;
            preferences.UpdatedAt = call.State.Now;
        }
        return new LockedReply(200, new
        {
            preferences = new
            {
                notificationPreferencesId = preferences.PreferencesId, organizationId = session.ActiveOrganizationId,
                ownerUserId = session.User.UserId, revision = preferences.Revision.ToString(CultureInfo.InvariantCulture),
                updatedAt = preferences.UpdatedAt, assignments = preferences.Assignments, deliveryFailures = preferences.DeliveryFailures,
                internalChat = preferences.InternalChat, mentions = preferences.Mentions, newCommunications = preferences.NewCommunications,
            },
        }, session, preferences.ETag);
    }
}
