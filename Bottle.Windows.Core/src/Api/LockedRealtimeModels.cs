/*
 * Shapes the client's cache state for JSON with fixed property names, describes a granted realtime
 * connection, and bundles both with the ticket and idempotency key into an admission.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// Only Kind is required and the rest default to null; sequence and position are held as strings,
/// not numbers.
/// </summary>
public sealed record LockedRealtimeClientState(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("authorizationRevision")] string? AuthorizationRevision = null,
    [property: JsonPropertyName("cacheGenerationId")] string? CacheGenerationId = null,
    [property: JsonPropertyName("lastAppliedSequence")] string? LastAppliedSequence = null,
    [property: JsonPropertyName("lastAppliedPosition")] string? LastAppliedPosition = null,
    [property: JsonPropertyName("cacheCommitId")] string? CacheCommitId = null,
    [property: JsonPropertyName("cacheSha256")] string? CacheSha256 = null);

public sealed record LockedRealtimeTicketDescriptor(
    string ConnectionId,
    DateTimeOffset ExpiresAt,
    string Protocol,
    Uri StreamUrl);

public sealed record LockedRealtimeTicketAdmission(
    LockedRealtimeTicketDescriptor Descriptor,
    LockedRealtimeClientState ClientState,
    string Ticket,
    string IdempotencyKey)
{
    /// <summary>
    /// Prints only the connection id and masks the ticket, whereas the default record ToString
    /// would list every member, the ticket included.
    /// </summary>
    public override string ToString() => $"{nameof(LockedRealtimeTicketAdmission)} {{ ConnectionId = {Descriptor.ConnectionId}, Ticket = [redacted] }}";
}
