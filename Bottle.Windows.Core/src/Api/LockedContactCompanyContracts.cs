/*
 * Immutable records for contact companies: a write payload with name and website, the stored
 * company with revision, archive flag and timestamps, and wrappers that pair it with an ETag, a
 * result page, or its endpoints.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedContactCompanyWrite(string DisplayName, string Website);

public sealed record LockedContactCompany(
    string ContactCompanyId,
    string Revision,
    string DisplayName,
    string Website,
    bool Archived,
    System.DateTimeOffset CreatedAt,
    System.DateTimeOffset UpdatedAt);

public sealed record LockedContactCompanyResource(
    LockedContactCompany Company,
    string ETag);

public sealed record LockedContactCompanyPage(
    System.Collections.Generic.IReadOnlyList<LockedContactCompany> Companies,
    LockedPage Page);

/// <summary>
/// The created endpoint id defaults to null when the caller leaves it out.
/// </summary>
public sealed record LockedCompanyEndpoints(
    LockedContactCompany Company,
    System.Collections.Generic.IReadOnlyList<LockedContactEndpoint> Endpoints,
    string ETag,
    string CreatedContactEndpointId = null);
