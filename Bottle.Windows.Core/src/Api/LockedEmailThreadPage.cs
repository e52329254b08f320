/*
 * Pairs a read-only list of email thread summaries with a LockedPage value in one immutable
 * record.
 */
#nullable enable

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Api;

public sealed record LockedEmailThreadPage(
    IReadOnlyList<LockedEmailThreadSummary> Threads,
    LockedPage Page);
