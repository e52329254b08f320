// Stand-in: the live shell's directory: the contact catalog as the directory lists it, the
// signed-in user's crews, internal-chat recipients, finding or starting a direct or crew thread,
// and a thread's messages, sending and read marks, over the same chat threads the locked
// operations use.
using System.Globalization;

namespace BottleServer;

internal static partial class LiveShell
{
    private const string DirectoryContract = "native-read-directory.v1";

    private static void MapDirectory(WebApplication app, StandInState state)
    {
        // One path, two views: the user's crews (view=crew) and the recipient picker.
        Route(app, state, "GET", "/api/v2/internal-chat/recipients", call =>
        {
            RequireOrganization(call);
            var userId = call.User.UserId;
            if (call.Query("view") == "crew")
            {
                var query = (call.Query("query") ?? "").Trim();
                var crews = Crews(call).Where(x => x.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .Select(x => CrewOf(call, x)).ToArray();
                return DirectoryPage(call, crews);
            }
            var search = (call.Query("search") ?? "").Trim();
            var users = call.State.Members.Where(x => x.UserId != userId).Select(x => (Name: x.DisplayName, Item: (object)new
            {
                type = "direct", userId = (string?)x.UserId, crewId = (string?)null, name = x.DisplayName, subtitle = "Teammate",
                avatarUrl = Avatar(call.State, x.UserId), threadId = call.State.DirectThread(call.OrganizationId, call.User.UserId, x.UserId)?.ThreadId,
            }));
            var crewItems = Crews(call).Select(x => (Name: x.DisplayName, Item: (object)new
            {
                type = "crew", userId = (string?)null, crewId = (string?)x.CrewId, name = x.DisplayName,
                subtitle = x.MemberUserIds.Count.ToString(CultureInfo.InvariantCulture) + " members", avatarUrl = (string?)null,
                threadId = call.State.CrewThread(call.OrganizationId, x.CrewId)?.ThreadId,
            }));
            var all = users.Concat(crewItems).Where(x => x.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(x => x.Item).ToArray();
            return NumberedPage(call, all, x => new { success = true, data = x.Items, pagination = x.Pagination });
        });

        Route(app, state, "POST", "/api/v2/internal-chat/threads", call =>
        {
            if (call.Text("organizationId") != call.OrganizationId) throw new LockedError(403, "permission_denied", "The organization is not the session's.");
            var userId = call.User.UserId;
            var body = call.RequireBody();
            var participants = body.GetProperty("participantUserIds").EnumerateArray().Select(x => x.GetString() ?? "").ToArray();
            ChatThread thread;
            switch (call.Text("type"))
            {
                case "direct":
                    if (participants.Length != 1 || participants[0] == userId || call.State.Members.All(x => x.UserId != participants[0]))
                        throw new LockedError(422, "validation_failed", "A direct thread needs one other member.");
                    thread = call.State.OpenDirectThread(call.OrganizationId, userId, participants[0]);
                    break;
                case "crew":
                    var crew = Crews(call).FirstOrDefault(x => x.CrewId == call.OptionalText("crewId"))
                        ?? throw new LockedError(422, "validation_failed", "The user is not in that crew.");
                    thread = call.State.OpenCrewThread(call.OrganizationId, crew);
                    break;
                default: throw new LockedError(422, "validation_failed", "type is direct or crew.");
            }
            return Ok(new { thread = ChatThreadOf(call, thread) }, 201);
        });

        Route(app, state, "GET", "/api/v2/internal-chat/threads/{threadId}/messages", call =>
        {
            var thread = ChatThreadFor(call);
            // Page 1 holds the newest messages; each page is in the order they were sent.
            var newestFirst = Enumerable.Reverse(thread.Messages).Select(x => ChatMessageOf(call.State, thread, x)).ToArray();
            return NumberedPage(call, newestFirst, x => new { success = true, data = x.Items.Reverse().ToArray(), pagination = x.Pagination });
        });

        Route(app, state, "POST", "/api/v2/internal-chat/threads/{threadId}/messages", call =>
        {
            var thread = ChatThreadFor(call);
            var text = call.Text("body").Trim();
            var message = call.State.PostChat(thread, call.User.UserId, text, []);
            return Ok(new { message = ChatMessageOf(call.State, thread, message) }, 201);
        });

        Route(app, state, "POST", "/api/v2/internal-chat/threads/{threadId}/read", call =>
        {
            var thread = ChatThreadFor(call);
            var userId = call.User.UserId;
            var read = thread.Read(userId);
            var newlyRead = thread.Messages.Skip(read.Through).Where(x => x.SenderId != userId).Select(x => x.MessageId).ToArray();
            if (read.Through < thread.Messages.Count)
            {
                thread.Reads[userId] = (thread.Messages.Count, read.Revision + 1, call.State.Now);
                call.State.PeopleRevision++;
            }
            return Ok(new { threadId = thread.ThreadId, readMessageIds = newlyRead, unreadCount = thread.Unread(userId) });
        });
    }

    private static LiveReply DirectoryContacts(LiveCall call)
    {
        var query = (call.Query("query") ?? "").Trim();
        var wanted = call.Query("state") ?? "active";
        if (wanted is not ("active" or "archived" or "spam" or "all")) throw new LockedError(400, "invalid_request", "Unknown state.");
        var all = call.State.Contacts.Values
            .Where(x => x.OrganizationId == call.OrganizationId && wanted switch { "active" => !x.Archived, "archived" => x.Archived, "spam" => false, _ => true })
            .Where(x => query.Length == 0 || x.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                x.Endpoints.Any(e => e.Value.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.ContactId, StringComparer.Ordinal)
            .Select(x => new
            {
                id = x.ContactId,
                organizationId = x.OrganizationId,
                displayName = x.DisplayName,
                company = x.ContactCompanyId is { } company && call.State.Companies.TryGetValue(company, out var found) ? found.DisplayName : x.BusinessName,
                avatarUrl = x.AvatarId is null ? null : $"/api/v2/avatars/{x.AvatarId}/content",
                endpoints = x.Endpoints.Where(e => e.Kind is "phone" or "email")
                    .Select(e => new { id = e.ContactEndpointId, kind = e.Kind, displayValue = e.Value, status = "active", verificationState = "asserted" }).ToArray(),
                states = new { archived = x.Archived, spam = false, unsubscribed = false },
                updatedAt = x.UpdatedAt,
            }).ToArray();
        return DirectoryPage(call, all);
    }

    private static LiveReply DirectoryPage<T>(LiveCall call, IReadOnlyList<T> all)
    {
        var (items, page) = Cut(call, all, call.Limit(50, 100));
        return new LiveReply(200, new
        {
            success = true,
            data = items,
            meta = new { contractVersion = DirectoryContract },
            pagination = new
            {
                snapshotAt = page.SnapshotAt.ToString("O", CultureInfo.InvariantCulture),
                nextCursor = page.NextCursor,
                hasMore = page.NextCursor is not null,
            },
        });
    }

    private static IEnumerable<StandInCrew> Crews(LiveCall call) =>
        call.State.Options.Crews.Where(x => x.MemberUserIds.Contains(call.User.UserId)).OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase);

    private static ChatThread ChatThreadFor(LiveCall call) =>
        call.State.ChatThreads.TryGetValue(call.Route("threadId"), out var thread) && thread.OrganizationId == call.OrganizationId &&
        thread.ParticipantIds.Contains(call.User.UserId)
            ? thread : throw new LockedError(404, "resource_not_found", "No such thread.");

    private static string? Avatar(StandInState state, string userId) =>
        state.Profiles.TryGetValue(userId, out var profile) && profile.AvatarId is { } avatar ? $"/api/v2/avatars/{avatar}/content" : null;

    /// <summary>A member is available while one of their sessions is signed in.</summary>
    private static string Presence(StandInState state, string userId) =>
        state.Sessions.Values.Any(x => x.User.UserId == userId && !x.Revoked && x.AccessTokenExpiresAt > state.Now) ? "available" : "offline";

    private static object CrewOf(LiveCall call, StandInCrew crew)
    {
        var thread = call.State.CrewThread(call.OrganizationId, crew.CrewId);
        var latest = thread?.Messages.LastOrDefault();
        var initials = new string(crew.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => char.ToUpperInvariant(x[0])).Take(3).ToArray());
        return new
        {
            id = crew.CrewId,
            organizationId = call.OrganizationId,
            type = "crew",
            displayName = crew.DisplayName,
            avatarUrl = (string?)null,
            icon = new { kind = "initials", label = initials.Length == 0 ? "#" : initials },
            memberCount = crew.MemberUserIds.Count,
            latestActivity = latest is null ? null : new { safePreview = Clip(latest.Text, 1024) is { Length: > 0 } preview ? preview : "Message" },
            readState = new { scope = "viewer", unreadCount = thread?.Unread(call.User.UserId) ?? 0 },
            target = thread is null ? null : new { threadId = thread.ThreadId, path = $"/api/v2/internal-chat/threads/{thread.ThreadId}/messages" },
            updatedAt = latest?.SentAt ?? call.State.LiveSnapshotAt(call.OrganizationId),
        };
    }

    private static object ChatThreadOf(LiveCall call, ChatThread thread)
    {
        var userId = call.User.UserId;
        var title = thread.Kind == "crew"
            ? call.State.Options.Crews.First(x => x.CrewId == thread.CrewId).DisplayName
            : call.State.Members.First(x => x.UserId == thread.ParticipantIds.First(id => id != userId)).DisplayName;
        return new
        {
            id = thread.ThreadId,
            organizationId = thread.OrganizationId,
            type = thread.Kind,
            title,
            crewId = thread.CrewId,
            participants = thread.ParticipantIds.Distinct().Select(id => new
            {
                userId = id,
                name = call.State.Members.FirstOrDefault(x => x.UserId == id)?.DisplayName ?? id,
                avatarUrl = Avatar(call.State, id),
                presence = Presence(call.State, id),
            }).ToArray(),
            unreadCount = thread.Unread(userId),
        };
    }

    private static object ChatMessageOf(StandInState state, ChatThread thread, ChatMessage message)
    {
        var index = thread.Messages.IndexOf(message);
        return new
        {
            id = message.MessageId,
            threadId = thread.ThreadId,
            senderUserId = message.SenderId,
            sender = new { userId = message.SenderId, name = state.Members.FirstOrDefault(x => x.UserId == message.SenderId)?.DisplayName ?? message.SenderId, avatarUrl = Avatar(state, message.SenderId) },
            body = message.Text,
            readReceipts = thread.ParticipantIds.Where(x => x != message.SenderId && thread.Read(x).Through > index)
                .Select(x => new { userId = x, readAt = thread.Read(x).ChangedAt }).ToArray(),
            createdAt = message.SentAt,
            updatedAt = message.SentAt,
        };
    }
}
