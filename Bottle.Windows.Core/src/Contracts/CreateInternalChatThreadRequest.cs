using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Request for creating an internal chat thread.
/// </summary>
public sealed record CreateInternalChatThreadRequest(
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("participantUserIds")] IReadOnlyList<string> ParticipantUserIds,
    [property: JsonPropertyName("crewId")] string? CrewId,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);
