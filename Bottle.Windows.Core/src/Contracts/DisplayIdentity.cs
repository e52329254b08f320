/*
 * Immutable user identity record; System.Text.Json maps its properties to the camelCase names
 * given in the attributes.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

public sealed record DisplayIdentity(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("avatarUrl")] string AvatarUrl);
