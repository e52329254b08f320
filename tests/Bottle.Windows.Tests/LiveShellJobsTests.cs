/*
 * End-to-end tests of the live shell's jobs. Each test signs in afresh against the StandIn host
 * shared through LiveShellFixture and then drives the Core services in the order a user would. The
 * jobs covered are session refresh and logout, realtime delivery and reconnects, reads of
 * conversations, mailboxes and search, email actions and drafts, calls and thread digests, SMS,
 * the directory and internal chat, and idempotent replay. Inbound traffic is injected through
 * ReceiveAsync, and the ids it returns pick the matching rows out of lists, because the shared
 * host keeps the data of other tests. Unique suffixes keep subjects and senders apart, and each
 * mutation gets a fresh key from Key.
 */
using System.Net;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Realtime;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using static Bottle.Windows.Tests.LiveShellHarness;
using static Bottle.Windows.Tests.StandIn;

namespace Bottle.Windows.Tests;

/// <summary>The live shell's jobs through its Core services, against the stand-in.</summary>
public sealed class LiveShellJobsTests(LiveShellFixture standIn) : IClassFixture<LiveShellFixture>
{
    [Fact]
    public async Task SigningInRefreshingAndSigningOut()
    {
        using var live = await SignInAsync(standIn.Host);
        Assert.Equal((StandInFixture.First.OrganizationId, StandInFixture.User.UserId), (live.Session.OrganizationId, live.Session.UserId));
        Assert.NotEmpty(live.Session.CacheGeneration);

        var sessions = new NativeSessionApiAdapter(live.Http);
        // A refresh must issue a session token different from the one in the original grant.
        var refreshed = await sessions.RefreshAsync(live.Session, None);
        Assert.NotEqual(live.Grant.SessionToken, refreshed.SessionToken);

        // The refreshed grant becomes the current session as of now; that session is the one
        // signed out and then reused.
        var current = refreshed.ToBootstrapSession(DateTimeOffset.UtcNow);
        await sessions.LogoutAsync(current, None);
        // Once signed out, the same session's refresh is refused by the server as 401, raised as
        // BottleHttpException.
        var refused = await Assert.ThrowsAsync<BottleHttpException>(() => sessions.RefreshAsync(current, None));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task AnInboundMessageReachesTheRealtimeClientAsAResourceEvent()
    {
        using var live = await SignInAsync(standIn.Host);
        var client = live.NewRealtimeClient();
        // The first "catchup" invalidation marks the point after which events come from the live
        // connection.
        var caughtUp = new TaskCompletionSource();
        // RunContinuationsAsynchronously keeps the test's own continuation from running inline
        // inside the client's event handler when the result is set.
        var applied = new TaskCompletionSource<CommunicationsInvalidation>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.MetadataInvalidated += (invalidation, _) =>
        {
            // Every other invalidation goes to applied; only the first one counts, because
            // TrySetResult ignores later ones.
            if (invalidation.Resource == "catchup") caughtUp.TrySetResult();
            else applied.TrySetResult(invalidation);
            return Task.CompletedTask;
        };
        using var stop = new CancellationTokenSource();
        var running = client.RunAsync(live.Context, "1.0.0", stop.Token);
        // The SMS is injected only after catch-up, so the invalidation checked below comes from
        // the live event; each wait is bounded at 20 seconds.
        await caughtUp.Task.WaitAsync(TimeSpan.FromSeconds(20));

        var inbound = await live.ReceiveAsync(new { kind = "sms", from = "+15550001234", to = "+15559990000", text = "Are you open today?" });
        var invalidation = await applied.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // An inbound SMS arrives as a communicationMetadata invalidation whose resource id is the
        // contact conversation.
        Assert.Equal(("communicationMetadata", inbound.ContactConversationId), (invalidation.Resource, invalidation.ResourceId));
        var all = await live.Reads.ListAllAsync(live.Context, null, ReadConnectivity.NetworkPreferred, None);
        // The conversation list read over the network must show the new communication as the
        // conversation's latest activity.
        Assert.Contains(all.Value.Data, x => x.Id == inbound.ContactConversationId && x.LatestActivity.Id == inbound.CommunicationId);

        // Stopping the client ends RunAsync with cancellation, which is expected here and
        // swallowed.
        stop.Cancel();
        try { await running; } catch (OperationCanceledException) { }
    }

    [Fact]
    public async Task RealtimeReconnectsAfterEveryDropOfAConnectionThatWasReady()
    {
        using var live = await SignInAsync(standIn.Host);
        using var stop = new CancellationTokenSource();
        // Counts every socket the client asks for, the first connection included.
        var connections = 0;
        // Every connection reaches ready and then drops; the seventh is the end of the test.
        var client = live.NewRealtimeClient(() =>
        {
            // Creating the seventh socket cancels the run, so seven connections mean six drops,
            // each followed by a reconnect.
            if (++connections == 7) stop.Cancel();
            return new DroppedAfterReady(new SystemRealtimeSocket());
        }, new NoPause());
        // ThrowsAnyAsync also accepts types derived from OperationCanceledException, whichever one
        // the cancelled run raises.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.RunAsync(live.Context, "1.0.0", stop.Token).WaitAsync(TimeSpan.FromSeconds(60)));
        // Exactly seven: no further socket is requested after the cancellation.
        Assert.Equal(7, connections);
    }

    private sealed class NoPause : IRealtimeDelay
    {
        public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>A socket whose transport closes right after the server's ready frame.</summary>
    private sealed class DroppedAfterReady(IRealtimeSocket socket) : IRealtimeSocket
    {
        /// <summary>
        /// Becomes true once a frame containing the quoted "receiver.ready" event has been
        /// received.
        /// </summary>
        private bool _ready;
        public Task ConnectAsync(Uri uri, CancellationToken cancellationToken) => socket.ConnectAsync(uri, cancellationToken);
        public Task SendTextAsync(byte[] utf8, CancellationToken cancellationToken) => socket.SendTextAsync(utf8, cancellationToken);
        public async Task<byte[]> ReceiveTextAsync(CancellationToken cancellationToken)
        {
            // After the ready frame every receive returns null, which here stands for the
            // transport having closed.
            if (_ready) return null!;
            var frame = await socket.ReceiveTextAsync(cancellationToken);
            // A null frame is checked before it is decoded, and the ready test matches on the
            // frame's raw text.
            _ready = frame is not null && System.Text.Encoding.UTF8.GetString(frame).Contains("\"receiver.ready\"");
            return frame!;
        }
        public Task CloseAsync(CancellationToken cancellationToken) => socket.CloseAsync(cancellationToken);
        public ValueTask DisposeAsync() => socket.DisposeAsync();
    }

    [Fact]
    public async Task ConversationsMailboxesThreadsMessagesAndSearch()
    {
        using var live = await SignInAsync(standIn.Host);
        var subject = Unique("Quote request ");
        // The sender and subject are unique, so this is the only conversation and thread in the
        // shared mailbox that matches them.
        var inbound = await live.ReceiveAsync(new { kind = "email", from = Unique("dana") + "@customer.example", fromName = "Dana", to = "support@stand-in.example", subject, text = "Please send a quote." });

        var all = await live.Reads.ListAllAsync(live.Context, null, ReadConnectivity.NetworkPreferred, None);
        // The conversation is picked from the full list by the id ReceiveAsync returned.
        var conversation = Assert.Single(all.Value.Data, x => x.Id == inbound.ContactConversationId);
        // A new inbound email leaves its conversation with exactly one unread message on the email
        // channel.
        Assert.Equal((1, "email"), (conversation.ReadState.UnreadCount, conversation.Target.Channel));
        var activity = await live.Reads.ListActivityAsync(live.Context, conversation, null, ReadConnectivity.NetworkPreferred, None);
        Assert.Equal(inbound.CommunicationId, Assert.Single(activity.Value.Data).CommunicationId);

        var mailboxes = await live.Reads.ListMailboxesAsync(live.Context, ReadConnectivity.NetworkPreferred, None);
        var mailbox = Assert.Single(mailboxes.Value.Data, x => x.PrimaryAddress == "support@stand-in.example");
        var folders = await live.Reads.ListMailboxFoldersAsync(live.Context, mailbox, ReadConnectivity.NetworkPreferred, None);
        // The count is checked as at least one, because other tests' mail lands in the same
        // mailbox and first folder.
        Assert.True(folders.Value.Data[0].UnreadCount >= 1);
        // The unread queue filter must still list the new thread.
        var inbox = await live.Reads.ListInboxAsync(live.Context, mailbox, EmailThreadQueueFilter.Unread, null, null, ReadConnectivity.NetworkPreferred, None);
        var thread = Assert.Single(inbox.Value.Data, x => x.Id == inbound.ChannelThreadId);
        Assert.Equal(subject, thread.Subject);
        var messages = await live.Reads.ListEmailThreadMessagesAsync(live.Context, thread, null, null, ReadConnectivity.NetworkPreferred, None);
        Assert.Equal(inbound.CommunicationId, Assert.Single(messages.Value.Data).Id);

        // Searching for the unique subject finds exactly this communication.
        var found = await live.Reads.SearchAsync(live.Context, subject, null, null, ReadConnectivity.NetworkPreferred, None);
        Assert.Equal(inbound.CommunicationId, Assert.Single(found.Value.Data).CommunicationId);
    }

    [Fact]
    public async Task EmailActionsOnAnInboundMessageThenADraftWithAnAttachmentIsSent()
    {
        using var live = await SignInAsync(standIn.Host);
        var context = live.Context;
        var sender = Unique("lee") + "@customer.example";
        var subject = Unique("Order ");
        // The inbound email carries a plain-text attachment sent as base64, which the content read
        // must return by file name.
        var inbound = await live.ReceiveAsync(new
        {
            kind = "email", from = sender, fromName = "Lee", to = "sales@stand-in.example", subject, text = "Where is my order?",
            attachments = new[] { new { fileName = "order.txt", contentType = "text/plain", contentBase64 = Convert.ToBase64String("order 42"u8.ToArray()) } },
        });
        // The mailbox is found by its address, because other mailboxes exist on the same host.
        var mailbox = (await live.Reads.ListMailboxesAsync(context, ReadConnectivity.NetworkPreferred, None)).Value.Data.Single(x => x.PrimaryAddress == "sales@stand-in.example");
        var thread = (await live.Reads.ListInboxAsync(context, mailbox, null, null, ReadConnectivity.NetworkPreferred, None)).Value.Data.Single(x => x.Id == inbound.ChannelThreadId);

        var content = await live.Mail.GetContentAsync(context, inbound.CommunicationId, None);
        Assert.Equal(("Where is my order?", "order.txt"), (content.PlainText, Assert.Single(content.Attachments).FileName));
        // Marking read takes the thread's latest sequence from the inbox read.
        await live.Mail.MarkReadAsync(context, thread.Id, new(inbound.CommunicationId, thread.ReadState.LatestSequence, Key("windows_read_")), None);
        // Each thread change sends the revision it last saw; the work-state result's revision is
        // chained into the folder change that follows.
        var work = await live.Mail.SetWorkStateAsync(context, thread.Id, new("complete", thread.WorkState.Revision, Key("windows_work_")), None);
        await live.Mail.SetFolderAsync(context, thread.Id, new("archive", work.Revision, null, Key("windows_folder_")), None);
        var note = await live.Mail.CreateInternalNoteAsync(context, thread.Id, new("Asked the carrier.", Key("windows_note_")), None);
        Assert.True((await live.Mail.SetPinAsync(context, thread.Id, note.Id, true, Key("windows_pin_"), None)).Pinned);
        // Creating a contact from the message sends the correspondent's association revision, and
        // associating then uses the revision returned by the creation.
        var created = await live.Mail.CreateContactForCommunicationAsync(context, inbound.CommunicationId, thread.Correspondent!.EndpointId, sender,
            new(thread.Correspondent.AssociationRevision, false, new("Lee Park", "Lee", "Park", null, sender, null), "New customer", Key("windows_contact_")), None);
        await live.Mail.AssociateContactAsync(context, inbound.CommunicationId,
            new(created.Contact.Id, created.Association.AssociationRevision, false, "Same person", Key("windows_assoc_")), None);
        // The thread is read back from the archive folder to confirm the earlier changes: no
        // unread messages, work state complete, and the new contact attached.
        var archived = (await live.Reads.ListMailboxFolderAsync(context, mailbox, new MailboxFolder("archive", "Archive", "perUser", 0, 0), null, null, ReadConnectivity.NetworkPreferred, None)).Value.Data.Single(x => x.Id == thread.Id);
        Assert.Equal((0, "complete", created.Contact.Id), (archived.ReadState.UnreadCount, archived.WorkState.State, archived.ContactId));

        // The sales mailbox must have exactly one from-identity.
        var from = Assert.Single(await live.Mail.ListFromIdentitiesAsync(context, mailbox.Id, None));
        // Resolving the sender's address must return the contact just created.
        var to = await live.Mail.ResolveRecipientAsync(context, new(mailbox.Id, sender, Key("windows_resolve_")), None);
        Assert.Equal(created.Contact.Id, to.ContactId);
        var draft = await live.Compose.CreateAsync(context, new CreateDraftRequest(mailbox.Id, thread.Id, from.FromEndpointId, to.Id, "Re: " + subject,
            new PlainTextContent("It ships today."), [], null!, null!, null, Key("windows_draft_")), None);
        var bytes = "packing list"u8.ToArray();
        // Staging declares the content type, the draft revision, the file name, the SHA-256 of the
        // bytes as hex and their length, 12 bytes for "packing list".
        var staged = await live.Mail.StageAttachmentAsync(context, draft.Draft.Id,
            new("text/plain", draft.Draft.Revision, "packing.txt", 0, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), bytes.Length), Key("windows_stage_"), None);
        await live.UploadAsync(draft.Draft.Id, staged.AttachmentId, bytes, "text/plain", "packing.txt");
        // The upload must be followed by finalization, which reports the upload state "finalized".
        Assert.Equal("finalized", (await live.Mail.FinalizeAttachmentAsync(context, draft.Draft.Id, staged.AttachmentId, Key("windows_final_"), None)).UploadState);
        // The update is conditioned on the ETag that came with the draft's creation.
        var updated = await live.Compose.UpdateAsync(context, draft.Draft.Id,
            new UpdateDraftRequest(draft.Draft.Revision, new("It ships today; the packing list is attached."), null!, null!, Key("windows_update_")), draft.ETag, None);
        // Sending that same creation ETag again after the update has changed the draft fails with
        // 412 Precondition Failed.
        var stale = await Assert.ThrowsAsync<BottleHttpException>(() => live.Compose.UpdateAsync(context, draft.Draft.Id,
            new UpdateDraftRequest(updated.Draft.Revision, new("Again."), null!, null!, Key("windows_update_")), draft.ETag, None));
        Assert.Equal(HttpStatusCode.PreconditionFailed, stale.StatusCode);
        // The send uses the revision from the update, and the sent message then lists the staged
        // attachment.
        var sent = await live.Compose.SendAsync(context, draft.Draft.Id, new SendDraftRequest(updated.Draft.Revision, 0, Key("windows_send_")), None);
        Assert.Equal("packing.txt", Assert.Single((await live.Mail.GetContentAsync(context, sent.CommunicationId, None)).Attachments).FileName);

        // A second draft with no thread is created only to be discarded under its own revision and
        // ETag.
        var other = await live.Compose.CreateAsync(context, new CreateDraftRequest(mailbox.Id, null!, from.FromEndpointId, to.Id, "Another",
            new PlainTextContent(""), [], null!, null!, 1, Key("windows_draft_"), true), None);
        Assert.Equal("discarded", (await live.Compose.DiscardAsync(context, other.Draft.Id, new(other.Draft.Revision, Key("windows_discard_")), other.ETag, None)).State);
    }

    [Fact]
    public async Task CallDetailTranscriptAndThreadDigest()
    {
        using var live = await SignInAsync(standIn.Host);
        var context = live.Context;
        var call = await live.ReceiveAsync(new
        {
            kind = "call", from = "+15550002222", to = "+15559990000", transcript = "Hi, this is Sam about the invoice.",
            recording = new { contentType = "audio/mpeg", contentBase64 = Convert.ToBase64String(new byte[] { 1, 2, 3 }), durationSeconds = 42 },
        });
        // The call row as the shell's conversation source reads it, then its disclosure.
        var row = Assert.Single((await new LockedActivityService(new LockedOperationExecutor(live.Http)).ListActivityAsync(context, call.ContactConversationId, null, None)).Items);
        var detail = await live.Voice.GetCallAsync(context, row.CommunicationId, None);
        // The recording's 42 seconds come back as 42,000 milliseconds, with the transcript
        // available.
        Assert.Equal(("available", 42_000L), (detail.Transcript.State, detail.Call.DurationMs));
        Assert.Equal("Hi, this is Sam about the invoice.", await live.Voice.GetTranscriptAsync(context, detail, None));

        var sender = Unique("sam") + "@customer.example";
        var email = await live.ReceiveAsync(new
        {
            kind = "email", from = sender, fromName = "Sam", to = "support@stand-in.example",
            subject = "Invoice 7", text = "The invoice total looks wrong. Can you check it?",
        });
        // The shell only reads digests: the first refresh finds one the service prepared itself.
        var ready = await live.Digest.GetAsync(context, email.ChannelThreadId, null!, None);
        Assert.Equal(("ready", "Invoice 7", "Can you check it?"), (ready.State, ready.Digest.Headline, Assert.Single(ready.OpenQuestions!)));
        // A reply on the same thread gives the digest new material.
        await live.ReceiveAsync(new { kind = "email", from = sender, fromName = "Sam", to = "support@stand-in.example", subject = "Re: Invoice 7", text = "It says 90. Is tax included?" });
        // Passing the previous source, the read must return a digest whose current state names the
        // latest message and its question.
        var again = await live.Digest.GetAsync(context, email.ChannelThreadId, ready.Source, None);
        Assert.Equal(("ready", "Latest from Sam: It says 90. Is tax included?", "Is tax included?"), (again.State, again.Digest.CurrentState, Assert.Single(again.OpenQuestions!)));
        // The delete takes the latest source and returns the ids it removed, which must be exactly
        // this digest.
        var deleted = await live.Digest.DeleteAsync(context, email.ChannelThreadId, Key("windows_digest_"), again.Source, None);
        Assert.Equal([again.Id], deleted.DeletedArtifactIds);
        // The request uses the source returned by the delete and yields a ready digest.
        Assert.Equal("ready", (await live.Digest.RequestAsync(context, email.ChannelThreadId, Key("windows_digest_"), deleted.Source, None)).State);
    }

    [Fact]
    public async Task SmsNumbersContactsConversationMessagesAndSend()
    {
        using var live = await SignInAsync(standIn.Host);
        var context = live.Context;
        // The fixture seeds one number, and the listing must return exactly that one with the
        // fixture's address.
        var number = Assert.Single((await live.SmsInitiation.ListNumbersAsync(context, 1, 100, None)).Data);
        Assert.Equal(LiveShellFixture.NumberAddress, number.PhoneNumber);
        // Starting a conversation with a manual contact also creates that contact, which the name
        // search then finds.
        var started = await live.SmsInitiation.FindOrCreateAsync(context, number.Id, new NativeSmsManualContact("+15550003333", "Jo Rivera"), Key("windows_sms_start_"), None);
        var contact = Assert.Single((await live.SmsInitiation.ListContactsAsync(context, number.Id, "Jo Rivera", 1, 100, None)).Data);
        Assert.Equal((started.ContactId, "+15550003333"), (contact.Id, contact.PhoneNumber));
        // Starting again from the existing contact's id must return the same conversation, not a
        // second one.
        Assert.Equal(started.Id, (await live.SmsInitiation.FindOrCreateAsync(context, number.Id, contact.Id, Key("windows_sms_start_"), None)).Id);

        await live.ReceiveAsync(new { kind = "sms", from = "+15550003333", to = LiveShellFixture.NumberAddress, text = "Running late." });
        var sent = await live.SmsMessaging.SendTextAndConfirmAsync(context, started.Id, "No problem, see you soon.", Key("windows_sms_send_"), None);
        // A fresh key means the send is a first delivery, not a replay.
        Assert.False(sent.IdempotentReplay);
        var page = await live.SmsMessaging.ListAsync(context, started.Id, 1, 100, ReadConnectivity.NetworkPreferred, None);
        // Messages are listed newest first: the outbound reply, then the inbound text that came
        // before it.
        Assert.Equal([("outbound", "No problem, see you soon."), ("inbound", "Running late.")], page.Value.Data.Select(x => (x.Direction, x.Body)));
    }

    [Fact]
    public async Task DirectoryContactsCrewsAndInternalChat()
    {
        using var live = await SignInAsync(standIn.Host);
        var context = live.Context;
        var number = Assert.Single((await live.SmsInitiation.ListNumbersAsync(context, 1, 100, None)).Data);
        // The contact is created through the SMS start, then looked up through the directory.
        var casey = await live.SmsInitiation.FindOrCreateAsync(context, number.Id, new NativeSmsManualContact("+15550004444", "Casey Morgan"), Key("windows_sms_start_"), None);
        var contacts = await live.Directory.ListContactsAsync(context, "Casey", "active", null, ReadConnectivity.NetworkPreferred, None);
        Assert.Equal(casey.ContactId, Assert.Single(contacts.Value.Data).Id);
        // An empty query lists exactly two recipients, the crew and then the teammate; the
        // signed-in user does not appear among them.
        var recipients = await live.Directory.ListRecipientsAsync(context, "", 1, None);
        Assert.Equal([LiveShellFixture.Crew.DisplayName, LiveShellFixture.Teammate.DisplayName], recipients.Data.Select(x => x.Name));

        // The direct thread with the teammate is titled with the teammate's display name.
        var direct = await live.Directory.FindOrCreateDirectThreadAsync(context, LiveShellFixture.Teammate.UserId, Key("windows_chat_"), None);
        Assert.Equal(LiveShellFixture.Teammate.DisplayName, direct.Title);
        var crewThread = await live.Directory.FindOrCreateCrewThreadAsync(context, LiveShellFixture.Crew.CrewId, Key("windows_chat_"), None);
        var message = await live.Directory.SendAsync(context, crewThread.Id, "Truck 2 is ready.", Key("windows_chat_send_"), None);
        var messages = await live.Directory.ListMessagesAsync(context, crewThread.Id, 1, ReadConnectivity.NetworkPreferred, None);
        // The crew thread holds only the message just sent.
        Assert.Equal(message.Id, Assert.Single(messages.Value.Data).Id);
        // Marking the thread read leaves zero unread.
        Assert.Equal(0, (await live.Directory.MarkReadAsync(context, crewThread.Id, None)).UnreadCount);
        var crew = Assert.Single((await live.Directory.ListCrewsAsync(context, "", null, ReadConnectivity.NetworkPreferred, None)).Value.Data);
        // The crew entry points at the crew thread and previews the message just sent.
        Assert.Equal((crewThread.Id, "Truck 2 is ready."), (crew.Target!.ThreadId, crew.LatestActivity!.SafePreview));
    }

    [Fact]
    public async Task ARepeatedIdempotencyKeyReplaysTheFirstAnswerAndASignedOutBearerIsRefused()
    {
        using var live = await SignInAsync(standIn.Host);
        var context = live.Context;
        var number = Assert.Single((await live.SmsInitiation.ListNumbersAsync(context, 1, 100, None)).Data);
        var started = await live.SmsInitiation.FindOrCreateAsync(context, number.Id, new NativeSmsManualContact("+15550005555", null), Key("windows_sms_start_"), None);
        // The same key is used for both sends below.
        var key = Key("windows_sms_send_");
        var first = await live.SmsMessaging.SendTextAndConfirmAsync(context, started.Id, "On my way.", key, None);
        var again = await live.SmsMessaging.SendTextAndConfirmAsync(context, started.Id, "On my way.", key, None);
        // The repeated send returns the first message's id and is flagged as an idempotent replay.
        Assert.Equal((first.Message.Id, true), (again.Message.Id, again.IdempotentReplay));

        await new NativeSessionApiAdapter(live.Http).LogoutAsync(live.Session, None);
        // Once the session is signed out, reads under the old context fail with
        // SessionGateException.
        await Assert.ThrowsAsync<SessionGateException>(() => live.Reads.ListAllAsync(context, null, ReadConnectivity.NetworkPreferred, None));
    }
}
