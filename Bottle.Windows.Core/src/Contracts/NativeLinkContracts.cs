using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>Creates a browser-owned native key-handoff transaction.</summary>
public sealed record NativeTransactionRequest(
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("clientDeviceId")] string ClientDeviceId,
    [property: JsonPropertyName("handoffChallenge")] string HandoffChallenge,
    [property: JsonPropertyName("returnUri")] string ReturnUri);

/// <summary>Public browser start details and expiry for a native key-handoff transaction.</summary>
public sealed record NativeTransaction(
    [property: JsonPropertyName("transactionId")] string TransactionId,
    [property: JsonPropertyName("browserStartUrl")] Uri BrowserStartUrl,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);

/// <summary>Safe, bounded Windows device display facts for native-link completion.</summary>
public sealed record NativeDeviceFacts(
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("pushProvider")] string PushProvider);

/// <summary>
/// Completes native-link exchange and Desktop enrollment. No grants are serialized here.
/// </summary>
public sealed record NativeTransactionCompletionRequest(
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("clientDeviceId")] string ClientDeviceId,
    [property: JsonPropertyName("handoffVerifier")] string HandoffVerifier,
    [property: JsonPropertyName("appVersion")] string AppVersion,
    [property: JsonPropertyName("formFactor")] string FormFactor,
    [property: JsonPropertyName("capabilities")] IReadOnlyList<string> Capabilities,
    [property: JsonPropertyName("device")] NativeDeviceFacts Device)
{
    /// <summary>Builds the bounded Windows completion body with push unavailable.</summary>
    public static NativeTransactionCompletionRequest Windows(
        string clientDeviceId,
        string verifier,
        string appVersion,
        string deviceName) =>
        new(
            Platform: "desktop",
            ClientDeviceId: clientDeviceId,
            HandoffVerifier: verifier,
            AppVersion: appVersion,
            FormFactor: "desktop",
            Capabilities: ["events.v1", "heartbeat.v1", "notifications.v1", "presence.v1", "sync.v1"],
            Device: new NativeDeviceFacts(deviceName, "none"));

    /// <summary>
    /// Overrides the record-generated ToString, which would print every property including
    /// HandoffVerifier; this form writes a fixed placeholder instead, so the verifier never reaches
    /// logs. It also leaves out FormFactor, Capabilities and Device. Any property added to this
    /// record stays out of the text until it is listed here, and a verifier shown here would appear
    /// wherever the request is logged or interpolated. The doubled braces are escapes inside the
    /// interpolated string and come out as single literal braces.
    /// </summary>
    public override string ToString() =>
        $"NativeTransactionCompletionRequest {{ Platform = {Platform}, ClientDeviceId = {ClientDeviceId}, HandoffVerifier = [redacted], AppVersion = {AppVersion} }}";
}
