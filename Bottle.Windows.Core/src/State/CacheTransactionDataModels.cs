/*
 * Immutable records describing a native session attempt and the owner it runs under.
 */
namespace Bottle.Windows.Core.State;

/// <summary>
/// Current is a delegate, so its answer is computed at each call rather than stored.
/// </summary>
public sealed record NativeSessionAttemptOwner(
    string Namespace,
    string SessionId,
    Func<bool> Current);

public sealed record NativeSessionAttempt(
    string Operation,
    string Key,
    string OriginalStage,
    string? OriginalETag,
    string SuccessorStage,
    string? AckKey,
    bool Installed);
