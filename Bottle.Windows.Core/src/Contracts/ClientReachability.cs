using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Supplementary reachability. Realtime is required; Push and
/// Voice are reported when known.
/// </summary>
public sealed record ClientReachability(
    [property: JsonPropertyName("realtime")] bool Realtime,
    [property: JsonPropertyName("push")] bool? Push = null,
    [property: JsonPropertyName("voice")] bool? Voice = null);
