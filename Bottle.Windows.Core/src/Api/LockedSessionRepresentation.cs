/*
 * Defines the JSON shape of a locked session for System.Text.Json, mapping each record property to
 * its wire name. LockedSessionRepresentation is the root and nests the user, organization and
 * policy records, so one deserialization call fills the whole tree. Only JsonRequired properties
 * turn a missing field into an error; other absent fields become null.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// Locked `session` representation.
/// </summary>
public sealed record LockedSessionUser(
    [property: JsonPropertyName("userId")]
    string UserId,
    [property: JsonPropertyName("displayName")]
    string? DisplayName);

/// <summary>
/// Mirrors the user record but is keyed by organizationId; a missing displayName stays null.
/// </summary>
public sealed record LockedSessionOrganization(
    [property: JsonPropertyName("organizationId")]
    string OrganizationId,
    [property: JsonPropertyName("displayName")]
    string? DisplayName);

/// <summary>
/// Each property is JsonRequired, so deserialization fails if any is absent; IdleLifetimeSeconds
/// must appear yet may be an explicit null, while NativeAccessLifetimeSeconds cannot.
/// </summary>
public sealed record LockedSessionPolicy(
    [property: JsonPropertyName("version")]
    [property: JsonRequired]
    string Version,
    [property: JsonPropertyName("familyLifetime")]
    [property: JsonRequired]
    string FamilyLifetime,
    [property: JsonPropertyName("idleLifetimeSeconds")]
    [property: JsonRequired]
    int? IdleLifetimeSeconds,
    [property: JsonPropertyName("nativeAccessLifetimeSeconds")]
    [property: JsonRequired]
    int NativeAccessLifetimeSeconds,
    [property: JsonPropertyName("cacheSyncContract")]
    [property: JsonRequired]
    string CacheSyncContract);

/// <summary>
/// ExpiresAt must appear in the JSON but may be null. SessionPolicy becomes null when absent and is
/// omitted when serialized as null.
/// </summary>
public sealed record LockedSessionRepresentation(
    [property: JsonPropertyName("sessionId")]
    string SessionId,
    [property: JsonPropertyName("sessionRevision")]
    string SessionRevision,
    [property: JsonPropertyName("clientPlatform")]
    string ClientPlatform,
    [property: JsonPropertyName("scopeState")]
    string ScopeState,
    [property: JsonPropertyName("user")]
    LockedSessionUser? User,
    [property: JsonPropertyName("activeOrganization")]
    LockedSessionOrganization? ActiveOrganization,
    [property: JsonPropertyName("permissions")]
    IReadOnlyList<string>? Permissions,
    [property: JsonPropertyName("capabilities")]
    IReadOnlyList<string>? Capabilities,
    [property: JsonPropertyName("expiresAt")]
    [property: JsonRequired]
    DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("sessionPolicy")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    LockedSessionPolicy? SessionPolicy = null);
