/*
 * Adapts the notification center interface to the Product API v1 journeys client. Each read or
 * write first checks the session's communications gate and notification capability, then calls a
 * journey, decodes the JSON strictly, checks the envelope's schema and identity, and projects each
 * notification into an internal-chat item. When a call fails because authorization is lost, the
 * scoped response cache for that context is purged and persisted, and a SessionGateException is
 * raised. The preference operations always throw.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

/// <summary>Exact Product API v1 notification center adapter.</summary>
public sealed class LockedNotificationCenterService : INotificationCenterService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching. Disallow makes any unknown
    /// JSON property fail deserialization, so a response carrying extra fields is rejected instead
    /// of being partly read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    private readonly LockedProductJourneys journeys;
    private readonly Bottle.Windows.Core.State.ScopedResponseCache cache;
    public LockedNotificationCenterService(LockedProductJourneys journeys, Bottle.Windows.Core.State.ScopedResponseCache cache) { this.journeys = journeys; this.cache = cache; }
    /// <summary>
    /// Matches the preference methods below, which always throw.
    /// </summary>
    public bool SupportsPreferences => false;

    public async Task<NotificationCenterPage> ListPageAsync(AuthorizedOrganizationContext context, string state, string? cursor, CancellationToken cancellationToken)
    {
        // Maps the caller's state to the product's wording: "all" stays "all", and "unread" or
        // "unseen" both become "unseen". Any other value, such as "read", throws before a request
        // is sent.
        RequireRead(context); string productState = state is "all" ? "all" : state is "unread" or "unseen" ? "unseen" : throw new ContractViolationException("Product API notification state is unsupported.");
        // The page size sent is fixed at 50, whatever limit the server later reports in its page
        // metadata.
        var query = new Dictionary<string, string?>(StringComparer.Ordinal) { ["limit"] = "50", ["state"] = productState };
        if (cursor is not null) query["cursor"] = RequireCursor(cursor);
        try
        {
            using var response = await journeys.NotificationsAsync(context, query, cancellationToken);
            var envelope = Decode<ProductNotificationPageEnvelope>(response);
            // A page is accepted only if every check passes. For example, a reported limit of 250
            // or a blank snapshot revision rejects the whole page, even though its items decoded.
            if (!envelope.Success || envelope.Meta.Schema != "notification_page.v1" || envelope.Meta.Page is null || envelope.Data.UnseenCount < 0 || envelope.Meta.Page.Limit is < 1 or > 200 || string.IsNullOrWhiteSpace(envelope.Meta.Page.SnapshotRevision)) throw new ContractViolationException("Locked notification page is outside Product API v1.");
            // Project throws on the first entry that is not an internal-chat or mention
            // notification with a message target, so one such entry fails the whole page.
            var items = envelope.Data.Notifications.Select(value => Project(value, context.OrganizationId)).ToArray();
            // IDs are compared ordinally. For example, three items where two share an ID give a
            // distinct count of 2 against a length of 3, so the page throws.
            if (items.Select(value => value.Id).Distinct(StringComparer.Ordinal).Count() != items.Length) throw new ContractViolationException("Locked notification page repeated an identity.");
            return new NotificationCenterPage(items, envelope.Data.UnseenCount, envelope.Meta.Page.SnapshotRevision, envelope.Meta.Page.NextCursor);
        }
        catch (LockedOperationException exception) when (AuthorizationLost(exception)) { await cache.PurgeAndPersistAsync(context, cancellationToken); throw new SessionGateException("Notification authorization was revoked."); }
    }
    public async Task<NotificationCenterItem?> FindAsync(AuthorizedOrganizationContext context, string notificationId, CancellationToken cancellationToken)
    {
        // A missing notification is not an error: a 404 with code "resource_not_found" returns
        // null.
        RequireRead(context); ClientDeviceContract.RequireIdentifier(notificationId, "notification");
        // The response must echo the requested ID and the notification.v1 schema. Any mismatch is
        // treated as a contract violation instead of being returned.
        try { using var response = await journeys.NotificationAsync(context, notificationId, cancellationToken); var envelope = Decode<ProductNotificationEnvelope>(response); if (!envelope.Success || envelope.Meta.Schema != "notification.v1" || envelope.Data.Notification.NotificationId != notificationId) throw new ContractViolationException("Locked notification identity changed."); return Project(envelope.Data.Notification, context.OrganizationId); }
        catch (LockedOperationException exception) when (exception.Status == HttpStatusCode.NotFound && exception.Error.Code == "resource_not_found") { return null; }
        catch (LockedOperationException exception) when (AuthorizationLost(exception)) { await cache.PurgeAndPersistAsync(context, cancellationToken); throw new SessionGateException("Notification authorization was revoked."); }
    }
    public async Task<NotificationCenterItem> MarkReadAsync(AuthorizedOrganizationContext context, string notificationId, string idempotencyKey, CancellationToken cancellationToken)
    {
        RequireRead(context); ClientDeviceContract.RequireIdentifier(notificationId, "notification"); MailProductContract.RequireIdempotencyKey(idempotencyKey);
        try
        {
            // The current notification is fetched first so that its ETag can be sent as the
            // revision precondition on the seen call.
            using var currentResponse = await journeys.NotificationAsync(context, notificationId, cancellationToken);
            var current = Decode<ProductNotificationEnvelope>(currentResponse);
            if (current.Data.Notification.NotificationId != notificationId || currentResponse.ETag is not { Length: > 0 }) throw new ContractViolationException("Locked notification revision authority is absent.");
            // A notification that is already seen is returned as it stands, with no second
            // request, so repeating the call does not write again.
            if (current.Data.Notification.SeenAt is not null) return Project(current.Data.Notification, context.OrganizationId);
            using var response = await journeys.MarkNotificationSeenAsync(context, notificationId, currentResponse.ETag, cancellationToken);
            var after = Project(Decode<ProductNotificationEnvelope>(response).Data.Notification, context.OrganizationId);
            // The write must come back as the same notification in the "read" state, or the call
            // throws.
            if (after.Id != notificationId || after.State != "read") throw new ContractViolationException("Locked notification seen result is inconsistent.");
            return after;
        }
        catch (LockedOperationException exception) when (AuthorizationLost(exception)) { await cache.PurgeAndPersistAsync(context, cancellationToken); throw new SessionGateException("Notification authorization was revoked."); }
    }
    /// <summary>
    /// Both preference methods check cancellation first and otherwise always throw.
    /// </summary>
    public Task<IReadOnlyList<NotificationPreference>> ListPreferencesAsync(AuthorizedOrganizationContext context, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); throw new SessionGateException("Product API v1 notification preferences cannot be represented by the prior account-scoped DTO."); }
    public Task<IReadOnlyList<NotificationPreference>> ReplacePreferencesAsync(AuthorizedOrganizationContext context, ReplaceNotificationPreferencesRequest request, DateTimeOffset now, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); throw new SessionGateException("Product API v1 notification preferences cannot be represented by the prior account-scoped DTO."); }
    /// <summary>
    /// Only JSON responses with bytes are decoded, and a JSON null becomes a contract violation.
    /// The finally block zeroes the response buffer whether deserialization succeeds or throws, so
    /// the response object holds cleared bytes afterwards.
    /// </summary>
    private static T Decode<T>(LockedOperationResponse response) { if (response.Kind != LockedResponseKind.Json || response.Bytes is null) throw new ContractViolationException("Locked notification response is not JSON."); try { return JsonSerializer.Deserialize<T>(response.Bytes, Json) ?? throw new ContractViolationException("Locked notification response decoded to null."); } finally { Array.Clear(response.Bytes); } }
    private static NotificationCenterItem Project(ProductNotification value, string organizationId)
    {
        // A thread ID is required for every target kind. A null one is passed as an empty string
        // so that the identifier check rejects it.
        ClientDeviceContract.RequireIdentifier(value.NotificationId, "notification"); ClientDeviceContract.RequireIdentifier(value.Target.InternalChatThreadId ?? string.Empty, "internal chat thread");
        // A message ID is read only for "internal_chat" targets, so any other target kind leaves
        // it null and fails the next check.
        string? messageId = value.Target.Kind == "internal_chat" ? value.Target.InternalChatMessageId : null;
        // Revision arrives as a string and must parse as a long of at least 1. For example, "0" or
        // "abc" is rejected.
        if (messageId is not { Length: > 0 } || value.Category is not ("internal_chat" or "mention") || !long.TryParse(value.Revision, out long revision) || revision < 1) throw new ContractViolationException("Notification target requires an incompatible Product API v1 presentation.");
        ClientDeviceContract.RequireIdentifier(messageId, "internal chat message");
        // The null-forgiving operator holds because a null thread ID was rejected above.
        string threadId = value.Target.InternalChatThreadId!;
        // Only the category picks the heading, and the body text is fixed, so no notification
        // content is shown.
        NotificationPresentation presentation = value.Category == "mention" ? new NotificationPresentation("You were mentioned", "Open the authorized internal conversation to view the message.") : new NotificationPresentation("New internal chat", "Open the authorized internal conversation to view the message.");
        // State comes from SeenAt: null gives "unread", otherwise "read". The thread ID is escaped
        // into the API path, so "a/b" becomes "a%2Fb".
        var item = new NotificationCenterItem(value.NotificationId, organizationId, "internal_chat", value.CreatedAt, value.SeenAt is null ? "unread" : "read", value.SeenAt, revision, new NotificationTarget("internal_thread", threadId, "/api/v2/internal-chat/threads/" + Uri.EscapeDataString(threadId), "/messages/crew", null, messageId, null, null, null, null), presentation);
        // The projected item is checked against the notification center contract before it is
        // returned.
        NotificationCenterContract.Validate(item);
        return item;
    }
    /// <summary>
    /// Lost authorization is either a 401 or 403 status, or any of the listed error codes whatever
    /// the status.
    /// </summary>
    private static bool AuthorizationLost(LockedOperationException error) => error.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden || error.Error.Code is "authentication_required" or "session_expired" or "permission_denied" or "capability_unavailable" or "scope_revoked";
    /// <summary>
    /// Cursors are opaque: non-blank, at most 8192 characters, and passed through unchanged.
    /// </summary>
    private static string RequireCursor(string value) { if (string.IsNullOrWhiteSpace(value) || value.Length > 8192) throw new ContractViolationException("Notification cursor is invalid."); return value; }
    /// <summary>
    /// The communications gate is checked against the current UTC time. Both the capability and the
    /// feature-set flag must be present.
    /// </summary>
    private static void RequireRead(AuthorizedOrganizationContext context) { ProductSessionGate.RequireCommunications(context.Session, context.OrganizationId, DateTimeOffset.UtcNow); if (!context.Session.Capabilities.Contains("omnichannel_notifications") || !context.Session.FeatureSet.Contains("omnichannelNotifications")) throw new SessionGateException("Locked Product API notification capability is unavailable."); }
    private sealed record ProductNotificationPageEnvelope(bool Success, ProductNotificationPageData Data, ProductNotificationMeta Meta);
    private sealed record ProductNotificationEnvelope(bool Success, ProductNotificationData Data, ProductNotificationMeta Meta);
    private sealed record ProductNotificationPageData(IReadOnlyList<ProductNotification> Notifications, int UnseenCount);
    private sealed record ProductNotificationData(ProductNotification Notification);
    /// <summary>
    /// Page is null on single-notification responses, which is why the list path rejects a null
    /// page.
    /// </summary>
    private sealed record ProductNotificationMeta(string RequestId, string Schema, string OrganizationId, string AuthorizationRevision, ProductPageMeta? Page = null);
    private sealed record ProductPageMeta(int Limit, string? NextCursor, string SnapshotRevision);
    private sealed record ProductNotification(string NotificationId, string Category, ProductNotificationTarget Target, DateTimeOffset CreatedAt, DateTimeOffset? SeenAt, string Revision);
    /// <summary>
    /// Project reads only the internal chat fields. The other fields are declared so that the
    /// Disallow setting does not reject payloads that contain them.
    /// </summary>
    private sealed record ProductNotificationTarget(string Kind, string? InternalChatThreadId = null, string? InternalChatMessageId = null, string? ChannelThreadId = null, string? ContactConversationId = null, string? CommunicationId = null);
}
