// Stand-in: the stored communications of the stand-in Bottle server: communication accounts
// (mailboxes and numbers), contact conversations, channel threads, communications (email, SMS,
// calls with recording and transcript, internal notes) and attachment bytes, and the one
// stand-in-only endpoint POST /stand-in/inbound through which outside mail, SMS and calls arrive.
using System.Security.Cryptography;
using System.Text.Json;

namespace BottleServer;

/// <summary>A communication account of an organization: a mailbox ("mailbox") or a number ("number").</summary>
internal sealed class StoredAccount
{
    public required string CommunicationAccountId { get; init; }
    public required string OrganizationId { get; init; }
    /// <summary>"mailbox" or "number".</summary>
    public required string Type { get; init; }
    /// <summary>The mailbox address or the E.164 number.</summary>
    public required string Address { get; init; }
    public required string DisplayName { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public string Channel => Type == "mailbox" ? "email" : "sms";
}

/// <summary>One conversation with one outside party (a sender address or number) in an organization.</summary>
internal sealed class StoredConversation
{
    public required string ContactConversationId { get; init; }
    public required string OrganizationId { get; init; }
    /// <summary>The party's normalized address: an email address in lower case, or an E.164 number.</summary>
    public required string Counterpart { get; init; }
    public string? CounterpartName { get; set; }
    /// <summary>A contact the conversation is associated with, when one is.</summary>
    public string? ContactId { get; set; }
    /// <summary>"active", "archived" or "spam", per scope key ("all" or an account id).</summary>
    public Dictionary<string, string> Dispositions { get; } = new(StringComparer.Ordinal);
    public ulong Revision { get; set; } = 1;
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>A channel thread: the email thread, SMS thread or call line between one account and one party.</summary>
internal sealed class StoredThread
{
    public required string ChannelThreadId { get; init; }
    public required string OrganizationId { get; init; }
    public required string ContactConversationId { get; init; }
    public required string CommunicationAccountId { get; init; }
    /// <summary>"email", "sms", "voice" or "internal".</summary>
    public required string Channel { get; init; }
    public required string Counterpart { get; init; }
    /// <summary>The email subject without reply prefixes; null for other channels.</summary>
    public string? Subject { get; init; }
    /// <summary>The email folder role the thread is filed in ("inbox", "sent", "archive", "spam").</summary>
    public string Folder { get; set; } = "inbox";
    public bool Pinned { get; set; }
    /// <summary>The newest communication the organization has read, or null.</summary>
    public string? ReadThroughCommunicationId { get; set; }
    public bool Unread { get; set; }
    /// <summary>"open", "needs_reply" or "complete".</summary>
    public string Workflow { get; set; } = "open";
    public string? AssigneeUserId { get; set; }
    public ulong Revision { get; set; } = 1;
    public ulong ReadRevision { get; set; } = 1;
    public ulong WorkflowRevision { get; set; } = 1;
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>A recording's bytes.</summary>
internal sealed record StoredRecording(string RecordingId, string ContentType, byte[] Bytes, int DurationSeconds);

/// <summary>An attachment's bytes and name.</summary>
internal sealed class StoredAttachment
{
    public required string AttachmentId { get; init; }
    public required string OrganizationId { get; init; }
    public required string FileName { get; init; }
    public required string ContentType { get; init; }
    public required byte[] Bytes { get; init; }
    public string? CommunicationId { get; set; }
    public DateTimeOffset CreatedAt { get; init; }
    public string Sha256 => Convert.ToHexString(SHA256.HashData(Bytes)).ToLowerInvariant();
}

/// <summary>One stored communication: an email, an SMS, a call or an internal note.</summary>
public sealed class StoredCommunication
{
    public required string CommunicationId { get; init; }
    public required string OrganizationId { get; init; }
    public required string ContactConversationId { get; init; }
    public required string ChannelThreadId { get; init; }
    public required string CommunicationAccountId { get; init; }
    /// <summary>"email", "sms", "voice" or "internal".</summary>
    public required string Channel { get; init; }
    /// <summary>"email", "sms", "call", "voicemail" or "internal_note".</summary>
    public required string Kind { get; init; }
    /// <summary>"inbound", "outbound" or "internal".</summary>
    public required string Direction { get; init; }
    /// <summary>The outside party's address (sender of inbound, first recipient of outbound).</summary>
    public required string Counterpart { get; init; }
    public string? CounterpartName { get; init; }
    public required string From { get; init; }
    public string? FromName { get; init; }
    public IReadOnlyList<string> To { get; init; } = [];
    public IReadOnlyList<string> Cc { get; init; } = [];
    public string? Subject { get; init; }
    public string Text { get; init; } = "";
    public string? Html { get; init; }
    public DateTimeOffset OccurredAt { get; init; }
    /// <summary>The staff user who wrote an outbound message or a note.</summary>
    public string? AuthorUserId { get; init; }
    /// <summary>"received" for inbound; for outbound the delivery state ("accepted", "queued", "delivered", ...).</summary>
    public string Delivery { get; set; } = "received";
    internal StoredRecording? Recording { get; init; }
    public string? Transcript { get; init; }
    public IReadOnlyList<string> AttachmentIds { get; init; } = [];
    /// <summary>A stable position in the organization's history (increasing).</summary>
    public long Sequence { get; init; }
    public ulong Revision { get; set; } = 1;
    /// <summary>Set once the organization has read an inbound message.</summary>
    public (string UserId, string DisplayName, DateTimeOffset At)? ReadBy { get; set; }
}

/// <summary>What a sender gives to store a communication; the store finds or makes the conversation and thread.</summary>
internal sealed record NewCommunication
{
    public required string OrganizationId { get; init; }
    /// <summary>"email", "sms", "call", "voicemail" or "internal_note".</summary>
    public required string Kind { get; init; }
    /// <summary>"inbound", "outbound" or "internal".</summary>
    public required string Direction { get; init; }
    /// <summary>The organization's own address (mailbox or number); or give the account.</summary>
    public string? AccountAddress { get; init; }
    public string? CommunicationAccountId { get; init; }
    /// <summary>The outside party; may be omitted when ChannelThreadId is given.</summary>
    public string? Counterpart { get; init; }
    public string? CounterpartName { get; init; }
    /// <summary>An existing thread to add to (a reply, an SMS send, an internal note).</summary>
    public string? ChannelThreadId { get; init; }
    public IReadOnlyList<string> Cc { get; init; } = [];
    public string? Subject { get; init; }
    public string Text { get; init; } = "";
    public string? Html { get; init; }
    public string? AuthorUserId { get; init; }
    public string? Delivery { get; init; }
    public StoredRecording? Recording { get; init; }
    public string? Transcript { get; init; }
    public IReadOnlyList<string> AttachmentIds { get; init; } = [];
    public DateTimeOffset? OccurredAt { get; init; }
}

public sealed partial class StandInState
{
    internal Dictionary<string, StoredAccount> Accounts { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, StoredConversation> Conversations { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, StoredThread> Threads { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, StoredCommunication> Communications { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, StoredAttachment> Attachments { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, StoredRecording> Recordings { get; } = new(StringComparer.Ordinal);
    private long _sequence;
    /// <summary>Counts every change to the communications store; pages name it as their snapshot.</summary>
    internal ulong CommunicationsRevision { get; private set; } = 1;
    private bool _accountsSeeded;

    /// <summary>
    /// Raised for every stored communication, inbound or sent, while the state's gate is held
    /// (handlers may read and change the state; they must not block).
    /// </summary>
    public event Action<StoredCommunication>? CommunicationStored;

    /// <summary>The organization's communication accounts, the configured ones first.</summary>
    internal IReadOnlyList<StoredAccount> AccountsOf(string organizationId)
    {
        SeedAccounts();
        return Accounts.Values.Where(x => x.OrganizationId == organizationId)
            .OrderBy(x => x.CommunicationAccountId, StringComparer.Ordinal).ToArray();
    }

    internal StoredAccount? Account(string organizationId, string communicationAccountId)
    {
        SeedAccounts();
        return Accounts.TryGetValue(communicationAccountId, out var account) && account.OrganizationId == organizationId ? account : null;
    }

    /// <summary>The account with that address, made on first use.</summary>
    internal StoredAccount AccountFor(string organizationId, string type, string address)
    {
        SeedAccounts();
        var normalized = NormalizeAddress(address);
        var found = Accounts.Values.FirstOrDefault(x => x.OrganizationId == organizationId && x.Type == type && x.Address == normalized);
        if (found is not null) return found;
        var account = new StoredAccount
        {
            CommunicationAccountId = StandInState.NewId(type == "mailbox" ? "mbx_" : "num_"),
            OrganizationId = organizationId, Type = type, Address = normalized, DisplayName = normalized, CreatedAt = Now,
        };
        Accounts[account.CommunicationAccountId] = account;
        return account;
    }

    private void SeedAccounts()
    {
        if (_accountsSeeded) return;
        _accountsSeeded = true;
        foreach (var item in Options.CommunicationAccounts)
            Accounts[item.CommunicationAccountId] = new StoredAccount
            {
                CommunicationAccountId = item.CommunicationAccountId, OrganizationId = item.OrganizationId,
                Type = item.Type, Address = NormalizeAddress(item.Address), DisplayName = item.DisplayName ?? item.Address, CreatedAt = Now,
            };
    }

    /// <summary>Email addresses in lower case; phone numbers as '+' and digits.</summary>
    internal static string NormalizeAddress(string address)
    {
        var trimmed = address.Trim();
        if (trimmed.Contains('@')) return trimmed.ToLowerInvariant();
        var digits = new string(trimmed.Where(char.IsAsciiDigit).ToArray());
        return trimmed.StartsWith('+') ? "+" + digits : digits.Length is 5 or 6 ? digits : "+" + digits;
    }

    /// <summary>A subject without its Re:/Fwd: prefixes, to thread replies with their original.</summary>
    internal static string ThreadSubject(string? subject)
    {
        var text = (subject ?? "").Trim();
        while (true)
        {
            var next = text;
            foreach (var prefix in new[] { "re:", "fw:", "fwd:" })
                if (next.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) next = next[prefix.Length..].TrimStart();
            if (next == text) return text;
            text = next;
        }
    }

    internal StoredConversation ConversationFor(string organizationId, string counterpart, string? name)
    {
        var conversation = Conversations.Values.FirstOrDefault(x => x.OrganizationId == organizationId && x.Counterpart == counterpart);
        if (conversation is null)
        {
            conversation = new StoredConversation
            {
                ContactConversationId = NewId("cnv_"), OrganizationId = organizationId, Counterpart = counterpart,
                CounterpartName = name, UpdatedAt = Now,
            };
            Conversations[conversation.ContactConversationId] = conversation;
        }
        else if (name is not null) conversation.CounterpartName ??= name;
        return conversation;
    }

    /// <summary>Stores a communication, files it in its conversation and thread, and raises CommunicationStored.</summary>
    internal StoredCommunication StoreCommunication(NewCommunication input)
    {
        var channel = input.Kind switch
        {
            "email" => "email", "sms" => "sms", "call" or "voicemail" => "voice", "internal_note" => "internal",
            _ => throw new ArgumentException("Unknown communication kind " + input.Kind),
        };
        StoredThread? thread = null;
        if (input.ChannelThreadId is not null && (!Threads.TryGetValue(input.ChannelThreadId, out thread) || thread.OrganizationId != input.OrganizationId))
            throw new ArgumentException("Unknown channel thread.");
        var account = thread is not null ? Accounts[thread.CommunicationAccountId]
            : input.CommunicationAccountId is not null ? Account(input.OrganizationId, input.CommunicationAccountId) ?? throw new ArgumentException("Unknown account.")
            : AccountFor(input.OrganizationId, channel == "email" ? "mailbox" : "number", input.AccountAddress ?? throw new ArgumentException("An account is required."));
        var counterpart = input.Counterpart is not null ? NormalizeAddress(input.Counterpart)
            : thread?.Counterpart ?? throw new ArgumentException("A counterpart is required.");
        var conversation = thread is not null ? Conversations[thread.ContactConversationId] : ConversationFor(input.OrganizationId, counterpart, input.CounterpartName);
        var subject = channel == "email" ? ThreadSubject(input.Subject) : null;
        if (thread is null)
        {
            var threadChannel = channel == "internal" ? "internal" : channel;
            thread = Threads.Values.FirstOrDefault(x => x.ContactConversationId == conversation.ContactConversationId &&
                x.CommunicationAccountId == account.CommunicationAccountId && x.Channel == threadChannel &&
                (channel != "email" || string.Equals(x.Subject, subject, StringComparison.OrdinalIgnoreCase)));
            if (thread is null)
            {
                thread = new StoredThread
                {
                    ChannelThreadId = NewId(channel switch { "email" => "eth_", "sms" => "sth_", "voice" => "vth_", _ => "ith_" }),
                    OrganizationId = input.OrganizationId, ContactConversationId = conversation.ContactConversationId,
                    CommunicationAccountId = account.CommunicationAccountId, Channel = threadChannel, Counterpart = counterpart,
                    Subject = subject, Folder = input.Direction == "outbound" ? "sent" : "inbox", CreatedAt = input.OccurredAt ?? Now,
                };
                Threads[thread.ChannelThreadId] = thread;
            }
        }
        var when = input.OccurredAt ?? Now;
        var inbound = input.Direction == "inbound";
        var communication = new StoredCommunication
        {
            CommunicationId = NewId("com_"), OrganizationId = input.OrganizationId,
            ContactConversationId = conversation.ContactConversationId, ChannelThreadId = thread.ChannelThreadId,
            CommunicationAccountId = account.CommunicationAccountId, Channel = channel, Kind = input.Kind,
            Direction = input.Direction, Counterpart = counterpart, CounterpartName = input.CounterpartName ?? conversation.CounterpartName,
            From = inbound ? counterpart : account.Address, FromName = inbound ? input.CounterpartName : account.DisplayName,
            To = inbound ? [account.Address] : [counterpart], Cc = input.Cc.Select(NormalizeAddress).ToArray(),
            Subject = channel == "email" ? input.Subject ?? "" : null, Text = input.Text, Html = input.Html,
            OccurredAt = when, AuthorUserId = input.AuthorUserId,
            Delivery = input.Delivery ?? (inbound ? "received" : "accepted"),
            Recording = input.Recording, Transcript = input.Transcript, AttachmentIds = input.AttachmentIds,
            Sequence = ++_sequence,
        };
        Communications[communication.CommunicationId] = communication;
        if (input.Recording is not null) Recordings[input.Recording.RecordingId] = input.Recording;
        foreach (var id in input.AttachmentIds) Attachments[id].CommunicationId = communication.CommunicationId;
        if (inbound)
        {
            thread.Unread = true;
            if (thread.Workflow == "complete") { thread.Workflow = "open"; thread.WorkflowRevision++; }
            thread.ReadRevision++;
            if (thread.Folder == "archive") thread.Folder = "inbox";
            // New inbound activity brings an archived conversation back; spam stays spam.
            foreach (var key in conversation.Dispositions.Where(x => x.Value == "archived").Select(x => x.Key).ToArray())
                conversation.Dispositions[key] = "active";
        }
        thread.UpdatedAt = when;
        Touch(thread);
        conversation.UpdatedAt = when;
        CommunicationStored?.Invoke(communication);
        return communication;
    }

    /// <summary>A thread changed: it, its conversation and the store get a new revision.</summary>
    internal void Touch(StoredThread thread)
    {
        thread.Revision++;
        Conversations[thread.ContactConversationId].Revision++;
        CommunicationsRevision++;
    }

    /// <summary>A conversation changed without a thread changing (e.g. its disposition).</summary>
    internal void Touch(StoredConversation conversation)
    {
        conversation.Revision++;
        CommunicationsRevision++;
    }

    internal StoredAttachment StoreAttachment(string organizationId, string fileName, string contentType, byte[] bytes)
    {
        var attachment = new StoredAttachment
        {
            AttachmentId = NewId("att_"), OrganizationId = organizationId, FileName = fileName,
            ContentType = contentType, Bytes = bytes, CreatedAt = Now,
        };
        Attachments[attachment.AttachmentId] = attachment;
        return attachment;
    }

    /// <summary>The communications of a thread or conversation, newest first.</summary>
    internal IEnumerable<StoredCommunication> Newest(Func<StoredCommunication, bool> filter) =>
        Communications.Values.Where(filter).OrderByDescending(x => x.Sequence);
}

/// <summary>Registers the communications operations and maps the routes the client calls directly.</summary>
internal static class CommunicationsArea
{
    public static void Register(WebApplication app, StandInState state, Dictionary<string, LockedHandler> handlers)
    {
        Activity.Register(handlers);
        Triage.Register(handlers);
        Email.Register(handlers);
        Content.Register(handlers);
        Search.Register(handlers);
        Compose.Register(handlers);
        Catalog.Register(handlers);
        Content.MapAttachments(app, state);
        Uploads.Map(app, state);
    }
}

/// <summary>The stand-in-only inbound endpoint: mail, SMS and calls from outside.</summary>
internal static class Inbound
{
    /// <summary>
    /// POST /stand-in/inbound with JSON { kind: email|sms|call|voicemail, from, fromName?, to,
    /// organizationId?, subject?, text?, html?, cc?: [..], attachments?: [{ fileName, contentType,
    /// contentBase64 }], recording?: { contentType, contentBase64, durationSeconds }, transcript? }.
    /// Answers 201 with the stored ids.
    /// </summary>
    public static void Map(WebApplication app, StandInState state) =>
        app.MapPost("/stand-in/inbound", async (HttpContext http) =>
        {
            JsonElement body;
            try { body = (await JsonDocument.ParseAsync(http.Request.Body)).RootElement.Clone(); }
            catch (JsonException) { return Results.BadRequest(new { error = "The body is not JSON." }); }
            try
            {
                lock (state.Gate)
                {
                    var organizationId = LockedCall.Optional(body, "organizationId") ?? state.Options.Organizations[0].OrganizationId;
                    if (state.Options.Organizations.All(x => x.OrganizationId != organizationId))
                        return Results.BadRequest(new { error = "Unknown organization." });
                    var kind = LockedCall.Text(body, "kind");
                    if (kind is not ("email" or "sms" or "call" or "voicemail")) return Results.BadRequest(new { error = "kind is email, sms, call or voicemail." });
                    var attachments = new List<string>();
                    if (body.TryGetProperty("attachments", out var items) && items.ValueKind == JsonValueKind.Array)
                        foreach (var item in items.EnumerateArray())
                            attachments.Add(state.StoreAttachment(organizationId, LockedCall.Text(item, "fileName"),
                                LockedCall.Optional(item, "contentType") ?? "application/octet-stream",
                                Convert.FromBase64String(LockedCall.Text(item, "contentBase64"))).AttachmentId);
                    StoredRecording? recording = null;
                    if (body.TryGetProperty("recording", out var rec) && rec.ValueKind == JsonValueKind.Object)
                        recording = new StoredRecording(StandInState.NewId("rec_"), LockedCall.Optional(rec, "contentType") ?? "audio/mpeg",
                            Convert.FromBase64String(LockedCall.Text(rec, "contentBase64")),
                            rec.TryGetProperty("durationSeconds", out var d) ? d.GetInt32() : 0);
                    var stored = state.StoreCommunication(new NewCommunication
                    {
                        OrganizationId = organizationId, Kind = kind, Direction = "inbound",
                        Counterpart = LockedCall.Text(body, "from"), CounterpartName = LockedCall.Optional(body, "fromName"),
                        AccountAddress = LockedCall.Text(body, "to"),
                        Cc = body.TryGetProperty("cc", out var cc) && cc.ValueKind == JsonValueKind.Array ? cc.EnumerateArray().Select(x => x.GetString()!).ToArray() : [],
                        Subject = LockedCall.Optional(body, "subject"), Text = LockedCall.Optional(body, "text") ?? "", Html = LockedCall.Optional(body, "html"),
                        Recording = recording, Transcript = LockedCall.Optional(body, "transcript"), AttachmentIds = attachments,
                    });
                    return Results.Json(new
                    {
                        communicationId = stored.CommunicationId,
                        contactConversationId = stored.ContactConversationId,
                        channelThreadId = stored.ChannelThreadId,
                        communicationAccountId = stored.CommunicationAccountId,
                    }, statusCode: 201);
                }
            }
            catch (Exception error) when (error is LockedError or ArgumentException or FormatException or KeyNotFoundException or InvalidOperationException)
            {
                return Results.BadRequest(new { error = error.Message });
            }
        });
}
