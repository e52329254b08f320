// Stand-in: cuts stored lists into the cursor pages the list operations and routes answer with. A
// cursor names the snapshot it was cut from and the next offset in it.
using System.Globalization;
using System.Text;

namespace BottleServer;

internal sealed record PageCut<T>(IReadOnlyList<T> Items, int Limit, string SnapshotRevision, string? NextCursor)
{
    /// <summary>The meta.page block the locked clients read.</summary>
    public IReadOnlyDictionary<string, object?> MetaBlock =>
        new Dictionary<string, object?> { ["page"] = new { limit = Limit, snapshotRevision = SnapshotRevision, nextCursor = NextCursor } };
}

internal static class Pages
{
    /// <summary>The page size asked for in the query, or the fallback.</summary>
    public static int Limit(string? text, int fallback = 50, int maximum = 100)
    {
        if (text is null) return fallback;
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var limit) && limit >= 1 && limit <= maximum
            ? limit : throw new LockedError(400, "invalid_request", $"limit must be 1 to {maximum}.");
    }

    public static int Limit(LockedCall call, int fallback = 50, int maximum = 100) =>
        Limit(call.Query.GetValueOrDefault("limit"), fallback, maximum);

    /// <summary>A locked list page: limit and cursor from the query.</summary>
    public static PageCut<T> Cut<T>(LockedCall call, IReadOnlyList<T> all, object snapshot, int defaultLimit = 50, int maximum = 100)
    {
        var limit = Limit(call, defaultLimit, maximum);
        var revision = Convert.ToString(snapshot, CultureInfo.InvariantCulture)!;
        var (items, next) = Slice(all, call.Query.GetValueOrDefault("cursor"), revision, limit);
        return new PageCut<T>(items, limit, revision, next);
    }

    /// <summary>The items after the cursor's offset, and the cursor of the rest (null at the end).</summary>
    public static (T[] Items, string? Next) Slice<T>(IReadOnlyList<T> all, string? cursor, string snapshot, int limit)
    {
        var offset = 0;
        if (cursor is not null)
        {
            string[] parts;
            try { parts = Encoding.UTF8.GetString(Convert.FromBase64String(Pad(cursor))).Split(':'); }
            catch (FormatException) { throw new LockedError(400, "invalid_request", "The cursor is not current."); }
            if (parts.Length != 2 || parts[0] != snapshot || !int.TryParse(parts[1], out offset) || offset < 0 || offset > all.Count)
                throw new LockedError(400, "invalid_request", "The cursor is not current.");
        }
        var items = all.Skip(offset).Take(limit).ToArray();
        var end = offset + items.Length;
        var next = end < all.Count ? StandInState.Base64Url(Encoding.UTF8.GetBytes(snapshot + ":" + end.ToString(CultureInfo.InvariantCulture))) : null;
        return (items, next);
    }

    private static string Pad(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        return text + new string('=', (4 - text.Length % 4) % 4);
    }
}
