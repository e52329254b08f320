using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;
using static Bottle.Windows.Tests.StandIn;
using static Bottle.Windows.Tests.MessagingStandIn;

namespace Bottle.Windows.Tests;

/// <summary>
/// SMS, notes, internal chat, contacts, crews, notifications, profile and push delivery, through
/// the Core services the app's locked runtime wires, against the stand-in.
/// </summary>
public sealed class MessagingDirectoryJobsTests
{
    /// <summary>
    /// Shorthand for the token passed to every Core call below.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Unwraps a Confirmed outcome. Any other outcome case fails the test inside Assert.IsType.
    /// </summary>
    private static T Confirmed<T>(LockedMutationOutcome<T> outcome) =>
        Assert.IsType<LockedMutationOutcome<T>.Confirmed>(outcome).Value;

    [Fact]
    public async Task StartingAnSmsConversationFindsItsThreadAndSendsInIt()
    {
        await using var standIn = await StartAsync();
        var alice = await standIn.SignInAsync(Alice);
        var sms = new LockedSmsWorkflowService(alice.Executor);
        var recipient = LockedSmsRecipient.ParseDirect("+15550100777");

        var created = Confirmed(await sms.CreateThreadAsync(alice.Context, NumberAccountId, recipient, Key("windows_sms_thread_"), None));
        // A second create for the same account and recipient, with a fresh key, has to report
        // "existing" and return the first thread's id rather than open a duplicate.
        var existing = Confirmed(await sms.CreateThreadAsync(alice.Context, NumberAccountId, recipient, Key("windows_sms_thread_"), None));
        Assert.Equal(("created", "existing"), (created.Disposition, existing.Disposition));
        Assert.Equal(created.Thread.ChannelThreadId, existing.Thread.ChannelThreadId);

        var sent = Confirmed(await sms.SendAsync(alice.Context, created.Thread.ChannelThreadId, "On my way", [], Key("windows_sms_send_"), None));
        // A new send is expected to report the "queued" state, with the text as its preview.
        Assert.Equal((created.Thread.ChannelThreadId, "queued", "On my way"), (sent.Communication.ChannelThreadId, sent.Communication.DeliveryState, sent.Communication.Preview));
    }

    [Fact]
    public async Task AnInternalNoteIsAddedToAThread()
    {
        await using var standIn = await StartAsync();
        // The inbound message creates the thread, so the note goes into a thread the user did not
        // open.
        var stored = await standIn.InboundAsync(new { kind = "sms", from = "+15550100888", to = Number, text = "Is the part in?" });
        var alice = await standIn.SignInAsync(Alice);
        var thread = stored.ChannelThreadId;

        var note = Confirmed(await new LockedChannelThreadWorkflowService(alice.Executor)
            .CreateInternalNoteAsync(alice.Context, thread, "Checked stock: two left.", [Bruno.UserId], Key("windows_note_"), None));
        Assert.Equal((thread, Alice.UserId, "Checked stock: two left."), (note.ChannelThreadId, note.AuthorUserId, note.Preview));
    }

