using Bottle.Windows.Core.Api;

namespace Bottle.Windows.Core.State;

/// <summary>
/// Defaults make a fresh job incomplete, unpaged, priority 100 and due immediately (RetryAt 0);
/// optional ids apply only to some kinds.
/// </summary>
public sealed record CurrentCacheJob(
    string Key,
    string Kind,
    string? ConversationId = null,
    string? AccountId = null,
    string? Cursor = null,
    long Pages = 0,
    bool Complete = false,
    int Priority = 100,
    long RetryAt = 0,
    string? Snapshot = null,
    string? MessageId = null,
    string? MessageRevision = null,
    string? AttachmentId = null)
{
    /// <summary>The job's conversation; the same value as ConversationId.</summary>
    public string? ContactConversationId => ConversationId;

    /// <summary>The cursor the job reads next; the same value as Cursor.</summary>
    public string? NextCursor => Cursor;

    /// <summary>The snapshot the next page must come from; the same value as Snapshot.</summary>
    public string? ExpectedSnapshotRevision => Snapshot;

    // A publication job also names the frame it publishes: the owner generation it is for, the
    // authority and projection it belongs to, the member and topic it shows, the exact headers of
    // the frame and the nonce of its cursor handoff. These are not stored in the job row.
    public long PublicationGeneration { get; init; }
    public string? CurrentAuthority { get; init; }
    public string? ActivityConversationProjectionId { get; init; }
    public string? FullName { get; init; }
    public string? MemberPublicId { get; init; }
    public string? TopicActionHash { get; init; }
    public bool IsUnread { get; init; }
    public IReadOnlyList<LockedActivityItem> Headers { get; init; } = [];
    public string? Nonce { get; init; }
    public string? OlderCursor { get; init; }
    public byte[]? VerifierHash { get; init; }
    /// <summary>The purpose the frame is written under, after the conversation id.</summary>
    public string? TargetPurpose { get; init; }
    /// <summary>The cached purpose the frame is adopted from.</summary>
    public string? SourcePurpose { get; init; }
}

/// <summary>
/// LastPhysicalKey and FullBatch come with Jobs for the caller to resume the next read.
/// </summary>
public sealed record CurrentCacheJobBatch(
    IReadOnlyList<CurrentCacheJob> Jobs,
    string? LastPhysicalKey,
    bool FullBatch);
