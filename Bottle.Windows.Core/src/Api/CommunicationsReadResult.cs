namespace Bottle.Windows.Core.Api;

/// <summary>
/// One communications read: the decoded value, whether it came from the protected offline cache
/// rather than a live response, and when its bytes were stored.
/// </summary>
public sealed record CommunicationsReadResult<T>(T Value, bool FromProtectedCache, DateTimeOffset StoredAt);