    [Fact]
    public async Task AChatMessageFromOneTeammateIsUnreadForTheOtherUntilRead()
    {
        await using var standIn = await StartAsync();
        var alice = await standIn.SignInAsync(Alice);
        var bruno = await standIn.SignInAsync(Bruno);
        var aliceChat = new LockedInternalChatService(alice.Executor);
        var brunoChat = new LockedInternalChatService(bruno.Executor);

        var recipients = await aliceChat.ListRecipientsAsync(alice.Context, "", null!, None);
        // Recipients are sorted by kind in descending order, so the expected "user" entry comes
        // before "crew" whatever order the server returns.
        Assert.Equal([("user", Bruno.UserId), ("crew", Crew.CrewId)], recipients.Items.Select(x => (x.Kind, x.Id)).OrderByDescending(x => x.Kind));
        var opened = await aliceChat.CreateThreadAsync(alice.Context, "user", Bruno.UserId, "Can you take the 3pm?", [], Key("windows_chat_thread_"), None);

        var inbox = await brunoChat.ListThreadsAsync(bruno.Context, null!, None);
        // From Bruno's side the new thread is titled with the sender's display name and counts the
        // one unread message.
        Assert.Equal((opened.Thread.ThreadId, 1, Alice.DisplayName), (inbox.Items.Single().ThreadId, inbox.Items.Single().UnreadCount, inbox.Items.Single().Title));
        var messages = await brunoChat.ListMessagesAsync(bruno.Context, opened.Thread.ThreadId, null!, None);
        Assert.Equal((Alice.UserId, "Can you take the 3pm?"), (messages.Items.Single().Sender.UserId, messages.Items.Single().Text));
        // ReadThreadAsync supplies the read-state ETag that MarkReadAsync needs as its
        // precondition.
        var read = await brunoChat.ReadThreadAsync(bruno.Context, opened.Thread.ThreadId, None);
        // Marking the initial message read takes Bruno's unread count from 1 to 0.
        Assert.Equal(0, (await brunoChat.MarkReadAsync(bruno.Context, opened.Thread.ThreadId, opened.InitialMessage.MessageId, read.ReadStateETag, None)).UnreadCount);

        var reply = await brunoChat.SendAsync(bruno.Context, opened.Thread.ThreadId, "Yes", [], Key("windows_chat_send_"), None);
        // Alice reads back the exact record that Bruno's send returned.
        Assert.Equal(reply, await aliceChat.ReadMessageAsync(alice.Context, opened.Thread.ThreadId, reply.MessageId, None));
        Assert.Equal(1, (await aliceChat.ReadThreadAsync(alice.Context, opened.Thread.ThreadId, None)).Thread.UnreadCount);
        // A crew thread takes the crew's display name as its title, where a user thread takes the
        // other person's.
        var crew = await aliceChat.CreateThreadAsync(alice.Context, "crew", Crew.CrewId, "Truck 2 is back", [], Key("windows_chat_thread_"), None);
        Assert.Equal(("crew", Crew.DisplayName), (crew.Thread.Kind, crew.Thread.Title));
    }

    [Fact]
    public async Task ContactsAndCompaniesAreCreatedEditedAndListedWithTheirHandles()
    {
        await using var standIn = await StartAsync();
        var alice = await standIn.SignInAsync(Alice);
        var contacts = new LockedContactAdapter(alice.Executor);
        var catalog = new LockedContactCatalogMutationService(alice.Executor);

        var company = await catalog.CreateCompanyAsync(alice.Context, new LockedContactCompanyWrite("Harbor Supply", "https://harbor.example"), Key("windows_company_"), None);
        // The company's endpoint list is read first because its ETag is the precondition for
        // adding a handle.
        var handles = await catalog.ReadCompanyEndpointsAsync(alice.Context, company.Company.ContactCompanyId, None);
        var withHandle = await catalog.CreateCompanyEndpointAsync(alice.Context, company.Company.ContactCompanyId,
            new LockedContactEndpointCreate("phone", "+15550100300", "Front desk", true), handles.ETag, Key("windows_company_handle_"), None);
        // The response returns the whole endpoint list, so the new handle is found by the id the
        // response reports.
        Assert.Equal("+15550100300", withHandle.Endpoints.Single(x => x.ContactEndpointId == withHandle.CreatedContactEndpointId).Value);

        var created = await contacts.CreateAsync(alice.Context, new LockedContactMutation("Dana Reyes", "Dana", "Reyes", company.Company.ContactCompanyId), Key("windows_contact_"), None);
        // Each write returns a fresh ETag that the next write needs: created.ETag goes to the
        // endpoint create, and phone.ETag goes to the update.
        var phone = await catalog.CreateEndpointAsync(alice.Context, created.Contact.ContactId, new LockedContactEndpointCreate("phone", "+15550100400", "Mobile", true),
            created.ETag, Key("windows_contact_handle_"), None);
        var updated = await contacts.UpdateAsync(alice.Context, created.Contact.ContactId,
            LockedContactMutation.From(phone.Contact) with { Department = "Purchasing" }, phone.ETag, None);
        // The read's Contact is replaced with the updated one, so this compares only the other
        // fields of the two results, such as the ETag.
        Assert.Equal(updated, await contacts.ReadAsync(alice.Context, created.Contact.ContactId, None) with { Contact = updated.Contact });

        // A search for "dana" with a limit of 50 must match exactly one contact, and that contact
        // carries the primary phone and its company.
        var listed = Assert.Single((await contacts.ListAsync(alice.Context, "dana", null, null, 50, None)).Contacts);
        Assert.Equal(("Purchasing", "+15550100400", company.Company.ContactCompanyId),
            (updated.Contact.Department, listed.PrimaryPhoneEndpoint.Value, listed.ContactCompanyId));
    }

