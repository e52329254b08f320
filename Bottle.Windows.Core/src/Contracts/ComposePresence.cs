/*
 * Immutable records that System.Text.Json binds to camelCase JSON names for compose presence: an
 * event envelope with id, type, organization and context fields holds a data object, which wraps a
 * projection listing the composers of one context with its snapshot version and update time.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

public sealed record ComposePresenceProjection(
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("contextType")] string ContextType,
    [property: JsonPropertyName("contextId")] string ContextId,
    [property: JsonPropertyName("sourceKind")] string SourceKind,
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("subjectKey")] string SubjectKey,
    [property: JsonPropertyName("snapshotVersion")] string SnapshotVersion,
    [property: JsonPropertyName("composers")] IReadOnlyList<ComposePresenceComposer> Composers,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

/// <summary>
/// Adds one level of nesting so the projection sits under a composePresence key inside the event's
/// data object.
/// </summary>
public sealed record ComposePresenceEventData(
    [property: JsonPropertyName("composePresence")] ComposePresenceProjection ComposePresence);

public sealed record ComposePresenceEvent(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("contextType")] string ContextType,
    [property: JsonPropertyName("contextId")] string ContextId,
    [property: JsonPropertyName("data")] ComposePresenceEventData Data,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt);
