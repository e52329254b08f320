/*
 * Immutable records bound by System.Text.Json to camelCase JSON names, describing sync domains
 * with their scope and required resources, and resource-to-endpoint pairs.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// A null or absent checkpointSequence deserializes to null, not zero.
/// </summary>
public sealed record SyncDomain(
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("scopeType")] string ScopeType,
    [property: JsonPropertyName("scopeId")] string ScopeId,
    [property: JsonPropertyName("checkpointSequence")] long? CheckpointSequence,
    [property: JsonPropertyName("requiredResources")] IReadOnlyList<string> RequiredResources);

public sealed record ReplacementResource(
    [property: JsonPropertyName("resource")] string Resource,
    [property: JsonPropertyName("endpoint")] string Endpoint);
