/*
 * One JSON-mapped page of sync changes, carrying the sequence it runs through, the high watermark,
 * and a HasMore flag for further pages.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

public sealed record SyncDeltaPage(
    [property: JsonPropertyName("changes")]
    IReadOnlyList<SyncChange> Changes,
    [property: JsonPropertyName("throughSequence")]
    long ThroughSequence,
    [property: JsonPropertyName("highWatermark")]
    long HighWatermark,
    [property: JsonPropertyName("hasMore")]
    bool HasMore);
