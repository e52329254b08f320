using System.Buffers.Text;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.State;

/// <summary>
/// One sealed catalog row. The owner namespace, snapshot or generation and scope are sealed with
/// the row, so a row copied into another owner's or snapshot's catalog is refused on read.
/// </summary>
public sealed record CacheCatalogEnvelope(
    string? OwnerNamespace,
    string? SnapshotOrCanonicalGeneration,
    string? Scope,
    LockedActivityConversation Row);

/// <summary>
/// A sync of one resource that is held back at a boundary revision. SyncScope is "discovery" for
/// the unscoped sync or "scoped" for a requested one.
/// </summary>
public sealed record BlockedSyncState(
    string ResourceType,
    string ResourceId,
    string SyncScope,
    string BoundaryRevision);

/// <summary>
/// The control row of an owner list committed in parts: the parts are rows CommitId:0 to
/// CommitId:(PartCount - 1), and Sha256 is the digest of the joined list. The control row is
/// written last, so a reader sees the whole committed list or none of it.
/// </summary>
public sealed record SplitCommitControl(string CommitId, int PartCount, string Sha256);

/// <summary>One conversation a current owner publishes, under one authority and account.</summary>
public sealed record SplitCommitItem(
    string CurrentAuthority,
    string? AccountId,
    string ActivityConversationProjectionId,
    string ContactConversationId);

/// <summary>The joined, digest-checked owner list of one split commit.</summary>
public sealed record SplitCommitOwners(string CommitId, IReadOnlyList<SplitCommitItem> Items);

public static class PublicMemberId
{
    /// <summary>
    /// The public id of a member is the lowercase hex SHA-256 of the trimmed, NFC-normalized full
    /// name, so the same name always gives the same id and the id does not reveal the name. A
    /// missing or blank name has no id.
    /// </summary>
    public static string? FromFullName(string? fullName) =>
        string.IsNullOrWhiteSpace(fullName)
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                fullName.Trim().Normalize(NormalizationForm.FormC)))).ToLowerInvariant();
}

public static class CurrentCacheHeader
{
    /// <summary>
    /// Two headers are the same when they name the same communication in the same conversation
    /// and account, at the same revision and time. Presentation fields are not compared.
    /// </summary>
    public static IEqualityComparer<LockedActivityItem> Comparer { get; } = new HeaderComparer();

    private sealed class HeaderComparer : IEqualityComparer<LockedActivityItem>
    {
        public bool Equals(LockedActivityItem? x, LockedActivityItem? y) =>
            ReferenceEquals(x, y) || x is not null && y is not null &&
            StringComparer.Ordinal.Equals(x.CommunicationId, y.CommunicationId) &&
            StringComparer.Ordinal.Equals(x.ContactConversationId, y.ContactConversationId) &&
            StringComparer.Ordinal.Equals(x.CommunicationAccountId, y.CommunicationAccountId) &&
            StringComparer.Ordinal.Equals(x.Revision, y.Revision) &&
            x.OccurredAt == y.OccurredAt;

        public int GetHashCode(LockedActivityItem value) => HashCode.Combine(
            StringComparer.Ordinal.GetHashCode(value.CommunicationId),
            StringComparer.Ordinal.GetHashCode(value.Revision),
            value.OccurredAt);
    }
}

public static class CurrentCacheCodec
{
    /// <summary>
    /// A nonce travels as unpadded base64url text. Anything else, or an empty nonce, is refused.
    /// </summary>
    public static byte[] Bytes(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 1024 || !Base64Url.IsValid(value))
            throw new InvalidDataException("Current cache nonce is invalid.");
        var bytes = Base64Url.DecodeFromChars(value);
        if (bytes.Length == 0) throw new InvalidDataException("Current cache nonce is invalid.");
        return bytes;
    }

    /// <summary>
    /// Frames the parts of a cursor handoff: each part is written as its 4-byte big-endian length
    /// followed by its bytes, so no two different part lists give the same bytes.
    /// </summary>
    public static byte[] Handoff(params byte[][] parts)
    {
        var result = new byte[parts.Sum(x => 4 + x.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            BinaryPrimitives.WriteInt32BigEndian(result.AsSpan(offset, 4), part.Length);
            part.CopyTo(result, offset + 4);
            offset += 4 + part.Length;
        }
        return result;
    }
}

public static class CurrentAtApiBoundary
{
    /// <summary>
    /// Checks a conversation row read back from the cache as the API boundary checks a decoded
    /// one: an opaque projection id, a positive decimal revision, a known disposition and unread
    /// indicator, counts that are not negative, a display name, and a latest activity of the same
    /// conversation. Returns the row unchanged.
    /// </summary>
    public static LockedActivityConversation Validate(LockedActivityConversation row)
    {
        LockedApiShape.RequireId(row.ActivityConversationProjectionId);
        if (row.ScopeAccountId is not null) LockedApiShape.RequireId(row.ScopeAccountId);
        if (string.IsNullOrEmpty(row.ContactConversationId) ||
            row.Revision.Length is < 1 or > 20 || row.Revision[0] == '0' || !row.Revision.All(char.IsAsciiDigit) ||
            !ulong.TryParse(row.Revision, out _) ||
            row.Disposition is not ("active" or "archived" or "spam") ||
            row.UnreadIndicator is not ("read" or "unread") ||
            row.UnreadThreadCount < 0 || row.NeedsReplyThreadCount < 0 || row.PinnedThreadCount < 0 ||
            string.IsNullOrWhiteSpace(row.DisplayName) ||
            row.LatestActivity is null || row.LatestActivity.ContactConversationId != row.ContactConversationId)
            throw new ContractViolationException("Cached activity conversation is invalid.");
        return row;
    }
}
