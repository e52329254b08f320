// Stand-in: the live shell's reads of the stored communications: activity conversations and
// their activity, mailboxes, mailbox folders, email threads, thread messages and search, all
// computed from the communications store in the communications.v1 shapes the client decodes.
using System.Globalization;

namespace BottleServer;

internal static partial class LiveShell
{
    private static readonly (string Key, string Name, string Scope)[] Folders =
    [
        ("inbox", "Inbox", "perUser"), ("sent", "Sent", "mailboxWithPerUserView"), ("drafts", "Drafts", "ownerPrivate"),
        ("archive", "Archive", "perUser"), ("spam", "Spam", "perUserWithSharedSecurity"), ("trash", "Trash", "perUser"),
    ];

    private static void MapReads(WebApplication app, StandInState state)
    {
        Route(app, state, "GET", "/api/v2/activity-conversations", call =>
        {
            var (items, page) = Cut(call, Conversations(call.State, call.OrganizationId).ToArray(), call.Limit(50, 100));
            return Page(items, page);
        });

        Route(app, state, "GET", "/api/v2/activity-conversations/{conversationId}/activity", call =>
        {
            var conversation = Conversation(call, call.Route("conversationId"));
            var all = call.State.Newest(x => x.ContactConversationId == conversation.ContactConversationId && x.Direction != "internal")
                .Select(x => Activity(call.State, conversation, x)).ToArray();
            var (items, page) = Cut(call, all, call.Limit(50, 100));
            return Page(items, page);
        });

        Route(app, state, "GET", "/api/v2/mailboxes", call =>
        {
            RequireLive(call, "mail:read");
            var mailboxes = call.State.AccountsOf(call.OrganizationId).Where(x => x.Type == "mailbox").Select(MailboxOf).ToArray();
            return Page(mailboxes, new LivePage(call.State.LiveSnapshotAt(call.OrganizationId), null));
        });

        Route(app, state, "GET", "/api/v2/mailboxes/{mailboxId}/folders", call =>
        {
            var mailbox = Mailbox(call, call.Route("mailboxId"));
            var threads = call.State.Threads.Values.Where(x => x.CommunicationAccountId == mailbox.CommunicationAccountId && x.Channel == "email").ToArray();
            var drafts = call.State.LiveDrafts.Values.Count(x => x.MailboxId == mailbox.CommunicationAccountId && x.UserId == call.User.UserId);
            var folders = Folders.Select(f => new
            {
                key = f.Key,
                displayName = f.Name,
                scope = f.Scope,
                count = f.Key == "drafts" ? drafts : threads.Count(x => x.Folder == f.Key),
                unreadCount = f.Key == "drafts" ? 0 : threads.Count(x => x.Folder == f.Key && ReadState(call.State, x).Unread > 0),
            }).ToArray();
            return Page(folders, new LivePage(call.State.LiveSnapshotAt(call.OrganizationId), null));
        });

        Route(app, state, "GET", "/api/v2/mailboxes/{mailboxId}/threads", call =>
        {
            var mailbox = Mailbox(call, call.Route("mailboxId"));
            var folder = call.Query("folder") ?? "inbox";
            if (Folders.All(x => x.Key != folder)) throw new LockedError(400, "invalid_request", "Unknown folder.");
            var all = call.State.Threads.Values
                .Where(x => x.CommunicationAccountId == mailbox.CommunicationAccountId && x.Channel == "email" && x.Folder == folder)
                .OrderByDescending(x => x.UpdatedAt).ThenBy(x => x.ChannelThreadId, StringComparer.Ordinal)
                .Select(x => ThreadRow(call, x)).ToArray();
            var counts = new
            {
                all = all.Length,
                unread = all.Count(x => x.ReadState.UnreadCount > 0),
                needsReply = all.Count(x => x.WorkState.NeedsReply),
                open = all.Count(x => x.WorkState.State == "open"),
                complete = all.Count(x => x.WorkState.State == "complete"),
            };
            IEnumerable<LiveThreadRow> filtered = all;
            if (call.Query("unread") == "true") filtered = filtered.Where(x => x.ReadState.UnreadCount > 0);
            if (call.Query("needsReply") == "true") filtered = filtered.Where(x => x.WorkState.NeedsReply);
            var (items, page) = Cut(call, filtered.ToArray(), call.Limit(50, 100));
            return Page(items, page, counts);
        });

        Route(app, state, "GET", "/api/v2/email-threads/{threadId}/messages", call =>
        {
            var thread = EmailThread(call, call.Route("threadId"));
            var all = call.State.Communications.Values.Where(x => x.ChannelThreadId == thread.ChannelThreadId && x.Kind == "email")
                .OrderBy(x => x.Sequence).Select(x => EmailMessage(call.State, x)).ToArray();
            var (items, page) = Cut(call, all, call.Limit(50, 100));
            return Page(items, page);
        });

        Route(app, state, "GET", "/api/v2/communications/search", call =>
        {
            RequireLive(call, "mail:read");
            var query = call.RequireQuery("query").Trim();
            var all = call.State.Newest(x => x.OrganizationId == call.OrganizationId && x.Direction != "internal" &&
                    ((x.Subject ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) || x.Text.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                     x.Counterpart.Contains(query, StringComparison.OrdinalIgnoreCase)))
                .Select(x => SearchResult(call.State, x)).OfType<object>().ToArray();
            var (items, page) = Cut(call, all, call.Limit(25, 100));
            return Page(items, page);
        });
    }

