/*
 * Reads and changes one organization's notification center over a JSON transport: paged listing,
 * lookup of a single item, the unread count, marking an item read, and reading or replacing
 * preferences. Each public call first checks session gates, then sends through SendAsync and
 * decodes the body with strict options. It requires the "notification-center.v1" contract,
 * validates the payload, and clears the response bytes in a finally block. Unauthorized, forbidden
 * or not-found replies purge the scoped cache for the context and become a session-gate failure.
 * FindAsync walks ListAsync page by page, and ListPageAsync joins one list page with a separate
 * count call.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Core.Api;

public sealed class NotificationCenterService : INotificationCenterService
{
    private readonly IBottleJsonTransport transport;
    private readonly ScopedResponseCache cache;

    public NotificationCenterService(
        IBottleJsonTransport transport,
        ScopedResponseCache cache)
    {
        this.transport = transport;
        this.cache = cache;
    }

    /// <summary>
    /// The flag is fixed, but each preference call is still gated per session by
    /// RequirePreferences.
    /// </summary>
    public bool SupportsPreferences => true;

    public async Task<NotificationCenterPage> ListPageAsync(
        AuthorizedOrganizationContext context,
        string state,
        string? cursor,
        CancellationToken cancellationToken)
    {
        // Two separate requests are made, so the unread count is read after the page and is not
        // tied to the page's snapshot; the snapshot is returned as a UTC round-trip ("O") string.
        var page = await ListAsync(context, state, cursor, cancellationToken);
        var unreadCount = await CountAsync(context, cancellationToken);
        return new NotificationCenterPage(
            page.Data,
            unreadCount,
            page.Pagination.SnapshotAt.ToUniversalTime().ToString("O"),
            page.Pagination.NextCursor);
    }

    public async Task<ListEnvelope<NotificationCenterItem>> ListAsync(
        AuthorizedOrganizationContext context,
        string state,
        string? cursor,
        CancellationToken cancellationToken)
    {
        RequireRead(context);
        // The page size is fixed at 50 items per request.
        var response = await SendAsync(HttpMethod.Get,
            BottleApiRoutes.NotificationList(state, cursor, 50),
            context,
            null,
            null,
            cancellationToken);
        // The finally block clears the raw body even when a validation step below throws.
        try
        {
            var envelope = JsonSerializer.Deserialize<
                    ListEnvelope<NotificationCenterItem>>(
                    response.Body, CommunicationsJson.StrictOptions)
                ?? throw new ContractViolationException(
                    "Notification list decoded to null.");
            // A false Success flag is rejected the same way as a wrong contract version.
            RequireVersion(envelope.Success, envelope.Meta?.ContractVersion);
            ValidatePagination(envelope.Pagination);
            if (envelope.Data == null)
            {
                throw new ContractViolationException(
                    "Notification list data is missing.");
            }

            // One item from another organization rejects the whole page rather than being filtered
            // out.
            if (envelope.Data.Any(item =>
                    item.OrganizationId != context.OrganizationId))
            {
                throw new ContractViolationException(
                    "Notification list crossed Organization scope.");
            }
            // IDs are compared ordinally; for example, IDs a, b, a give 2 distinct against a count
            // of 3, so the page is rejected.
            if (envelope.Data.Select(item => item.Id).Distinct(StringComparer.Ordinal)
                .Count() != envelope.Data.Count)
            {
                throw new ContractViolationException(
                    "Notification list contains duplicate IDs.");
            }
            foreach (var item in envelope.Data)
            {
                NotificationCenterContract.Validate(item);
            }
            return envelope;
        }
        finally
        {
            Array.Clear(response.Body);
        }
    }

    public async Task<NotificationCenterItem?> FindAsync(
        AuthorizedOrganizationContext context,
        string notificationId,
        CancellationToken cancellationToken)
    {
        RequireRead(context);
        ClientDeviceContract.RequireIdentifier(notificationId, "notification");
        // The cursors set records each cursor already followed, and notificationIds records each
        // item seen on any page, so the walk can detect loops and repeats.
        string? cursor = null;
        DateTimeOffset? snapshotAt = null;
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        var notificationIds = new HashSet<string>(StringComparer.Ordinal);
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = await ListAsync(context, "all", cursor, cancellationToken);
            // The first page fixes the snapshot, and every later page must report the same one, so
            // a lookup never mixes two server views.
            snapshotAt ??= page.Pagination.SnapshotAt;
            if (page.Pagination.SnapshotAt != snapshotAt.Value)
            {
                throw new ContractViolationException(
                    "Notification lookup changed server snapshot while paging.");
            }
            foreach (var item in page.Data)
            {
                // ListAsync already rejects duplicates within a page, so a failed Add here means
                // the ID appeared on an earlier page.
                if (!notificationIds.Add(item.Id))
                {
                    throw new ContractViolationException(
                        "Notification lookup repeated an item across pages.");
                }
                if (item.Id == notificationId)
                {
                    return item;
                }
            }
            // With no further pages, an ID that was never seen yields null rather than an error.
            if (!page.Pagination.HasMore)
            {
                return null;
            }
            cursor = page.Pagination.NextCursor;
        } while (cursor != null && cursors.Add(cursor));
        throw new ContractViolationException(
            "Notification lookup repeated an opaque cursor.");
    }

    public async Task<int> CountAsync(
        AuthorizedOrganizationContext context,
        CancellationToken cancellationToken)
    {
        RequireRead(context);
        var response = await SendAsync(HttpMethod.Get,
            "/api/v2/notifications/count",
            context,
            null,
            null,
            cancellationToken);
        try
        {
            var count = Decode<NotificationCount>(response.Body);
            // Zero is a valid count; only negative values are rejected.
            if (count.UnreadCount < 0)
            {
                throw new ContractViolationException(
                    "Notification count is negative.");
            }
            return count.UnreadCount;
        }
        finally
        {
            Array.Clear(response.Body);
        }
    }

    public async Task<NotificationCenterItem> MarkReadAsync(
        AuthorizedOrganizationContext context,
        string notificationId,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        // Marking an item read needs only the read gates, not the preferences write permission.
        RequireRead(context);
        MailProductContract.RequireIdempotencyKey(idempotencyKey);
        // The idempotency key travels both in the request body and as the transport's idempotency
        // argument.
        var response = await SendAsync(HttpMethod.Post,
            BottleApiRoutes.NotificationRead(notificationId),
            context,
            new MarkNotificationReadRequest(idempotencyKey),
            idempotencyKey,
            cancellationToken);
        try
        {
            var notification = Decode<NotificationCenterItem>(response.Body);
            NotificationCenterContract.Validate(notification);
            // The reply must echo the requested ID and the caller's organization and report the
            // state "read"; any mismatch is treated as a contract violation.
            if (notification.Id != notificationId ||
                notification.OrganizationId != context.OrganizationId ||
                notification.State != "read")
            {
                throw new ContractViolationException(
                    "Notification read result is inconsistent.");
            }
            return notification;
        }
        finally
        {
            Array.Clear(response.Body);
        }
    }

    public async Task<IReadOnlyList<NotificationPreference>>
        ListPreferencesAsync(
            AuthorizedOrganizationContext context,
            CancellationToken cancellationToken)
    {
        RequirePreferences(context);
        var response = await SendAsync(HttpMethod.Get,
            "/api/v2/notification-preferences",
            context,
            null,
            null,
            cancellationToken);
        try
        {
            var preferences = Decode<IReadOnlyList<NotificationPreference>>(
                response.Body);
            foreach (var preference in preferences)
            {
                // Listed preferences are checked against the current UTC time, whereas
                // ReplacePreferencesAsync checks them against the caller's now.
                NotificationCenterContract.Validate(preference, DateTimeOffset.UtcNow);
            }
            return preferences;
        }
        finally
        {
            Array.Clear(response.Body);
        }
    }

    public async Task<IReadOnlyList<NotificationPreference>>
        ReplacePreferencesAsync(
            AuthorizedOrganizationContext context,
            ReplaceNotificationPreferencesRequest request,
            DateTimeOffset now,
            CancellationToken cancellationToken)
    {
        RequirePreferences(context);
        // The request is validated before any network call, so a request that fails validation is
        // never sent.
        NotificationCenterContract.Validate(request, now);
        var response = await SendAsync(HttpMethod.Put,
            "/api/v2/notification-preferences",
            context,
            request,
            request.IdempotencyKey,
            cancellationToken);
        try
        {
            var result = Decode<NotificationPreferencesResult>(response.Body);
            foreach (var preference in result.Preferences)
            {
                NotificationCenterContract.Validate(preference, now);
            }
            return result.Preferences;
        }
        finally
        {
            Array.Clear(response.Body);
        }
    }

    /// <summary>
    /// Every public call goes through here, so each one gets the same response to revoked
    /// authorization.
    /// </summary>
    private async Task<BottleJsonResponse> SendAsync(HttpMethod method,
        string route, AuthorizedOrganizationContext context, object? body,
        string? idempotencyKey, CancellationToken cancellationToken)
    {
        try
        {
            return await transport.SendAsync(method, route, context,
                body, idempotencyKey, null, cancellationToken);
        }
        catch (BottleHttpException exception) when (exception.StatusCode is
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or
            HttpStatusCode.NotFound)
        {
            // The context's cached responses are purged and persisted before the gate exception is
            // thrown; other HTTP status codes propagate unchanged as BottleHttpException.
            await cache.PurgeAndPersistAsync(context, cancellationToken);
            throw new SessionGateException(
                "Notification authorization was revoked.");
        }
    }

    /// <summary>
    /// Decodes the single-object envelope, enforces the contract version, and returns only its Data
    /// payload.
    /// </summary>
    private static T Decode<T>(byte[] bytes)
    {
        var envelope = JsonSerializer.Deserialize<ObjectEnvelope<T>>(
            bytes,
            CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException(
                "Notification response decoded to null.");
        RequireVersion(envelope.Success, envelope.Meta?.ContractVersion);
        return envelope.Data;
    }
    private static void RequireVersion(bool success, string? version)
    {
        // The version comparison is an exact, case-sensitive string match.
        if (!success || version != "notification-center.v1")
        {
            throw new ContractViolationException(
                "Notification center contract is unsupported.");
        }
    }

    private static void ValidatePagination(Pagination? pagination)
    {
        // Pagination must be present with a non-default snapshot, HasMore must be true exactly
        // when NextCursor is non-null, and a cursor must be non-blank and at most 8,192 UTF-8
        // bytes. For example, 3,000 three-byte characters count as 9,000 bytes and are rejected.
        if (pagination == null ||
            pagination.SnapshotAt == default ||
            pagination.HasMore != (pagination.NextCursor != null) ||
            pagination.NextCursor is { } nextCursor &&
                (string.IsNullOrWhiteSpace(nextCursor) ||
                 System.Text.Encoding.UTF8.GetByteCount(nextCursor) > 8_192))
        {
            throw new ContractViolationException(
                "Notification pagination is invalid.");
        }
    }
    private static void RequireRead(AuthorizedOrganizationContext context)
    {
        // All three are required: the capability, the feature and the read permission.
        if (!context.Session.Capabilities.Contains("notifications.v1") ||
            !context.Session.FeatureSet.Contains("omnichannelNotifications") ||
            !context.Session.PermissionSet.Contains("notification:read"))
        {
            throw new SessionGateException(
                "Notification center is unavailable.");
        }
    }
    private static void RequirePreferences(AuthorizedOrganizationContext context)
    {
        // Preference calls, including listing, need the read gates plus the preferences write
        // permission.
        RequireRead(context);
        if (!context.Session.PermissionSet.Contains(
                "notification:preferences:write"))
        {
            throw new SessionGateException(
                "Notification preferences are unavailable.");
        }
    }
}
