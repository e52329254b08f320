/*
 * Immutable contact record for a thread; System.Text.Json maps its properties to the camelCase
 * names given in the attributes.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

public sealed record ThreadContact(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("avatarUrl")] string AvatarUrl);
