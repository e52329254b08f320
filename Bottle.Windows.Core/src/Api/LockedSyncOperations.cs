/*
 * Positional records for locked-sync API results: snapshot and delta pages, each carrying a
 * binding, next cursor and snapshot revision, plus individual changes and single resource reads.
 */
using System.Net.Http.Json;
using System.Text.Json;
namespace Bottle.Windows.Core.Api;
public sealed record LockedSyncSnapshotPage(LockedSyncBinding Binding, string ResourceType, IReadOnlyList<LockedSyncResource> Resources, string NextCursor, string SnapshotRevision);
/// <summary>
/// Wire holds the change as a raw JsonElement next to its parsed fields.
/// </summary>
public sealed record LockedSyncChange(string Sequence, string EventId, string Position, string ChangeKind, string ResourceType, string ResourceKey, string CacheGenerationId, string StagedCacheCommitId, string StagedCacheSha256, LockedSyncResource Resource, string ResourceId, string DeletedRevision, JsonElement Wire);
/// <summary>
/// ExhaustionReceipt is a nullable JsonElement, so a delta page may carry no receipt.
/// </summary>
public sealed record LockedSyncDeltaPage(LockedSyncBinding Binding, IReadOnlyList<LockedSyncChange> Changes, JsonElement? ExhaustionReceipt, string NextCursor, string SnapshotRevision);
public sealed record LockedSyncResourceRead(string EventId, string Position, LockedSyncResource Resource);
