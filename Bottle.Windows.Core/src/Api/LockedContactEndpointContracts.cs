/*
 * Endpoint payloads: creation sets kind and value, while updates carry only the label and primary
 * flag.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedContactEndpointCreate(
    string Kind,
    string Value,
    string Label,
    bool IsPrimary);

public sealed record LockedContactEndpointUpdate(
    string Label,
    bool IsPrimary);
