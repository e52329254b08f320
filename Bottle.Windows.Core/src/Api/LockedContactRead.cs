/*
 * Pairs a full contact record with an ETag string.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedContactRead(
    LockedContact Contact,
    string ETag
);
