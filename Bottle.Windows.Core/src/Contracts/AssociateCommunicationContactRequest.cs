using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Communication contact association request shape.
/// </summary>
public sealed record AssociateCommunicationContactRequest(
    [property: JsonPropertyName("contactId")] string ContactId,
    [property: JsonPropertyName("expectedAssociationRevision")] long ExpectedAssociationRevision,
    [property: JsonPropertyName("moveHistoricalThread")] bool MoveHistoricalThread,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);
