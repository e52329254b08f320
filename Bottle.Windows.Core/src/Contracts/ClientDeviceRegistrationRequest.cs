/*
 * Models a device-registration request body that System.Text.Json serializes with the camelCase
 * names set on each property. A factory fills in fixed desktop values around the caller's name,
 * version and capabilities, and a custom text form keeps the push token out of string output.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// POST /v1/client/devices request body. Pairing identifier and session-token
/// validation headers are flow-specific transport state, not part of the body.
/// </summary>
public sealed record ClientDeviceRegistrationRequest(
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("formFactor")] string FormFactor,
    [property: JsonPropertyName("capabilities")] IReadOnlyList<string> Capabilities,
    [property: JsonPropertyName("pushProvider")] string PushProvider,
    [property: JsonPropertyName("pushToken")] string? PushToken,
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("appVersion")] string AppVersion)
{
    /// <summary>
    /// Fixes platform and form factor to "desktop", sets push provider to "none" with a null token,
    /// and passes the capabilities list through as given.
    /// </summary>
    public static ClientDeviceRegistrationRequest WindowsDesktop(
        string deviceName,
        string appVersion,
        IReadOnlyList<string> capabilities) =>
        new(
            Platform: "desktop",
            FormFactor: "desktop",
            Capabilities: capabilities,
            PushProvider: "none",
            PushToken: null,
            DeviceName: deviceName,
            AppVersion: appVersion);

    /// <summary>
    /// Replaces the record's default member listing, so the text always shows "[redacted]" for
    /// PushToken, even when it is null, and leaves Capabilities out.
    /// </summary>
    public override string ToString() =>
        $"ClientDeviceRegistrationRequest {{ Platform = {Platform}, FormFactor = {FormFactor}, PushProvider = {PushProvider}, PushToken = [redacted], DeviceName = {DeviceName}, AppVersion = {AppVersion} }}";
}
