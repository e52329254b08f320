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
    [property: JsonPropertyName("latestActivity")] NativeCrewActivity? LatestActivity,
    [property: JsonPropertyName("readState")] NativeCrewReadState ReadState,
    [property: JsonPropertyName("target")] NativeCrewTarget? Target,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

/// <summary>
/// Kind is a free string here too, so a new icon kind needs no change to this contract.
/// </summary>
public sealed record NativeCrewIcon(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("label")] string Label);

/// <summary>
/// Absent while the crew has no message yet; SafePreview is the server's redacted text.
/// </summary>
public sealed record NativeCrewActivity(
    [property: JsonPropertyName("safePreview")] string SafePreview);

/// <summary>
/// Scope is always "viewer": the unread count is the signed-in user's own.
/// </summary>
public sealed record NativeCrewReadState(
    [property: JsonPropertyName("scope")] string Scope,
    [property: JsonPropertyName("unreadCount")] int UnreadCount);

/// <summary>
/// Absent until the crew has a thread; Path must be the thread's message route.
/// </summary>
public sealed record NativeCrewTarget(
    [property: JsonPropertyName("threadId")] string ThreadId,
    [property: JsonPropertyName("path")] string Path);
