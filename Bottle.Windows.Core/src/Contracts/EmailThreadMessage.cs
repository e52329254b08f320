using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// A communication message inside a contact thread.
/// </summary>
public sealed record EmailThreadMessage(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("contactConversationId")] string ContactConversationId,
    [property: JsonPropertyName("channelThreadId")] string ChannelThreadId,
    [property: JsonPropertyName("mailboxId")] string MailboxId,
    [property: JsonPropertyName("contactId")] string ContactId,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("direction")] string Direction,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("senderEndpointId")] string SenderEndpointId,
    [property: JsonPropertyName("recipientEndpointIds")] IReadOnlyList<string> RecipientEndpointIds,
    [property: JsonPropertyName("authoredByUserId")] string AuthoredByUserId,
    [property: JsonPropertyName("authoredBy")] DisplayIdentity AuthoredBy,
    [property: JsonPropertyName("contentId")] string ContentId,
    [property: JsonPropertyName("contentPath")] string ContentPath,
    [property: JsonPropertyName("deliveryState")] string DeliveryState,
    [property: JsonPropertyName("occurredAt")] DateTimeOffset OccurredAt,
    [property: JsonPropertyName("route")] CommunicationRoute Route,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);
