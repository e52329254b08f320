/*
 * Records a compose-presence lease for one target, with its expiry and ETag.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedComposePresenceLease(string LeaseId, LockedComposePresenceTarget Target, DateTimeOffset ExpiresAt, string ETag);
