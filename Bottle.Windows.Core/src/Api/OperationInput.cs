namespace Bottle.Windows.Core.Api;

/// <summary>
/// The body of an operation that takes a single value, sent as {"value": ...} (web naming).
/// </summary>
public sealed record OperationInput<T>(T Value);
