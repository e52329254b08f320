/*
 * Signs in through the Core in the order the protocol needs. BeginAsync makes a random verifier,
 * sends its S256 proof in an anonymous create call and returns the transaction id, the browser
 * start URL and the verifier. OpenInBrowserAsync fetches that start URL the way a browser would
 * and returns the app link from the redirect. SignInAsync normalizes that link, parses its query
 * and checks the transaction id. It then passes the kept verifier and the link's handoffProof to
 * CompleteAsync, which decodes the session credentials.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Session;
using BottleServer;

namespace Bottle.Windows.Tests;

/// <summary>
/// Browser sign-in through the Core, in the steps and with the client wiring of the app's
/// WindowsLockedNativeAuthAuthority: begin, open the start page, normalize the app link, complete.
/// </summary>
internal static class LockedSignIn
{
    /// <summary>The HttpClient the app makes for the locked stack.</summary>
    public static HttpClient AppHttp(StandInHost host) =>
        new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            // Redirects are not followed and cookies are not kept, so each response reaches the
            // Core exactly as the server sent it.
            BaseAddress = host.Address,
            Timeout = TimeSpan.FromSeconds(30),
        };

    /// <summary>
    /// Verifier never leaves the client until CompleteAsync, so it has to travel alongside the
    /// server's answer.
    /// </summary>
    public sealed record Begun(string TransactionId, Uri BrowserStartUrl, string Verifier);

    public static async Task<Begun> BeginAsync(LockedOperationExecutor executor)
    {
        // 32 random bytes encode to 44 Base64 characters, one of them padding, so the verifier is
        // 43 characters once the padding is trimmed.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var proof = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The call is anonymous because no session exists yet. The idempotency key lets a retried
        // create land on the same transaction.
        using var response = await executor.ExecuteAsync("auth.native_transaction.create", LockedCredential.Anonymous,
            new LockedOperationRequest(null, null, new Dictionary<string, string> { ["Idempotency-Key"] = StandIn.Key("windows_native_") },
                JsonSerializer.SerializeToUtf8Bytes(new { platform = "windows", handoffProof = proof, proofMethod = "S256" })),
            null, CancellationToken.None);
        Assert.Equal("native_auth_transaction_created.v1", response.Schema);
        using var document = JsonDocument.Parse(response.Bytes);
        var transaction = document.RootElement.GetProperty("data").GetProperty("transaction");
        return new(transaction.GetProperty("transactionId").GetString()!, new Uri(transaction.GetProperty("browserStartUrl").GetString()!), verifier);
    }

    /// <summary>The browser: opens the start page and returns the app link it answers with.</summary>
    public static async Task<Uri> OpenInBrowserAsync(Uri browserStartUrl)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var page = await browser.GetAsync(browserStartUrl);
        // Asserting 302 makes sure the Location header holds the app link and is not some page the
        // browser would render.
        Assert.Equal(HttpStatusCode.Redirect, page.StatusCode);
        return page.Headers.Location!;
    }

    public static async Task<LockedNativeSessionCredentials> CompleteAsync(LockedOperationExecutor executor, string transactionId, string verifier, string handoffProof)
    {
        using var response = await executor.ExecuteAsync("auth.native_transaction.complete", LockedCredential.Anonymous,
            new LockedOperationRequest(new Dictionary<string, string> { ["transactionId"] = transactionId }, null, null,
                JsonSerializer.SerializeToUtf8Bytes(new { codeVerifier = verifier, handoffProof })),
            null, CancellationToken.None);
        return LockedNativeSessionService.DecodeCredentials(response, "native_session_created.v1");
    }

    /// <summary>Signs in the stand-in's user, or the member the person at the browser signs in as.</summary>
    public static async Task<LockedNativeSessionCredentials> SignInAsync(HttpClient http, StandInUser? asUser = null)
    {
        // One executor serves both begin and complete, with only the HttpClient wired.
        var executor = new LockedOperationExecutor(http, null, null, null);
        var begun = await BeginAsync(executor);
        var start = asUser is null ? begun.BrowserStartUrl : new Uri(begun.BrowserStartUrl + "?user=" + Uri.EscapeDataString(asUser.UserId));
        var callback = Parameters(NativeAuthCallbackTransport.Normalize(await OpenInBrowserAsync(start)));
        // A callback carrying another transaction's id fails here, before any completion is sent.
        Assert.Equal(begun.TransactionId, callback["transactionId"]);
        return await CompleteAsync(executor, begun.TransactionId, begun.Verifier, callback["handoffProof"]);
    }

    /// <summary>
    /// Each pair splits at its first '=' only, so values may contain '='. Only values are
    /// unescaped. A pair with no '=' throws, and a repeated key makes ToDictionary throw.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Parameters(Uri callback) =>
        callback.Query.TrimStart('?').Split('&').Select(x => x.Split('=', 2)).ToDictionary(x => x[0], x => Uri.UnescapeDataString(x[1]));

    /// <summary>
    /// Standard Base64 turned into URL-safe form. For example, bytes FB FF give "+/8=", which
    /// becomes "-_8".
    /// </summary>
    public static string Base64Url(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
