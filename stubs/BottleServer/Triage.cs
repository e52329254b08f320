// Stand-in: triage of a conversation: its channel threads (details, pin, read state, workflow), its
// disposition in a scope (active, archived, spam), and its export as a JSON document.
using System.Security.Cryptography;
using System.Text.Json;

namespace BottleServer;

/// <summary>An export of a conversation's history in one scope, prepared at once.</summary>
internal sealed record StoredExport(string ExportId, string OrganizationId, string ContactConversationId, string? AccountId, byte[] Bytes);

public sealed partial class StandInState
{
    internal Dictionary<string, StoredExport> Exports { get; } = new(StringComparer.Ordinal);
}

internal static class Triage
{
    private const string ExportFormat = "bottle_activity_conversation_json.v1";

    public static void Register(Dictionary<string, LockedHandler> handlers)
    {
        handlers["channel_thread.read"] = call =>
        {
            Views.RequirePermission(call, "communications_read");
            return ThreadReply(call, Views.Thread(call, call.Path["channelThreadId"]), lease: true);
        };
        handlers["channel_thread.read_state.put"] = call => Mutate(call, true, thread =>
        {
            var state = LockedCall.Text(call.RequireBody("state"), "state");
            if (state is not ("read" or "unread")) throw new LockedError(422, "validation_failed", "state is read or unread.");
            if (state == "read")
            {
                var session = call.RequireSession();
                foreach (var communication in call.State.Communications.Values.Where(x => x.ChannelThreadId == thread.ChannelThreadId && x.Direction == "inbound" && x.ReadBy is null))
                {
                    communication.ReadBy = (session.User.UserId, session.User.DisplayName, call.State.Now);
                    communication.Revision++;
                }
            }
            thread.Unread = state == "unread";
            thread.ReadRevision++;
        });
        handlers["channel_thread.workflow.put"] = call => Mutate(call, true, thread =>
        {
            var state = LockedCall.Text(call.RequireBody("state"), "state");
            if (state is not ("open" or "needs_reply" or "complete")) throw new LockedError(422, "validation_failed", "state is open, needs_reply or complete.");
            thread.Workflow = state;
            thread.WorkflowRevision++;
        });
        handlers["channel_thread.pin.put"] = call => Mutate(call, false, thread => { thread.Pinned = true; thread.WorkflowRevision++; });
        handlers["channel_thread.pin.delete"] = call => Mutate(call, false, thread => { thread.Pinned = false; thread.WorkflowRevision++; });
        handlers["activity_conversation.disposition.put"] = Disposition;
        handlers["activity_conversation.export.create"] = CreateExport;
        handlers["activity_conversation.export.read"] = call => new LockedReply(200, new { export = Export(Stored(call)) }, call.Session);
        handlers["activity_conversation.export.content.read"] = call => new LockedReply(200, Raw: new RawContent("application/json", Stored(call).Bytes));
    }

    public static string ThreadETag(StoredThread thread) => StandInState.Tag("cth", thread.ChannelThreadId, thread.Revision);

    /// <summary>A channel thread as LockedChannelThreadWorkflowService.DecodeThread reads it.</summary>
    public static Dictionary<string, object?> Thread(StandInState state, StoredThread thread)
    {
        var account = state.Accounts[thread.CommunicationAccountId];
        var value = new Dictionary<string, object?>
        {
            ["channelThreadId"] = thread.ChannelThreadId,
            ["revision"] = Views.Text(thread.Revision),
            ["channel"] = thread.Channel,
            ["communicationAccountId"] = thread.CommunicationAccountId,
            ["contactConversationId"] = thread.ContactConversationId,
            ["route"] = Views.Route(account, thread.Channel),
            ["readState"] = new { state = thread.Unread ? "unread" : "read", revision = Views.Text(thread.ReadRevision) },
            ["workflow"] = new
            {
                state = thread.Workflow, revision = Views.Text(thread.WorkflowRevision), pinned = thread.Pinned,
                assignee = thread.AssigneeUserId is { } userId ? new { userId } : null,
            },
            ["createdAt"] = thread.CreatedAt,
            ["updatedAt"] = thread.UpdatedAt,
        };
        if (thread.Channel == "email")
        {
            var messages = state.Newest(x => x.ChannelThreadId == thread.ChannelThreadId && x.Channel == "email").ToArray();
            value["party"] = new { kind = "email_address", address = thread.Counterpart };
            value["folderKey"] = thread.Folder;
            value["subject"] = thread.Subject ?? "";
            value["latestActivity"] = messages.Length == 0 ? null : Views.Activity(state, messages[0]);
            value["messageCount"] = messages.Length;
        }
        else value["remoteParticipant"] = new { kind = thread.Counterpart.StartsWith('+') ? "phone_number" : "sms_short_code", address = thread.Counterpart };
        return value;
    }

    /// <summary>The thread reply; a read carries the metadata lease the client checks.</summary>
    public static LockedReply ThreadReply(LockedCall call, StoredThread thread, bool lease = false, string? schema = null)
    {
        return new LockedReply(200, new { thread = Thread(call.State, thread) }, call.Session, ThreadETag(thread),
            Meta: lease ? Views.Lease(call) : null, Schema: schema);
    }

