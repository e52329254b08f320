using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Communication contact association response shape.
/// </summary>
public sealed record CommunicationAssociationReceipt(
    [property: JsonPropertyName("communicationId")] string CommunicationId,
    [property: JsonPropertyName("endpointId")] string? EndpointId,
    [property: JsonPropertyName("contactId")] string ContactId,
    [property: JsonPropertyName("associationState")] string AssociationState,
    [property: JsonPropertyName("associationRevision")] long AssociationRevision,
    [property: JsonPropertyName("moveHistoricalThread")] bool MoveHistoricalThread,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);
