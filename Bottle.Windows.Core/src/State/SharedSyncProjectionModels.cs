/*
 * Merges pages of activity items into a history window keyed by communication id, keeping for each
 * id the highest revision and, at equal revision, the highest snapshot. Items are read newest
 * first, ordered by OccurredAt and then by the UTF-8 bytes of the id. An optional set of
 * authorized ids filters both stored and incoming items. In bounded mode the window keeps at most
 * three rendered pages, drops items outside them, and takes its cursors from the outermost pages.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bottle.Windows.Core.Api;

namespace Bottle.Windows.Core.State;

/// <summary>Resolved pending withdrawal with the bytes exactly as returned by the API.</summary>
public sealed record SharedSyncResolvedWithdrawal(SharedSyncReference Requested, JsonElement Withdrawal, string PublishedPosition);
/// <summary>Thread binding for a shared-sync projection without creating a second thread identity.</summary>
public sealed record SharedSyncProjectionBinding(SharedSyncReference Reference, string LocalKind, string LocalId, string? AccountId = null, string? ProjectionId = null);
/// <summary>Maintains a bounded in-memory history window.</summary>
public sealed class ConversationHistoryWindow
{
    /// <summary>
    /// The snapshot is stored beside each item because it breaks ties between two copies with the
    /// same revision.
    /// </summary>
    private readonly Dictionary<string, (LockedActivityItem Item, System.Numerics.BigInteger Snapshot)> _items = new(StringComparer.Ordinal);
    private readonly List<RenderedPage> _renderedPages = [];
    public string? OlderCursor { get; private set; }
    public string? NewerCursor { get; private set; }
    /// <summary>
    /// Builds a new sorted array on every read, so callers should hold the result rather than
    /// reading it in a loop.
    /// </summary>
    public IReadOnlyList<LockedActivityItem> Items => _items.Values.Select(x => x.Item).OrderByDescending(x => x.OccurredAt).ThenByDescending(x => x.CommunicationId, Utf8IdentityComparer.Instance).ToArray();
    public void Apply(LockedActivityPage<LockedActivityItem> page, string direction, IReadOnlySet<string>? authorizedIds = null, bool boundCurrentWindow = false)
    {
        if (direction is not ("older" or "newer" or "refresh" or "latest"))
            throw new ArgumentException("Invalid history direction.", nameof(direction));
        if (boundCurrentWindow && page.Items.Count > 20)
            throw new ArgumentException("Current history page exceeds its bound.", nameof(page));
        // An unbounded apply discards page tracking, so a later bounded apply starts its page list
        // from empty.
        if (!boundCurrentWindow)
            _renderedPages.Clear();
        // Captured before any clearing, so the cursor logic below compares against the window as
        // it was before this page.
        var before = Items;
        var incoming = page.Items;
        if (direction == "latest")
            _items.Clear();
        if (authorizedIds is not null)
            ReconcileAuthority(authorizedIds);
        // Each incoming item is skipped if unauthorized, and it replaces the stored copy when it
        // is new, has a higher revision, or has an equal revision with a snapshot at least as
        // high. For example, stored revision 5 with snapshot 10 beats incoming revision 5 with
        // snapshot 9.
        foreach (var item in incoming)
        {if(authorizedIds is not null && !authorizedIds.Contains(item.CommunicationId))continue;var raw=page.ItemSnapshots?.GetValueOrDefault(item.CommunicationId)??page.SnapshotRevision;var snapshot=System.Numerics.BigInteger.Parse(raw);var exists=_items.TryGetValue(item.CommunicationId,out var existing);var comparison=exists?System.Numerics.BigInteger.Parse(item.Revision).CompareTo(System.Numerics.BigInteger.Parse(existing.Item.Revision)):1;if(!exists||comparison>0||comparison==0&&snapshot>=existing.Snapshot)_items[item.CommunicationId]=(item,snapshot);}
        if (direction == "latest" || before.Count == 0)
        {
            // A window that is empty or being reset takes both cursors from the page, with
            // NextCursor standing in for a missing OlderCursor.
            OlderCursor = page.OlderCursor ?? page.NextCursor;
            NewerCursor = page.NewerCursor;
        }
        else if (direction == "older")
            OlderCursor = page.OlderCursor ?? page.NextCursor;
        else if (direction == "newer")
            NewerCursor = page.NewerCursor;
        else if (incoming.Count > 0)
        {
            // A refresh moves a cursor only if the refreshed rows reach or pass that edge of the
            // prior window. A refresh lying wholly inside the window leaves both cursors alone.
            var refresh=incoming.OrderByDescending(x=>x.OccurredAt).ThenByDescending(x=>x.CommunicationId,Utf8IdentityComparer.Instance).ToArray();
            if(Compare(refresh[0],before[0])>=0)NewerCursor=page.NewerCursor;
            if(Compare(refresh[^1],before[^1])<=0)OlderCursor=page.OlderCursor??page.NextCursor;
        }
        if (boundCurrentWindow)
            BoundCurrentPage(page, direction);
    }
    private void BoundCurrentPage(LockedActivityPage<LockedActivityItem> page, string direction)
    {
        if (direction is "latest" or "refresh")
            _renderedPages.Clear();
        // Only ids that survived authorization and the merge count as rendered.
        var incoming = page.Items.Select(row => row.CommunicationId).Where(_items.ContainsKey).ToHashSet(StringComparer.Ordinal);
        var known = _renderedPages.SelectMany(part => part.Ids).ToHashSet(StringComparer.Ordinal);
        var fresh = incoming.Where(id => known.Contains(id) == false).ToHashSet(StringComparer.Ordinal);
        if (fresh.Count > 0)
        {
            // Ids not seen before form a new page. Newer pages are inserted first, so index 0
            // always holds the newest page.
            var rendered = new RenderedPage(fresh, page.OlderCursor ?? page.NextCursor, page.NewerCursor);
            if (direction == "newer")
                _renderedPages.Insert(0, rendered);
            else
                _renderedPages.Add(rendered);
        }
        else if (_renderedPages.Count > 0)
        {
            // When nothing is new, the edge page in the paging direction gets the page's cursor,
            // but only if every incoming id belongs to that page.
            var index = direction == "newer" ? 0 : _renderedPages.Count - 1;
            if (incoming.Count == 0 || incoming.All(_renderedPages[index].Ids.Contains))
            {
                _renderedPages[index] = direction == "newer"
                    ? _renderedPages[index] with { Newer = page.NewerCursor }
                    : _renderedPages[index] with { Older = page.OlderCursor ?? page.NextCursor };
            }
        }
        // The cap of three evicts from the end opposite the paging direction.
        while (_renderedPages.Count > 3)
            _renderedPages.RemoveAt(direction == "newer" ? _renderedPages.Count - 1 : 0);
        var retained = _renderedPages.SelectMany(part => part.Ids).ToHashSet(StringComparer.Ordinal);
        // Any item outside the retained pages is removed from memory.
        foreach (var id in _items.Keys.Where(id => retained.Contains(id) == false).ToArray())
            _items.Remove(id);
        if (_renderedPages.Count > 0)
        {
            NewerCursor = _renderedPages[0].Newer;
            OlderCursor = _renderedPages[^1].Older;
        }
    }
    public void ReconcileAuthority(IReadOnlySet<string> authorizedIds)
    {
        foreach(var id in _items.Keys.Where(id=>!authorizedIds.Contains(id)).ToArray())_items.Remove(id);
    }
    /// <summary>
    /// True only when no newer cursor remains and the top item has the same id and the same
    /// revision.
    /// </summary>
    public bool ContainsLatest(LockedActivityItem latest)=>NewerCursor==null&&Items.FirstOrDefault() is{} first&&first.CommunicationId==latest.CommunicationId&&first.Revision==latest.Revision;
    private static int Compare(LockedActivityItem left, LockedActivityItem right)
    {var time=left.OccurredAt.CompareTo(right.OccurredAt);return time==0?Utf8IdentityComparer.Instance.Compare(left.CommunicationId,right.CommunicationId):time;}
    private sealed record RenderedPage(IReadOnlySet<string> Ids, string? Older, string? Newer);
    /// <summary>
    /// Compares ids by raw UTF-8 bytes rather than by culture rules, and treats null as empty.
    /// </summary>
    private sealed class Utf8IdentityComparer : IComparer<string>{public static readonly Utf8IdentityComparer Instance=new();public int Compare(string? left,string? right)=>Encoding.UTF8.GetBytes(left??"").AsSpan().SequenceCompareTo(Encoding.UTF8.GetBytes(right??""));}
}
/// <summary>Immutable marker rendered between non-contiguous labels.</summary>
public sealed record ConversationTimeMarker(string Label, bool HasPause);
