/*
 * Defines two positional records with value equality that hold string identifiers, timestamps and,
 * in the frame record, an untyped JSON payload.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Bottle.Windows.Core.Api;

    /// <summary>
    /// ThroughSequence and ThroughPosition are strings, not numbers, so their values carry no
    /// numeric range limit.
    /// </summary>
    public sealed record LockedSyncCompletion(
        string OrganizationId,
        string AuthorizationRevision,
        string CacheGenerationId,
        string OwnerSessionId,
        string OwnerUserId,
        string ThroughSequence,
        string ThroughPosition,
        string CacheCommitId,
        string CacheSha256,
        DateTimeOffset MetadataLeaseExpiresAt);

    /// <summary>
    /// EnvelopeSha256 defaults to null, so a frame can be built without it.
    /// </summary>
    public sealed record LockedRealtimeFrame(
        string Schema,
        string Type,
        string OrganizationId,
        string AuthorizationRevision,
        string EventId,
        string Sequence,
        DateTimeOffset OccurredAt,
        JsonElement Payload,
        string? EnvelopeSha256 = null);
