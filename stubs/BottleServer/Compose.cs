// Stand-in: composing email: the sending identities (one per organization mailbox), the user's
// drafts (create, update, list, read, delete) and sending a draft, which stores the outbound email
// in its thread.
using System.Text.Json;

namespace BottleServer;

internal sealed record DraftRecipient(string Kind, string Role, string? Address, string? DisplayName, string? ContactId, string? ContactEndpointId);

internal sealed class StoredDraft
{
    public required string EmailDraftId { get; init; }
    public required string OrganizationId { get; init; }
    public required string OwnerUserId { get; init; }
    public required string CommunicationAccountId { get; set; }
    public required string SendingIdentityId { get; set; }
    public required string IntentKind { get; init; }
    public string? SourceCommunicationId { get; init; }
    public ulong Revision { get; set; } = 1;
    public string Subject { get; set; } = "";
    public string Html { get; set; } = "";
    public string PlainText { get; set; } = "";
    public List<DraftRecipient> Recipients { get; set; } = [];
    public List<string> AttachmentIds { get; set; } = [];
    public (string Id, string Revision)? Template { get; set; }
    public (string Id, string Revision)? Signature { get; set; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed partial class StandInState
{
    internal Dictionary<string, StoredDraft> Drafts { get; } = new(StringComparer.Ordinal);
}

internal static class Compose
{
    public const string BodyFormat = "bottle_email_compose_html.v1";

    public static void Register(Dictionary<string, LockedHandler> handlers)
    {
        handlers["email.sending_identity.list"] = ListIdentities;
        handlers["email.sending_identity.read"] = ReadIdentity;
        handlers["email.draft.create"] = Create;
        handlers["email.draft.update"] = Update;
        handlers["email.draft.list"] = List;
        handlers["email.draft.read"] = call => { RequireCompose(call); return DraftReply(call, 200, Draft(call)); };
        handlers["email.draft.delete"] = Delete;
        handlers["email.draft.send"] = Send;
    }

    private static void RequireCompose(LockedCall call, bool send = false)
    {
        var session = call.RequireSession();
        if (!session.Capabilities.Contains("mail_compose")) throw new LockedError(403, "capability_unavailable", "Mail compose is not available.");
        if (send) Views.RequirePermission(call, "communications_send_email");
    }

    private static string IdentityId(StoredAccount mailbox) => "sid_" + mailbox.CommunicationAccountId;

    private static StoredAccount[] Mailboxes(LockedCall call) =>
        call.State.AccountsOf(Views.Organization(call)).Where(x => x.Type == "mailbox").ToArray();

    private static StoredAccount Identity(LockedCall call, string sendingIdentityId, int status = 404) =>
        Mailboxes(call).FirstOrDefault(x => IdentityId(x) == sendingIdentityId)
            ?? throw (status == 404 ? new LockedError(404, "resource_not_found", "No such sending identity.") : new LockedError(422, "validation_failed", "No such sending identity."));

    private static object IdentityView(StoredAccount mailbox, bool isDefault) => new
    {
        sendingIdentityId = IdentityId(mailbox), revision = "1", communicationAccountId = mailbox.CommunicationAccountId,
        address = mailbox.Address, displayName = mailbox.DisplayName, isDefault, state = "active", updatedAt = mailbox.CreatedAt,
    };

    private static LockedReply ListIdentities(LockedCall call)
    {
        RequireCompose(call, send: true);
        var mailboxes = Mailboxes(call);
        var all = mailboxes.Select((x, i) => (Mailbox: x, Default: i == 0))
            .Where(x => !call.Query.TryGetValue("communicationAccountId", out var account) || x.Mailbox.CommunicationAccountId == account).ToArray();
        var page = Pages.Cut(call, all, call.State.CommunicationsRevision);
        var items = page.Items;
        return new LockedReply(200, new { sendingIdentities = items.Select(x => IdentityView(x.Mailbox, x.Default)).ToArray() }, call.Session,
            Meta: Views.Lease(call, page.MetaBlock));
    }

    private static LockedReply ReadIdentity(LockedCall call)
    {
        RequireCompose(call, send: true);
        var mailbox = Identity(call, call.Path["sendingIdentityId"]);
        return new LockedReply(200, new { sendingIdentity = IdentityView(mailbox, Mailboxes(call)[0] == mailbox) }, call.Session, Meta: Views.Lease(call));
    }

    private static StoredDraft Draft(LockedCall call)
    {
        var session = call.RequireSession();
        return call.State.Drafts.TryGetValue(call.Path["emailDraftId"], out var draft) && draft.OrganizationId == session.ActiveOrganizationId && draft.OwnerUserId == session.User.UserId
            ? draft : throw new LockedError(404, "resource_not_found", "No such draft.");
    }

    private static string ETag(StoredDraft draft) => StandInState.Tag("drf", draft.EmailDraftId, draft.Revision);

    /// <summary>A later inbound message in the thread being replied to, which the sender should review.</summary>
    private static StoredCommunication? Later(StandInState state, StoredDraft draft) =>
        draft.SourceCommunicationId is { } source && state.Communications.TryGetValue(source, out var original)
            ? state.Newest(x => x.ChannelThreadId == original.ChannelThreadId && x.Direction == "inbound" && x.Sequence > original.Sequence && x.OccurredAt > draft.CreatedAt).FirstOrDefault()
            : null;

    private static object Collision(StandInState state, StoredDraft draft) =>
        Later(state, draft) is { } later ? new { state = "review_required", laterCommunicationId = later.CommunicationId } : new { state = "none" };

    private static object Intent(StoredDraft draft) => draft.SourceCommunicationId is null
        ? new { kind = draft.IntentKind }
        : new { kind = draft.IntentKind, sourceCommunicationId = draft.SourceCommunicationId };

    private static object SendingIdentity(StandInState state, StoredDraft draft)
    {
        var mailbox = state.Accounts[draft.CommunicationAccountId];
        return new { sendingIdentityId = draft.SendingIdentityId, address = mailbox.Address, displayName = mailbox.DisplayName };
    }

    private static object Recipient(DraftRecipient x) => x.Kind == "contact_endpoint"
        ? new { kind = x.Kind, role = x.Role, contactId = x.ContactId, contactEndpointId = x.ContactEndpointId }
        : new { kind = x.Kind, role = x.Role, address = x.Address, displayName = x.DisplayName };

    private static object? Provenance((string Id, string Revision)? value) => value is { } x ? new { resourceId = x.Id, revision = x.Revision } : null;

    private static object View(StandInState state, StoredDraft draft) => new
    {
        emailDraftId = draft.EmailDraftId, communicationAccountId = draft.CommunicationAccountId, ownerUserId = draft.OwnerUserId,
        revision = Views.Text(draft.Revision), intent = Intent(draft), sendingIdentityStatus = "active", collision = Collision(state, draft),
        value = new
        {
            sendingIdentity = SendingIdentity(state, draft),
            recipients = draft.Recipients.Select(Recipient).ToArray(),
            subject = draft.Subject,
            body = new { format = BodyFormat, html = draft.Html, plainText = draft.PlainText },
            attachmentIds = draft.AttachmentIds,
            templateProvenance = Provenance(draft.Template),
            signatureProvenance = Provenance(draft.Signature),
        },
        createdAt = draft.CreatedAt, updatedAt = draft.UpdatedAt,
    };

    private static LockedReply DraftReply(LockedCall call, int status, StoredDraft draft) =>
        new(status, new { draft = View(call.State, draft) }, call.Session, ETag(draft));

    private static LockedReply Create(LockedCall call)
    {
        RequireCompose(call);
        var body = call.RequireBody("intent", "sendingIdentityId");
        var mailbox = Identity(call, LockedCall.Text(body, "sendingIdentityId"), 422);
        var intent = body.GetProperty("intent");
        var kind = LockedCall.Text(intent, "kind");
        var sourceId = intent.TryGetProperty("sourceCommunicationId", out var value) ? value.GetString() : null;
        if (kind == "new" ? sourceId is not null : kind is not ("reply" or "reply_all" or "forward") || sourceId is null)
            throw new LockedError(422, "validation_failed", "The intent is not valid.");
        var session = call.RequireSession();
        var draft = new StoredDraft
        {
            EmailDraftId = StandInState.NewId("drf_"), OrganizationId = session.ActiveOrganizationId!, OwnerUserId = session.User.UserId,
            CommunicationAccountId = mailbox.CommunicationAccountId, SendingIdentityId = IdentityId(mailbox),
            IntentKind = kind, SourceCommunicationId = sourceId, CreatedAt = call.State.Now, UpdatedAt = call.State.Now,
        };
        if (sourceId is not null)
        {
            // A reply goes to the original's sender (and, for reply_all, its other recipients) under "Re:".
            if (!call.State.Communications.TryGetValue(sourceId, out var source) || source.OrganizationId != draft.OrganizationId || source.Channel != "email")
                throw new LockedError(422, "validation_failed", "The source is not an email of this organization.");
            var subject = StandInState.ThreadSubject(source.Subject);
            draft.Subject = (kind == "forward" ? "Fwd: " : "Re: ") + subject;
            if (kind != "forward")
            {
                draft.Recipients.Add(new DraftRecipient("email_address", "to", source.Counterpart, source.CounterpartName, null, null));
                if (kind == "reply_all")
                    foreach (var cc in source.Cc.Where(x => x != mailbox.Address))
                        draft.Recipients.Add(new DraftRecipient("email_address", "cc", cc, null, null, null));
            }
        }
        call.State.Drafts[draft.EmailDraftId] = draft;
        return DraftReply(call, 201, draft);
    }

    private static LockedReply Update(LockedCall call)
    {
        RequireCompose(call, send: true);
        var draft = Draft(call);
        call.RequireIfMatch(ETag(draft));
        var body = call.RequireBody("sendingIdentityId", "subject", "body", "recipients", "attachmentIds", "templateSelection", "signatureSelection");
        var mailbox = Identity(call, LockedCall.Text(body, "sendingIdentityId"), 422);
        var content = body.GetProperty("body");
        if (content.GetProperty("format").GetString() != BodyFormat) throw new LockedError(422, "validation_failed", "The body format is not known.");
        var recipients = body.GetProperty("recipients").EnumerateArray().Select(x => new DraftRecipient(
            x.GetProperty("kind").GetString() ?? "", x.GetProperty("role").GetString() ?? "",
            LockedCall.Optional(x, "address"), LockedCall.Optional(x, "displayName"), LockedCall.Optional(x, "contactId"), LockedCall.Optional(x, "contactEndpointId"))).ToList();
        if (recipients.Any(x => x.Role is not ("to" or "cc" or "bcc") || x.Kind is not ("email_address" or "contact_endpoint") ||
                x.Kind == "email_address" && (x.Address is null || !x.Address.Contains('@'))))
            throw new LockedError(422, "validation_failed", "A recipient is not valid.");
        var attachments = body.GetProperty("attachmentIds").EnumerateArray().Select(x => x.GetString() ?? "").ToList();
        if (attachments.Any(x => !call.State.Attachments.TryGetValue(x, out var a) || a.OrganizationId != draft.OrganizationId))
            throw new LockedError(422, "validation_failed", "An attachment is not known.");
        draft.CommunicationAccountId = mailbox.CommunicationAccountId;
        draft.SendingIdentityId = IdentityId(mailbox);
        draft.Subject = body.GetProperty("subject").GetString() ?? "";
        draft.Html = content.GetProperty("html").GetString() ?? "";
        draft.PlainText = content.GetProperty("plainText").GetString() ?? "";
        draft.Recipients = recipients;
        draft.AttachmentIds = attachments;
        draft.Template = Selection(call, body, "templateSelection", "templateId");
        draft.Signature = Selection(call, body, "signatureSelection", "signatureId");
        draft.Revision++;
        draft.UpdatedAt = call.State.Now;
        return DraftReply(call, 200, draft);
    }

    private static (string, string)? Selection(LockedCall call, JsonElement body, string name, string idName)
    {
        var value = body.GetProperty(name);
        if (value.ValueKind == JsonValueKind.Null) return null;
        var id = value.GetProperty(idName).GetString() ?? "";
        var known = idName == "templateId" ? call.State.Templates.ContainsKey(id) : call.State.Signatures.ContainsKey(id);
        return known ? (id, value.GetProperty("revision").GetString() ?? "") : throw new LockedError(422, "validation_failed", $"No such {idName}.");
    }

    private static LockedReply List(LockedCall call)
    {
        RequireCompose(call);
        var session = call.RequireSession();
        call.Query.TryGetValue("communicationAccountId", out var account);
        var all = call.State.Drafts.Values
            .Where(x => x.OrganizationId == session.ActiveOrganizationId && x.OwnerUserId == session.User.UserId && (account is null || x.CommunicationAccountId == account))
            .OrderByDescending(x => x.UpdatedAt).ToArray();
        var page = Pages.Cut(call, all, call.State.CommunicationsRevision);
        var items = page.Items;
        return new LockedReply(200, new
        {
            drafts = items.Select(x => new
            {
                emailDraftId = x.EmailDraftId, communicationAccountId = x.CommunicationAccountId, ownerUserId = x.OwnerUserId,
                revision = Views.Text(x.Revision), intent = Intent(x), sendingIdentity = SendingIdentity(call.State, x),
                sendingIdentityStatus = "active", collision = Collision(call.State, x), subject = x.Subject,
                recipientCount = x.Recipients.Count, attachmentCount = x.AttachmentIds.Count, createdAt = x.CreatedAt, updatedAt = x.UpdatedAt,
            }).ToArray(),
        }, session, Meta: Views.Lease(call, page.MetaBlock));
    }

    private static LockedReply Delete(LockedCall call)
    {
        RequireCompose(call);
        var draft = Draft(call);
        call.RequireIfMatch(ETag(draft));
        call.State.Drafts.Remove(draft.EmailDraftId);
        var now = call.State.Now;
        return new LockedReply(200, new
        {
            tombstone = new { resourceType = "email_draft", resourceId = draft.EmailDraftId, deletedRevision = Views.Text(draft.Revision), deletedAt = now, expiresAt = now.AddHours(24) },
        }, call.Session);
    }

    private static LockedReply Send(LockedCall call)
    {
        RequireCompose(call, send: true);
        var draft = Draft(call);
        call.RequireIfMatch(ETag(draft));
        var body = call.Body is { ValueKind: JsonValueKind.Object } value ? value : throw new LockedError(400, "invalid_request", "A JSON object is required.");
        var resolution = LockedCall.Optional(body, "collisionResolution");
        var later = Later(call.State, draft);
        if (later is not null && (resolution != "send_anyway" || LockedCall.Optional(body, "reviewedLaterCommunicationId") != later.CommunicationId))
            throw new LockedError(409, "state_conflict", "A later message must be reviewed first.");
        var to = draft.Recipients.Where(x => x.Role == "to" && x.Kind == "email_address").Select(x => x.Address!).ToArray();
        if (to.Length == 0) throw new LockedError(422, "validation_failed", "The draft has no recipient address.");
        string? threadId = null;
        if (draft.SourceCommunicationId is { } sourceId && call.State.Communications.TryGetValue(sourceId, out var source) &&
            draft.IntentKind != "forward" && source.CommunicationAccountId == draft.CommunicationAccountId)
            threadId = source.ChannelThreadId;
        var session = call.RequireSession();
        var sent = call.State.StoreCommunication(new NewCommunication
        {
            OrganizationId = draft.OrganizationId, Kind = "email", Direction = "outbound",
            CommunicationAccountId = draft.CommunicationAccountId, ChannelThreadId = threadId,
            Counterpart = to[0], CounterpartName = draft.Recipients.First(x => x.Address == to[0]).DisplayName,
            Cc = draft.Recipients.Where(x => x.Role == "cc" && x.Address is not null).Select(x => x.Address!).Concat(to.Skip(1)).ToArray(),
            Subject = draft.Subject, Text = draft.PlainText, Html = draft.Html, AuthorUserId = session.User.UserId,
            Delivery = "accepted", AttachmentIds = draft.AttachmentIds.ToArray(),
        });
        call.State.Drafts.Remove(draft.EmailDraftId);
        return new LockedReply(202, new
        {
            acceptedAt = sent.OccurredAt,
            communication = new
            {
                communicationId = sent.CommunicationId, channelThreadId = sent.ChannelThreadId, communicationAccountId = sent.CommunicationAccountId,
                contactConversationId = sent.ContactConversationId, channel = sent.Channel, revision = Views.Text(sent.Revision),
                sourceDraft = new { emailDraftId = draft.EmailDraftId, revision = Views.Text(draft.Revision) },
                delivery = new { state = sent.Delivery },
            },
            replayed = false,
        }, session);
    }
}
