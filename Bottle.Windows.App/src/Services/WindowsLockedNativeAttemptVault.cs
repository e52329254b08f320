/*
 * Keeps one pending native sign-in attempt split across two stores. The code verifier and optional
 * handoff proof go into a PasswordVault credential under a random user name. A pointer naming that
 * credential, together with the serialized transaction, goes into local settings or a
 * qualification-scoped container. Store writes the credential, then the pointer, then prunes other
 * credentials, while Restore reads the pointer, then the credential, and re-checks the pointer
 * before validating. CancelUnverifiedBrowserAttempt retires both entries only while no handoff
 * proof is stored, and Purge clears both stores.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Windows.Security.Credentials;
using Windows.Storage;

namespace Bottle.Windows.App.Services;

internal sealed class WindowsLockedNativeAttemptVault
{
    private const string Resource = "Bottle.LockedNativeAttempt.v1";
    private const string PointerKey = "Bottle.LockedNativeAttempt.Current.v1";
    /// <summary>
    /// Null when built by the public constructor, so Settings resolves the app's local settings on
    /// every access instead.
    /// </summary>
    private readonly ApplicationDataContainer? _qualificationSettings;
    private ApplicationDataContainer Settings =>
        _qualificationSettings ?? ApplicationData.Current.LocalSettings;
    private readonly PasswordVault _vault = new();
    private readonly string _resource = Resource;
    public WindowsLockedNativeAttemptVault() { }
    internal WindowsLockedNativeAttemptVault(
        string qualificationId, ApplicationDataContainer settings)
    {
        // The id must be 32 hex digits in GUID "N" form, and the container must be named exactly
        // "BottleAttempt_" plus that id; any mismatch throws before either field is assigned.
        if (!Guid.TryParseExact(qualificationId, "N", out _)
            || settings.Name != "BottleAttempt_" + qualificationId)
            throw new ArgumentException("Native qualification scope is invalid.");
        _resource = "Bottle.Qualification.NativeAttempt." + qualificationId;
        _qualificationSettings = settings;
    }

    public void Store(WindowsLockedNativeAttempt attempt)
    {
        Validate(attempt, DateTimeOffset.UtcNow);
        // A fresh user name for each store keeps the new credential from overwriting the current
        // one, so the old pointer stays usable until the new pointer is written.
        string user = "attempt_" + Guid.NewGuid().ToString("N");
        string secret = JsonSerializer.Serialize(new Secret(
            attempt.CodeVerifier, attempt.HandoffProof));
        PasswordCredential credential;
        try
        {
            credential = new PasswordCredential(_resource, user, secret);
            _vault.Add(credential);
        }
        catch (Exception error)
        {
            WindowsSignInFailure.Mark(error, WindowsSignInFailureStage.CredentialStore);
            throw;
        }
        // The transaction lives in the pointer, not the credential; only the verifier and proof go
        // to the vault.
        string transaction = JsonSerializer.Serialize(attempt.Transaction);
        try
        {
            Settings.Values[PointerKey] = JsonSerializer.Serialize(new Pointer(
                user, transaction));
        }
        catch (Exception error)
        {
            WindowsSignInFailure.Mark(
                error, WindowsSignInFailureStage.LocalSettingsCommit);
            // Undo the just-added credential so it is not left without a pointer; earlier
            // credentials are still intact because pruning has not run yet.
            _vault.Remove(credential);
            throw;
        }
        // Pruning runs last, so an interruption leaves extra credentials behind rather than a
        // pointer naming a removed one.
        RemoveAllExcept(user);
    }

    /// <summary>
    /// Returns null only when no pointer is stored; malformed content and storage failures throw
    /// distinct exception types instead.
    /// </summary>
    public WindowsLockedNativeAttempt? Restore(DateTimeOffset now)
    {
        object? raw;
        try { raw = Settings.Values[PointerKey]; }
        catch (Exception error) when (LocalStorageUnavailable(error))
        { throw new WindowsLockedAttemptReadUnavailableException(error); }
        if (raw is null) return null;
        string pointerJson;
        Pointer pointer;
        WindowsLockedNativeTransaction transaction;
        try
        {
            // Each malformed-content case throws InvalidOperationException so the filter below
            // reports it as an invalid attempt rather than a storage failure.
            pointerJson = raw as string ?? throw new InvalidOperationException();
            pointer = JsonSerializer.Deserialize<Pointer>(pointerJson)
                ?? throw new InvalidOperationException();
            if (string.IsNullOrEmpty(pointer.CredentialUserName)
                || string.IsNullOrEmpty(pointer.TransactionJson))
                throw new InvalidOperationException();
            transaction = JsonSerializer.Deserialize<WindowsLockedNativeTransaction>(
                    pointer.TransactionJson)
                ?? throw new InvalidOperationException();
            if (transaction.TransactionId is null
                || transaction.BrowserStartUrl is null)
                throw new InvalidOperationException();
        }
        catch (Exception error) when (InvalidStoredAttempt(error))
        { throw new WindowsLockedAttemptInvalidException(error); }
        string secretJson;
        try
        {
            PasswordCredential credential = _vault.Retrieve(
                _resource, pointer.CredentialUserName);
            credential.RetrievePassword();
            secretJson = credential.Password;
            // Reading the pointer again after fetching the password detects a Store or
            // cancellation that replaced the pointer between the two reads, when the fetched
            // secret could belong to another attempt.
            if (!StringComparer.Ordinal.Equals(
                Settings.Values[PointerKey] as string, pointerJson))
                throw new SessionGateException(
                    "Native attempt changed while being read.");
        }
        catch (Exception error) when (LocalStorageUnavailable(error))
        { throw new WindowsLockedAttemptReadUnavailableException(error); }
        try
        {
            Secret secret = JsonSerializer.Deserialize<Secret>(secretJson)
                ?? throw new InvalidOperationException();
            if (secret.CodeVerifier is null)
                throw new InvalidOperationException();
            var attempt = new WindowsLockedNativeAttempt(
                transaction, secret.CodeVerifier, secret.HandoffProof);
            // Validation uses the caller's time, so an attempt that passed at Store time can fail
            // here later; filtered exception types from validation surface as
            // WindowsLockedAttemptInvalidException.
            Validate(attempt, now);
            return attempt;
        }
        catch (Exception error) when (InvalidStoredAttempt(error))
        { throw new WindowsLockedAttemptInvalidException(error); }
    }

    /// <summary>
    /// COM, access and I/O errors, plus one specific HResult, count as storage being unavailable
    /// rather than as bad content.
    /// </summary>
    private static bool LocalStorageUnavailable(Exception error)
        => error is COMException or UnauthorizedAccessException or IOException
            || error.HResult == unchecked((int)0x80070490);

    private static bool InvalidStoredAttempt(Exception error)
        => error is JsonException or ContractViolationException
            or InvalidOperationException or ArgumentException;

    /// <summary>
    /// Returns true when no pointer exists or after both entries are removed, and false, changing
    /// nothing, once a non-null HandoffProof is stored; unlike Restore, errors here are not
    /// wrapped.
    /// </summary>
    internal bool CancelUnverifiedBrowserAttempt()
    {
        object? raw = Settings.Values[PointerKey];
        if (raw is null) return true;
        string pointerJson = raw as string
            ?? throw new InvalidDataException("Native attempt pointer is unavailable.");
        Pointer pointer = JsonSerializer.Deserialize<Pointer>(pointerJson)
            ?? throw new InvalidDataException("Native attempt pointer is unavailable.");
        PasswordCredential credential = _vault.Retrieve(
            _resource, pointer.CredentialUserName);
        credential.RetrievePassword();
        using JsonDocument secret = JsonDocument.Parse(credential.Password);
        // Counting matching names rejects both a missing and a duplicated HandoffProof key, which
        // GetProperty alone would not catch.
        if (secret.RootElement.EnumerateObject().Count(x =>
                x.NameEquals("HandoffProof")) != 1)
            throw new InvalidDataException("Native attempt proof is unavailable.");
        JsonElement proof = secret.RootElement.GetProperty("HandoffProof");
        if (proof.ValueKind != JsonValueKind.Null) return false;
        if (!StringComparer.Ordinal.Equals(
            Settings.Values[PointerKey] as string, pointerJson))
            throw new InvalidOperationException("Native attempt changed.");
        var values = Settings.Values;
        // The pointer goes before the credential, so a failure midway leaves an orphan credential
        // rather than a pointer to nothing; a false result or a still-present value both count as
        // failure.
        if (!values.Remove(PointerKey) || values[PointerKey] is not null)
            throw new IOException("Native attempt pointer could not be retired.");
        _vault.Remove(credential);
        try
        {
            // Success is proven by Retrieve failing with HResult 0x80070490; a successful retrieve
            // throws an IOException, which the filter does not catch.
            _vault.Retrieve(_resource, pointer.CredentialUserName);
            throw new IOException("Native attempt credential could not be retired.");
        }
        catch (Exception error) when (error.HResult == unchecked((int)0x80070490))
        { }
        // A final check catches a Store that wrote a new pointer while cancellation was running.
        if (values[PointerKey] is not null)
            throw new IOException("Native attempt changed during cancellation.");
        return true;
    }

    /// <summary>
    /// Vault errors are swallowed so the pointer removal still runs; errors from settings do
    /// propagate.
    /// </summary>
    public void Purge()
    {
        try
        {
            foreach (PasswordCredential item in _vault.FindAllByResource(_resource)
                .ToArray()) _vault.Remove(item);
        }
        catch (Exception) { }
        Settings.Values.Remove(PointerKey);
    }
    /// <summary>
    /// Errors are swallowed, leaving stale credentials in place; Restore only reads the credential
    /// the pointer names.
    /// </summary>
    private void RemoveAllExcept(string retainedUserName)
    {
        try
        {
            foreach (PasswordCredential item in _vault.FindAllByResource(_resource)
                .ToArray())
                if (!StringComparer.Ordinal.Equals(item.UserName, retainedUserName))
                    _vault.Remove(item);
        }
        catch (Exception) { }
    }
    private static void Validate(WindowsLockedNativeAttempt value, DateTimeOffset now)
    {
        WindowsLockedNativeAuthAuthority.ValidateTransaction(
            value.Transaction, now);
        WindowsLockedNativeAuthAuthority.ValidateVerifier(
            value.CodeVerifier);
        // The proof is optional, as it is stored null before a handoff exists, so it is validated
        // only when present.
        if (value.HandoffProof is not null)
            WindowsLockedNativeAuthAuthority.ValidateHandoffProof(
                value.HandoffProof);
    }
    /// <summary>
    /// Record property names become the JSON keys, such as the "HandoffProof" key that cancellation
    /// looks up by name.
    /// </summary>
    private sealed record Pointer(string CredentialUserName, string TransactionJson);
    private sealed record Secret(string CodeVerifier, string? HandoffProof);
}

/// <summary>
/// Deriving from IOException lets callers that catch I/O errors treat this as a transient storage
/// failure.
/// </summary>
internal sealed class WindowsLockedAttemptReadUnavailableException : IOException
{
    public WindowsLockedAttemptReadUnavailableException(Exception inner)
        : base("Protected sign-in is temporarily unavailable.", inner) { }
}

internal sealed class WindowsLockedAttemptInvalidException : Exception
{
    public WindowsLockedAttemptInvalidException(Exception inner)
        : base("Protected sign-in attempt is invalid.", inner) { }
}

internal sealed class WindowsNativeTransactionExpiredException : Exception
{
    public WindowsNativeTransactionExpiredException()
        : base("Native sign-in transaction has expired against the computer clock.")
    { }
}
