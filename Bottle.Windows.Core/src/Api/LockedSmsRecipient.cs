/*
 * Models an SMS recipient as a closed set of cases, parsing raw input into a phone number or short
 * code.
 */
using Bottle.Windows.Core.Contracts;

using System.Linq;

namespace Bottle.Windows.Core.Api;

public abstract record LockedSmsRecipient
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so the hierarchy cannot be
    /// extended.
    /// </summary>
    private LockedSmsRecipient() { }

    /// <summary>
    /// For example, "+4915112345678" is a PhoneNumber, "12345" is a ShortCode, and "0123456789"
    /// throws.
    /// </summary>
    public static LockedSmsRecipient ParseDirect(string value) => value.Length switch
    {
        5 or 6 when value.All(c => c is >= '0' and <= '9') => new ShortCode(value),
        >= 9 and <= 16 when value[0] is '+'
            && value[1] is >= '1' and <= '9'
            && value.Skip(2).All(c => c is >= '0' and <= '9') => new PhoneNumber(value),
        _ => throw new ContractViolationException("Use an international phone number or a five- or six-digit SMS short code."),
    };

    public sealed record ContactEndpoint(
        string ContactId,
        string ContactEndpointId) : LockedSmsRecipient;

    public sealed record PhoneNumber(string Value) : LockedSmsRecipient;

    public sealed record ShortCode(string Value) : LockedSmsRecipient;
}
