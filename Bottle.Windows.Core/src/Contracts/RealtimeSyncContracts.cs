/*
 * Records that System.Text.Json maps to the camel-case JSON of a realtime sync exchange.
 * RealtimeSyncManifest describes a catch-up snapshot with its sequence bounds, its domains and its
 * replacement resources. SyncSnapshotPage carries one page of snapshot items, and SyncChange is a
 * single change event that points at a SyncResource.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Each JsonPropertyName is applied to the generated property and fixes the wire name, so renaming
/// a parameter leaves the JSON unchanged. CheckpointSequence is the only nullable field here and
/// becomes null when the JSON omits it.
/// </summary>
public sealed record RealtimeSyncManifest(
    [property: JsonPropertyName("catchupId")] string CatchupId,
    [property: JsonPropertyName("eligibilityEpoch")] long EligibilityEpoch,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("authorizationRevision")] long AuthorizationRevision,
    [property: JsonPropertyName("cacheGeneration")] string CacheGeneration,
    [property: JsonPropertyName("snapshotAt")] DateTimeOffset SnapshotAt,
    [property: JsonPropertyName("snapshotSequence")] long SnapshotSequence,
    [property: JsonPropertyName("retainedSequenceFloor")] long RetainedSequenceFloor,
    [property: JsonPropertyName("highWatermark")] long HighWatermark,
    [property: JsonPropertyName("checkpointSequence")] long? CheckpointSequence,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("domains")] IReadOnlyList<SyncDomain> Domains,
    [property: JsonPropertyName("replacementResources")] IReadOnlyList<ReplacementResource> ReplacementResources);

/// <summary>
/// Items stay as raw JsonElement values, so each item's shape is left to the reader. Every field
/// after Items comes back null when it is missing.
/// </summary>
public sealed record SyncSnapshotPage(
    [property: JsonPropertyName("resource")] string Resource,
    [property: JsonPropertyName("snapshotAt")] DateTimeOffset? SnapshotAt,
    [property: JsonPropertyName("items")] IReadOnlyList<JsonElement> Items,
    [property: JsonPropertyName("nextCursor")] string? NextCursor,
    [property: JsonPropertyName("fullReplacement")] bool? FullReplacement,
    [property: JsonPropertyName("replacementEndpoint")] string? ReplacementEndpoint);

public sealed record SyncResource(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("id")] string Id);

/// <summary>
/// Data is a nullable JsonElement, so a missing data field gives null. Resource is not enforced as
/// non-null by default, so a missing resource can still deserialize to null.
/// </summary>
public sealed record SyncChange(
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("eventId")] string EventId,
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("resource")] SyncResource Resource,
    [property: JsonPropertyName("data")] JsonElement? Data,
    [property: JsonPropertyName("occurredAt")] DateTimeOffset OccurredAt);
