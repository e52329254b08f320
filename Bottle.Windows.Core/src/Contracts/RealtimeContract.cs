/*
 * Holds the realtime protocol constants and three static checks. Validate rejects a ticket whose
 * version, length, expiry or WebSocket address does not match. ResourceForEvent maps an event type
 * to the resource name it touches. ParseSnapshotVersion turns a decimal string into a non-negative
 * BigInteger. Failed checks throw ContractViolationException, while an unknown event type returns
 * null.
 */
using System.Numerics;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

public static class RealtimeContract
{
    public const int ProtocolVersion = 1;
    public const int MaxFrameBytes = 262_144;

    /// <summary>
    /// The ticket string must also be exactly 43 characters long. The URL must carry no user info
    /// or query and must have exactly this path. An ExpiresAt equal to now already counts as
    /// expired.
    /// </summary>
    public static void Validate(RealtimeTicket ticket, DateTimeOffset now)
    {
        // Reject if the protocol version is wrong, ticket is expired, or WebSocket URL is invalid
        if (ticket.ProtocolVersion != ProtocolVersion
            || ticket.Ticket.Length != 43
            || ticket.ExpiresAt <= now
            || ticket.WebsocketUrl.Scheme != Uri.UriSchemeWss
            || !string.IsNullOrEmpty(ticket.WebsocketUrl.UserInfo)
            || !string.IsNullOrEmpty(ticket.WebsocketUrl.Query)
            || ticket.WebsocketUrl.AbsolutePath != "/api/v2/realtime/ws")
        {
            throw new ContractViolationException("Realtime ticket is invalid.");
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Contact.updated" returns null. Several types share
    /// a resource, for example "summary.updated" and "communication.created" both map to
    /// "communicationMetadata".
    /// </summary>
    public static string? ResourceForEvent(string type) => type switch
    {
        "communication.created" or "communication.updated" => "communicationMetadata",
        "email.thread.work-state.updated" => "emailThreadWorkStates",
        "communication.read-state.updated" => "communicationReadStates",
        "activity-conversation.projection-source.upserted" => "activityConversationProjectionSource",
        "activity-conversation.read-state.updated" => "activityConversationReadState",
        "summary.updated" => "communicationMetadata",
        "email.thread.folder.updated" => "emailThreads",
        "email.internal-note.created" => "emailThreads",
        "email.pin.updated" => "emailThreads",
        "contact.updated" or "contact.created" or "contact.deleted" => "contacts",
        "internal-chat.thread.created" or "internal-chat.thread.updated" or "internal-chat.thread.deleted"
            or "internal-chat.message.created" or "internal-chat.message.updated" or "internal-chat.message.deleted"
            => "internal_threads",
        "notification.created" or "notification.updated" or "notification.withdrawn" => "notifications",
        _ => null
    };

    public static BigInteger ParseSnapshotVersion(string? value)
    {
        // Only ASCII digits pass, so "-1", "+5" and " 7" are rejected before parsing and "007"
        // yields 7. The 20-digit cap still allows values above long.MaxValue, which has 19 digits.
        if (string.IsNullOrEmpty(value)
            || value.Length > 20
            || value.Any(character => character is < '0' or > '9')
            || !BigInteger.TryParse(
                value,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed)
            || parsed < BigInteger.Zero)
        {
            throw new ContractViolationException("Compose-presence snapshot version is invalid.");
        }

        return parsed;
    }
}
