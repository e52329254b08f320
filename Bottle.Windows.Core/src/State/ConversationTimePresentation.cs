/*
 * Projects a conversation's optional message timestamps into one marker per message: a session
 * label or null, plus a flag for a noticeable gap since the previous known message. Messages more
 * than 48 hours before now get at most one label per local day. Newer messages get a label after a
 * gap of two hours or more.
 */
namespace Bottle.Windows.Core.State;

using System.Collections.Generic;
using System.Globalization;

public static class ConversationTimePresentation
{
    public static IReadOnlyList<ConversationTimeMarker> Project(
        IReadOnlyList<DateTimeOffset?> timestamps,
        DateTimeOffset now,
        TimeZoneInfo zone)
    {
        var markers = new List<ConversationTimeMarker>(timestamps.Count);
        var oldDays = new HashSet<DateOnly>();
        DateTimeOffset? previousKnown = null;
        foreach (var timestampValue in timestamps)
        {
            if (timestampValue is not { } timestamp)
            {
                markers.Add(new ConversationTimeMarker(null, false));
                // A missing timestamp breaks the chain, so the next known message starts a session
                // and gets no gap flag.
                previousKnown = null;
                continue;
            }

            var interval = previousKnown is { } previous ? timestamp - previous : TimeSpan.Zero;
            var local = TimeZoneInfo.ConvertTime(timestamp, zone);
            var day = DateOnly.FromDateTime(local.DateTime);
            // Age is measured on absolute instants, so the zone never changes which branch
            // applies.
            var old = now - timestamp > TimeSpan.FromHours(48);
            // For old messages, HashSet.Add returns false on a repeated day, so only the first
            // message of each local day is labelled; for recent ones, 10:00 then 12:00 labels the
            // second, while 10:00 then 11:59 does not.
            var sessionBoundary = old ? oldDays.Add(day) : previousKnown is null || interval >= TimeSpan.FromHours(2);
            // The gap flag needs a known predecessor at least five minutes earlier.
            markers.Add(new ConversationTimeMarker(
                sessionBoundary ? Label(local, TimeZoneInfo.ConvertTime(now, zone), old) : null,
                previousKnown is not null && interval >= TimeSpan.FromMinutes(5)));
            previousKnown = timestamp;
        }

        return markers;
    }

    public static string FullTimestamp(DateTimeOffset timestamp, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTime(timestamp, zone);
        return $"{local:dddd, MMMM d, yyyy h:mm:ss tt zzz} ({zone.Id})";
    }

    private static string Label(DateTimeOffset value, DateTimeOffset now, bool old)
    {
        var culture = CultureInfo.GetCultureInfo("en-US");
        if (old)
        {
            // Old labels drop the year when it matches the current local year.
            return value.ToString(value.Year == now.Year ? "MMM d" : "MMM d, yyyy", culture);
        }

        var time = value.ToString("h:mmtt", culture);
        var day = DateOnly.FromDateTime(value.DateTime);
        var today = DateOnly.FromDateTime(now.DateTime);
        // Today and yesterday are compared as local dates in the given zone.
        return day == today
            ? time
            : day == today.AddDays(-1)
                ? $"Yesterday {time}"
                : $"{value.ToString("dddd", culture)} {time}";
    }
}
