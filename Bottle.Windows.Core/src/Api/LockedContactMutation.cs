/*
 * Holds a contact's editable fields as an immutable record with value equality; the optional
 * fields default to null so callers can leave them out.
 */
namespace Bottle.Windows.Core.Api;

/// <summary>Decoded safe full contact edit payload for CAS update replay.</summary>
public sealed record LockedContactMutation(
    string DisplayName,
    string GivenName,
    string FamilyName,
    string ContactCompanyId,
    string? BusinessName = null,
    string? Department = null,
    string? Birthday = null,
    LockedContactPostalAddress? PostalAddress = null,
    IReadOnlyList<string>? Tags = null,
    string? Notes = null,
    string? Website = null)
{
    /// <summary>
    /// Copies each field of the given contact in declaration order, so the result edits nothing
    /// until a with-expression changes a field.
    /// </summary>
    public static LockedContactMutation From(LockedContact value) => new(value.DisplayName, value.GivenName, value.FamilyName,
        value.ContactCompanyId, value.BusinessName, value.Department, value.Birthday, value.PostalAddress, value.Tags, value.Notes, value.Website);
}
