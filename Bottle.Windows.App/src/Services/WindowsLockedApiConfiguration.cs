/*
 * Supplies the nonproduction API base URI from local app settings, falling back to a built-in beta
 * address. It also declares records for a native transaction opened in a browser.
 */
using Windows.Storage;

namespace Bottle.Windows.App.Services;

public static class WindowsLockedApiConfiguration
{
    private static readonly Uri DefaultBetaApi = new("https://beta.bottlesms.example/");
    private const string ApiBaseKey = "Bottle.NonproductionApiBaseUri.v1";

    /// <summary>
    /// Re-read on every access. The stored value is used only if it is a string, parses as
    /// absolute, is HTTPS, and has no user info, query or fragment; otherwise the default is
    /// returned.
    /// </summary>
    public static Uri ApiBaseUri =>
        ApplicationData.Current.LocalSettings.Values.TryGetValue(ApiBaseKey, out var value)
        && value is string text
        && Uri.TryCreate(text, UriKind.Absolute, out var parsed)
        && parsed.Scheme == Uri.UriSchemeHttps
        && parsed.UserInfo.Length == 0
        && string.IsNullOrEmpty(parsed.Query)
        && string.IsNullOrEmpty(parsed.Fragment)
            ? parsed
            : DefaultBetaApi;
}

public sealed record WindowsLockedNativeTransaction(
    string TransactionId,
    Uri BrowserStartUrl,
    DateTimeOffset ExpiresAt
);

internal sealed record WindowsLockedNativeAttempt(
    WindowsLockedNativeTransaction Transaction,
    string CodeVerifier,
    string HandoffProof
)
{
    /// <summary>
    /// Overrides the record's generated ToString so logging an attempt prints the transaction but
    /// hides the verifier and the proof.
    /// </summary>
    public override string ToString() =>
        $"{nameof(WindowsLockedNativeAttempt)} {{ Transaction = {Transaction}, CodeVerifier = [redacted], HandoffProof = [redacted] }}";
}
