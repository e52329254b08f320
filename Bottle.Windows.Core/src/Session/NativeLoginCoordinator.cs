/*
 * Runs a desktop sign-in in the PKCE S256 style. A random verifier is hashed into a challenge, and
 * a transaction is created with that challenge. The system browser opens the returned start URL.
 * Completion is then polled with the verifier until the server stops answering 425
 * authorization_pending or the transaction's ExpiresAt passes. A returned grant is bound into a
 * ProductSession through the authority binder. The delay and the entropy source can be injected:
 * by default the code waits with Task.Delay and takes 32 random bytes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.Session;

public sealed class NativeLoginCoordinator
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    private readonly Bottle.Windows.Core.Api.INativeSessionApi _api;
    private readonly INativeBrowserLauncher _browser;
    private readonly INativeSessionAuthorityBinder _authority;
    private readonly INativeLoginDelay _delay;
    private readonly Func<byte[]> _verifierBytes;

    public NativeLoginCoordinator(
        Bottle.Windows.Core.Api.INativeSessionApi api,
        INativeBrowserLauncher browser,
        INativeSessionAuthorityBinder authority,
        INativeLoginDelay? delay = null,
        Func<byte[]>? verifierBytes = null)
    {
        _api = api;
        _browser = browser;
        _authority = authority;
        _delay = delay ?? new SystemNativeLoginDelay();
        // The default yields 32 bytes, the only length SignInAsync accepts.
        _verifierBytes = verifierBytes ?? (() => RandomNumberGenerator.GetBytes(32));
    }

    public async Task<(NativeSessionGrant Grant, ProductSession Session)> SignInAsync(
        NativeLoginConfiguration configuration,
        CancellationToken cancellationToken)
    {
        Validate(configuration);
        // The 32 bytes become a 43-character base64url verifier, and the raw bytes are cleared at
        // once.
        var randomBytes = _verifierBytes();
        if (randomBytes.Length != 32)
        {
            // The buffer is cleared even when it is rejected.
            Array.Clear(randomBytes);
            throw new ContractViolationException("Native handoff entropy is invalid.");
        }
        var verifier = Base64Url(randomBytes);
        Array.Clear(randomBytes);
        // The challenge is the base64url SHA-256 of the verifier's ASCII text; only the challenge
        // is sent at creation, and the verifier is sent later at completion.
        var challengeBytes = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        var challenge = Base64Url(challengeBytes);
        Array.Clear(challengeBytes);
        var transaction = await _api.CreateAsync(
            new NativeTransactionRequest("desktop", configuration.ClientDeviceId, challenge, configuration.ReturnUri.AbsoluteUri),
            cancellationToken);
        // Checked before the browser opens, so a start URL on another host or port is never
        // launched.
        RequireSameAuthority(configuration.ApiBaseUri, transaction.BrowserStartUrl);
        if (!await _browser.LaunchAsync(transaction.BrowserStartUrl, cancellationToken))
            throw new NativeLoginException("system_browser_unavailable");
        var completion = NativeTransactionCompletionRequest.Windows(
            configuration.ClientDeviceId,
            verifier,
            configuration.AppVersion,
            configuration.DeviceName);
        // An expired transaction is its own terminal error. Polling past it turns every 425 into a
        // retryable pending-authorization result and hides the actionable account/session failure.
        while (DateTimeOffset.UtcNow < transaction.ExpiresAt)
        {
            // ExpiresAt is compared to the local clock; if the transaction has already expired, no
            // completion call is made and the timeout is thrown.
            try
            {
                // Any other failure from CompleteAsync or BindAsync, including a 425 with a
                // different code, propagates and ends sign-in.
                var grant = await _api.CompleteAsync(transaction.TransactionId, completion, cancellationToken);
                var session = await _authority.BindAsync(grant, configuration.AppVersion, cancellationToken);
                return (grant, session);
            }
            catch (BottleHttpException exception) when (
                exception.StatusCode == (HttpStatusCode)425 && exception.Code == "authorization_pending")
            {
                // Waits up to PollInterval before retrying; cancellation ends the loop through the
                // delay.
                await _delay.WaitAsync(PollInterval, cancellationToken);
            }
        }
        throw new NativeLoginException("native_sign_in_timed_out");
    }

    private static void Validate(NativeLoginConfiguration value)
    {
        // Both URIs must be HTTPS without user info, and the return URI may carry no query or
        // fragment; AppVersion and DeviceName must be non-blank.
        ClientDeviceContract.RequireIdentifier(value.ClientDeviceId, "client device");
        if (value.ApiBaseUri.Scheme != Uri.UriSchemeHttps || value.ApiBaseUri.UserInfo.Length > 0 ||
            value.ReturnUri.Scheme != Uri.UriSchemeHttps || value.ReturnUri.UserInfo.Length > 0 ||
            !string.IsNullOrEmpty(value.ReturnUri.Query) || !string.IsNullOrEmpty(value.ReturnUri.Fragment) ||
            string.IsNullOrWhiteSpace(value.AppVersion) || string.IsNullOrWhiteSpace(value.DeviceName))
            throw new ContractViolationException("Native login configuration is invalid.");
    }

    /// <summary>
    /// Only the start URL's scheme is checked here, because Validate has already required HTTPS for
    /// expected; for example, an API on port 443 and a start URL on 8443 are rejected.
    /// </summary>
    private static void RequireSameAuthority(Uri expected, Uri actual)
    {
        if (actual.Scheme != Uri.UriSchemeHttps || actual.UserInfo.Length > 0 ||
            !string.Equals(expected.IdnHost, actual.IdnHost, StringComparison.OrdinalIgnoreCase) ||
            expected.Port != actual.Port)
            throw new ContractViolationException("Native browser start authority changed.");
    }

    /// <summary>
    /// Standard base64 with '=' padding removed, '+' changed to '-' and '/' to '_'.
    /// </summary>
    private static string Base64Url(byte[] value)
        => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

public sealed class NativeLoginException : Exception
{
    /// <summary>
    /// The code doubles as the message, so callers can switch on Code.
    /// </summary>
    public NativeLoginException(string code) : base(code) => Code = code;
    public string Code { get; }
}