    [Fact]
    public async Task TheDirectoryListsTeammatesAndCrews()
    {
        await using var standIn = await StartAsync();
        var alice = await standIn.SignInAsync(Alice);
        var directory = new LockedDirectoryService(alice.Executor);

        var teammates = await directory.ListTeammatesAsync(alice.Context, null, null, 50, None);
        var crews = await directory.ListCrewsAsync(alice.Context, "field", null, 50, None);
        // The teammate list holds only Bruno, so the signed-in user is not listed as their own
        // teammate.
        Assert.Equal([(Bruno.UserId, Bruno.DisplayName)], teammates.Items.Select(x => (x.UserId, x.DisplayName)));
        // The "field" filter returns the one crew, with its two members.
        Assert.Equal([(Crew.CrewId, 2)], crews.Items.Select(x => (x.CrewId, x.MemberCount)));
    }

    [Fact]
    public async Task AChatMessageNotifiesTheRecipientWhoMarksItSeenAndSetsPreferences()
    {
        await using var standIn = await StartAsync();
        var alice = await standIn.SignInAsync(Alice);
        var bruno = await standIn.SignInAsync(Bruno);
        var settings = new LockedSettingsService(alice.Executor);
        // Alice's notification center and crew chat as the live shell runs them after its own sign-in.
        using var shell = await LiveShellHarness.SignInAsync(standIn.Host);
        var center = new LockedNotificationCenterService(new LockedProductJourneys(new LockedOperationExecutor(shell.Http)), shell.Cache);
        var context = shell.Context;
        var sent = await new LockedInternalChatService(bruno.Executor).CreateThreadAsync(bruno.Context, "user", Alice.UserId, "Gate code is 4411", [], Key("windows_chat_thread_"), None);
        // Both a chat message and an inbound SMS arrive, yet the unread page below has to hold
        // just the chat notification.
        await standIn.InboundAsync(new { kind = "sms", from = "+15550100999", to = Number, text = "Running late" });

        var page = await center.ListPageAsync(context, "unread", null, None);
        var item = Assert.Single(page.Items);
        // The notification targets the chat thread, and its activity id is the first message, with
        // one unseen item.
        Assert.Equal((1, sent.Thread.ThreadId, sent.InitialMessage.MessageId), (page.UnseenCount, item.Target.Id, item.Target.ActivityId));
        Assert.Equal("read", (await center.MarkReadAsync(context, item.Id, Key("windows_notification_read_"), None)).State);
        // Following the target opens the thread, and its single message is the one the
        // notification pointed at.
        var opened = await new LockedInternalChatService(new LockedOperationExecutor(shell.Http)).ListMessagesAsync(context, item.Target.Id, null!, None);
        Assert.Equal(item.Target.ActivityId, Assert.Single(opened.Items).MessageId);
        Assert.Equal(0, (await center.ListPageAsync(context, "unread", null, None)).UnseenCount);

        var preferences = await settings.ReadNotificationPreferencesAsync(alice.Context, None);
        // The third flag is the internal chat preference, as the next assertion shows. The ETag
        // from the read is the write's precondition.
        var saved = await settings.ReplaceNotificationPreferencesAsync(alice.Context, new(true, true, false, true, true), preferences.ETag, None);
        Assert.False(saved.Value.InternalChat);
        await new LockedInternalChatService(bruno.Executor).SendAsync(bruno.Context, sent.Thread.ThreadId, "Also bring the ladder", [], Key("windows_chat_send_"), None);
        // With chat notifications off, Bruno's second message adds nothing, so the "all" page
        // still holds one item.
        Assert.Single((await center.ListPageAsync(context, "all", null, None)).Items);
    }

