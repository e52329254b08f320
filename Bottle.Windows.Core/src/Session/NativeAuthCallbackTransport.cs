/*
 * Accepts a sign-in callback URI only in one of two exact shapes: HTTPS on a fixed host, port and
 * path, or the bridge scheme with host "native" and path "/callback". It then rebuilds it as the
 * canonical HTTPS callback. The query is read from the raw original string and must hold exactly
 * transactionId and handoffProof. Both values must match strict patterns, and any other shape
 * throws InvalidDataException.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Bottle.Windows.Core.Session;

public static class NativeAuthCallbackTransport
{
    /// <summary>
    /// The \A and \z anchors bind the whole string, so a trailing newline fails, which "$" would
    /// let through; only 16 to 128 base64url-alphabet characters pass.
    /// </summary>
    private static readonly Regex Transaction = new("\\A[A-Za-z0-9_-]{16,128}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// 43 characters is the length of 32 bytes in unpadded base64url.
    /// </summary>
    private static readonly Regex Proof = new("\\A[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant);
    public const string BridgeScheme = "bottlesms-beta-windows";

    public static Uri Normalize(Uri callback)
    {
        var https = callback.IsAbsoluteUri &&
                    callback.Scheme == Uri.UriSchemeHttps &&
                    StringComparer.OrdinalIgnoreCase.Equals(callback.Host, "beta.bottlesms.example") &&
                    callback.Port == 443 &&
                    callback.AbsolutePath == "/native/callback";
        var bridge = callback.IsAbsoluteUri &&
                     callback.Scheme == BridgeScheme &&
                     StringComparer.OrdinalIgnoreCase.Equals(callback.Host, "native") &&
                     callback.Port == -1 &&
                     callback.AbsolutePath == "/callback" &&
                     StringComparer.OrdinalIgnoreCase.Equals(callback.OriginalString.Split('?', 2)[0], $"{BridgeScheme}://native/callback");
        if (!(https || bridge) || callback.UserInfo.Length > 0 || callback.Fragment.Length > 0)
            throw new InvalidDataException("Native callback transport is not supported.");
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        var separator = callback.OriginalString.IndexOf('?');
        if (separator < 0) throw new InvalidDataException("Native callback parameters are missing.");
        // An empty query or a trailing '&' yields an entry with no '=', which fails below; for
        // example "?a=1&" gives "" as the last pair.
        foreach (var pair in callback.OriginalString[(separator + 1)..].Split('&'))
        {
            var parts = pair.Split('=', 2);
            // Repeated keys fail TryAdd and are rejected; values are unescaped before matching,
            // keys are not.
            if (parts.Length != 2 || !parameters.TryAdd(parts[0], Uri.UnescapeDataString(parts[1])))
                throw new InvalidDataException("Native callback parameters are invalid.");
        }
        // SetEquals demands exactly these two keys, no more and no fewer.
        if (!parameters.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(["transactionId", "handoffProof"]) ||
            !Transaction.IsMatch(parameters["transactionId"]) || !Proof.IsMatch(parameters["handoffProof"]))
            throw new InvalidDataException("Native callback proof is invalid.");
        // The values go in without escaping because both patterns admit only characters that need
        // none in a query.
        return new Uri(
            $"https://beta.bottlesms.example/native/callback?transactionId={parameters["transactionId"]}&handoffProof={parameters["handoffProof"]}");
    }
}
