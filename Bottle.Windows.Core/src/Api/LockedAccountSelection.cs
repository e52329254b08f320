using Bottle.Windows.Core.State;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// Selection for the account a query covers; only "number" and "mailbox" selections match a
/// specific account.
/// </summary>
public sealed record LockedAccountSelection(string Id, string Type, string OrganizationId, string? CommunicationAccountId) {
    /// <summary>A null account is only the deliberate all-accounts query.</summary>
    public bool Matches(string? account)=>account is null ? Type=="all" && Id=="all" && CommunicationAccountId is null : (Type is "number" or "mailbox") && CommunicationAccountId==account;
}
