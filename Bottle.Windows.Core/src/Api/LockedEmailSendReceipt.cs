/*
 * Result of sending an email: operation, state, communication id and idempotency key.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedEmailSendReceipt(string OperationId, string State, string CommunicationId, string IdempotencyKey);
