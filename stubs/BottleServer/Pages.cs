// Stand-in: cuts stored lists into the cursor pages the locked list operations answer with. A
// cursor names the snapshot it was cut from and the next offset in it.
using System.Globalization;
using System.Text;

namespace BottleServer;

internal sealed record PageCut<T>(IReadOnlyList<T> Items, int Limit, string SnapshotRevision, string? NextCursor)
{
    /// <summary>The meta.page block the clients read.</summary>
    public object Meta => new { limit = Limit, snapshotRevision = SnapshotRevision, nextCursor = NextCursor };
    public IReadOnlyDictionary<string, object?> MetaBlock => new Dictionary<string, object?> { ["page"] = Meta };
}

internal static class Pages
{
    public static PageCut<T> Cut<T>(LockedCall call, IReadOnlyList<T> all, ulong snapshot, int defaultLimit = 50, int maximum = 100)
    {
        var limit = defaultLimit;
        if (call.Query.TryGetValue("limit", out var text))
            limit = int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed >= 1 && parsed <= maximum
                ? parsed : throw new LockedError(400, "invalid_request", $"limit must be 1 to {maximum}.");
        var revision = snapshot.ToString(CultureInfo.InvariantCulture);
        var offset = 0;
        if (call.Query.TryGetValue("cursor", out var cursor))
        {
            string[] parts;
            try { parts = Encoding.UTF8.GetString(Convert.FromBase64String(Pad(cursor))).Split(':'); }
            catch (FormatException) { throw new LockedError(400, "invalid_request", "The cursor is not current."); }
            if (parts.Length != 2 || parts[0] != revision || !int.TryParse(parts[1], out offset) || offset < 0 || offset > all.Count)
                throw new LockedError(400, "invalid_request", "The cursor is not current.");
        }
        var items = all.Skip(offset).Take(limit).ToArray();
        var end = offset + items.Length;
        var next = end < all.Count ? StandInState.Base64Url(Encoding.UTF8.GetBytes(revision + ":" + end.ToString(CultureInfo.InvariantCulture))) : null;
        return new PageCut<T>(items, limit, revision, next);
    }

    private static string Pad(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        return text + new string('=', (4 - text.Length % 4) % 4);
    }
}
