using System;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Nested objects are their own records, so each serializes as a JSON object under its property
/// name.
/// </summary>
public sealed record NativeCrew(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("avatarUrl")] string AvatarUrl,
    [property: JsonPropertyName("icon")] NativeCrewIcon Icon,
    [property: JsonPropertyName("memberCount")] int MemberCount,
    [property: JsonPropertyName("latestActivity")] NativeCrewActivity LatestActivity,
    [property: JsonPropertyName("readState")] NativeCrewReadState ReadState,
    [property: JsonPropertyName("target")] NativeCrewTarget Target,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

/// <summary>
/// Kind is a free string here too, so a new icon kind needs no change to this contract.
/// </summary>
public sealed record NativeCrewIcon(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("label")] string Label);
