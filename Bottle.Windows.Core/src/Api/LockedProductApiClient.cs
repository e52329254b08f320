/*
 * Defines the payloads for two exceptions: one for a Product API mutation whose outcome is
 * unknown, which carries its retry binding, and one for a draft blocked by a later communication,
 * which carries revisions, review details and a retry binding.
 */
namespace Bottle.Windows.Core.Api;

using System.Text.Json;

/// <summary>
/// ETag defaults to null, so a binding may omit it.
/// </summary>
public sealed record LockedRetryBinding(
    string OperationId,
    string ResourceId,
    string IdempotencyKey,
    string? ETag = null);

public sealed class LockedOutcomeUnknownException : Exception
{
    /// <summary>
    /// The message is fixed; only the stored binding varies between instances.
    /// </summary>
    public LockedOutcomeUnknownException(
        LockedRetryBinding binding,
        Exception innerException)
        : base(
            "The Product API mutation outcome is unknown; retry only with the exact binding.",
            innerException) => Binding = binding;

    public LockedRetryBinding Binding { get; }
}

public sealed record LockedDraftCollisionBoundary(
    string EmailDraftId,
    long CurrentDraftRevision,
    long CurrentThreadRevision,
    string ReviewCommunicationId,
    DateTimeOffset ReviewOccurredAt,
    LockedRetryBinding RetryBinding);

public sealed class LockedDraftCollisionException : Exception
{
    public LockedDraftCollisionException(
        LockedDraftCollisionBoundary boundary)
        : base(
            "A later communication must be reviewed before this draft can be sent.") =>
        Boundary = boundary;

    public LockedDraftCollisionBoundary Boundary { get; }
}