    // ---- projections -------------------------------------------------------------------------

    internal static string LiveChannel(string channel) => channel switch
    {
        "voice" => "voice_history", "internal" => "internal_chat", _ => channel,
    };

    /// <summary>An opaque endpoint id for an address.</summary>
    internal static string EndpointId(string address) => "end_" + StandInState.Hash(StandInState.NormalizeAddress(address))[..24];

    /// <summary>Whether the organization has read the communication.</summary>
    private static bool IsRead(StandInState state, StoredCommunication communication)
    {
        if (communication.Direction != "inbound" || communication.ReadBy is not null) return true;
        var thread = state.Threads[communication.ChannelThreadId];
        return thread.ReadThroughCommunicationId is { } through && state.Communications.TryGetValue(through, out var last) && communication.Sequence <= last.Sequence;
    }

    internal sealed record LiveRead(int Unread, long Latest, long? LastRead, string? ReadBy, string? ReadByName, DateTimeOffset? ReadAt);

    /// <summary>The read position over a set of communications.</summary>
    private static LiveRead ReadOf(StandInState state, IReadOnlyList<StoredCommunication> communications)
    {
        var latest = communications.Select(x => x.Sequence).DefaultIfEmpty(0).Max();
        var read = communications.Where(x => x.Direction == "inbound" && IsRead(state, x)).OrderByDescending(x => x.Sequence).FirstOrDefault();
        var unread = communications.Count(x => !IsRead(state, x));
        long? lastRead = unread == 0 && communications.Count > 0 ? latest : read?.Sequence;
        return new LiveRead(unread, latest, lastRead, read?.ReadBy?.UserId, read?.ReadBy?.DisplayName, read?.ReadBy?.At);
    }

    private static LiveRead ReadState(StandInState state, StoredThread thread) =>
        ReadOf(state, state.Communications.Values.Where(x => x.ChannelThreadId == thread.ChannelThreadId && x.Direction != "internal").ToArray());

    internal static IEnumerable<object> Conversations(StandInState state, string organizationId) =>
        state.Conversations.Values.Where(x => x.OrganizationId == organizationId)
            .Select(x => (Conversation: x, Latest: state.Newest(c => c.ContactConversationId == x.ContactConversationId && c.Direction != "internal").FirstOrDefault()))
            .Where(x => x.Latest is not null)
            .OrderByDescending(x => x.Latest!.Sequence)
            .Select(x => ConversationOf(state, x.Conversation, x.Latest!));

