/*
 * Holds a sync manifest as an immutable record whose properties map to fixed camelCase JSON names.
 * NativeSessionGrant.Bind reads its OrganizationId, AuthorizationRevision, Domains and
 * CacheGeneration to decide whether a grant and the manifest belong together.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// The positional parameters become init-only properties, and the attributes set their JSON names.
/// </summary>
public sealed record SyncManifest(
    [property: JsonPropertyName("catchupId")] string CatchupId,
    [property: JsonPropertyName("eligibilityEpoch")] long EligibilityEpoch,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("authorizationRevision")] long AuthorizationRevision,
    [property: JsonPropertyName("cacheGeneration")] string CacheGeneration,
    [property: JsonPropertyName("snapshotAt")] DateTimeOffset SnapshotAt,
    [property: JsonPropertyName("snapshotSequence")] long SnapshotSequence,
    [property: JsonPropertyName("retainedSequenceFloor")] long RetainedSequenceFloor,
    [property: JsonPropertyName("highWatermark")] long HighWatermark,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("domains")] IReadOnlyList<string> Domains,
    [property: JsonPropertyName("scopes")] IReadOnlyList<string> Scopes,
    [property: JsonPropertyName("replacementResources")] IReadOnlyList<string> ReplacementResources
);
