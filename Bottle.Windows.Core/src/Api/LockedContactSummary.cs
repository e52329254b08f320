/*
 * Lighter contact record that keeps single primary email, phone and short-code endpoints instead
 * of a full endpoint list.
 */
namespace Bottle.Windows.Core.Api;

/// <summary>
/// Callers may omit BusinessName and PrimarySmsShortCodeEndpoint, which then default to null.
/// </summary>
public sealed record LockedContactSummary(
    string ContactId,
    string DisplayName,
    string ContactCompanyId,
    string AvatarId,
    bool Archived,
    string Revision,
    DateTimeOffset UpdatedAt,
    LockedContactEndpoint PrimaryEmailEndpoint,
    LockedContactEndpoint PrimaryPhoneEndpoint,
    string BusinessName = null,
    LockedContactEndpoint PrimarySmsShortCodeEndpoint = null
);