    [Fact]
    public async Task TheProfileCarriesTheUserAndTheirAvatar()
    {
        await using var standIn = await StartAsync();
        var alice = await standIn.SignInAsync(Alice);
        var profiles = new LockedProfileService(alice.Executor);
        // Attachments go through the raw HttpClient rather than the executor.
        var attachments = new LockedAttachmentService(alice.Http);

        var profile = await profiles.ReadAsync(alice.Context, None);
        Assert.Equal((Alice.UserId, Alice.DisplayName, Alice.EmailAddress, null), (profile.Value.User.UserId, profile.Value.User.DisplayName, profile.Value.EmailAddress, profile.Value.User.AvatarId));
        // A picture is uploaded as an attachment and set as the avatar.
        var image = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        // The upload is declared with its byte length and the lowercase hex SHA-256 of the
        // content. The server can then check what arrives against these.
        var upload = await attachments.CreateUploadAsync(alice.Context, new(new("sms"), "avatar.png", "image/png", image.Length,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(image)).ToLowerInvariant()), Key("windows_upload_"), None);
        // Create, put content and complete must run in that order, and each step passes on the
        // upload's latest ETag.
        upload = await attachments.PutContentAsync(alice.Context, upload.Upload, upload.ETag, image, Key("windows_upload_part_"), None);
        var uploaded = await attachments.CompleteUploadAsync(alice.Context, upload.Upload, upload.ETag, Key("windows_upload_done_"), None);
        // The avatar write uses the profile ETag from the first read and returns the new avatar
        // id.
        var avatarId = (await profiles.PutAvatarAsync(alice.Context, uploaded.Attachment.AttachmentId, profile.ETag, None)).Value.User.AvatarId!;