    private static object ConversationOf(StandInState state, StoredConversation conversation, StoredCommunication latest)
    {
        var communications = state.Communications.Values.Where(x => x.ContactConversationId == conversation.ContactConversationId && x.Direction != "internal").ToArray();
        var read = ReadOf(state, communications);
        var threads = state.Threads.Values.Where(x => x.ContactConversationId == conversation.ContactConversationId).ToArray();
        var latestThread = state.Threads[latest.ChannelThreadId];
        return new
        {
            id = conversation.ContactConversationId,
            organizationId = conversation.OrganizationId,
            subject = new
            {
                type = conversation.ContactId is null ? "endpoint" : "contact",
                contactId = conversation.ContactId,
                endpointId = EndpointId(conversation.Counterpart),
                displayName = ContactName(state, conversation) ?? conversation.CounterpartName ?? conversation.Counterpart,
            },
            channels = communications.Select(x => LiveChannel(x.Channel)).Distinct().Order(StringComparer.Ordinal).ToArray(),
            latestActivity = new
            {
                id = latest.CommunicationId,
                channel = LiveChannel(latest.Channel),
                direction = latest.Direction,
                occurredAt = latest.OccurredAt,
                safePreview = Preview(latest),
                route = RouteOf(state, latest),
            },
            readState = new { unreadCount = read.Unread, latestSequence = read.Latest, lastReadSequence = read.LastRead, readByUserId = read.ReadBy, readAt = read.ReadAt },
            needsReply = threads.Any(x => NeedsReply(state, x) is not null),
            target = new
            {
                channel = LiveChannel(latest.Channel),
                accountId = latest.CommunicationAccountId,
                threadId = latestThread.ChannelThreadId,
                communicationId = latest.CommunicationId,
            },
            sortKey = latest.OccurredAt.UtcTicks.ToString("D20", CultureInfo.InvariantCulture) + ":" + conversation.ContactConversationId,
            revision = (long)conversation.Revision,
        };
    }

    private static object RouteOf(StandInState state, StoredCommunication communication)
    {
        var account = state.Accounts[communication.CommunicationAccountId];
        return new
        {
            role = communication.Direction == "inbound" ? "receiving" : "sending",
            accountId = account.CommunicationAccountId,
            addressId = EndpointId(account.Address),
            mailboxId = account.Type == "mailbox" ? account.CommunicationAccountId : null,
            displayLabel = account.DisplayName,
            state = "active",
        };
    }

    /// <summary>A single-line preview of at most 160 characters.</summary>
    internal static string Preview(StoredCommunication communication)
    {
        var text = communication.Kind is "call" or "voicemail" && communication.Text.Length == 0
            ? (communication.Kind == "call" ? "Call" : "Voicemail")
            : communication.Text;
        var line = new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        while (line.Contains("  ", StringComparison.Ordinal)) line = line.Replace("  ", " ", StringComparison.Ordinal);
        return line.Length > 160 ? line[..160] : line;
    }

    private static object Activity(StandInState state, StoredConversation conversation, StoredCommunication communication) => new
    {
        id = communication.CommunicationId,
        organizationId = communication.OrganizationId,
        contactId = conversation.ContactId,
        communicationId = communication.CommunicationId,
        channel = LiveChannel(communication.Channel),
        kind = communication.Kind is "email" or "sms" ? "message" : communication.Kind,
        direction = communication.Direction,
        occurredAt = communication.OccurredAt,
        safePreview = Preview(communication),
        subject = communication.Subject,
        route = RouteOf(state, communication),
        summary = new { state = "unavailable", text = (string?)null, artifactId = (string?)null },
        source = new { type = "communication", id = communication.CommunicationId, threadId = communication.ChannelThreadId },
        replyTarget = communication.Channel is "email" or "sms"
            ? new { channel = communication.Channel, accountId = communication.CommunicationAccountId, threadId = communication.ChannelThreadId }
            : null,
        readState = new { read = IsRead(state, communication), readAt = communication.ReadBy?.At, readByUserId = communication.ReadBy?.UserId },
    };

    private static object MailboxOf(StoredAccount account) => new
    {
        id = account.CommunicationAccountId,
        organizationId = account.OrganizationId,
        accountId = account.CommunicationAccountId,
        kind = "shared",
        displayName = account.DisplayName,
        primaryAddress = account.Address,
        primaryEndpointId = EndpointId(account.Address),
        role = "member",
        canRead = true,
        canSend = true,
        canSendAs = true,
        notificationEligible = true,
        status = "active",
    };

    /// <summary>The inbound communication a thread waits to answer, or null.</summary>
    private static StoredCommunication? NeedsReply(StandInState state, StoredThread thread)
    {
        if (thread.Workflow == "complete") return null;
        var latest = state.Newest(x => x.ChannelThreadId == thread.ChannelThreadId && x.Direction != "internal").FirstOrDefault();
        var inbound = state.Newest(x => x.ChannelThreadId == thread.ChannelThreadId && x.Direction == "inbound").FirstOrDefault();
        return thread.Workflow == "needs_reply" || latest?.Direction == "inbound" ? inbound : null;
    }

