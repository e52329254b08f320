/*
 * Implements the compose coordinator so that create, update, send and discard all fail without
 * doing any work. Each method returns an already-faulted task holding a SessionGateException, so
 * callers get the error when they await the task, not when they call the method.
 */
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.App.Services;

/// <summary>Fail-closed compose boundary for unclaimed or non-matching native runtimes.</summary>
public sealed class DisabledWindowsComposeCoordinator : IWindowsComposeCoordinator
{
    /// <summary>
    /// A new exception is built on every call, so each faulted task carries its own instance rather
    /// than a shared one.
    /// </summary>
    private static SessionGateException Disabled() =>
        new SessionGateException("Live compose is unavailable without exact Bottle mail capabilities.");
    public Task<DraftMutationResult> CreateAsync(CreateDraftRequest request, CancellationToken cancellationToken)
        => Task.FromException<DraftMutationResult>(Disabled());
    public Task<DraftMutationResult> UpdateAsync(string draftId, UpdateDraftRequest request, string etag, CancellationToken cancellationToken)
        => Task.FromException<DraftMutationResult>(Disabled());
    public Task<SendOperation> SendAsync(string draftId, SendDraftRequest request, CancellationToken cancellationToken)
        => Task.FromException<SendOperation>(Disabled());
    public Task<DiscardedDraft> DiscardAsync(string draftId, DiscardDraftRequest request, string etag, CancellationToken cancellationToken)
        => Task.FromException<DiscardedDraft>(Disabled());
}
