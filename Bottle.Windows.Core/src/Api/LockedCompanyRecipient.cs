/*
 * Holds one chosen company contact endpoint and turns it into a channel-specific recipient. Select
 * finds the endpoint by id and copies the company and endpoint fields; SmsRecipient and
 * EmailRecipient check Kind before building their recipient.
 */
namespace Bottle.Windows.Core.Api;

using Bottle.Windows.Core.Contracts;

public sealed record LockedCompanyRecipient(string CompanyId, string CompanyName, string EndpointId, string Kind, string Value)
{
    public string Channel => Kind == "email" ? "email" : "sms";

    public static LockedCompanyRecipient Select(LockedCompanyEndpoints owner, string endpointId)
    {
        // A missing id throws ContractViolationException; duplicate ids make SingleOrDefault throw
        // InvalidOperationException.
        var endpoint = owner.Endpoints.SingleOrDefault(x => x.ContactEndpointId == endpointId) ?? throw new ContractViolationException("The selected Company handle is no longer assigned.");
        return new LockedCompanyRecipient(owner.Company.ContactCompanyId, owner.Company.DisplayName, endpoint.ContactEndpointId, endpoint.Kind, endpoint.Value);
    }

    /// <summary>
    /// Only phone and short-code kinds convert, so Channel can report sms where this throws.
    /// </summary>
    public LockedSmsRecipient SmsRecipient() => Kind switch
    {
        "phone" => new LockedSmsRecipient.PhoneNumber(Value),
        "sms_short_code" => new LockedSmsRecipient.ShortCode(Value),
        _ => throw new ContractViolationException("Select a telephone handle for a text message."),
    };

    public LockedEmailDraftRecipient EmailRecipient()
    {
        if (Kind != "email") throw new ContractViolationException("Select an email handle for an email message.");
        return new LockedEmailDraftRecipient("email_address", "to", null, null, Value, null);
    }
}
