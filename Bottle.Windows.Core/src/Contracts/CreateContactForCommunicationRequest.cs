using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Create-contact request contact shape for communication association.
/// </summary>
public sealed record CreateCommunicationContactInput(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("firstName")] string? FirstName,
    [property: JsonPropertyName("lastName")] string? LastName,
    [property: JsonPropertyName("company")] string? Company,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("phone"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Phone);

/// <summary>
/// Contact-for-communication creation request shape.
/// </summary>
public sealed record CreateContactForCommunicationRequest(
    [property: JsonPropertyName("expectedAssociationRevision")] long ExpectedAssociationRevision,
    [property: JsonPropertyName("moveHistoricalThread")] bool MoveHistoricalThread,
    [property: JsonPropertyName("contact")] CreateCommunicationContactInput Contact,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);
