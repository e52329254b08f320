/*
 * Validates the three stages of a native desktop handoff: the outgoing transaction request, the
 * server's transaction response, and the completion request. Any failed check throws
 * ContractViolationException with one generic message per stage, so the caller cannot tell which
 * field was rejected.
 */
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Contracts;

public static class NativeSessionContract
{
  /// <summary>
  /// These are the only capability names a completion request may carry. Matching is ordinal, so
  /// case must be exact.
  /// </summary>
  private static readonly IReadOnlySet<string> WindowsCapabilities = new HashSet<string>(["events.v1","heartbeat.v1","notifications.v1","presence.v1","sync.v1"], StringComparer.Ordinal);
  /// <summary>
  /// The challenge length bound is inclusive (32 to 512). The return URI must parse as absolute,
  /// use https, and carry no user info.
  /// </summary>
  public static void Validate(NativeTransactionRequest request){ClientDeviceContract.RequireIdentifier(request.ClientDeviceId,"client device"); if(request.Platform!="desktop" || request.HandoffChallenge.Length is < 32 or > 512 || !Uri.TryCreate(request.ReturnUri,UriKind.Absolute,out var return_uri) || return_uri.Scheme!=Uri.UriSchemeHttps || return_uri.UserInfo.Length>0)throw new ContractViolationException("Native desktop transaction is invalid.");}
  /// <summary>
  /// An ExpiresAt equal to now already counts as expired.
  /// </summary>
  public static void Validate(NativeTransaction transaction,DateTimeOffset now){ClientDeviceContract.RequireIdentifier(transaction.TransactionId,"native transaction"); if(transaction.BrowserStartUrl.Scheme!=Uri.UriSchemeHttps || transaction.BrowserStartUrl.UserInfo.Length>0 || transaction.ExpiresAt<=now)throw new ContractViolationException("Native transaction response is invalid.");}
  /// <summary>
  /// An empty capability list passes. A repeated entry fails: ["sync.v1","sync.v1"] gives a
  /// distinct count of 1 against 2.
  /// </summary>
  public static void Validate(NativeTransactionCompletionRequest request){ClientDeviceContract.RequireIdentifier(request.ClientDeviceId,"client device");if(request.Platform!="desktop" || request.FormFactor!="desktop" || request.Device.PushProvider!="none" || request.HandoffVerifier.Length is < 32 or > 512 || request.Capabilities.Distinct(StringComparer.Ordinal).Count()!=request.Capabilities.Count || request.Capabilities.Any(value=>!WindowsCapabilities.Contains(value)))throw new ContractViolationException("Native desktop completion is invalid.");}
}
