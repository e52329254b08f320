namespace Bottle.Windows.Core.Api;

/// <summary>
/// Locked-vault postal address.
/// </summary>
public sealed record LockedContactPostalAddress(
    string? Street1,
    string? Street2,
    string? City,
    string? Region,
    string? PostalCode,
    string? CountryCode)
{
    /// <summary>
    /// Empty postal address.
    /// </summary>
    public static LockedContactPostalAddress Empty { get; } = new(null, null, null, null, null, null);
}
