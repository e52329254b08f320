/*
 * Defines a locked sync cache snapshot made of covered resource types, resources and tombstones,
 * and derives a digest of it by serializing the state with the LockedSyncCache.Json options and
 * passing the resulting element to LockedCanonicalJson.Digest.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Bottle.Windows.Core.Api;

namespace Bottle.Windows.Core.State;

public sealed record LockedSyncTombstone(
    string CacheGenerationId,
    string ResourceType,
    string ResourceKey,
    string ResourceId,
    string DeletedRevision,
    string Position,
    JsonElement? ProjectionScope)
{
    /// <summary>
    /// Excluded from JSON, so ProjectionId never reaches serialized output or the digest; it must
    /// be assigned at initialization.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ProjectionId { get; init; } = null!;
}

public sealed record LockedSyncCacheState(
    string CacheGenerationId,
    IReadOnlyList<string> CoveredResourceTypes,
    IReadOnlyList<LockedSyncResource> Resources,
    IReadOnlyList<LockedSyncTombstone> Tombstones)
{
    /// <summary>
    /// Static properties are not serialized by System.Text.Json, so this list stays out of the
    /// digest.
    /// </summary>
    public static IReadOnlyList<string> ResourceTypes { get; } =
    [
        "communication_account",
        "contact_company",
        "contact",
        "activity_conversation",
        "communication",
        "channel_thread",
        "read_state",
        "workflow_state",
        "notification",
        "notification_preferences",
        "internal_chat_thread",
        "internal_chat_message",
        "email_draft",
        "attachment",
        "attachment_upload",
        "sending_identity",
        "template",
        "signature",
    ];

    /// <summary>
    /// Every serialized property of this record feeds the digest, so adding or renaming one changes
    /// digests.
    /// </summary>
    public string Digest()
        => LockedCanonicalJson.Digest(JsonSerializer.SerializeToElement(this, LockedSyncCache.Json));
}
