/*
 * Records for persisted cache state, holding cached entries, per-key checkpoints of epoch,
 * sequence and revision, and per-key catch-up paging progress with a cursor. The exception carries
 * a code that is also used as its message.
 */
namespace Bottle.Windows.Core.State;

public sealed record DurableCacheCheckpoint(
    string Domain,
    long EligibilityEpoch,
    long AcceptedSequence,
    long AuthorizationRevision);

public sealed record DurableCatchupProgress(
    string Domain,
    string CatchupId,
    long EligibilityEpoch,
    string Resource,
    string NextCursor,
    long AfterSequence,
    int PagesCompleted,
    DateTimeOffset UpdatedAt);

public sealed record DurableCacheState(
    IReadOnlyDictionary<string, CachedResponse> Entries,
    IReadOnlyDictionary<string, DurableCacheCheckpoint> Checkpoints,
    IReadOnlyDictionary<string, DurableCatchupProgress> CatchupProgress);

public sealed class DurableCacheException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
