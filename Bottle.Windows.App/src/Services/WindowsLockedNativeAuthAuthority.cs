/*
 * Runs the Windows native sign-in handshake in three calls. BeginAsync makes a random verifier,
 * sends only its SHA-256 hash as the handoff proof to create a server transaction, and stores the
 * attempt with the verifier kept locally. BindVerifiedAppLink accepts only the exact callback
 * link, checks that its transaction id matches the stored attempt, and records the proof it
 * carries. CompletePendingAsync sends the verifier and that proof, stores the returned session
 * credentials and purges the attempt. The calls must run in this order, because each one restores
 * what the previous one stored in the attempt vault. Every failure is tagged with its stage and
 * then rethrown.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.App.Services;

internal sealed class WindowsLockedNativeAuthAuthority
{
    private readonly WindowsLockedNativeAttemptVault _attempts;
    private readonly WindowsLockedNativeSessionVault _sessions;
    private readonly LockedOperationExecutor _executor;

    public WindowsLockedNativeAuthAuthority(
        HttpClient http,
        WindowsLockedNativeAttemptVault attempts,
        WindowsLockedNativeSessionVault sessions)
    {
        _attempts = attempts;
        _sessions = sessions;
        _executor = new LockedOperationExecutor(http, null, null, null);
    }

    public async Task<WindowsLockedNativeTransaction> BeginAsync(
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        // The key uses the same rule as OpaqueId: 16 to 128 letters, digits, underscores or
        // hyphens. It is checked before any random bytes are drawn or any request is sent.
        if (!Regex.IsMatch(idempotencyKey, "^[A-Za-z0-9_-]{16,128}$", RegexOptions.CultureInvariant))
        {
            throw new ContractViolationException("Native transaction idempotency key is invalid.");
        }
        // 32 bytes encode to 44 base64 characters with one '=' of padding. Base64Url trims that to
        // 43, the minimum Verifier length. The 32-byte SHA-256 digest also encodes to 43, the
        // exact Proof length.
        var verifierBytes = RandomNumberGenerator.GetBytes(32);
        string verifier;
        byte[] proofBytes;
        try
        {
            verifier = Base64Url(verifierBytes);
            proofBytes = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        }
        finally
        {
            // The raw random bytes are wiped even if encoding or hashing throws. Only the verifier
            // string survives, for the completion step.
            CryptographicOperations.ZeroMemory(verifierBytes);
        }
        var proof = Base64Url(proofBytes);
        CryptographicOperations.ZeroMemory(proofBytes);
        // Both checks test values this method just generated. A mismatch throws before any network
        // call.
        ValidateVerifier(verifier);
        ValidateHandoffProof(proof);

        LockedOperationResponse response;
        try
        {
            // The idempotency key travels as a header. The body carries only the hash of the
            // verifier, so the verifier itself is first sent at completion.
            response = await _executor.ExecuteAsync(
                "auth.native_transaction.create",
                LockedCredential.Anonymous,
                new LockedOperationRequest(null, null, new Dictionary<string, string>
                {
                    ["Idempotency-Key"] = idempotencyKey
                }, JsonSerializer.SerializeToUtf8Bytes(new
                {
                    platform = "windows",
                    handoffProof = proof,
                    proofMethod = "S256",
                })),
                null,
                cancellationToken);
        }
        catch (Exception error)
        {
            // Marking adds the stage to the exception, and the bare throw keeps its original stack
            // trace.
            WindowsSignInFailure.Mark(error, WindowsSignInFailureStage.NativeBegin);
            throw;
        }
        // The response is disposed when the method returns, after decoding has finished with its
        // bytes.
        using var nativeResponse = response;
        WindowsLockedNativeTransaction transaction;
        try
        {
            transaction = DecodeTransaction(nativeResponse);
        }
        catch (Exception error)
        {
            WindowsSignInFailure.Mark(error, WindowsSignInFailureStage.TransactionDecode);
            throw;
        }
        // The attempt starts with a null handoff proof. BindVerifiedAppLink fills it in, and
        // CompletePendingAsync refuses to run while it is still null.
        _attempts.Store(new WindowsLockedNativeAttempt(transaction, verifier, null));
        return transaction;
    }

    public void BindVerifiedAppLink(Uri callback)
    {
        try
        {
            // The callback is normalized first and then parsed strictly. Anything other than the
            // verified link with exactly a transaction id and a proof is rejected.
            var verified = ParseVerifiedCallback(NativeAuthCallbackTransport.Normalize(callback));
            var current = _attempts.Restore(DateTimeOffset.UtcNow)
                ?? throw new SessionGateException("No current native authentication transaction exists.");
            // The comparison is exact and ordinal, so a callback for any other transaction cannot
            // attach its proof to this attempt.
            if (!StringComparer.Ordinal.Equals(current.Transaction.TransactionId, verified.Transaction))
            {
                throw new SessionGateException("Native callback transaction binding changed.");
            }
            // The with-expression copies the attempt, keeping its transaction and verifier and
            // replacing only the proof, and stores the copy.
            _attempts.Store(current with { HandoffProof = verified.Proof });
        }
        catch (Exception error)
        {
            WindowsSignInFailure.Mark(error, WindowsSignInFailureStage.CallbackBinding);
            throw;
        }
    }

    public async Task<LockedNativeSessionCredentials> CompletePendingAsync(
        CancellationToken cancellationToken)
    {
        // Wrapping the restore in At tags a missing attempt, or a restore failure, with the
        // completion stage.
        var current = WindowsSignInFailure.At(WindowsSignInFailureStage.NativeCompletion, () =>
            _attempts.Restore(DateTimeOffset.UtcNow)
            ?? throw new SessionGateException("No current native authentication transaction exists."));
        // A null proof here means the callback was never bound for this attempt.
        var proof = WindowsSignInFailure.At(WindowsSignInFailureStage.NativeCompletion, () =>
            current.HandoffProof
            ?? throw new SessionGateException("Verified native App Link proof is required."));
        try
        {
            using var nativeResponse = await _executor.ExecuteAsync(
                "auth.native_transaction.complete",
                LockedCredential.Anonymous,
                new LockedOperationRequest(
                    new Dictionary<string, string>
                    {
                        ["transactionId"] = current.Transaction.TransactionId
                    },
                    null,
                    null,
                    JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        codeVerifier = current.CodeVerifier,
                        handoffProof = proof,
                    })),
                null,
                cancellationToken);
            // Decoding requires the named response schema. Credentials are stored before the
            // attempt is purged, so a failed store leaves the attempt in place.
            var credentials = LockedNativeSessionService.DecodeCredentials(
                nativeResponse,
                "native_session_created.v1");
            _sessions.Store(credentials);
            _attempts.Purge();
            return credentials;
        }
        catch (LockedOperationException error) when (
            error.Status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Gone)
        {
            _attempts.Purge();
            WindowsSignInFailure.Mark(error, WindowsSignInFailureStage.NativeCompletion);
            throw;
        }
        catch (Exception error)
        {
            WindowsSignInFailure.Mark(error, WindowsSignInFailureStage.NativeCompletion);
            throw;
        }
    }

    internal WindowsLockedNativeAttempt? RestorePending() => _attempts.Restore(DateTimeOffset.UtcNow);

    internal static void ValidateTransaction(
        WindowsLockedNativeTransaction transaction,
        DateTimeOffset now)
    {
        // An expiry equal to the current time already counts as expired.
        if (transaction.ExpiresAt <= now)
        {
            throw new WindowsNativeTransactionExpiredException();
        }
        // The start URL must use https and have no user info or fragment. Its path must end with
        // the escaped id, so id "abcdEFGH12345678" requires a path ending
        // "/auth/native/transactions/abcdEFGH12345678/start".
        if (!OpaqueId.IsMatch(transaction.TransactionId) ||
            transaction.BrowserStartUrl.Scheme != Uri.UriSchemeHttps ||
            transaction.BrowserStartUrl.UserInfo.Length != 0 ||
            !string.IsNullOrEmpty(transaction.BrowserStartUrl.Fragment) ||
            !transaction.BrowserStartUrl.AbsolutePath.EndsWith(
                "/auth/native/transactions/" + Uri.EscapeDataString(transaction.TransactionId) + "/start",
                StringComparison.Ordinal))
        {
            throw new ContractViolationException("Native transaction binding is invalid.");
        }
    }

    internal static void ValidateVerifier(string value)
    {
        if (!Verifier.IsMatch(value))
        {
            throw new ContractViolationException("Native PKCE verifier is invalid.");
        }
    }

    internal static void ValidateHandoffProof(string value)
    {
        if (!Proof.IsMatch(value))
        {
            throw new ContractViolationException("Native handoff proof is invalid.");
        }
    }

    private static WindowsLockedNativeTransaction DecodeTransaction(LockedOperationResponse response)
    {
        // A missing body, a non-JSON kind or any other schema name is rejected before parsing.
        if (response.Kind != LockedResponseKind.Json ||
            response.Schema != "native_auth_transaction_created.v1" ||
            response.Bytes is null)
        {
            throw new ContractViolationException("Native transaction response is invalid.");
        }
        using var document = JsonDocument.Parse(response.Bytes);
        var root = document.RootElement;
        var data = root.GetProperty("data");
        // The data object must hold exactly one property, "transaction". Any extra property or a
        // missing one fails.
        if (!data.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal)
            .SetEquals(["transaction"]))
        {
            throw new ContractViolationException("Native transaction envelope changed.");
        }
        var entity = data.GetProperty("transaction");
        // Exactly these three fields are accepted, in any order. Missing "data" or a wrong JSON
        // value type makes GetProperty or GetString throw instead.
        if (!entity.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal)
            .SetEquals(["browserStartUrl", "expiresAt", "transactionId"]))
        {
            throw new ContractViolationException("Native transaction representation changed.");
        }
        if (!Uri.TryCreate(entity.GetProperty("browserStartUrl").GetString(), UriKind.Absolute, out var browserStart))
        {
            throw new ContractViolationException("Native browser start URL is invalid.");
        }
        // A null id becomes an empty string, which OpaqueId rejects in the validation below.
        var transaction = new WindowsLockedNativeTransaction(
            entity.GetProperty("transactionId").GetString() ?? "",
            browserStart,
            entity.GetProperty("expiresAt").GetDateTimeOffset());
        // Checking against the current time means a transaction that arrives already expired
        // throws WindowsNativeTransactionExpiredException.
        ValidateTransaction(transaction, DateTimeOffset.UtcNow);
        return transaction;
    }

    private static (string Transaction, string Proof) ParseVerifiedCallback(Uri value)
    {
        // The scheme and path must match exactly, while the host is compared ignoring case. A port
        // of -1 means none is given, so only the default https port or an explicit 443 passes.
        if (!value.IsAbsoluteUri ||
            value.Scheme != VerifiedCallback.Scheme ||
            !StringComparer.OrdinalIgnoreCase.Equals(value.Host, VerifiedCallback.Host) ||
            value.Port is not (-1 or 443) ||
            value.UserInfo.Length != 0 ||
            value.AbsolutePath != VerifiedCallback.AbsolutePath ||
            !string.IsNullOrEmpty(value.Fragment))
        {
            throw new SessionGateException("Native callback is not the verified Bottle App Link.");
        }
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Pairs are split by hand and their keys and values unescaped. A key with no '=' gets an
        // empty value, and a repeated key fails instead of overwriting the first.
        foreach (var pair in value.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            var key = Uri.UnescapeDataString(parts[0]);
            var item = parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : "";
            if (!values.TryAdd(key, item))
            {
                throw new SessionGateException("Native callback repeated a parameter.");
            }
        }
        // The query must hold exactly these two keys, and their values must match the same
        // patterns this class uses when it generates ids and proofs.
        if (!values.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(["transactionId", "handoffProof"]) ||
            !OpaqueId.IsMatch(values["transactionId"]) || !Proof.IsMatch(values["handoffProof"]))
        {
            throw new SessionGateException("Native callback proof is invalid.");
        }
        return (values["transactionId"], values["handoffProof"]);
    }

    /// <summary>
    /// This gives standard base64 with the padding removed and '+' and '/' swapped for URL-safe
    /// characters, matching the Verifier and Proof patterns.
    /// </summary>
    private static string Base64Url(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    private static readonly Regex OpaqueId = new("^[A-Za-z0-9_-]{16,128}$", RegexOptions.CultureInvariant);
    private static readonly Regex Verifier = new("^[A-Za-z0-9._~-]{43,128}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A proof is exactly 43 URL-safe characters, the unpadded encoding of a 32-byte SHA-256
    /// digest.
    /// </summary>
    private static readonly Regex Proof = new("^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant);
    private static readonly Uri VerifiedCallback =
        new("https://beta.bottlesms.example/native/callback");
}
