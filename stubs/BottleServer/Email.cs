// Stand-in: reading email: a mailbox's folders, the threads filed in a folder, one thread, and a
// thread's messages, all computed from the stored email threads and communications.
namespace BottleServer;

internal static class Email
{
    /// <summary>The folder roles a thread can be filed in, and the drafts folder.</summary>
    private static readonly string[] Folders = ["inbox", "sent", "drafts", "archive", "spam"];

    public static void Register(Dictionary<string, LockedHandler> handlers)
    {
        handlers["email.folder.list"] = ListFolders;
        handlers["email.thread.list"] = ListThreads;
        handlers["email.thread.read"] = call =>
        {
            RequireMail(call);
            return Triage.ThreadReply(call, EmailThread(call, call.Path["channelThreadId"]));
        };
        handlers["email.thread.message.list"] = ListMessages;
    }

    private static void RequireMail(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read");
        if (!call.RequireSession().Capabilities.Contains("mail_read")) throw new LockedError(403, "capability_unavailable", "Mail is not available.");
    }

    private static StoredAccount Mailbox(LockedCall call)
    {
        var account = Views.Account(call, call.Path["communicationAccountId"]);
        return account.Type == "mailbox" ? account : throw new LockedError(404, "resource_not_found", "The account is not a mailbox.");
    }

    private static StoredThread EmailThread(LockedCall call, string id)
    {
        var thread = Views.Thread(call, id);
        return thread.Channel == "email" ? thread : throw new LockedError(404, "resource_not_found", "The thread is not an email thread.");
    }

    private static LockedReply ListFolders(LockedCall call)
    {
        RequireMail(call);
        var account = Mailbox(call);
        var threads = call.State.Threads.Values.Where(x => x.CommunicationAccountId == account.CommunicationAccountId && x.Channel == "email").ToArray();
        var drafts = call.State.Drafts.Values.Count(x => x.CommunicationAccountId == account.CommunicationAccountId && x.OwnerUserId == call.RequireSession().User.UserId);
        return new LockedReply(200, new
        {
            folders = Folders.Select(key => new
            {
                folderKey = key,
                threadCount = threads.Count(x => x.Folder == key),
                unreadThreadCount = threads.Count(x => x.Folder == key && x.Unread),
                draftCount = key == "drafts" ? drafts : (int?)null,
            }).ToArray(),
        }, call.Session);
    }

    private static LockedReply ListThreads(LockedCall call)
    {
        RequireMail(call);
        var account = Mailbox(call);
        var folder = call.Query["folderKey"];
        if (!Folders.Contains(folder)) throw new LockedError(404, "resource_not_found", "No such folder.");
        call.Query.TryGetValue("state", out var state);
        if (state is not (null or "read" or "unread" or "open" or "needs_reply" or "complete"))
            throw new LockedError(400, "invalid_request", "state is read, unread, open, needs_reply or complete.");
        var all = call.State.Threads.Values
            .Where(x => x.CommunicationAccountId == account.CommunicationAccountId && x.Channel == "email" && x.Folder == folder)
            .Where(x => state is null || (state is "read" or "unread" ? x.Unread == (state == "unread") : x.Workflow == state))
            .OrderByDescending(x => x.UpdatedAt).ThenBy(x => x.ChannelThreadId, StringComparer.Ordinal)
            .ToArray();
        var page = Pages.Cut(call, all, call.State.CommunicationsRevision);
        var items = page.Items;
        return new LockedReply(200, new { threads = items.Select(x => Triage.Thread(call.State, x)).ToArray() }, call.Session,
            Meta: page.MetaBlock);
    }

    /// <summary>A thread's messages, newest first, in windows joined by older and newer cursors.</summary>
    private static LockedReply ListMessages(LockedCall call)
    {
        RequireMail(call);
        var thread = EmailThread(call, call.Path["channelThreadId"]);
        var all = call.State.Newest(x => x.ChannelThreadId == thread.ChannelThreadId && x.Channel == "email").ToArray();
        var (page, meta) = Views.Window(call, all, Pages.Limit(call));
        return new LockedReply(200, new
        {
            messages = page.Select(x => new
            {
                communicationId = x.CommunicationId, channelThreadId = x.ChannelThreadId, communicationAccountId = x.CommunicationAccountId,
                contactConversationId = x.ContactConversationId, direction = x.Direction, contentState = "available",
                preview = Views.Preview(x.Text), revision = Views.Text(x.Revision), occurredAt = x.OccurredAt,
                attachmentCount = x.AttachmentIds.Count,
            }).ToArray(),
        }, call.Session, Meta: meta);
    }
}
