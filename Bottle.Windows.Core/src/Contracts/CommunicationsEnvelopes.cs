/*
 * Record shapes that list responses deserialize into, with JSON names fixed by attributes.
 * CommunicationReadContract checks Success and Meta.ContractVersion on every envelope, and
 * Pagination in most decoders, before returning Data.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

public sealed record PageMeta([property: JsonPropertyName("contractVersion")] string ContractVersion);

public sealed record Pagination(
    [property: JsonPropertyName("snapshotAt")] DateTimeOffset SnapshotAt,
    [property: JsonPropertyName("nextCursor")] string? NextCursor,
    [property: JsonPropertyName("hasMore")] bool HasMore,
    [property: JsonPropertyName("readWatermark")] string? ReadWatermark = null);

public sealed record ListEnvelope<T>(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("data")] IReadOnlyList<T> Data,
    [property: JsonPropertyName("pagination")] Pagination Pagination,
    [property: JsonPropertyName("meta")] PageMeta Meta);