    internal sealed record LiveThreadRow(
        string Id, string? DraftId, string MailboxId, string? ContactId, object? Contact, string Subject, string LatestCommunicationId,
        string Folder, LiveThreadRead ReadState, LiveWorkState WorkState, long FolderRevision, DateTimeOffset UpdatedAt, object Correspondent);

    internal sealed record LiveThreadRead(int UnreadCount, long? LastReadSequence, long LatestSequence, string? ReadByUserId, object? ReadBy, DateTimeOffset? ReadAt);

    internal sealed record LiveWorkState(string State, bool NeedsReply, string? NeedsReplyBasisCommunicationId, string UpdatedByUserId,
        object UpdatedBy, DateTimeOffset UpdatedAt, long Revision);

    private static LiveThreadRow ThreadRow(LiveCall call, StoredThread thread)
    {
        var state = call.State;
        var conversation = state.Conversations[thread.ContactConversationId];
        var latest = state.Newest(x => x.ChannelThreadId == thread.ChannelThreadId && x.Kind == "email").First();
        var read = ReadState(state, thread);
        var contactName = ContactName(state, conversation);
        var work = state.LiveWork.GetValueOrDefault(thread.ChannelThreadId);
        var basis = NeedsReply(state, thread);
        var workUser = work?.UserId ?? call.User.UserId;
        var workName = work?.DisplayName ?? call.User.DisplayName;
        return new LiveThreadRow(
            thread.ChannelThreadId,
            state.LiveDrafts.Values.FirstOrDefault(x => x.ThreadId == thread.ChannelThreadId && x.UserId == call.User.UserId)?.DraftId,
            thread.CommunicationAccountId,
            conversation.ContactId,
            conversation.ContactId is null ? null : new { id = conversation.ContactId, displayName = contactName ?? conversation.Counterpart, avatarUrl = (string?)null },
            thread.Subject ?? "",
            latest.CommunicationId,
            thread.Folder,
            new LiveThreadRead(read.Unread, read.LastRead, read.Latest, read.ReadBy,
                read.ReadBy is null ? null : new { userId = read.ReadBy, displayName = read.ReadByName, avatarUrl = (string?)null }, read.ReadAt),
            new LiveWorkState(thread.Workflow == "complete" ? "complete" : "open", basis is not null, basis?.CommunicationId, workUser,
                new { userId = workUser, displayName = workName, avatarUrl = (string?)null }, work?.At ?? thread.UpdatedAt, (long)thread.Revision),
            (long)thread.Revision,
            thread.UpdatedAt,
            new
            {
                endpointId = EndpointId(thread.Counterpart),
                normalizedValue = thread.Counterpart,
                displayValue = conversation.CounterpartName ?? thread.Counterpart,
                contactId = conversation.ContactId,
                associationState = conversation.ContactId is null ? "unlinked" : "confirmed",
                associationRevision = state.LiveAssociationRevision(conversation.ContactConversationId),
                contactDisplayName = conversation.ContactId is null ? null : contactName,
                companyName = (string?)null,
            });
    }

    internal static object EmailMessage(StandInState state, StoredCommunication communication)
    {
        var account = state.Accounts[communication.CommunicationAccountId];
        var conversation = state.Conversations[communication.ContactConversationId];
        var author = communication.AuthorUserId is { } userId ? UserName(state, userId) : null;
        return new
        {
            id = communication.CommunicationId,
            organizationId = communication.OrganizationId,
            contactConversationId = communication.ContactConversationId,
            channelThreadId = communication.ChannelThreadId,
            mailboxId = account.CommunicationAccountId,
            contactId = conversation.ContactId,
            channel = "email",
            kind = "message",
            direction = communication.Direction,
            sequence = communication.Sequence,
            senderEndpointId = EndpointId(communication.From),
            recipientEndpointIds = communication.To.Concat(communication.Cc).Select(EndpointId).Distinct().ToArray(),
            authoredByUserId = communication.AuthorUserId,
            authoredBy = author is null ? null : new { userId = communication.AuthorUserId, displayName = author, avatarUrl = (string?)null },
            contentId = communication.CommunicationId,
            contentPath = $"/api/v2/communications/{communication.CommunicationId}/content",
            deliveryState = communication.Delivery,
            occurredAt = communication.OccurredAt,
            route = RouteOf(state, communication),
            createdAt = communication.OccurredAt,
            updatedAt = communication.OccurredAt,
        };
    }

