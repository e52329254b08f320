/*
 * Models a notification receiver and the credentials and results that travel with it. Both
 * credential classes check a 43-character token of ASCII letters, digits, '-' and '_' when
 * constructed, keep the value internal, reveal it only through a callback, and mask it in
 * ToString. Enrollment and active-receiver records pair a receiver with one credential; every
 * result record carries an idempotency key.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.Api;

public sealed record LockedNotificationReceiver(
    string ReceiverId,
    ulong Revision,
    string OrganizationId,
    ulong AuthorizationRevision,
    string OwnerUserId,
    string SessionFamilyId,
    string AppInstallationId,
    string Platform,
    string PushProvider,
    ulong AddressRevision,
    string State,
    DateTimeOffset ExpiresAt);

public sealed class LockedReceiverActivationCredential
{
    public LockedReceiverActivationCredential(string value)
    {
        // Checking before assignment means an instance never holds a malformed value; a
        // 44-character token, or one containing '+', throws ContractViolationException.
        RequireCredential(value, "receiver activation");
        Value = value;
    }

    internal string Value { get; }

    /// <summary>
    /// The callback receives the raw value, so callers read the secret only inside that delegate.
    /// </summary>
    public void UseSecret(Action<string> action) => action(Value);

    /// <summary>
    /// Formatting or logging the object prints this fixed label, never the secret.
    /// </summary>
    public override string ToString() => "[Bottle receiver activation credential]";

    private static void RequireCredential(string value, string name)
    {
        if (value.Length != 43 || value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
        {
            throw new ContractViolationException($"Locked {name} credential is invalid.");
        }
    }
}

public sealed class LockedReceiverRefreshCredential
{
    public LockedReceiverRefreshCredential(string value)
    {
        // Same shape rule as the activation credential, repeated with its own message.
        if (value.Length != 43 || value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
        {
            throw new ContractViolationException("Locked receiver refresh credential is invalid.");
        }

        Value = value;
    }

    internal string Value { get; }

    public void UseSecret(Action<string> action) => action(Value);

    public override string ToString() => "[Bottle receiver refresh credential]";
}

public sealed record LockedReceiverEnrollment(
    LockedNotificationReceiver Receiver,
    LockedReceiverActivationCredential ActivationCredential,
    string IdempotencyKey);

public sealed record LockedActiveReceiver(
    LockedNotificationReceiver Receiver,
    LockedReceiverRefreshCredential RefreshCredential,
    string IdempotencyKey);

public sealed record LockedReceiverRevocation(
    string ReceiverId,
    bool Acknowledged,
    string IdempotencyKey);
