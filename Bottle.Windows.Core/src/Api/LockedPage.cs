namespace Bottle.Windows.Core.Api;

/// <summary>Page continuation metadata shared by every snapshot-scoped method.</summary>
public sealed record LockedPage(string SnapshotRevision, int Limit, string NextCursor, string? OlderCursor = null, string? NewerCursor = null);
