namespace Bottle.Windows.Core.Api;

/// <summary>
/// Locked-vault contact endpoint.
/// </summary>
public sealed record LockedContactEndpoint(
    string ContactEndpointId,
    string Kind,
    string Value,
    string? Label,
    bool IsPrimary);
