/*
 * Holds one page of sending identities along with its paging data, the server time and the
 * metadata lease expiry.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedEmailSendingIdentityPage(
    IReadOnlyList<LockedEmailSendingIdentity> Identities,
    LockedPage Page,
    DateTimeOffset ServerTime,
    DateTimeOffset MetadataLeaseExpiresAt);
