namespace Bottle.Windows.Core.Api;

/// <summary>Locked reconciled roster users for exactly one captured organization authority.</summary>
public sealed record LockedDirectoryUser(string UserId, string DisplayName, string? AvatarId);

/// <summary>Locked crews whose membership is revision-bound to the same captured organization authority.</summary>
public sealed record LockedDirectoryCrew(string CrewId, string DisplayName, int MemberCount);

/// <summary>One materialized server page, tied to the organization revision it was served from.</summary>
public sealed record LockedDirectoryPage<T>(IReadOnlyList<T> Items, string SnapshotRevision, string? NextCursor, int Limit);

/// <summary>Authoritative non-personal availability projection; no local state can authorize it.</summary>
public sealed record LockedAvailability(string State, string Source, string Revision, DateTimeOffset ChangedAt, DateTimeOffset? ExpiresAt);
