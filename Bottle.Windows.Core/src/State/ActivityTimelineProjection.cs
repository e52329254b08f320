/*
 * Filters a server-supplied activity timeline down to one channel category and marks where unread
 * items begin. Server order is kept. An unsupported filter value or a repeated activity Id rejects
 * the whole projection. Only the first unread activity that survives the filter is flagged as the
 * unread boundary.
 */
namespace Bottle.Windows.Core.State;

using Bottle.Windows.Core.Contracts;

/// <summary>Server timeline metadata. Windows applies only an exact categorical filter.</summary>
public sealed record ActivityTimelineItem(CustomerActivity Activity, bool StartsUnreadBoundary);

public static class ActivityTimelineProjection
{
    public static IReadOnlyList<ActivityTimelineItem> Apply(
        IEnumerable<CustomerActivity> serverProjection,
        ActivityTimelineFilter filter)
    {
        ArgumentNullException.ThrowIfNull(serverProjection);
        if (!Enum.IsDefined(filter))
        {
            throw new ContractViolationException("Timeline filter is unsupported.");
        }

        // Ids compare ordinally, so they are case-sensitive. The duplicate check runs before
        // filtering, so a repeated Id fails the call even when both copies would have been
        // filtered out.
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<CustomerActivity> filtered = [];
        foreach (CustomerActivity activity in serverProjection)
        {
            if (!seen.Add(activity.Id))
            {
                throw new ContractViolationException(
                    "Server timeline projection contains a duplicate activity.");
            }

            if (Matches(activity.Channel, filter))
            {
                filtered.Add(activity);
            }
        }

        // The lambda captures and updates this flag. ToArray runs the projection once, in order.
        // For example, read, unread, unread gives false, true, false.
        bool foundUnreadBoundary = false;
        return filtered
            .Select(activity =>
            {
                bool startsBoundary = !foundUnreadBoundary && !activity.ReadState.Read;
                foundUnreadBoundary |= startsBoundary;
                return new ActivityTimelineItem(activity, startsBoundary);
            })
            .ToArray();
    }

    /// <summary>
    /// Channel names must match exactly and case-sensitively. The fallback arm returns false, but
    /// Apply has already rejected undefined values before this is reached.
    /// </summary>
    private static bool Matches(string channel, ActivityTimelineFilter filter) => filter switch
    {
        ActivityTimelineFilter.All => true,
        ActivityTimelineFilter.Email => channel == "email",
        ActivityTimelineFilter.Text => channel == "sms",
        ActivityTimelineFilter.InternalChat => channel == "internal_chat",
        ActivityTimelineFilter.CallHistory => channel == "voice_history",
        ActivityTimelineFilter.EmailAndText => channel is "email" or "sms",
        _ => false
    };
}
