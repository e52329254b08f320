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
    string? AttachmentId = null);

/// <summary>
/// LastPhysicalKey and FullBatch come with Jobs for the caller to resume the next read.
/// </summary>
public sealed record CurrentCacheJobBatch(
    IReadOnlyList<CurrentCacheJob> Jobs,
    string? LastPhysicalKey,
    bool FullBatch);
