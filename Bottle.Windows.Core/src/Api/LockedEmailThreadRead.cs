/*
 * Holds one locked-vault email thread summary with its ETag, which may be null.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedEmailThreadRead(
    LockedEmailThreadSummary Thread,
    string? ETag);
