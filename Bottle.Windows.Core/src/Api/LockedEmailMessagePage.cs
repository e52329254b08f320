/*
 * Pairs one page of locked-vault email message summaries with its paging details.
 */
using System.Collections.Generic;

namespace Bottle.Windows.Core.Api;

public sealed record LockedEmailMessagePage(
    IReadOnlyList<LockedEmailMessageSummary> Messages,
    LockedPage Page);