    private static LockedReply Mutate(LockedCall call, bool workflow, Action<StoredThread> change)
    {
        Views.RequirePermission(call, workflow ? ["communications_read", "communications_manage_workflow"] : ["communications_read"]);
        var thread = Views.Thread(call, call.Path["channelThreadId"]);
        call.RequireIfMatch(ThreadETag(thread));
        change(thread);
        thread.UpdatedAt = call.State.Now;
        call.State.Touch(thread);
        return ThreadReply(call, thread);
    }

    private static LockedReply Disposition(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read", "communications_manage_workflow");
        var projection = Views.Projection(call, call.Path["activityConversationProjectionId"]);
        var conversation = call.State.Conversations[projection.ContactConversationId];
        call.RequireIfMatch(Views.ConversationETag(call.State, conversation, projection.AccountId));
        var disposition = LockedCall.Text(call.RequireBody("disposition"), "disposition");
        if (disposition is not ("active" or "archived" or "spam")) throw new LockedError(422, "validation_failed", "disposition is active, archived or spam.");
        var affected = Views.InScope(call.State, conversation.ContactConversationId, projection.AccountId).Count(x => x.Channel is "email" or "sms");
        conversation.Dispositions[projection.AccountId ?? "all"] = disposition;
        // Email threads follow the conversation into the matching folder.
        foreach (var thread in Views.ThreadsInScope(call.State, conversation.ContactConversationId, projection.AccountId).Where(x => x.Channel == "email"))
        {
            thread.Folder = disposition switch
            {
                "archived" => "archive",
                "spam" => "spam",
                _ => call.State.Communications.Values.Any(x => x.ChannelThreadId == thread.ChannelThreadId && x.Direction == "inbound") ? "inbox" : "sent",
            };
            thread.Revision++;
        }
        call.State.Touch(conversation);
        return new LockedReply(200, new
        {
            receipt = new
            {
                activityConversationProjectionId = projection.ProjectionId, contactConversationId = conversation.ContactConversationId,
                scope = Views.Scope(projection.AccountId), disposition, affectedMessageCount = affected, revision = Views.Text(conversation.Revision),
            },
        }, call.Session, Views.ConversationETag(call.State, conversation, projection.AccountId));
    }

    private static LockedReply CreateExport(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read", "communications_disclose_content");
        var projection = Views.Projection(call, call.Path["activityConversationProjectionId"]);
        var conversation = call.State.Conversations[projection.ContactConversationId];
        call.RequireIfMatch(Views.ConversationETag(call.State, conversation, projection.AccountId));
        var body = call.RequireBody("scope", "format", "includeAttachments");
        var scope = body.GetProperty("scope");
        var kind = LockedCall.Text(scope, "kind");
        var account = scope.TryGetProperty("communicationAccountId", out var value) ? value.GetString() : null;
        if (kind != (projection.AccountId is null ? "all" : "account") || account != projection.AccountId)
            throw new LockedError(422, "validation_failed", "The scope is not the projection's scope.");
        if (LockedCall.Text(body, "format") != ExportFormat || body.GetProperty("includeAttachments").ValueKind != JsonValueKind.False)
            throw new LockedError(422, "validation_failed", "Only the JSON format without attachments is offered.");
        var document = new
        {
            format = ExportFormat,
            contactConversationId = conversation.ContactConversationId,
            scope = Views.Scope(projection.AccountId),
            exportedAt = call.State.Now,
            activities = Views.InScope(call.State, conversation.ContactConversationId, projection.AccountId)
                .Reverse().Select(x =>
                {
                    var item = Views.Activity(call.State, x);
                    var body = Content.Body(call.State, x);
                    item["content"] = body["content"];
                    item["attachments"] = body["attachments"];
                    return item;
                }).ToArray(),
        };
        // This stub builds and stores the whole export during this request, so the export is
        // already complete when the 202 reply goes out, and Export always reports it as available
        // with no attachments.
        var export = new StoredExport(StandInState.NewId("exp_"), Views.Organization(call), conversation.ContactConversationId, projection.AccountId,
            JsonSerializer.SerializeToUtf8Bytes(document, Locked.Json));
        call.State.Exports[export.ExportId] = export;
        return new LockedReply(202, new { export = Export(export) }, call.Session);
    }

    private static StoredExport Stored(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read", "communications_disclose_content");
        return call.State.Exports.TryGetValue(call.Path["activityConversationExportId"], out var export) && export.OrganizationId == Views.Organization(call)
            ? export : throw new LockedError(404, "resource_not_found", "No such export.");
    }

    private static object Export(StoredExport export) => new
    {
        activityConversationExportId = export.ExportId,
        contactConversationId = export.ContactConversationId,
        scope = Views.Scope(export.AccountId),
        format = ExportFormat,
        includeAttachments = false,
        state = "available",
        sizeBytes = (long)export.Bytes.Length,
        sha256 = Convert.ToHexString(SHA256.HashData(export.Bytes)).ToLowerInvariant(),
    };
}
