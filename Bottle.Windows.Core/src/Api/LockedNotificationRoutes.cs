/*
 * Resolves a notification ID into a route by reading the notification through the executor and
 * branching on its target kind. For an internal chat target, it reads the thread. For
 * communication and channel thread targets, it reads the channel thread and, for a communication,
 * the communication record. Each read is cross-checked against the notification's IDs. A malformed
 * response, an unknown kind, a wrong target shape or any ID mismatch throws
 * ContractViolationException, so a route is only returned when every record agrees.
 */
namespace Bottle.Windows.Core.Api;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;

/// <summary>
/// Only the fields for the resolved kind are set: internal chat routes fill just the last two IDs,
/// and the other kinds leave those two null.
/// </summary>
public sealed record LockedNotificationRoute(string NotificationId, string Kind, string? Channel,
    string? CommunicationAccountId, string? ContactConversationId,
    string? ChannelThreadId, string? CommunicationId,
    string? InternalChatThreadId, string? InternalChatMessageId);

public sealed class LockedNotificationRouteService(LockedOperationExecutor executor)
{
    private LockedOperationExecutor executor = executor;

    public async Task<LockedNotificationRoute> ResolveAsync(LockedOrganizationContext context,
        string notificationId, CancellationToken token)
    {
        LockedChannelThreadWorkflowService.RequireId(notificationId, "notification");
        using var response = await executor.ExecuteAsync("notification.read", new LockedOperationRequest(new Dictionary<string, string>
        {
            ["notificationId"] = notificationId,
        }), context, token);
        var notification = Payload(response, "notification.v1", "notification");
        // Guards against the server answering for a different notification than the one requested.
        if (Text(notification, "notificationId") != notificationId)
        {
            throw new ContractViolationException("Notification identity changed.");
        }

        var target = notification.GetProperty("target");
        var kind = Text(target, "kind");
        if (kind == "internal_chat")
        {
            // The target must have exactly these three properties, with none missing and none
            // extra.
            ExactTarget(target, "kind", "internalChatThreadId", "internalChatMessageId");
            var threadId = Text(target, "internalChatThreadId");
            // The thread itself is not kept; any exception from this read propagates and stops the
            // resolution before a route is built.
            await new LockedInternalChatService(executor).ReadThreadAsync(context, threadId, token);
            return new LockedNotificationRoute(notificationId, kind, null, null, null,
                null, null, threadId, Text(target, "internalChatMessageId"));
        }
        if (kind is not ("communication" or "channel_thread"))
        {
            throw new ContractViolationException("Notification target kind is unsupported.");
        }

        // The third allowed property depends on the kind: communicationId for "communication",
        // contactConversationId for "channel_thread".
        ExactTarget(target, "kind", "channelThreadId",
            kind == "communication" ? "communicationId" : "contactConversationId");
        var channelThreadId = Text(target, "channelThreadId");
        // The thread supplies the channel, account and conversation IDs used both for the
        // cross-checks below and for the returned route.
        var thread = (await new LockedChannelThreadWorkflowService(executor)
            .ReadAsync(context, channelThreadId, token)).Thread;
        String? communicationId = null;
        if (kind == "channel_thread")
        {
            if (Text(target, "contactConversationId") != thread.ContactConversationId)
            {
                throw new ContractViolationException("Notification conversation identity changed.");
            }
        }
        else
        {
            communicationId = Text(target, "communicationId");
            using var communicationResponse = await executor.ExecuteAsync("communication.read", new LockedOperationRequest(
                new Dictionary<string, string> { ["communicationId"] = communicationId }), context, token);
            var communication = Payload(communicationResponse, "communication.v1", "communication");
            // All four IDs must agree across the communication, the notification target and the
            // thread, so a route never mixes records from different conversations or accounts.
            if (Text(communication, "communicationId") != communicationId
                || Text(communication, "channelThreadId") != channelThreadId
                || Text(communication, "contactConversationId") != thread.ContactConversationId
                || Text(communication, "communicationAccountId") != thread.CommunicationAccountId)
            {
                throw new ContractViolationException("Notification communication target changed.");
            }
        }
        // Checks cancellation once more after the last awaited read, before the route is returned.
        token.ThrowIfCancellationRequested();
        return new LockedNotificationRoute(notificationId, kind, thread.Channel,
            thread.CommunicationAccountId, thread.ContactConversationId, channelThreadId, communicationId,
            null, null);
    }

    private static JsonElement Payload(LockedOperationResponse response, string schema, string name)
    {
        // A wrong schema name or a missing body is rejected before any parsing.
        if (response.Schema != schema || response.Bytes is null)
        {
            throw new ContractViolationException("Notification target response is invalid.");
        }
        using var document = JsonDocument.Parse(response.Bytes);
        if (document.RootElement.GetProperty("success").ValueKind != JsonValueKind.True)
        {
            throw new ContractViolationException("Notification target response was unsuccessful.");
        }
        // Clone is needed because the document is disposed when this method returns; the cloned
        // element stays valid after that.
        return document.RootElement.GetProperty("data").GetProperty(name).Clone();
    }

    private static string Text(JsonElement value, string property)
    {
        var result = value.GetProperty(property).GetString();
        // A null value reaches RequireId as an empty string, and the original result is then
        // returned with a non-null assertion.
        LockedChannelThreadWorkflowService.RequireId(result ?? "", property);
        return result!;
    }

    private static void ExactTarget(JsonElement value, params string[] names)
    {
        // Uses both a count check and a set check. For example, names {kind, a, b} against an
        // object with kind, a, a gives a count of 3 but the set {kind, a}, so it fails.
        if (value.EnumerateObject().Count() != names.Length
            || !value.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal)
                .SetEquals(names))
        {
            throw new ContractViolationException("Notification target shape is invalid.");
        }
    }
}
