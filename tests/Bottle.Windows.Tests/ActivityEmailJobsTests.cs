/*
 * Runs the client's activity, email, content, attachment, search and compose services end to end
 * against the BottleServer fixture that xUnit shares across every test in this class. Each test
 * signs in to its own workspace with SignInAsync and disposes it at the end. It seeds traffic
 * through that workspace, with EmailAsync for mail and InboundAsync for SMS and calls, then drives
 * the services and asserts on what they return. Writes are chained: each one passes the ETag from
 * the read or write before it, and the disposition test shows an outdated ETag refused with 412.
 * Each test also uses its own sender name, so its items can be picked out of the shared
 * organization.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Api;
using static Bottle.Windows.Tests.StandIn;
using static Bottle.Windows.Tests.Workspace;

namespace Bottle.Windows.Tests;

/// <summary>The activity timeline, conversation triage, email, content, attachments, search and compose.</summary>
public sealed class ActivityEmailJobsTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// All service calls in this class run without cancellation; the short name keeps their long
    /// argument lists readable.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Assert.IsType demands the exact Confirmed case, so any other outcome fails the test here
    /// instead of surfacing later as a null or missing value.
    /// </summary>
    private static T Confirmed<T>(LockedMutationOutcome<T> outcome) => Assert.IsType<LockedMutationOutcome<T>.Confirmed>(outcome).Value;

    /// <summary>
    /// Same unwrapping for disclosures: the test fails unless the outcome is exactly
    /// LockedDisclosureOutcome.Confirmed, and only then is the disclosure returned.
    /// </summary>
    private static LockedCommunicationDisclosure Confirmed(LockedDisclosureOutcome outcome) =>
        Assert.IsType<LockedDisclosureOutcome.Confirmed>(outcome).Disclosure;

    /// <summary>
    /// Drains a content stream to its end into memory, so downloaded bytes can be compared whole
    /// with Assert.Equal against the bytes that were sent.
    /// </summary>
    private static async Task<byte[]> ReadAllAsync(Stream stream)
    {
        using var copy = new MemoryStream();
        await stream.CopyToAsync(copy);
        return copy.ToArray();
    }

    [Fact]
    public async Task TwoMessagesFromOneSenderLandInOneConversationNewestFirst()
    {
        using var w = await SignInAsync(standIn.OneOrganization);
        var from = Sender("ada");
        var first = await w.EmailAsync(from, "Invoice", "Where is my invoice?");
        var second = await w.EmailAsync(from, "Re: Invoice", "Still waiting.");
        // Two emails from one sender must share one contact conversation, even though the second
        // subject differs ("Re: Invoice").
        Assert.Equal(first.ContactConversationId, second.ContactConversationId);

        var conversation = await w.ConversationAsync(first.ContactConversationId);
        // While neither message has been read, the conversation shows as unread and takes the
        // sender's address as its display name.
        Assert.Equal(("unread", from), (conversation.UnreadIndicator, conversation.DisplayName));
        // The account list is filtered to the address the emails were sent to, so the
        // account-scoped activity list below is the mailbox that received them.
        var mailbox = (await w.EmailRead.ListAccountsAsync(w.Context, null, 50, None)).Accounts.Single(x => x.Address == Mailbox);
        var scoped = await w.Activity.ListAccountAsync(w.Context, mailbox.CommunicationAccountId, null, None);
        Assert.Contains(scoped.Items, x => x.ContactConversationId == first.ContactConversationId);

        var history = await w.Activity.VisitActivityAsync(w.Context, conversation, null, null, None);
        // History is newest first: the reply comes before the original.
        Assert.Equal([second.CommunicationId, first.CommunicationId], history.Items.Select(x => x.CommunicationId));
        var visit = await w.Activity.BeginVisitAsync(w.Context, conversation, Key("windows_visit_"), None);
        // Both messages are unread, so the visit's first unread message is the older one, not the
        // newest.
        Assert.Equal(first.CommunicationId, visit.FirstUnreadCommunicationId);
        var opened = await w.Activity.OpenVisitAsync(w.Context, conversation, visit, Key("windows_open_"), None);
        // Both ids are reported as seen through the opened visit; after that the conversation's
        // indicator must read "read".
        var observed = await w.Activity.ObserveReadAsync(w.Context, opened.Value, [first.CommunicationId, second.CommunicationId], Key("windows_read_"), None);
        Assert.Equal("read", observed.Value.UnreadIndicator);
        // The ETag returned by the observation must equal a fresh read's ETag, so the observe
        // response already reflects the stored state.
        Assert.Equal(observed.ETag, (await w.Activity.ReadAsync(w.Context, first.ContactConversationId, None)).ETag);

        // The cached window is read from the post-observation conversation and must list the same
        // messages in the same newest-first order as the history.
        var window = await new LockedConversationCacheService(w.Executor).ReadCurrentWindowAsync(w.Context, observed.Value, null, None);
        Assert.Equal(history.Items.Select(x => x.CommunicationId), window.Items.Select(x => x.CommunicationId));
        // Contents follow the window's order, so entry 0 holds the newest message's body.
        Assert.Equal("Still waiting.", window.Contents[0].GetProperty("content").GetProperty("plainText").GetString());
    }

    [Fact]
    public async Task AConversationIsPinnedReadWorkedArchivedAndExported()
    {
        using var w = await SignInAsync(standIn.OneOrganization);
        var mail = await w.EmailAsync(Sender("brook"), "Broken", "It broke again.");
        var conversation = await w.ConversationAsync(mail.ContactConversationId);

        // Reply offers the email route: the thread and its newest message to answer.
        using (var response = await w.Executor.ExecuteAsync("activity_conversation.response_options.read",
            new LockedOperationRequest(new Dictionary<string, string> { ["contactConversationId"] = mail.ContactConversationId }), w.Context, None))
        {
            // The raw operation returns JSON bytes, and the options sit under
            // data.responseOptions.
            var options = JsonDocument.Parse(response.Bytes!).RootElement.GetProperty("data").GetProperty("responseOptions");
            var email = options.GetProperty("email");
            // For a conversation made of one inbound email, the default reply route is email, and
            // it points at that email's thread and at the message itself as the one to answer.
            Assert.Equal(("activity_conversation_response_options.v1", "email", true, mail.ChannelThreadId, mail.CommunicationId), (response.Schema, options.GetProperty("defaultChannel").GetString(),
                email.GetProperty("available").GetBoolean(), email.GetProperty("channelThreadId").GetString(), email.GetProperty("sourceCommunicationId").GetString()));
        }

        await w.Activity.SetPinnedAsync(w.Context, conversation, true, None);
        // The pinned count is read back after each toggle: 1 after pinning, 0 after unpinning.
        Assert.Equal(1, (await w.ConversationAsync(mail.ContactConversationId)).PinnedThreadCount);
        await w.Activity.SetPinnedAsync(w.Context, conversation, false, None);
        Assert.Equal(0, (await w.ConversationAsync(mail.ContactConversationId)).PinnedThreadCount);

        var thread = await w.ChannelThreads.ReadAsync(w.Context, mail.ChannelThreadId, None);
        // Each thread change passes the ETag returned by the change before it; the thread read
        // above only supplies the first one.
        thread = Confirmed(await w.ChannelThreads.PutReadStateAsync(w.Context, mail.ChannelThreadId, LockedThreadReadState.Read, thread.ETag, None));
        thread = Confirmed(await w.ChannelThreads.PutWorkflowAsync(w.Context, mail.ChannelThreadId, LockedThreadWorkflowState.NeedsReply, thread.ETag, None));
        var waiting = await w.ConversationAsync(mail.ContactConversationId);
        // Marking the thread read and needs-reply must show in the conversation's rollup:
        // indicator "read" and one needs-reply thread.
        Assert.Equal(("read", 1), (waiting.UnreadIndicator, waiting.NeedsReplyThreadCount));
        thread = Confirmed(await w.ChannelThreads.PutWorkflowAsync(w.Context, mail.ChannelThreadId, LockedThreadWorkflowState.Complete, thread.ETag, None));
        // The workflow goes Complete and then back to Open, so a finished thread can be reopened.
        thread = Confirmed(await w.ChannelThreads.PutWorkflowAsync(w.Context, mail.ChannelThreadId, LockedThreadWorkflowState.Open, thread.ETag, None));
        Assert.Equal(LockedThreadWorkflowState.Open, thread.Thread.WorkflowState);

        var read = await w.Activity.ReadAsync(w.Context, mail.ContactConversationId, None);
        // Archives using the ETag from the read just before.
        await w.Activity.PutDispositionAsync(w.Context, read.Value, "archived", read.ETag, None);
        var archived = await w.Activity.ReadAsync(w.Context, mail.ContactConversationId, None);
        Assert.Equal("archived", archived.Value.Disposition);
        // read.ETag was current before the archive and is outdated now, so the same write with it
        // must be refused with 412 Precondition Failed.
        var stale = await Assert.ThrowsAsync<LockedOperationException>(() => w.Activity.PutDispositionAsync(w.Context, read.Value, "spam", read.ETag, None));
        Assert.Equal(HttpStatusCode.PreconditionFailed, stale.Status);
        // With the ETag from a fresh read, the move from archived to spam succeeds, and a further
        // read and write bring the conversation back to active.
        await w.Activity.PutDispositionAsync(w.Context, archived.Value, "spam", archived.ETag, None);
        var spam = await w.Activity.ReadAsync(w.Context, mail.ContactConversationId, None);
        await w.Activity.PutDispositionAsync(w.Context, spam.Value, "active", spam.ETag, None);
        var restored = await w.Activity.ReadAsync(w.Context, mail.ContactConversationId, None);
        Assert.Equal("active", restored.Value.Disposition);

        using var export = new MemoryStream();
        await w.Activity.ExportAsync(w.Context, restored.Value, export, None);
        using var document = JsonDocument.Parse(export.ToArray());
        // The export holds this conversation's activities; Assert.Single checks that exactly one
        // was written, the inbound email.
        var exported = Assert.Single(document.RootElement.GetProperty("activities").EnumerateArray());
        Assert.Equal("It broke again.", exported.GetProperty("content").GetProperty("plainText").GetString());
    }

    [Fact]
    public async Task EditingAConversationsSolePartyMakesAContactThatTheConversationThenShows()
    {
        using var w = await SignInAsync(standIn.OneOrganization);
        var mail = await w.EmailAsync(Sender("cleo"), "Quote", "Please send a quote.");
        // Assert.Single also checks that the conversation has exactly one editable party: the
        // sender.
        var party = Assert.Single((await w.ConversationAsync(mail.ContactConversationId)).EditableParties!);

        // As the directory pane saves its prefilled form, renamed by the user: the contact, then the party's handle.
        var created = await new LockedContactAdapter(w.Executor).CreateAsync(w.Context,
            new LockedContactMutation("", null, null, null) with { DisplayName = "Jonas Berg" }, Key("windows_contact_"), None);
        // The handle reuses the party's own kind and address. It must pass the ETag from the
        // contact creation, since it changes that contact.
        await new LockedContactCatalogMutationService(w.Executor).CreateEndpointAsync(w.Context, created.Contact.ContactId,
            new(party.Kind, party.Address, "main", true), created.ETag, Key("windows_contact_handle_"), None);
        var linked = await w.ConversationAsync(mail.ContactConversationId);
        // After the handle is added, the conversation resolves to the new contact and shows its
        // name in place of the sender's address.
        Assert.Equal((created.Contact.ContactId, "Jonas Berg"), (linked.ContactId, linked.DisplayName));
        // The activity read shows the same name, so both read paths pick up the link.
        Assert.Equal("Jonas Berg", (await w.Activity.ReadAsync(w.Context, mail.ContactConversationId, None)).Value.DisplayName);
    }

    [Fact]
    public async Task AMailboxShowsItsFoldersThreadsAndMessages()
    {
        using var w = await SignInAsync(standIn.OneOrganization);
        var from = Sender("cyd");
        var first = await w.EmailAsync(from, "Quote", "Please send a quote.");
        var second = await w.EmailAsync(from, "RE: Quote", "Any news?");

        var folders = await w.EmailRead.ListFoldersAsync(w.Context, first.CommunicationAccountId, None);
        // The unread count is checked only as a lower bound. It covers this test's thread without
        // depending on what else the inbox holds.
        Assert.True(folders.Single(x => x.FolderKey == "inbox").UnreadThreadCount >= 1);
        // Up to 100 threads are listed, and this test's thread is picked out by id.
        var threads = await w.EmailRead.ListThreadsAsync(w.Context, first.CommunicationAccountId, "inbox", null, null, 100, None);
        var summary = threads.Threads.Single(x => x.ChannelThreadId == first.ChannelThreadId);
        // The thread keeps the first message's subject ("Quote", not "RE: Quote"), counts both
        // messages, and names the reply as its latest message.
        Assert.Equal(("Quote", 2, second.CommunicationId, true), (summary.Subject, summary.MessageCount, summary.LatestCommunicationId, summary.Unread));
        var thread = await w.EmailRead.ReadThreadAsync(w.Context, first.ChannelThreadId, None);
        // The list summary and the full thread read must report the same revision.
        Assert.Equal(summary.Revision, thread.Thread.Revision);
        var messages = await w.EmailRead.ListMessagesAsync(w.Context, first.ChannelThreadId, null, null, 50, None);
        // Messages within the thread are also newest first.
        Assert.Equal([second.CommunicationId, first.CommunicationId], messages.Messages.Select(x => x.CommunicationId));
    }

    [Fact]
    public async Task AMessageACallRecordingAndItsTranscriptAreDisclosed()
    {
        using var w = await SignInAsync(standIn.OneOrganization);
        var mail = await w.EmailAsync(Sender("dee"), "Contract", "The contract terms are fine.");
        var key = Key("windows_disclose_");
        var message = Confirmed(await w.Disclosures.DiscloseCommunicationAsync(w.Context, mail.CommunicationId, key, None));
        Assert.Equal("The contract terms are fine.", message.Representation.GetProperty("content").GetProperty("plainText").GetString());
        // A retry with the same Idempotency-Key is answered with the first disclosure.
        var again = Confirmed(await w.Disclosures.DiscloseCommunicationAsync(w.Context, mail.CommunicationId, key, None));
        // The raw JSON texts are compared, so the replay must match the first disclosure exactly,
        // not just in its content field.
        Assert.Equal(message.Representation.GetRawText(), again.Representation.GetRawText());

        // 4,096 random bytes serve as the recording, so the downloaded content can only match if
        // the bytes pass through unchanged.
        var audio = RandomNumberGenerator.GetBytes(4096);
        var call = await w.InboundAsync(new
        {
            kind = "call", from = Phone(), to = Number, transcript = "Please call me back.",
            recording = new { contentType = "audio/mpeg", contentBase64 = Convert.ToBase64String(audio), durationSeconds = 42 },
        });
        // The recording id needed to fetch the audio is known only from the recording's
        // disclosure.
        var recording = Confirmed(await w.Disclosures.DiscloseRecordingAsync(w.Context, call.CommunicationId, Key("windows_recording_"), None)).Representation;
        await using (var content = await w.Executor.ExecuteAsync("recording.content.read",
            new LockedOperationRequest(new Dictionary<string, string> { ["recordingId"] = recording.GetProperty("recordingId").GetString()! }), w.Context, None))
        {
            // The content comes back with the content type given when the call was seeded, and
            // byte for byte the same audio.
            Assert.Equal("audio/mpeg", content.ContentType);
            Assert.Equal(audio, await ReadAllAsync(content.Stream!));
        }
        var transcript = Confirmed(await w.Disclosures.DiscloseTranscriptAsync(w.Context, call.CommunicationId, Key("windows_transcript_"), None));
        Assert.Equal("Please call me back.", transcript.Representation.GetProperty("text").GetString());
    }

    [Fact]
    public async Task AnInboundAttachmentIsReadAndDownloadedWholeAndByRange()
    {
        using var w = await SignInAsync(standIn.OneOrganization);
        // 27 bytes: "name,amount\n" is 12, "ada,42\n" is 7 and "brook,7\n" is 8.
        var bytes = Encoding.UTF8.GetBytes("name,amount\nada,42\nbrook,7\n");
        var mail = await w.EmailAsync(Sender("eli"), "Report", "The report is attached.",
            [new { fileName = "report.csv", contentType = "text/csv", contentBase64 = Convert.ToBase64String(bytes) }]);
        var disclosed = Confirmed(await w.Disclosures.DiscloseCommunicationAsync(w.Context, mail.CommunicationId, Key("windows_disclose_"), None));
        // The attachment id is known only after the message is disclosed; the first attachment is
        // the CSV.
        var attachmentId = disclosed.Representation.GetProperty("attachments")[0].GetProperty("attachmentId").GetString()!;

        var attachment = (await w.Attachments.ReadAsync(w.Context, attachmentId, None)).Attachment;
        Assert.Equal(("report.csv", "text/csv", (long)bytes.Length), (attachment.FileName, attachment.MediaType, attachment.SizeBytes));
        // Passing no range downloads the whole file.
        await using (var whole = await w.Attachments.ReadContentAsync(w.Context, attachment, null, None))
            Assert.Equal(bytes, await ReadAllAsync(whole.Content));
        // The range is inclusive: 5 to 10 is six bytes, which is "amount" in the CSV above.
        await using var part = await w.Attachments.ReadContentAsync(w.Context, attachment, new LockedAttachmentByteRange(5, 10), None);
        // The Content-Range header gives both ends and the full size, here "bytes 5-10/27".
        Assert.Equal($"bytes 5-10/{bytes.Length}", part.ContentRange);
        // C# ranges exclude their end, so bytes[5..11] is the same six bytes as the inclusive
        // range 5-10.
        Assert.Equal(bytes[5..11], await ReadAllAsync(part.Content));
    }

    [Fact]
    public async Task ASearchFindsAMessageThatThenOpens()
    {
        using var w = await SignInAsync(standIn.OneOrganization);
        // Eight hex digits from a new Guid make the word unique, so Assert.Single below holds even
        // though the organization's data is shared with the other tests.
        var word = "zeppelin" + Guid.NewGuid().ToString("N")[..8];
        var sms = await w.InboundAsync(new { kind = "sms", from = Phone(), to = Number, text = $"Is the {word} still for sale?" });

        var page = await new LockedCommunicationDiscoveryService(w.Executor).SearchAsync(w.Context, word, null, null, null, 20, None);
        // Up to 20 results are asked for, and exactly one must match.
        var result = Assert.Single(page.Results);
        Assert.Equal(("sms", sms.CommunicationId), (result.ResultType, result.Target.CommunicationId));

        var conversation = await w.Activity.ReadAsync(w.Context, result.Target.ContactConversationId, None);
        // The activity list is opened at the found message and must include it.
        var around = await w.Activity.ListActivityAtAsync(w.Context, conversation.Value.ContactConversationId, result.Target.CommunicationId, None);
        Assert.Contains(around.Items, x => x.CommunicationId == sms.CommunicationId);
        using var read = await w.Executor.ExecuteAsync("communication.read",
            new LockedOperationRequest(new Dictionary<string, string> { ["communicationId"] = result.Target.CommunicationId }), w.Context, None);
        using var document = JsonDocument.Parse(read.Bytes);
        // A direct read of the found message must report the thread the SMS arrived in.
        Assert.Equal(sms.ChannelThreadId, document.RootElement.GetProperty("data").GetProperty("communication").GetProperty("channelThreadId").GetString());
    }

    [Fact]
    public async Task AReplyIsComposedWithTemplateSignatureAndUploadAndSentIntoItsThread()
    {
        using var w = await SignInAsync(standIn.OneOrganization);
        var from = Sender("fay");
        var inbound = await w.EmailAsync(from, "Order 7", "Can you confirm my order?");

        var catalog = new LockedTemplateSignatureMutationService(w.Executor);
        var template = await catalog.CreateTemplateAsync(w.Context, new LockedTemplateWrite("email", "Order confirmation", "Your order",
            new LockedTemplateBody("Your order is confirmed.", "<p>Your order is confirmed.</p>")), Key("windows_template_"), None);
        var templateId = template.Value.Summary.TemplateId;
        // A new template must show up in the email template list; it is then read in full for its
        // body and revision.
        Assert.Contains((await w.Settings.ListTemplatesAsync(w.Context, "email", null, None)).Items, x => x.TemplateId == templateId);
        var chosen = (await w.Settings.ReadTemplateAsync(w.Context, templateId, None)).Value;
        var signature = await catalog.CreateSignatureAsync(w.Context, new LockedSignatureWrite("Support",
            new LockedSignatureBody(Compose, "<p>The support team</p>", "The support team")), Key("windows_signature_"), None);
        var signatureId = signature.Value.Summary.SignatureId;
        Assert.Contains((await w.Settings.ListSignaturesAsync(w.Context, null, None)).Items, x => x.SignatureId == signatureId);
        // The signature is likewise listed and then read in full; its body uses the same compose
        // format as the draft body below.
        var signed = (await w.Settings.ReadSignatureAsync(w.Context, signatureId, None)).Value;

        // The receiving account must offer exactly one sending identity, and the reply is sent
        // from it.
        var identity = Assert.Single((await w.EmailCompose.ListSendingIdentitiesAsync(w.Context, inbound.CommunicationAccountId, null, 20, None)).Identities);
        // A "reply" intent tied to the inbound email; the send below must land in that email's
        // thread.
        var draft = await w.EmailCompose.CreateAsync(w.Context,
            new LockedEmailDraftCreate(new LockedEmailDraftIntent("reply", inbound.CommunicationId), identity.SendingIdentityId), Key("windows_draft_"), None);
        var draftId = draft.Draft.EmailDraftId;

        var file = RandomNumberGenerator.GetBytes(150_000);
        // Uploads.Create accepts sha256 only as 64 lowercase hex digits, hence ToLowerInvariant.
        // For email it also requires the target draft to belong to the signed-in user.
        var upload = await w.Attachments.CreateUploadAsync(w.Context, new LockedAttachmentUploadCreate(new LockedAttachmentUploadTarget("email", draftId),
            "order.pdf", "application/pdf", file.Length, Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant()), Key("windows_upload_"), None);
        // 150,000 bytes go in two chunks: 0-99,999, then 100,000-149,999. Uploads.PutContent takes
        // a chunk only at the next expected offset and only if it is at most 1 MiB. Each chunk
        // raises the upload's revision, so the second call must pass the ETag returned by the
        // first.
        upload = await w.Attachments.PutContentAsync(w.Context, upload.Upload, upload.ETag, file.AsMemory(0, 100_000), Key("windows_chunk_"), None);
        upload = await w.Attachments.PutContentAsync(w.Context, upload.Upload, upload.ETag, file.AsMemory(100_000), Key("windows_chunk_"), None);
        // Completion needs every byte to have arrived, and the SHA-256 of the stored bytes must
        // equal the declared digest; only then does the upload become an attachment.
        var attached = await w.Attachments.CompleteUploadAsync(w.Context, upload.Upload, upload.ETag, Key("windows_complete_"), None);

        // The plain text joins the template and signature texts with a newline, while the HTML
        // parts are simply joined end to end.
        var text = chosen.Body.PlainText + "\n" + signed.Body.PlainText;
        // The subject is taken from the draft as created, so the reply keeps it. The update names
        // the inbound sender as the "to" recipient, attaches the finished upload, and records the
        // template and signature revisions that were used.
        var updated = await w.EmailCompose.UpdateAsync(w.Context, draftId, new LockedEmailDraftUpdate(identity.SendingIdentityId, draft.Draft.Value.GetProperty("subject").GetString()!,
            new LockedEmailComposeBody(Compose, chosen.Body.Html + signed.Body.Html, text),
            [new LockedEmailDraftRecipient("email_address", "to", null, null, from, null)], [attached.Attachment.AttachmentId],
            new LockedEmailDraftSelection(templateId, chosen.Summary.Revision), new LockedEmailDraftSelection(signatureId, signed.Summary.Revision)), draft.ETag!, None);
        Assert.Contains((await w.EmailCompose.ListAsync(w.Context, null, null, 50, None)).Drafts, x => x.EmailDraftId == draftId && x.AttachmentCount == 1);
        var current = await w.EmailCompose.ReadAsync(w.Context, draftId, None);
        // A later read returns the ETag the update produced, and the send must pass that current
        // ETag.
        Assert.Equal(updated.ETag, current.ETag);

        var sendKey = Key("windows_send_");
        // The key is kept so the send can be repeated with it below.
        var sent = await w.EmailCompose.SendAsync(w.Context, draftId, new LockedEmailDraftSend("none", null), current.ETag!, sendKey, None);
        Assert.Equal(inbound.ChannelThreadId, sent.ChannelThreadId);
        // A send repeated with its key after an unknown outcome is answered as a replay of the first.
        var again = await w.EmailCompose.SendAsync(w.Context, draftId, new LockedEmailDraftSend("none", null), current.ETag!, sendKey, None);
        // The first send is not a replay, while the repeat with the same key is, and it returns
        // the same communication instead of sending again.
        Assert.Equal((false, true, sent.CommunicationId), (sent.Replayed, again.Replayed, again.CommunicationId));
        var messages = await w.EmailRead.ListMessagesAsync(w.Context, inbound.ChannelThreadId, null, null, 50, None);
        // The thread now holds the outbound reply, newest first and carrying one attachment, ahead
        // of the inbound email, which has none.
        Assert.Equal([(sent.CommunicationId, "outbound", 1), (inbound.CommunicationId, "inbound", 0)],
            messages.Messages.Select(x => (x.CommunicationId, x.Direction, x.AttachmentCount)));

        // A second, abandoned draft: its reserved upload and then the draft itself are deleted.
        var other = await w.EmailCompose.CreateAsync(w.Context, new LockedEmailDraftCreate(new LockedEmailDraftIntent("new", null!), identity.SendingIdentityId), Key("windows_draft_"), None);
        var reserved = await w.Attachments.CreateUploadAsync(w.Context, new LockedAttachmentUploadCreate(new LockedAttachmentUploadTarget("email", other.Draft.EmailDraftId),
            "notes.txt", "text/plain", 5, Convert.ToHexString(SHA256.HashData("notes"u8)).ToLowerInvariant()), Key("windows_upload_"), None);
        // Uploads.Delete removes an upload whatever its state. Its tombstone names the removed
        // upload, which the returned ResourceId is checked against.
        Assert.Equal(reserved.Upload.UploadId, (await w.Attachments.DeleteUploadAsync(w.Context, reserved.Upload, reserved.ETag, Key("windows_delete_"), None)).ResourceId);
        await w.EmailCompose.DeleteAsync(w.Context, other.Draft.EmailDraftId, other.ETag!, Key("windows_delete_"), None);
        // After the upload, the abandoned draft itself is deleted and no longer appears in the
        // draft list.
        Assert.DoesNotContain((await w.EmailCompose.ListAsync(w.Context, null, null, 50, None)).Drafts, x => x.EmailDraftId == other.Draft.EmailDraftId);
    }

    [Fact]
    public async Task AttachmentsRefuseASignedOutBearer()
    {
        using var w = await SignInAsync(standIn.OneOrganization);
        var mail = await w.EmailAsync(Sender("gus"), "Scan", "The scan is attached.",
            [new { fileName = "scan.txt", contentType = "text/plain", contentBase64 = Convert.ToBase64String("scanned"u8.ToArray()) }]);
        var disclosed = Confirmed(await w.Disclosures.DiscloseCommunicationAsync(w.Context, mail.CommunicationId, Key("windows_disclose_"), None));
        var attachmentId = disclosed.Representation.GetProperty("attachments")[0].GetProperty("attachmentId").GetString()!;

        // Logs out with the workspace's own access token and its session ETag. The using with an
        // empty block only disposes the response.
        using (await new LockedProductJourneys(w.Executor).SessionLogoutAsync(new Bottle.Windows.Core.Session.ProductBearer(w.Credentials.AccessToken),
            w.Credentials.ETag, Key("windows_logout_"), None)) { }
        // With that bearer signed out, even reading an attachment's metadata must be refused with
        // 401.
        var refused = await Assert.ThrowsAsync<LockedOperationException>(() => w.Attachments.ReadAsync(w.Context, attachmentId, None));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
    }

    /// <summary>
    /// Compose format used both for the signature body and for the draft body in the reply test.
    /// </summary>
    private const string Compose = "bottle_email_compose_html.v1";
}
