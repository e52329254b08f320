/*
 * Immutable sending identity made of an address, a display name, a default flag, a state string, a
 * revision and its owning account.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedEmailSendingIdentity(
    string SendingIdentityId,
    string Revision,
    string CommunicationAccountId,
    string Address,
    string DisplayName,
    bool IsDefault,
    string State,
    DateTimeOffset UpdatedAt);
