/*
 * Result of deleting an email draft: id, resulting state and deletion time.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedDraftDeleteReceipt(string EmailDraftId, string State, DateTimeOffset DeletedAt);
