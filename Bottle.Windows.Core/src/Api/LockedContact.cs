/*
 * Immutable full contact record carrying endpoints, postal address, tags and notes alongside
 * identity, revision and timestamp fields.
 */
namespace Bottle.Windows.Core.Api;

/// <summary>
/// Record equality compares the list properties by reference, so two contacts with equal but
/// separate Endpoints or Tags lists are unequal.
/// </summary>
public sealed record LockedContact(
    string ContactId,
    string DisplayName,
    string GivenName,
    string FamilyName,
    string ContactCompanyId,
    string AvatarId,
    bool Archived,
    string Revision,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<LockedContactEndpoint> Endpoints,
    string BusinessName,
    string Department,
    string Birthday,
    LockedContactPostalAddress PostalAddress,
    IReadOnlyList<string> Tags,
    string Notes,
    string Website
);
