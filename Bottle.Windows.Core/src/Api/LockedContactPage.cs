/*
 * Holds one page of contact summaries together with its LockedPage value.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedContactPage(
    IReadOnlyList<LockedContactSummary> Contacts,
    LockedPage Page
);
