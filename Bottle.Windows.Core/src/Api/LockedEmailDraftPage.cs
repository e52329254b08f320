/*
 * Holds one page of draft summaries along with its paging data, the server time and the metadata
 * lease expiry.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedEmailDraftPage(
    IReadOnlyList<LockedEmailDraftSummary> Drafts,
    LockedPage Page,
    DateTimeOffset ServerTime,
    DateTimeOffset MetadataLeaseExpiresAt);
