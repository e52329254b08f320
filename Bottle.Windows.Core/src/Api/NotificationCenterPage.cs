using System.Text.Json.Serialization;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// Notification-center page: items, unseen count, snapshot identity and the cursor of the next page.
/// </summary>
public sealed record NotificationCenterPage(
    [property: JsonPropertyName("Items")] IReadOnlyList<NotificationCenterItem> Items,
    [property: JsonPropertyName("UnseenCount")] int UnseenCount,
    [property: JsonPropertyName("SnapshotIdentity")] string SnapshotIdentity,
    [property: JsonPropertyName("NextCursor")] string NextCursor);
