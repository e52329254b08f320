/*
 * A JSON-mapped record that names a client device together with its platform and provider strings.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

public sealed record SemanticPushTarget(
    [property: JsonPropertyName("clientDeviceId")]
    string ClientDeviceId,
    [property: JsonPropertyName("platform")]
    string Platform,
    [property: JsonPropertyName("provider")]
    string Provider);
