using System.Net;
using System.Net.Http;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// Authenticated product client for the consolidated bounded Notification
/// Center v1 surface. Authorization and organization identity remain bearer/
/// context derived and are never supplied as query filters by this client.
/// </summary>
public interface INotificationCenterService
{
    bool SupportsPreferences { get; }
    Task<NotificationCenterPage> ListPageAsync(AuthorizedOrganizationContext context,
        string state, string? cursor, CancellationToken cancellationToken);
    Task<NotificationCenterItem?> FindAsync(AuthorizedOrganizationContext context,
        string notificationId, CancellationToken cancellationToken);
    /// <summary>
    /// The idempotency key lets a retried mark-read be sent again under the same key.
    /// </summary>
    Task<NotificationCenterItem> MarkReadAsync(AuthorizedOrganizationContext context,
        string notificationId, string idempotencyKey, CancellationToken cancellationToken);
    Task<IReadOnlyList<NotificationPreference>> ListPreferencesAsync(
        AuthorizedOrganizationContext context, CancellationToken cancellationToken);
    /// <summary>
    /// The caller supplies the current time as a parameter instead of the method reading a clock.
    /// </summary>
    Task<IReadOnlyList<NotificationPreference>> ReplacePreferencesAsync(
        AuthorizedOrganizationContext context, ReplaceNotificationPreferencesRequest request,
        DateTimeOffset now, CancellationToken cancellationToken);
}