    /// <summary>A search hit; null for a communication the search cannot point at (no contact for an activity).</summary>
    private static object? SearchResult(StandInState state, StoredCommunication communication)
    {
        var conversation = state.Conversations[communication.ContactConversationId];
        var thread = state.Threads[communication.ChannelThreadId];
        var email = communication.Channel == "email";
        if (!email && conversation.ContactId is null) return null;
        var (channel, kind, type) = communication.Kind switch
        {
            "email" => ("email", "message", "emailMessage"),
            "sms" => ("sms", "message", "smsMessage"),
            "call" => ("call", "call", "call"),
            "voicemail" => ("call", "voicemail", "voicemail"),
            _ => (null, null, null),
        };
        if (type is null) return null;
        var mailboxId = email ? thread.CommunicationAccountId : null;
        var folder = email ? thread.Folder : null;
        var webPath = email
            ? $"/inbox/{mailboxId}/folders/{folder}/{thread.ChannelThreadId}?communicationId={communication.CommunicationId}"
            : $"/conversations/contact/{Uri.EscapeDataString(conversation.ContactId!)}?activityId={Uri.EscapeDataString(communication.CommunicationId)}";
        var snippet = Preview(communication);
        return new
        {
            id = communication.CommunicationId,
            resultType = type,
            channel,
            kind,
            direction = communication.Direction,
            communicationId = communication.CommunicationId,
            mailboxId,
            threadId = thread.ChannelThreadId,
            contactId = conversation.ContactId,
            subject = string.IsNullOrWhiteSpace(communication.Subject) ? null : Preview(new StoredCommunication
            {
                CommunicationId = "", OrganizationId = "", ContactConversationId = "", ChannelThreadId = "", CommunicationAccountId = "",
                Channel = "", Kind = "", Direction = "", Counterpart = "", From = "", Text = communication.Subject,
            }),
            safeSnippet = snippet,
            safePreview = snippet,
            occurredAt = communication.OccurredAt,
            unread = !IsRead(state, communication),
            needsReply = NeedsReply(state, thread)?.CommunicationId == communication.CommunicationId,
            folderKey = folder,
            webPath,
            target = new
            {
                webPath,
                mailboxId,
                threadId = thread.ChannelThreadId,
                communicationId = communication.CommunicationId,
                activityId = email ? null : communication.CommunicationId,
                contactId = conversation.ContactId,
                folderKey = folder,
            },
        };
    }

    // ---- lookups -----------------------------------------------------------------------------

    private static StoredConversation Conversation(LiveCall call, string id) =>
        call.State.Conversations.TryGetValue(id, out var conversation) && conversation.OrganizationId == call.OrganizationId
            ? conversation : throw new LockedError(404, "resource_not_found", "No such conversation.");

    private static StoredAccount Mailbox(LiveCall call, string id)
    {
        RequireLive(call, "mail:read");
        return call.State.Account(call.OrganizationId, id) is { Type: "mailbox" } account ? account : throw new LockedError(404, "resource_not_found", "No such mailbox.");
    }

    private static StoredThread EmailThread(LiveCall call, string id)
    {
        RequireLive(call, "mail:read");
        return call.State.Threads.TryGetValue(id, out var thread) && thread.OrganizationId == call.OrganizationId && thread.Channel == "email"
            ? thread : throw new LockedError(404, "resource_not_found", "No such email thread.");
    }

    private static StoredCommunication Communication(LiveCall call, string id) =>
        call.State.Communications.TryGetValue(id, out var communication) && communication.OrganizationId == call.OrganizationId
            ? communication : throw new LockedError(404, "resource_not_found", "No such communication.");

    /// <summary>Refuses the call unless the session holds the live permission.</summary>
    private static void RequireLive(LiveCall call, string permission)
    {
        if (!LiveAuthority(call.Session).Permissions.Contains(permission))
            throw new LockedError(403, "permission_denied", "The session may not do this.");
    }

    private static string? UserName(StandInState state, string userId) =>
        state.Options.User.UserId == userId ? state.Options.User.DisplayName
        : state.Sessions.Values.FirstOrDefault(x => x.User.UserId == userId)?.User.DisplayName;
}
