// Stand-in: starting an SMS thread with a number, a short code or a contact's handle, sending an
// SMS in a thread, and staff notes in a thread. Sent messages and notes go into the shared
// communications store (Communications.cs).
using System.Globalization;
using System.Text.Json;

namespace BottleServer;

internal static class Sms
{
    public static void Register(Dictionary<string, LockedHandler> handlers)
    {
        handlers["sms.thread.create"] = CreateThread;
        handlers["sms.message.send"] = Send;
        handlers["channel_thread.internal_note.create"] = CreateNote;
    }

    /// <summary>An SMS or call thread as the SMS decoder reads it.</summary>
    public static object Thread(StandInState state, StoredThread thread)
    {
        var revision = thread.Revision.ToString(CultureInfo.InvariantCulture);
        var conversation = state.Conversations[thread.ContactConversationId];
        var created = state.Communications.Values.Where(x => x.ChannelThreadId == thread.ChannelThreadId)
            .Select(x => (DateTimeOffset?)x.OccurredAt).Min() ?? thread.UpdatedAt;
        return new
        {
            channelThreadId = thread.ChannelThreadId,
            revision,
            channel = thread.Channel,
            communicationAccountId = thread.CommunicationAccountId,
            contactConversationId = thread.ContactConversationId,
            route = new { channel = thread.Channel, communicationAccountId = thread.CommunicationAccountId },
            remoteParticipant = new { address = thread.Counterpart, displayName = conversation.CounterpartName },
            readState = new { state = thread.Unread ? "unread" : "read", revision },
            workflow = new { state = thread.Workflow, revision, pinned = thread.Pinned },
            createdAt = created,
            updatedAt = thread.UpdatedAt,
        };
    }

    private static StoredAccount NumberAccount(LockedCall call, NativeSession session, string accountId) =>
        call.State.Account(session.ActiveOrganizationId!, accountId) is { Type: "number" } account
            ? account : throw new LockedError(422, "validation_failed", "The account is not an SMS number of this organization.");

    private static LockedReply CreateThread(LockedCall call)
    {
        var session = call.RequireSession();
        var state = call.State;
        var body = call.RequireBody("communicationAccountId", "recipient");
        var account = NumberAccount(call, session, LockedCall.Text(body, "communicationAccountId"));
        var recipient = body.GetProperty("recipient");
        string counterpart;
        string? name = null;
        switch (LockedCall.Text(recipient, "kind"))
        {
            case "phone_number" or "sms_short_code":
                counterpart = StandInState.NormalizeAddress(LockedCall.Text(recipient, "value"));
                break;
            case "contact_endpoint":
                var contact = Contacts.Find(state, session, LockedCall.Text(recipient, "contactId"));
                var endpoint = contact.Endpoints.FirstOrDefault(x => x.ContactEndpointId == LockedCall.Text(recipient, "contactEndpointId") && x.Kind is "phone" or "sms_short_code")
                    ?? throw new LockedError(422, "validation_failed", "The contact has no such SMS handle.");
                counterpart = StandInState.NormalizeAddress(endpoint.Value);
                name = contact.DisplayName;
                break;
            default: throw new LockedError(422, "validation_failed", "Unknown recipient kind.");
        }
        var conversation = state.ConversationFor(session.ActiveOrganizationId!, counterpart, name);
        var thread = state.Threads.Values.FirstOrDefault(x => x.ContactConversationId == conversation.ContactConversationId
            && x.CommunicationAccountId == account.CommunicationAccountId && x.Channel == "sms");
        var existing = thread is not null;
        if (thread is null)
        {
            thread = new StoredThread
            {
                ChannelThreadId = StandInState.NewId("sth_"), OrganizationId = session.ActiveOrganizationId!,
                ContactConversationId = conversation.ContactConversationId, CommunicationAccountId = account.CommunicationAccountId,
                Channel = "sms", Counterpart = counterpart, Folder = "sent", UpdatedAt = state.Now,
            };
            state.Threads[thread.ChannelThreadId] = thread;
        }
        return new LockedReply(existing ? 200 : 201,
            new { thread = Thread(state, thread), disposition = existing ? "existing" : "created", replayed = false },
            session, Triage.ThreadETag(thread));
    }

