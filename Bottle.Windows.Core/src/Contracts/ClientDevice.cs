/*
 * Defines the JSON wire shape of a client device and the success/data envelope that wraps it, and
 * checks traffic in both directions: an outgoing Windows registration and an incoming device
 * response. ValidateWindowsRegistration checks the device identifier with RequireIdentifier, then
 * requires a desktop device with no push channel. DecodeFixture deserializes with the shared
 * strict options and then rejects envelopes whose content breaks the contract. Every failure is
 * reported by throwing ContractViolationException rather than returning a flag.
 */
namespace Bottle.Windows.Core.Contracts;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// AvailabilitySignals stays a raw JsonElement, so this contract neither types nor validates its
/// contents.
/// </summary>
public sealed record ClientDevice(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("formFactor")] string FormFactor,
    [property: JsonPropertyName("declaredCapabilities")] IReadOnlyList<string> DeclaredCapabilities,
    [property: JsonPropertyName("effectiveCapabilities")] IReadOnlyList<string> EffectiveCapabilities,
    [property: JsonPropertyName("pushProvider")] string PushProvider,
    [property: JsonPropertyName("pushTokenLast4")] string? PushTokenLast4,
    [property: JsonPropertyName("deviceName")] string? DeviceName,
    [property: JsonPropertyName("appVersion")] string? AppVersion,
    [property: JsonPropertyName("applicationState")] string ApplicationState,
    [property: JsonPropertyName("communicationState")] string CommunicationState,
    [property: JsonPropertyName("reachability")] ClientReachability Reachability,
    [property: JsonPropertyName("availabilitySignals")] JsonElement AvailabilitySignals,
    [property: JsonPropertyName("lastInteractionAt")] DateTimeOffset? LastInteractionAt,
    [property: JsonPropertyName("lastConnectedAt")] DateTimeOffset? LastConnectedAt,
    [property: JsonPropertyName("lastDisconnectedAt")] DateTimeOffset? LastDisconnectedAt,
    [property: JsonPropertyName("stateVersion")] long StateVersion,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("lastSeenAt")] DateTimeOffset? LastSeenAt,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

public sealed record DataEnvelope<T>(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("data")] T Data);

public static class ClientDeviceContract
{
    /// <summary>
    /// Ordinal comparison makes the match case-sensitive, so "APNS" is rejected where "apns" is
    /// accepted.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedPushProviders = new HashSet<string>(
        ["apns", "fcm", "web-push", "none"],
        StringComparer.Ordinal);

    public static void ValidateWindowsRegistration(string deviceId, ClientDeviceRegistrationRequest request)
    {
        RequireIdentifier(deviceId, "client device");
        // Any single mismatch rejects the request. The push token must be null even though the
        // provider is already "none". The last test catches repeated capabilities:
        // ["notifications.v1", "notifications.v1"] has one distinct value against a count of two.
        if (request.Platform != "desktop" ||
            request.FormFactor != "desktop" ||
            request.PushProvider != "none" ||
            request.PushToken is not null ||
            string.IsNullOrWhiteSpace(request.DeviceName) ||
            string.IsNullOrWhiteSpace(request.AppVersion) ||
            !request.Capabilities.Contains("notifications.v1") ||
            request.Capabilities.Distinct(StringComparer.Ordinal).Count() != request.Capabilities.Count)
        {
            throw new ContractViolationException(
                "Windows registration must use the canonical desktop/no-push boundary.");
        }
    }

    public static DataEnvelope<ClientDevice> DecodeFixture(ReadOnlySpan<byte> json)
    {
        var decoded = JsonSerializer.Deserialize<DataEnvelope<ClientDevice>>(json, CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException("Client-device fixture decoded to null.");
        // A decoded body that reports success false is rejected even if its data is well formed.
        // PushTokenLast4 may be null, but when present it must be exactly four characters, so
        // "1234" passes and "12345" fails.
        if (!decoded.Success ||
            !SupportedPushProviders.Contains(decoded.Data.PushProvider) ||
            decoded.Data.PushTokenLast4 is { Length: not 4 } ||
            decoded.Data.StateVersion < 0)
        {
            throw new ContractViolationException("Client-device response is invalid.");
        }

        return decoded;
    }

    internal static void RequireIdentifier(string value, string label)
    {
        // Identifiers are 8 to 128 characters, start with an ASCII letter or digit, and otherwise
        // use only letters, digits, '-', '_', '.' and ':'. Because the length test short-circuits
        // first, value[0] is never read on an empty string. "dev-0001" passes, "-dev0001" fails on
        // its first character and "dev 0001" fails on the space.
        if (value.Length is < 8 or > 128 ||
            !char.IsAsciiLetterOrDigit(value[0]) ||
            value.Any(character => !(char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '_' or '.' or ':')))
        {
            throw new ContractViolationException($"Invalid {label} identifier.");
        }
    }
}
