// Stand-in: the live shell's email actions and drafts: message content, from-identities,
// recipient resolution, read marks, work state, folders, pins, internal notes, contact association
// and creation for an inbound email, and drafts with their attachments, all kept in the
// communications and contacts stores.
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BottleServer;

internal sealed class LiveDraft
{
    public required string DraftId { get; init; }
    public required string OrganizationId { get; init; }
    public required string UserId { get; init; }
    public required string MailboxId { get; init; }
    public string? ThreadId { get; set; }
    public required string FromEndpointId { get; init; }
    public required string ToEndpointId { get; init; }
    public required string Subject { get; init; }
    public string PlainText { get; set; } = "";
    public JsonElement? SignatureReference { get; set; }
    public JsonElement? TemplateReference { get; set; }
    public long? BaseThreadRevision { get; init; }
    public ulong Revision { get; set; } = 1;
    public DateTimeOffset UpdatedAt { get; set; }
    public List<LiveDraftAttachment> Attachments { get; } = [];
    public string ETag => StandInState.Tag("dft", DraftId, Revision);
}

internal sealed class LiveDraftAttachment
{
    public required string AttachmentId { get; init; }
    public required string FileName { get; init; }
    public required string DeclaredContentType { get; init; }
    public required string Sha256 { get; init; }
    public required long SizeBytes { get; init; }
    public required int Ordinal { get; init; }
    /// <summary>"staged", "uploaded", "finalized" or "removed".</summary>
    public string UploadState { get; set; } = "staged";
    public byte[]? Bytes { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

internal sealed record LiveWorkMark(string UserId, string DisplayName, DateTimeOffset At);

internal sealed record LivePin(string UserId, DateTimeOffset At);

public sealed partial class StandInState
{
    internal Dictionary<string, LiveDraft> LiveDrafts { get; } = new(StringComparer.Ordinal);
    /// <summary>Who last set each thread's work state, by thread id.</summary>
    internal Dictionary<string, LiveWorkMark> LiveWork { get; } = new(StringComparer.Ordinal);
    /// <summary>Pinned communications and notes, by thread id and target id.</summary>
    internal Dictionary<(string ThreadId, string TargetId), LivePin> LivePins { get; } = new();
    /// <summary>The association revision of each conversation's outside party, by conversation id.</summary>
    internal Dictionary<string, long> LiveAssociations { get; } = new(StringComparer.Ordinal);
    /// <summary>The addresses behind the endpoint ids the stand-in has handed out.</summary>
    internal Dictionary<string, string> LiveEndpoints { get; } = new(StringComparer.Ordinal);

    internal long LiveAssociationRevision(string conversationId) => LiveAssociations.GetValueOrDefault(conversationId, 1);
}

internal static partial class LiveShell
{
    internal static string? ContactName(StandInState state, StoredConversation conversation) =>
        conversation.ContactId is { } id && state.Contacts.TryGetValue(id, out var contact) ? contact.DisplayName : null;

    private static readonly Regex UnsafeHtml = new(
        @"<\s*(?:script|iframe|object|embed|form|input|button|textarea|select|base|meta)\b|javascript:|vbscript:|\son[a-z]+\s*=|\s(?:srcdoc|formaction|autofocus|download|contenteditable)\b|(?:href|src|action)\s*=\s*['""]?\s*(?:data|file|blob):",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static object Identity(StandInState state, string userId) =>
        new { userId, displayName = UserName(state, userId) ?? userId, avatarUrl = (string?)null };

    private static void MapMail(WebApplication app, StandInState state)
    {
        Route(app, state, "GET", "/api/v2/communications/{communicationId}/content", call =>
        {
            RequireLive(call, "mail:read");
            var communication = Communication(call, call.Route("communicationId"));
            if (communication.Channel != "email") throw new LockedError(404, "resource_not_found", "The communication has no mail content.");
            var ordinal = 0;
            return Ok(new
            {
                id = "cnt_" + communication.CommunicationId,
                communicationId = communication.CommunicationId,
                contentRevision = (long)communication.Revision,
                plainText = communication.Text,
                // HTML that carries active or remote-loading content is withheld; the plain text stays.
                sanitizedHtml = communication.Html is { } html && !UnsafeHtml.IsMatch(html) ? html : null,
                remoteContentBlocked = true,
                attachments = communication.AttachmentIds.Select(id => call.State.Attachments[id]).Select(x => new
                {
                    id = x.AttachmentId,
                    communicationId = communication.CommunicationId,
                    fileName = x.FileName,
                    disposition = "attachment",
                    ordinal = ordinal++,
                    declaredContentType = x.ContentType.ToLowerInvariant(),
                    detectedContentType = x.ContentType.ToLowerInvariant(),
                    sizeBytes = (long)x.Bytes.Length,
                    scanState = "clean",
                    releaseState = "downloadable",
                    previewState = "unavailable",
                    availability = "downloadOnly",
                    downloadUrl = $"/api/v2/communications/{communication.CommunicationId}/attachments/{x.AttachmentId}/content",
                    previewUrl = (string?)null,
                }).ToArray(),
                disclosure = new { sourceType = "email", fullSourceAvailable = true, rawSourceAvailableToUser = false },
            });
        });

        app.MapGet("/api/v2/communications/{communicationId}/attachments/{attachmentId}/content", (HttpContext http, string communicationId, string attachmentId) =>
        {
            http.Response.Headers.CacheControl = "no-store";
            lock (state.Gate)
            {
                NativeSession session;
                try { session = Authenticate(http, state); }
                catch (LockedError error) { return Results.Json(new { success = false, error = new { code = error.Code, message = error.Message } }, statusCode: error.Status); }
                if (!state.Communications.TryGetValue(communicationId, out var communication) || communication.OrganizationId != session.ActiveOrganizationId ||
                    !communication.AttachmentIds.Contains(attachmentId))
                    return Results.Json(new { success = false, error = new { code = "resource_not_found", message = "No such attachment." } }, statusCode: 404);
                var attachment = state.Attachments[attachmentId];
                return Results.Bytes(attachment.Bytes, attachment.ContentType);
            }
        });

        Route(app, state, "GET", "/api/v2/mailboxes/{mailboxId}/from-identities", call =>
        {
            RequireLive(call, "mail:send");
            var mailbox = Mailbox(call, call.Route("mailboxId"));
            var endpoint = EndpointId(mailbox.Address);
            call.State.LiveEndpoints[endpoint] = mailbox.Address;
            return Page(new[]
            {
                new
                {
                    fromEndpointId = endpoint, addressId = endpoint, mailboxId = mailbox.CommunicationAccountId, accountId = mailbox.CommunicationAccountId,
                    address = mailbox.Address, displayName = mailbox.DisplayName, capabilityState = "enabled",
                },
            }, new LivePage(call.State.LiveSnapshotAt(call.OrganizationId), null));
        });

        Route(app, state, "POST", "/api/v2/email-recipient-endpoints/resolve", call =>
        {
            RequireLive(call, "mail:send");
            Mailbox(call, call.Text("mailboxId"));
            var address = StandInState.NormalizeAddress(call.Text("address"));
            if (!address.Contains('@')) throw new LockedError(422, "validation_failed", "An email address is required.");
            var endpoint = EndpointId(address);
            call.State.LiveEndpoints[endpoint] = address;
            var contact = ContactWith(call.State, call.OrganizationId, address);
            return Ok(new
            {
                id = endpoint,
                organizationId = call.OrganizationId,
                kind = "email",
                normalizedValue = address,
                displayValue = address,
                contactId = contact?.ContactId,
                effectiveFrom = contact?.CreatedAt ?? call.State.Now,
                effectiveTo = (DateTimeOffset?)null,
                associationState = contact is null ? "unlinked" : "confirmed",
            });
        });

        Route(app, state, "POST", "/api/v2/email-threads/{threadId}/read", call =>
        {
            var thread = EmailThread(call, call.Route("threadId"));
            var through = Communication(call, call.Text("throughCommunicationId"));
            if (through.ChannelThreadId != thread.ChannelThreadId) throw new LockedError(422, "validation_failed", "The communication is not in the thread.");
            var now = call.State.Now;
            // A read mark never moves back: an older mark answers with the current one.
            if (thread.ReadThroughCommunicationId is { } current && call.State.Communications[current].Sequence > through.Sequence)
                through = call.State.Communications[current];
            thread.ReadThroughCommunicationId = through.CommunicationId;
            foreach (var item in call.State.Communications.Values.Where(x => x.ChannelThreadId == thread.ChannelThreadId && x.Direction == "inbound" && x.Sequence <= through.Sequence && x.ReadBy is null))
                item.ReadBy = (call.User.UserId, call.User.DisplayName, now);
            thread.Unread = call.State.Communications.Values.Any(x => x.ChannelThreadId == thread.ChannelThreadId && x.Direction == "inbound" && x.ReadBy is null);
            return Ok(new
            {
                threadId = thread.ChannelThreadId,
                throughCommunicationId = through.CommunicationId,
                throughSequence = through.Sequence,
                readByUserId = call.User.UserId,
                readBy = Identity(call.State, call.User.UserId),
                readAt = now,
                updatedAt = now,
            });
        });

        Route(app, state, "PATCH", "/api/v2/email-threads/{threadId}/work-state", call =>
        {
            RequireLive(call, "communication:workflow");
            var thread = EmailThread(call, call.Route("threadId"));
            var wanted = call.Text("state");
            if (wanted is not ("open" or "complete")) throw new LockedError(422, "validation_failed", "state is open or complete.");
            if (call.RequireBody().GetProperty("expectedRevision").GetInt64() != (long)thread.Revision)
                throw new LockedError(409, "revision_conflict", "The thread changed.");
            thread.Workflow = wanted;
            thread.WorkflowRevision++;
            thread.Revision++;
            var now = call.State.Now;
            call.State.LiveWork[thread.ChannelThreadId] = new LiveWorkMark(call.User.UserId, call.User.DisplayName, now);
            var basis = NeedsReply(call.State, thread);
            return Ok(new
            {
                threadId = thread.ChannelThreadId,
                mailboxId = thread.CommunicationAccountId,
                state = wanted,
                needsReply = basis is not null,
                needsReplyBasisCommunicationId = basis?.CommunicationId,
                updatedByUserId = call.User.UserId,
                updatedAt = now,
                revision = (long)thread.Revision,
                updatedBy = Identity(call.State, call.User.UserId),
            });
        });

        Route(app, state, "PATCH", "/api/v2/email-threads/{threadId}/folder", call =>
        {
            RequireLive(call, "communication:workflow");
            var thread = EmailThread(call, call.Route("threadId"));
            var folder = call.Text("folder");
            if (folder is not ("inbox" or "archive" or "spam" or "trash")) throw new LockedError(422, "validation_failed", "Unknown folder.");
            var expected = call.RequireBody().GetProperty("expectedRevision").GetInt64();
            if (expected != 0 && expected != (long)thread.Revision) throw new LockedError(409, "revision_conflict", "The thread changed.");
            if (thread.Folder != folder)
            {
                thread.Folder = folder;
                thread.Revision++;
                thread.UpdatedAt = call.State.Now;
            }
            return Ok(new { threadId = thread.ChannelThreadId, mailboxId = thread.CommunicationAccountId, folder, revision = (long)thread.Revision, updatedAt = thread.UpdatedAt });
        });

        Route(app, state, "POST", "/api/v2/email-threads/{threadId}/internal-notes", call =>
        {
            RequireLive(call, "communication:internal-note:write");
            var thread = EmailThread(call, call.Route("threadId"));
            var text = call.Text("plainText");
            var note = call.State.StoreCommunication(new NewCommunication
            {
                OrganizationId = call.OrganizationId, Kind = "internal_note", Direction = "internal",
                ChannelThreadId = thread.ChannelThreadId, Text = text, AuthorUserId = call.User.UserId,
            });
            return Ok(new
            {
                id = note.CommunicationId,
                organizationId = note.OrganizationId,
                threadId = thread.ChannelThreadId,
                mailboxId = thread.CommunicationAccountId,
                kind = "internalNote",
                authoredByUserId = call.User.UserId,
                authoredBy = Identity(call.State, call.User.UserId),
                plainText = note.Text,
                revision = (long)note.Revision,
                createdAt = note.OccurredAt,
                updatedAt = note.OccurredAt,
            }, 201);
        });

        foreach (var method in new[] { "PUT", "DELETE" })
            Route(app, state, method, "/api/v2/email-threads/{threadId}/pins/{targetId}", call =>
            {
                RequireLive(call, "communication:internal-note:write");
                var thread = EmailThread(call, call.Route("threadId"));
                var target = Communication(call, call.Route("targetId"));
                if (target.ChannelThreadId != thread.ChannelThreadId) throw new LockedError(404, "resource_not_found", "The target is not in the thread.");
                var key = (thread.ChannelThreadId, target.CommunicationId);
                var pinned = call.Http.Request.Method == "PUT";
                if (pinned) call.State.LivePins.TryAdd(key, new LivePin(call.User.UserId, call.State.Now));
                else call.State.LivePins.Remove(key);
                thread.Pinned = call.State.LivePins.Keys.Any(x => x.ThreadId == thread.ChannelThreadId);
                var pin = call.State.LivePins.GetValueOrDefault(key);
                return Ok(new
                {
                    threadId = thread.ChannelThreadId,
                    mailboxId = thread.CommunicationAccountId,
                    targetKind = target.Kind == "internal_note" ? "internal_note" : "communication",
                    targetId = target.CommunicationId,
                    pinned,
                    pinnedByUserId = pin?.UserId,
                    pinnedAt = pin?.At,
                });
            });

        Route(app, state, "POST", "/api/v2/communications/{communicationId}/association", call =>
        {
            RequireLive(call, "communication:reassign");
            var (communication, conversation, revision) = Associable(call);
            if (call.RequireBody().GetProperty("moveHistoricalThread").GetBoolean()) throw new LockedError(422, "validation_failed", "Moving history is not offered.");
            if (!call.State.Contacts.TryGetValue(call.Text("contactId"), out var contact) || contact.OrganizationId != call.OrganizationId || contact.Archived)
                throw new LockedError(404, "resource_not_found", "No such contact.");
            return Ok(Associate(call, communication, conversation, contact, revision));
        });

        Route(app, state, "POST", "/api/v2/communications/{communicationId}/contact", call =>
        {
            RequireLive(call, "communication:reassign");
            var (communication, conversation, revision) = Associable(call);
            var input = call.RequireBody().GetProperty("contact");
            var name = LockedCall.Text(input, "name");
            var email = StandInState.NormalizeAddress(LockedCall.Text(input, "email"));
            if (communication.Direction != "inbound" || communication.Channel != "email" || email != communication.Counterpart)
                throw new LockedError(422, "validation_failed", "The contact's email must be the inbound sender.");
            var contact = new StoredContact
            {
                ContactId = StandInState.NewId("ctc_"), OrganizationId = call.OrganizationId, CreatedAt = call.State.Now, UpdatedAt = call.State.Now,
                DisplayName = name, GivenName = LockedCall.Optional(input, "firstName"), FamilyName = LockedCall.Optional(input, "lastName"),
                BusinessName = LockedCall.Optional(input, "company"),
            };
            call.State.Contacts[contact.ContactId] = contact;
            var association = Associate(call, communication, conversation, contact, revision);
            return new LiveReply(201, new
            {
                success = true,
                data = new
                {
                    contact = new { id = contact.ContactId, name, firstName = contact.GivenName, lastName = contact.FamilyName, company = contact.BusinessName, email, phone = (string?)null },
                    association,
                    receipt = new
                    {
                        kind = "communicationContactCreateReceipt", schemaVersion = 1, organizationId = call.OrganizationId,
                        communicationId = communication.CommunicationId, contactId = contact.ContactId,
                        associationRevision = call.State.LiveAssociationRevision(conversation.ContactConversationId), result = "created",
                    },
                },
                meta = new { contractVersion = Contract },
            });
        });

        MapDrafts(app, state);
    }

    /// <summary>The communication, its conversation and the association revision the request expects (which must be current).</summary>
    private static (StoredCommunication, StoredConversation, long) Associable(LiveCall call)
    {
        var communication = Communication(call, call.Route("communicationId"));
        var conversation = call.State.Conversations[communication.ContactConversationId];
        var revision = call.State.LiveAssociationRevision(conversation.ContactConversationId);
        if (call.RequireBody().GetProperty("expectedAssociationRevision").GetInt64() != revision)
            throw new LockedError(409, "revision_conflict", "The association changed.");
        return (communication, conversation, revision);
    }

    /// <summary>Links the conversation's outside party to the contact: the contact gains the address as a handle.</summary>
    private static object Associate(LiveCall call, StoredCommunication communication, StoredConversation conversation, StoredContact contact, long revision)
    {
        var kind = conversation.Counterpart.Contains('@') ? "email" : "phone";
        if (!contact.Endpoints.Any(x => x.Kind == kind && StandInState.NormalizeAddress(x.Value) == conversation.Counterpart))
        {
            contact.Endpoints.Add(new StoredEndpoint
            {
                ContactEndpointId = StandInState.NewId("cep_"), Kind = kind, Value = conversation.Counterpart, Label = "Work",
                IsPrimary = contact.Endpoints.All(x => x.Kind != kind),
            });
            contact.Revision++;
            contact.UpdatedAt = call.State.Now;
            call.State.CatalogRevision++;
        }
        conversation.ContactId = contact.ContactId;
        conversation.Revision++;
        call.State.LiveAssociations[conversation.ContactConversationId] = revision + 1;
        return new
        {
            communicationId = communication.CommunicationId,
            endpointId = EndpointId(conversation.Counterpart),
            contactId = contact.ContactId,
            associationState = "confirmed",
            associationRevision = revision + 1,
            moveHistoricalThread = false,
            updatedAt = call.State.Now,
        };
    }

    private static StoredContact? ContactWith(StandInState state, string organizationId, string address) =>
        state.Contacts.Values.FirstOrDefault(x => x.OrganizationId == organizationId && !x.Archived &&
            x.Endpoints.Any(e => StandInState.NormalizeAddress(e.Value) == address));

    // ---- drafts ------------------------------------------------------------------------------

    private static void MapDrafts(WebApplication app, StandInState state)
    {
        Route(app, state, "POST", "/api/v2/email-drafts", call =>
        {
            RequireLive(call, "mail:send");
            var mailbox = Mailbox(call, call.Text("mailboxId"));
            var threadId = call.OptionalText("threadId");
            if (threadId is not null) EmailThread(call, threadId);
            var from = call.Text("fromEndpointId");
            var to = call.Text("toEndpointId");
            if (from != EndpointId(mailbox.Address) || !call.State.LiveEndpoints.ContainsKey(to))
                throw new LockedError(422, "validation_failed", "Unknown sender or recipient endpoint.");
            var body = call.RequireBody();
            var draft = new LiveDraft
            {
                DraftId = StandInState.NewId("dft_"), OrganizationId = call.OrganizationId, UserId = call.User.UserId,
                MailboxId = mailbox.CommunicationAccountId, ThreadId = threadId, FromEndpointId = from, ToEndpointId = to,
                Subject = call.Text("subject"), PlainText = LockedCall.Optional(body.GetProperty("content"), "plainText") ?? "",
                SignatureReference = Reference(body, "signatureReference"), TemplateReference = Reference(body, "templateReference"),
                BaseThreadRevision = body.TryGetProperty("baseThreadRevision", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetInt64() : null,
                UpdatedAt = call.State.Now,
            };
            call.State.LiveDrafts[draft.DraftId] = draft;
            return Ok(DraftOf(draft), 201, draft.ETag);
        });

        Route(app, state, "GET", "/api/v2/email-drafts/{draftId}", call =>
        {
            var draft = Draft(call);
            return Ok(DraftOf(draft), 200, draft.ETag);
        });

        Route(app, state, "PATCH", "/api/v2/email-drafts/{draftId}", call =>
        {
            var draft = Draft(call);
            call.RequireIfMatch(draft.ETag);
            var body = call.RequireBody();
            if (body.GetProperty("expectedRevision").GetInt64() != (long)draft.Revision) throw new LockedError(412, "precondition_failed", "The draft changed.");
            draft.PlainText = LockedCall.Optional(body.GetProperty("content"), "plainText") ?? "";
            draft.SignatureReference = Reference(body, "signatureReference");
            draft.TemplateReference = Reference(body, "templateReference");
            draft.Revision++;
            draft.UpdatedAt = call.State.Now;
            return Ok(DraftOf(draft), 200, draft.ETag);
        });

        Route(app, state, "DELETE", "/api/v2/email-drafts/{draftId}", call =>
        {
            var draft = Draft(call);
            call.RequireIfMatch(draft.ETag);
            call.State.LiveDrafts.Remove(draft.DraftId);
            return Ok(new { id = draft.DraftId, state = "discarded", threadId = draft.ThreadId, discardedAt = call.State.Now });
        });

        Route(app, state, "POST", "/api/v2/email-drafts/{draftId}/send", call =>
        {
            var draft = Draft(call);
            var body = call.RequireBody();
            if (body.GetProperty("expectedDraftRevision").GetInt64() != (long)draft.Revision) throw new LockedError(412, "precondition_failed", "The draft changed.");
            if (draft.ThreadId is { } threadId && body.GetProperty("expectedThreadRevision").GetInt64() is var expected && expected != 0 &&
                expected != (long)call.State.Threads[threadId].Revision)
                throw new LockedError(409, "send_collision", "The thread changed since the draft was written.");
            var attachments = draft.Attachments.Where(x => x.UploadState == "finalized")
                .Select(x => call.State.StoreAttachment(call.OrganizationId, x.FileName, x.DeclaredContentType, x.Bytes!).AttachmentId).ToArray();
            var sent = call.State.StoreCommunication(new NewCommunication
            {
                OrganizationId = call.OrganizationId, Kind = "email", Direction = "outbound",
                CommunicationAccountId = draft.ThreadId is null ? draft.MailboxId : null, ChannelThreadId = draft.ThreadId,
                Counterpart = call.State.LiveEndpoints[draft.ToEndpointId], Subject = draft.Subject, Text = draft.PlainText,
                AuthorUserId = call.User.UserId, Delivery = "queued", AttachmentIds = attachments,
            });
            call.State.LiveDrafts.Remove(draft.DraftId);
            return Ok(new
            {
                id = "op_" + sent.CommunicationId,
                kind = "emailSend",
                state = "queued",
                communicationId = sent.CommunicationId,
                idempotencyKey = call.IdempotencyKey,
                createdAt = sent.OccurredAt,
            }, 202);
        });

        Route(app, state, "POST", "/api/v2/email-drafts/{draftId}/attachments", call =>
        {
            var draft = Draft(call);
            var body = call.RequireBody();
            if (body.GetProperty("expectedDraftRevision").GetInt64() != (long)draft.Revision) throw new LockedError(412, "precondition_failed", "The draft changed.");
            var size = body.GetProperty("sizeBytes").GetInt64();
            var ordinal = body.GetProperty("ordinal").GetInt32();
            if (size is < 0 or > 20L * 1024 * 1024 || draft.Attachments.Any(x => x.Ordinal == ordinal && x.UploadState != "removed"))
                throw new LockedError(422, "validation_failed", "The attachment does not fit the draft.");
            var attachment = new LiveDraftAttachment
            {
                AttachmentId = StandInState.NewId("dat_"), FileName = call.Text("fileName"), DeclaredContentType = call.Text("declaredContentType"),
                Sha256 = call.Text("sha256").ToLowerInvariant(), SizeBytes = size, Ordinal = ordinal, UpdatedAt = call.State.Now,
            };
            draft.Attachments.Add(attachment);
            return Ok(AttachmentOf(draft, attachment), 201);
        });

        // The upload is multipart (one "file" part), so it is read here rather than as JSON.
        app.MapPut("/api/v2/email-drafts/{draftId}/attachments/{attachmentId}/content", async (HttpContext http, string draftId, string attachmentId) =>
        {
            http.Response.Headers.CacheControl = "no-store";
            byte[]? bytes = null;
            if (http.Request.HasFormContentType)
            {
                var form = await http.Request.ReadFormAsync();
                if (form.Files.GetFile("file") is { } file)
                {
                    using var buffer = new MemoryStream();
                    await file.CopyToAsync(buffer);
                    bytes = buffer.ToArray();
                }
            }
            LiveReply reply;
            try
            {
                lock (state.Gate)
                {
                    var call = Call(http, state, Authenticate(http, state), null, Locked.Header(http, "Idempotency-Key"));
                    var draft = Draft(call);
                    var attachment = draft.Attachments.FirstOrDefault(x => x.AttachmentId == attachmentId && x.UploadState != "removed")
                        ?? throw new LockedError(404, "resource_not_found", "No such attachment.");
                    if (bytes is null || bytes.LongLength != attachment.SizeBytes ||
                        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant() != attachment.Sha256)
                        throw new LockedError(422, "validation_failed", "The upload does not match the staged attachment.");
                    attachment.Bytes = bytes;
                    if (attachment.UploadState == "staged") attachment.UploadState = "uploaded";
                    attachment.UpdatedAt = state.Now;
                    reply = Ok(AttachmentOf(draft, attachment));
                }
            }
            catch (LockedError error) { reply = new LiveReply(error.Status, new { success = false, error = new { code = error.Code, message = error.Message } }); }
            await WriteAsync(http, reply.Status, reply.Body, reply.ETag);
        });

        Route(app, state, "POST", "/api/v2/email-drafts/{draftId}/attachments/{attachmentId}/finalize", call =>
        {
            var (draft, attachment) = DraftAttachment(call);
            if (attachment.UploadState is not ("uploaded" or "finalized")) throw new LockedError(409, "upload_incomplete", "The attachment was not uploaded.");
            attachment.UploadState = "finalized";
            attachment.UpdatedAt = call.State.Now;
            return Ok(AttachmentOf(draft, attachment));
        });

        Route(app, state, "DELETE", "/api/v2/email-drafts/{draftId}/attachments/{attachmentId}", call =>
        {
            var (draft, attachment) = DraftAttachment(call);
            attachment.UploadState = "removed";
            attachment.Bytes = null;
            attachment.UpdatedAt = call.State.Now;
            return Ok(AttachmentOf(draft, attachment));
        });
    }

    private static JsonElement? Reference(JsonElement body, string name) =>
        body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? value.Clone() : null;

    private static LiveDraft Draft(LiveCall call)
    {
        RequireLive(call, "mail:send");
        return call.State.LiveDrafts.TryGetValue(call.Route("draftId"), out var draft) && draft.UserId == call.User.UserId && draft.OrganizationId == call.OrganizationId
            ? draft : throw new LockedError(404, "resource_not_found", "No such draft.");
    }

    private static (LiveDraft, LiveDraftAttachment) DraftAttachment(LiveCall call)
    {
        var draft = Draft(call);
        var attachment = draft.Attachments.FirstOrDefault(x => x.AttachmentId == call.Route("attachmentId"))
            ?? throw new LockedError(404, "resource_not_found", "No such attachment.");
        return (draft, attachment);
    }

    private static object DraftOf(LiveDraft draft) => new
    {
        id = draft.DraftId,
        organizationId = draft.OrganizationId,
        mailboxId = draft.MailboxId,
        threadId = draft.ThreadId,
        ownerUserId = draft.UserId,
        fromEndpointId = draft.FromEndpointId,
        toEndpointId = draft.ToEndpointId,
        subject = draft.Subject,
        content = new { plainText = draft.PlainText, sanitizedHtml = "<p>" + WebUtility.HtmlEncode(draft.PlainText).Replace("\n", "<br>", StringComparison.Ordinal) + "</p>" },
        attachmentIds = draft.Attachments.Where(x => x.UploadState == "finalized").Select(x => x.AttachmentId).ToArray(),
        signatureReference = draft.SignatureReference,
        templateReference = draft.TemplateReference,
        baseThreadRevision = draft.BaseThreadRevision,
        revision = (long)draft.Revision,
        updatedAt = draft.UpdatedAt,
        attachments = draft.Attachments.Where(x => x.UploadState != "removed").Select(x => AttachmentOf(draft, x)).ToArray(),
    };

    private static object AttachmentOf(LiveDraft draft, LiveDraftAttachment attachment)
    {
        var finalized = attachment.UploadState == "finalized";
        return new
        {
            attachmentId = attachment.AttachmentId,
            declaredContentType = attachment.DeclaredContentType,
            detectedContentType = finalized ? attachment.DeclaredContentType : null,
            draftId = draft.DraftId,
            fileName = attachment.FileName,
            ordinal = attachment.Ordinal,
            presentationState = finalized ? "downloadOnly" : attachment.UploadState == "removed" ? "unavailable" : "pending",
            releaseState = finalized ? "released" : "blocked",
            replayed = false,
            scanState = finalized ? "clean" : "pending",
            sha256 = attachment.Sha256,
            sizeBytes = attachment.SizeBytes,
            uploadState = attachment.UploadState,
            updatedAt = attachment.UpdatedAt,
        };
    }

}