        Assert.Equal(avatarId, (await profiles.ReadAsync(alice.Context, None)).Value.User.AvatarId);
        // The avatar read back has to match the uploaded bytes exactly.
        Assert.Equal(image, await profiles.ReadAvatarAsync(alice.Context, avatarId, None));
    }

    [Fact]
    public async Task AnInboundSmsIsPushedToTheEnrolledReceiverAndItsTapOpensTheMessage()
    {
        await using var standIn = await StartAsync();
        var alice = await standIn.SignInAsync(Alice);
        var receivers = new LockedNotificationReceiverService(alice.Executor);
        var enrolled = await receivers.EnrollWindowsAsync(alice.Context, "windows_install_0001", "https://wns.example/channel/0001", Key("windows_receiver_"), None);
        // Activating and then refreshing leaves the receiver with the refresh credential used
        // below.
        var active = await receivers.ActivateAsync(enrolled, Key("windows_receiver_activate_"), None);
        active = await receivers.RefreshAsync(active, Key("windows_receiver_refresh_"), None);
        // Enrolling the same install and channel again returns no activation credential.
        Assert.Null((await receivers.EnrollWindowsAsync(alice.Context, "windows_install_0001", "https://wns.example/channel/0001", Key("windows_receiver_"), None)).ActivationCredential);

        var stored = await standIn.InboundAsync(new { kind = "sms", from = "+15550100999", to = Number, text = "Running late" });
        var delivered = new List<NotificationDeliveryChange>();
        NotificationBadge? badge = null;
        var proof = "";
        // The secret is handed over only through a callback, so it is copied out into proof.
        active.RefreshCredential.UseSecret(value => proof = value);
        // The worker's authority is built from the receiver's id, proof, revision and expiry, and
        // the worker asks the factory for it when needed.
        var authority = new NotificationWorkerAuthority(active.Receiver.ReceiverId, proof,
            active.Receiver.AuthorizationRevision.ToString(), active.Receiver.ExpiresAt);
        var worker = new NotificationDeliveryWorker(alice.Http, () => authority,
            (_, changes, _) => { delivered.AddRange(changes); return Task.CompletedTask; }, (value, _) => { badge = value; return Task.CompletedTask; });
        await worker.SynchronizeAsync(None);
        var change = Assert.Single(delivered);
        // The single delivery points at the stored SMS, and the badge counts one unread item.
        Assert.Equal((1L, stored.CommunicationId), (badge!.UnreadCount, change.Target["communicationId"]));

        // The notification id resolves to the same thread and communication the inbound message
        // created.
        var route = await new LockedNotificationRouteService(alice.Executor).ResolveAsync(alice.Context, change.NotificationId, None);
        Assert.Equal((stored.ChannelThreadId, stored.CommunicationId), (route.ChannelThreadId, route.CommunicationId));
        // A second sync delivers nothing new, so the list still holds one change.
        await worker.SynchronizeAsync(None);
        Assert.Single(delivered);
        Assert.True((await receivers.RevokeAsync(alice.Credentials, active.Receiver.ReceiverId, Key("windows_receiver_revoke_"), None)).Acknowledged);
    }

    [Fact]
    public async Task AnInboundSmsReachesTheSqliteCacheThroughTheSharedSyncStream()
    {
        await using var standIn = await StartAsync();
        var alice = await AcceptLongLivedAsync(await standIn.SignInAsync(Alice));
        // A fresh folder for each run keeps the SQLite file from carrying state between runs.
        var folder = Path.Combine(Path.GetTempPath(), "bottle-sync-" + Guid.NewGuid().ToString("N"));
        var context = alice.Context;
        // The disk cache, its owner and the coordinator as WindowsLockedProductApiRuntime.Create wires them.
        var disk = new ConversationDiskCache(folder, new XorProtector(), () => (1L << 40, 1L << 39));
        // The owner ties the cache to the server's scheme, host and port, plus user, organization
        // and authorization revision.
        var owner = new ConversationCacheOwner(alice.Http.BaseAddress!.GetLeftPart(UriPartial.Authority), context.UserId, context.OrganizationId, context.AuthorizationRevision.ToString());
        // The session is fingerprinted as the lowercase hex SHA-256 of its UTF-8 id.
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(context.SessionId))).ToLowerInvariant();
        // The coordinator and the checks below open the store through this same function, so both
        // see the same owner and fingerprint.
        Task<ConversationCacheLease> OpenStore(CancellationToken ct) => disk.OpenCurrentAsync(owner, fingerprint, () => true, ct);
        // Every gate callback here returns true or does nothing, so only the session's expiry can
        // stop the sync.
        var coordinator = new Bottle.Windows.Core.Realtime.SharedCacheSyncCoordinator(new LockedSharedCacheService(alice.Executor), disk, context, OpenStore,
            () => true, () => context.ExpiresAt > DateTimeOffset.UtcNow, new LockedSessionAdmissionService(alice.Executor), _ => Task.CompletedTask, () => (true, null));
        using var lifetime = new CancellationTokenSource();
        // The run starts without being awaited and keeps going until the token is cancelled in the
        // finally block.
        var running = coordinator.RunAsync(lifetime.Token);
        try
        {
            // The SMS is sent only after the stream is connected, so it has to arrive through the
            // stream.
            await EventuallyAsync(() => Task.FromResult(coordinator.IsConnected), "the shared stream is ready (" + coordinator.SupportText + ")");
            var stored = await standIn.InboundAsync(new { kind = "sms", from = "+15550100555", to = Number, text = "Running late" });
            var communicationId = stored.CommunicationId;

            SharedSyncReference? reference = null;
            // The test polls the SQLite file directly, not the coordinator, until a reference row
            // appears.
            await EventuallyAsync(async () => (reference = await CachedReferenceAsync(folder, communicationId)) is not null, "the message is in the cache (" + coordinator.SupportText + ")");
            var lease = await OpenStore(None);
            var client = (await disk.OpenCacheInstallationAsync(lease, None)).Client;
            // The reference found in the file is read back through the cache to check its preview
            // and direction.
            var value = await disk.ReadSharedValueAsync(lease, client, reference!, None);
            Assert.Equal(("Running late", "inbound"), (value!.Value.GetProperty("preview").GetString(), value.Value.GetProperty("direction").GetString()));
        }
        finally
        {
            // The run is cancelled and awaited before the cache is disposed, so nothing still
            // writes to it.
            await lifetime.CancelAsync();
            await running;
            await disk.DisposeAsync();
            // Clearing the pools drops pooled connections to the file before the folder is
            // deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    /// <summary>The shared reference the SQLite cache holds for a communication, read from the file.</summary>
    private static async Task<SharedSyncReference?> CachedReferenceAsync(string folder, string communicationId)
    {
        // Read-only and unpooled, so each poll opens the file briefly and holds no connection
        // between polls.
        await using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(folder, "messages.sqlite")};Mode=ReadOnly;Pooling=False");
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // Only a reference that is not withdrawn counts.
        command.CommandText = "SELECT representation_id,revision,payload_schema,published_position FROM shared_sync_refs WHERE resource_type='communication' AND resource_id=$id AND withdrawn=0";
        command.Parameters.AddWithValue("$id", communicationId);
        // A SqliteException from the query counts as not yet cached, so the caller's polling keeps
        // waiting instead of failing.
        try
        {
            await using var row = await command.ExecuteReaderAsync();
            // Only the first matching row is read, and no row gives null.
            return await row.ReadAsync() ? new SharedSyncReference("communication", communicationId, row.GetString(0), row.GetString(1), row.GetString(2), row.GetString(3)) : null;
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { return null; }
    }
}
