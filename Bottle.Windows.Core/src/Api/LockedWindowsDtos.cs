/*
 * Records for a value paired with an ETag, a cursor-paged catalog result and a template summary;
 * none carries JsonPropertyName attributes, so their JSON names follow whatever serializer options
 * are in use.
 */
using System.Text.Json;

namespace Bottle.Windows.Core.Api;

public sealed record LockedRevisioned<T>(T Value, string ETag);

public sealed record LockedCatalogPage<T>(
    IReadOnlyList<T> Items,
    string SnapshotRevision,
    string? NextCursor,
    int Limit,
    DateTimeOffset ServerTime,
    DateTimeOffset MetadataLeaseExpiresAt);

public sealed record LockedTemplateSummary(
    string TemplateId,
    string Channel,
    string Name,
    string Revision,
    string CreatedByUserId,
    string UpdatedByUserId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
