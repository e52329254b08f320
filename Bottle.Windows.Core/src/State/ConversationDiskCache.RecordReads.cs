using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Bottle.Windows.Core.State;

public sealed partial class ConversationDiskCache : IAsyncDisposable
{
    /// <summary>
    /// A canonical cursor is one the server issued: present, at most 16 KiB, and not a local
    /// "disk1:" cursor of this cache.
    /// </summary>
    private static bool IsCanonicalCursor(string? cursor) =>
        cursor is { Length: > 0 and <= 16384 } && !IsLocalCursor(cursor);

    /// <summary>
    /// Reads and unseals one record, or returns null when it is absent. The family names the kind
    /// and the id prefix the caller means to read ("current_sync:requested" for the record
    /// current_sync / requested:...), so a read of another family is refused. The lease is checked
    /// again after the awaited unseal.
    /// </summary>
    private async Task<T?> ReadRecord<T>(string kind, string id, ConversationCacheLease lease, CancellationToken ct,
        string family) where T : class
    {
        if (!(kind + ":" + id).StartsWith(family + ":", StringComparison.Ordinal))
            throw new ConversationCacheScopeException();
        Require(lease);
        var row = Rows("SELECT payload FROM records WHERE ns=$0 AND kind=$1 AND id=$2", null,
            lease.Owner.Namespace, kind, id).FirstOrDefault();
        if (row is null) return null;
        var value = await Unseal<T?>((byte[])row[0]!, lease.Owner.Namespace + ":" + kind + ":" + id, ct);
        Require(lease);
        return value;
    }

    /// <summary>
    /// Joins the parts a split-commit control row names, in order, for the live owner. A missing
    /// part, a part count outside 1 to 64, or a joined list whose digest differs from the control
    /// row means the commit is not whole, and it is refused.
    /// </summary>
    private async Task<SplitCommitOwners> SplitCommit(SplitCommitControl control, CancellationToken ct = default)
    {
        var owner = _currentOwner ?? throw new ConversationCacheScopeException();
        if (control.PartCount is < 1 or > 64 || string.IsNullOrEmpty(control.CommitId))
            throw new InvalidDataException("Split commit part bound.");
        var items = new List<SplitCommitItem>();
        for (var index = 0; index < control.PartCount; index++)
        {
            var id = control.CommitId + ":" + index;
            var row = Rows("SELECT payload FROM records WHERE ns=$0 AND kind='current_owner' AND id=$1", null,
                owner.Namespace, id).FirstOrDefault() ?? throw new InvalidDataException("Split commit part is absent.");
            items.AddRange(await Unseal<SplitCommitItem[]>((byte[])row[0]!, owner.Namespace + ":current_owner:" + id, ct));
        }
        if (LockedCanonicalJson.Digest(JsonSerializer.SerializeToElement(items, Json)) != control.Sha256)
            throw new InvalidDataException("Split commit digest does not match its control row.");
        if (!ReferenceEquals(_currentOwner, owner)) throw new ConversationCacheScopeException();
        return new SplitCommitOwners(control.CommitId, items);
    }
}
