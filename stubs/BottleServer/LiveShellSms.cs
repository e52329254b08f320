// Stand-in: the live shell's SMS: the organization's numbers, the contacts that can be texted
// from a number, finding or starting the SMS conversation with a contact or a typed number, the
// conversation's messages and sending a text, all over the communications and contacts stores.
using System.Globalization;

namespace BottleServer;

internal static partial class LiveShell
{
    private static void MapSms(WebApplication app, StandInState state)
    {
        Route(app, state, "GET", "/api/v2/numbers", call =>
        {
            RequireOrganization(call);
            var numbers = call.State.AccountsOf(call.OrganizationId).Where(x => x.Type == "number" && E164(x.Address)).Select(NumberOf).ToArray();
            return NumberedPage(call, numbers, x => new { success = true, data = x.Items, pagination = x.Pagination });
        });

        // One path, two views: the directory's contacts (view=directory) and the contacts a number can text.
        Route(app, state, "GET", "/api/v2/contacts", call =>
        {
            RequireOrganization(call);
            if (call.Query("view") == "directory") return DirectoryContacts(call);
            var number = Number(call, call.RequireQuery("numberId"));
            var search = (call.Query("search") ?? "").Trim();
            var contacts = call.State.Contacts.Values
                .Where(x => x.OrganizationId == call.OrganizationId && !x.Archived && Phone(x) is not null &&
                    (search.Length == 0 || x.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase) || Phone(x)!.Contains(search, StringComparison.Ordinal)))
                .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.ContactId, StringComparer.Ordinal)
                .Select(x => SmsContactOf(x, number)).ToArray();
            return NumberedPage(call, contacts, x => new { success = true, data = x.Items, pagination = x.Pagination });
        });

        Route(app, state, "POST", "/api/v2/conversations", call =>
        {
            var number = Number(call, call.Text("numberId"));
            var body = call.RequireBody();
            StoredContact contact;
            if (call.OptionalText("contactId") is { } contactId)
            {
                contact = call.State.Contacts.TryGetValue(contactId, out var found) && found.OrganizationId == call.OrganizationId && !found.Archived && Phone(found) is not null
                    ? found : throw new LockedError(404, "resource_not_found", "No such textable contact.");
            }
            else
            {
                var manual = body.GetProperty("contact");
                var phone = StandInState.NormalizeAddress(LockedCall.Text(manual, "phoneNumber"));
                if (!E164(phone)) throw new LockedError(422, "validation_failed", "An E.164 number is required.");
                contact = call.State.Contacts.Values.FirstOrDefault(x => x.OrganizationId == call.OrganizationId && !x.Archived && Phone(x) == phone)
                    ?? NewContact(call, LockedCall.Optional(manual, "name") ?? phone, phone);
            }
            var counterpart = Phone(contact)!;
            var conversation = call.State.ConversationFor(call.OrganizationId, counterpart, contact.DisplayName);
            conversation.ContactId ??= contact.ContactId;
            var thread = call.State.Threads.Values.FirstOrDefault(x => x.ContactConversationId == conversation.ContactConversationId &&
                x.CommunicationAccountId == number.CommunicationAccountId && x.Channel == "sms");
            if (thread is null)
            {
                thread = new StoredThread
                {
                    ChannelThreadId = StandInState.NewId("sth_"), OrganizationId = call.OrganizationId,
                    ContactConversationId = conversation.ContactConversationId, CommunicationAccountId = number.CommunicationAccountId,
                    Channel = "sms", Counterpart = counterpart, Folder = "sent", UpdatedAt = call.State.Now,
                };
                call.State.Threads[thread.ChannelThreadId] = thread;
            }
            return Ok(new { conversation = SmsConversationOf(call.State, thread, contact, number) }, 201);
        });

        Route(app, state, "GET", "/api/v2/conversations/{conversationId}/messages", call =>
        {
            var thread = SmsThread(call);
            var all = call.State.Newest(x => x.ChannelThreadId == thread.ChannelThreadId && x.Kind == "sms")
                .Select(x => SmsMessageOf(call.State, x)).ToArray();
            return NumberedPage(call, all, x => new { success = true, data = x.Items, pagination = x.Pagination });
        });

        Route(app, state, "POST", "/api/v2/conversations/{conversationId}/messages/send", call =>
        {
            var thread = SmsThread(call);
            var text = call.Text("message");
            if (call.OptionalText("type") is { } type && type != "SMS") throw new LockedError(422, "validation_failed", "Only SMS is sent here.");
            var sent = call.State.StoreCommunication(new NewCommunication
            {
                OrganizationId = call.OrganizationId, Kind = "sms", Direction = "outbound", ChannelThreadId = thread.ChannelThreadId,
                Text = text, AuthorUserId = call.User.UserId, Delivery = "queued",
            });
            object Receipt(bool replay) => new
            {
                success = true,
                message = "Message queued.",
                data = new
                {
                    conversationId = thread.ChannelThreadId,
                    messageId = sent.CommunicationId,
                    messageType = "SMS",
                    numberId = thread.CommunicationAccountId,
                    message = text,
                    success = true,
                    failed = false,
                    idempotentReplay = replay,
                },
            };
            return new LiveReply(200, Receipt(false), null, Receipt(true));
        });
    }

    private static void RequireOrganization(LiveCall call)
    {
        if (call.Query("organizationId") is { } named && named != call.OrganizationId)
            throw new LockedError(403, "permission_denied", "The organization is not the session's.");
    }

    private static bool E164(string value) =>
        value.Length is >= 8 and <= 16 && value[0] == '+' && value[1] is >= '1' and <= '9' && value[2..].All(char.IsAsciiDigit);

    /// <summary>The contact's primary phone number in E.164, or null.</summary>
    private static string? Phone(StoredContact contact) =>
        contact.Endpoints.Where(x => x.Kind == "phone").OrderByDescending(x => x.IsPrimary)
            .Select(x => StandInState.NormalizeAddress(x.Value)).FirstOrDefault(E164);

    private static StoredContact NewContact(LiveCall call, string name, string phone)
    {
        var contact = new StoredContact
        {
            ContactId = StandInState.NewId("ctc_"), OrganizationId = call.OrganizationId, DisplayName = name,
            CreatedAt = call.State.Now, UpdatedAt = call.State.Now,
        };
        contact.Endpoints.Add(new StoredEndpoint { ContactEndpointId = StandInState.NewId("cep_"), Kind = "phone", Value = phone, Label = "Mobile", IsPrimary = true });
        call.State.Contacts[contact.ContactId] = contact;
        call.State.CatalogRevision++;
        return contact;
    }

    private static StoredAccount Number(LiveCall call, string id) =>
        call.State.Account(call.OrganizationId, id) is { Type: "number" } account ? account : throw new LockedError(404, "resource_not_found", "No such number.");

    private static StoredThread SmsThread(LiveCall call) =>
        call.State.Threads.TryGetValue(call.Route("conversationId"), out var thread) && thread.OrganizationId == call.OrganizationId && thread.Channel == "sms"
            ? thread : throw new LockedError(404, "resource_not_found", "No such SMS conversation.");

    private static object NumberOf(StoredAccount account) => new
    {
        id = account.CommunicationAccountId, name = account.DisplayName, phoneNumber = account.Address, organizationId = account.OrganizationId, silenced = false,
    };

    private static object SmsContactOf(StoredContact contact, StoredAccount number) => new
    {
        id = contact.ContactId,
        numberId = number.CommunicationAccountId,
        name = contact.DisplayName,
        firstName = contact.GivenName,
        lastName = contact.FamilyName,
        phoneNumber = Phone(contact),
        business = contact.BusinessName,
        archived = contact.Archived,
        spam = false,
        unsubscribed = false,
    };

    private static object SmsConversationOf(StandInState state, StoredThread thread, StoredContact contact, StoredAccount number)
    {
        var messages = state.Communications.Values.Where(x => x.ChannelThreadId == thread.ChannelThreadId && x.Kind == "sms").ToArray();
        var created = messages.Select(x => x.OccurredAt).DefaultIfEmpty(thread.UpdatedAt).Min();
        return new
        {
            id = thread.ChannelThreadId,
            numberId = number.CommunicationAccountId,
            contactId = contact.ContactId,
            contact = SmsContactOf(contact, number),
            number = NumberOf(number),
            unreadCount = messages.Count(x => !IsRead(state, x)),
            archived = false,
            spam = false,
            pinned = thread.Pinned,
            lastMessageAt = messages.Length == 0 ? (DateTimeOffset?)null : messages.Max(x => x.OccurredAt),
            createdAt = created,
            updatedAt = thread.UpdatedAt < created ? created : thread.UpdatedAt,
        };
    }

    private static object SmsMessageOf(StandInState state, StoredCommunication message) => new
    {
        id = message.CommunicationId,
        conversationId = message.ChannelThreadId,
        source = message.From,
        destination = message.To.FirstOrDefault() ?? "",
        body = message.Text,
        direction = message.Direction,
        read = IsRead(state, message),
        readByUserId = message.ReadBy?.UserId,
        readAt = message.ReadBy?.At,
        sentByUserId = message.AuthorUserId,
        note = false,
        draft = false,
        call = false,
        failed = message.Delivery == "failed",
        media = Array.Empty<object>(),
        deliveryStatus = message.Direction == "outbound"
            ? new { id = "dlr_" + message.CommunicationId, status = message.Delivery, carrierId = (string?)null, carrierMessageId = (string?)null, carrierTimestamp = (DateTimeOffset?)null }
            : null,
        carrierMessageId = (string?)null,
        createdAt = message.OccurredAt,
        updatedAt = message.OccurredAt,
    };

    internal sealed record NumberedSlice<T>(IReadOnlyList<T> Items, object Pagination);

    /// <summary>A page-numbered page (page, perPage) of the items.</summary>
    private static LiveReply NumberedPage<T>(LiveCall call, IReadOnlyList<T> all, Func<NumberedSlice<T>, object> body)
    {
        int Number(string name, int fallback, int maximum) =>
            call.Query(name) is not { } text ? fallback
            : int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value >= 1 && value <= maximum ? value
            : throw new LockedError(400, "invalid_request", name + " is out of range.");
        var page = Number("page", 1, 1_000_000);
        var perPage = Number("perPage", 100, 100);
        var totalPages = (all.Count + perPage - 1) / perPage;
        var items = all.Skip((page - 1) * perPage).Take(perPage).ToArray();
        return new LiveReply(200, body(new NumberedSlice<T>(items, new { page, perPage, totalItems = all.Count, totalPages, hasNextPage = page < totalPages })));
    }
}
