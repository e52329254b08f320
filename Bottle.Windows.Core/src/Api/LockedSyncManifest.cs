/*
 * Immutable records describing a locked sync: a binding that fixes the sync's identifiers,
 * sequence and position range, metadata lease expiry and prior cache commit and hash, plus
 * manifest entries per resource type and a delta path.
 */
using System.Text.Json;

namespace Bottle.Windows.Core.Api;

public sealed record LockedSyncBinding(
    string CatchupId,
    string OrganizationId,
    string AuthorizationRevision,
    string CacheGenerationId,
    string OwnerSessionId,
    string OwnerUserId,
    string FromSequence,
    string ThroughSequence,
    string FromPosition,
    string ThroughPosition,
    DateTimeOffset MetadataLeaseExpiresAt,
    LockedRealtimeClientState AcceptedClientState,
    string PriorCacheCommitId,
    string PriorCacheSha256);

/// <summary>
/// Payload stays a raw JsonElement, so each resource body is carried as unparsed JSON.
/// </summary>
public sealed record LockedSyncResource(
    string ResourceType,
    string ResourceKey,
    string ResourceId,
    string Revision,
    string CacheGenerationId,
    JsonElement Payload);

public sealed record LockedSyncManifestResource(
    string ResourceType,
    string Mode,
    string SnapshotPath);

/// <summary>
/// Records compare by value, but Resources compares by list reference.
/// </summary>
public sealed record LockedSyncManifest(
    LockedSyncBinding Binding,
    IReadOnlyList<LockedSyncManifestResource> Resources,
    string DeltaPath);
