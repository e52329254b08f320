/*
 * Immutable records describe a receiver's worker authority, its unread badge and per-notification
 * delivery changes; the authority's ToString returns a fixed label, which keeps its proof out of
 * formatted text.
 */
namespace Bottle.Windows.Core.Api;

public sealed record NotificationWorkerAuthority(
    string ReceiverId,
    string RefreshProof,
    string AuthorizationRevision,
    DateTimeOffset ExpiresAt)
{
    public override string ToString() =>
        "[Bottle notification worker authority]";
}

public sealed record NotificationBadge(
    string ReceiverId,
    string Revision,
    long UnreadCount);

public sealed record NotificationDeliveryChange(
    string NotificationId,
    string Revision,
    bool Withdrawn,
    string Title,
    string Body,
    string GroupKey,
    bool Audible,
    IReadOnlyDictionary<string, string> Target);