    private static LockedReply Send(LockedCall call)
    {
        var session = call.RequireSession();
        var state = call.State;
        var thread = Views.Thread(call, call.Path["channelThreadId"]);
        if (thread.Channel != "sms") throw new LockedError(422, "validation_failed", "The thread is not an SMS thread.");
        var body = call.RequireBody("text", "attachmentIds", "traceStartId", "signatureId");
        var text = body.GetProperty("text").ValueKind == JsonValueKind.String ? body.GetProperty("text").GetString() : null;
        var attachments = body.GetProperty("attachmentIds").EnumerateArray().Select(x => x.GetString() ?? "").ToArray();
        if (attachments.Any(x => !state.Attachments.TryGetValue(x, out var attachment) || attachment.OrganizationId != thread.OrganizationId || attachment.CommunicationId is not null))
            throw new LockedError(422, "validation_failed", "An attachment is unknown or already sent.");
        if (string.IsNullOrEmpty(text) && attachments.Length == 0) throw new LockedError(422, "validation_failed", "Text or an attachment is required.");
        // This stub only stores the message with delivery set to queued and sends nothing to a
        // phone, whereas a real SMS service hands the text to a carrier.
        var sent = state.StoreCommunication(new NewCommunication
        {
            OrganizationId = thread.OrganizationId, Kind = "sms", Direction = "outbound", ChannelThreadId = thread.ChannelThreadId,
            Text = text ?? "", AuthorUserId = session.User.UserId, Delivery = "queued", AttachmentIds = attachments,
        });
        return new LockedReply(202, new
        {
            communication = new
            {
                communicationId = sent.CommunicationId,
                revision = sent.Revision.ToString(CultureInfo.InvariantCulture),
                channel = "sms",
                channelThreadId = sent.ChannelThreadId,
                communicationAccountId = sent.CommunicationAccountId,
                contactConversationId = sent.ContactConversationId,
                direction = "outbound",
                occurredAt = sent.OccurredAt,
                preview = Views.Preview(text is { Length: > 0 } ? text : $"{attachments.Length} attachment(s)"),
                contentState = "available",
                attachmentCount = attachments.Length,
                delivery = new { state = sent.Delivery },
                route = new { channel = "sms", communicationAccountId = sent.CommunicationAccountId },
                remoteParticipant = new { address = sent.Counterpart, displayName = sent.CounterpartName },
            },
            acceptedAt = sent.OccurredAt,
            replayed = false,
        }, session, Search.ETag(sent));
    }

    private static LockedReply CreateNote(LockedCall call)
    {
        var session = call.RequireSession();
        var state = call.State;
        var thread = Views.Thread(call, call.Path["channelThreadId"]);
        var body = call.Body is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty("mentionUserIds", out _)
            ? call.RequireBody("text", "mentionUserIds") : call.RequireBody("text");
        var text = LockedCall.Text(body, "text");
        if (body.TryGetProperty("mentionUserIds", out var mentions) && mentions.EnumerateArray().Any(x => state.Members.All(m => m.UserId != x.GetString())))
            throw new LockedError(422, "validation_failed", "Only members can be mentioned.");
        var note = state.StoreCommunication(new NewCommunication
        {
            OrganizationId = thread.OrganizationId, Kind = "internal_note", Direction = "internal",
            ChannelThreadId = thread.ChannelThreadId, Text = text, AuthorUserId = session.User.UserId,
        });
        return new LockedReply(201, new
        {
            communication = new
            {
                communicationId = note.CommunicationId,
                revision = note.Revision.ToString(CultureInfo.InvariantCulture),
                kind = "internal_note",
                channel = "internal",
                channelThreadId = note.ChannelThreadId,
                communicationAccountId = note.CommunicationAccountId,
                contactConversationId = note.ContactConversationId,
                author = new { userId = session.User.UserId, displayName = session.User.DisplayName },
                preview = Views.Preview(text),
                contentState = "available",
                occurredAt = note.OccurredAt,
            },
        }, session);
    }
}
