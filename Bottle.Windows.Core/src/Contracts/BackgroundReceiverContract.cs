/*
 * Defines the wire contract for a background notification receiver: a token refresh payload, two
 * credential wrappers and the notification records. Each credential wrapper checks its prefix and
 * length when built, sets an Authorization header on an HttpRequestMessage, and keeps its value
 * out of ToString. The static contract builds a Windows enrollment request from fixed channels.
 * Decode deserializes with strict options and then runs Validate, which rejects values outside
 * fixed string sets and length limits, and active notifications whose presentation has expired.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

public sealed record BackgroundReceiverRefresh([property: JsonPropertyName("backgroundReceiverId")] string BackgroundReceiverId, [property: JsonPropertyName("accessToken")] string AccessToken, [property: JsonPropertyName("accessExpiresAt")] DateTimeOffset AccessExpiresAt, [property: JsonPropertyName("refreshToken")] string RefreshToken, [property: JsonPropertyName("refreshExpiresAt")] DateTimeOffset RefreshExpiresAt, [property: JsonPropertyName("authorizationRevision")] long AuthorizationRevision)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property including both
    /// tokens; only the receiver id appears.
    /// </summary>
    public override string ToString() => "BackgroundReceiverRefresh { BackgroundReceiverId = " + BackgroundReceiverId + ", AccessToken = [redacted], RefreshToken = [redacted] }";
}

public sealed class BackgroundAccessToken
{
    private readonly string _value;
    public BackgroundAccessToken(string value)
    {
        // The prefix is 11 characters, so at least 9 more must follow to reach the minimum length
        // of 20.
        if (!value.StartsWith("bgn_access_", StringComparison.Ordinal) || value.Length < 20)
            throw new ContractViolationException("Invalid background access credential.");
        _value = value;
    }
    public void Authorize(HttpRequestMessage request) => request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _value);
    public override string ToString() => "[Bottle background access credential]";
}

public sealed class BackgroundRefreshToken
{
    private readonly string _value;
    public BackgroundRefreshToken(string value)
    {
        // The prefix is 12 characters, so at least 8 more must follow to reach the minimum length
        // of 20.
        if (!value.StartsWith("bgn_refresh_", StringComparison.Ordinal) || value.Length < 20)
            throw new ContractViolationException("Invalid background refresh credential.");
        _value = value;
    }
    /// <summary>
    /// Sends the refresh token under its own scheme rather than Bearer, so the two credentials
    /// produce different headers.
    /// </summary>
    public void Authorize(HttpRequestMessage request) => request.Headers.Authorization = new AuthenticationHeaderValue("Bottle-Receiver-Refresh", _value);
    /// <summary>
    /// Gives the raw value only to the callback and does not return it.
    /// </summary>
    public void UseSecret(Action<string> action) => action(_value);
    public override string ToString() => "[Bottle background refresh credential]";
}

public sealed record BackgroundNotificationRoute([property: JsonPropertyName("kind")] string Kind, [property: JsonPropertyName("id")] string Id);
public sealed record BackgroundNotificationPresentation([property: JsonPropertyName("title")] string Title, [property: JsonPropertyName("body")] string Body, [property: JsonPropertyName("sound")] string Sound);
public sealed record BackgroundNotification([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("messageId")] string MessageId, [property: JsonPropertyName("channel")] string Channel, [property: JsonPropertyName("route")] BackgroundNotificationRoute Route, [property: JsonPropertyName("presentation")] BackgroundNotificationPresentation Presentation, [property: JsonPropertyName("occurredAt")] DateTimeOffset OccurredAt, [property: JsonPropertyName("presentationExpiresAt")] DateTimeOffset PresentationExpiresAt, [property: JsonPropertyName("status")] string Status, [property: JsonPropertyName("withdrawalReason")] string? WithdrawalReason);

public static class BackgroundNotificationContract
{
    public static readonly IReadOnlyList<string> Capabilities = ["events.v1", "heartbeat.v1", "notifications.v1", "sync.v1"];
    /// <summary>
    /// Validate checks these same two channel names separately, so a change here must also be made
    /// there.
    /// </summary>
    public static readonly IReadOnlyList<string> Channels = ["sms", "internal_chat"];
    public static BackgroundReceiverEnrollmentRequest WindowsEnrollment(string clientDeviceId, string organizationId, string agentInstallationId, string appVersion) => new("desktop_notifications", "windows", clientDeviceId, organizationId, agentInstallationId, appVersion, Channels, "from_now");
    public static void Validate(BackgroundNotification notification, DateTimeOffset now)
    {
        // All three identifiers are checked before the schema rules below.
        ClientDeviceContract.RequireIdentifier(notification.Id, "notification"); ClientDeviceContract.RequireIdentifier(notification.MessageId, "message"); ClientDeviceContract.RequireIdentifier(notification.Route.Id, "notification route");
        // Title must be 1 to 160 and body 1 to 512 UTF-16 characters. An active notification must
        // have no withdrawal reason, while a withdrawn one must have one of the four listed
        // reasons; a withdrawn notification with a null reason is rejected.
        bool invalid = notification.Channel is not ("sms" or "internal_chat") || notification.Route.Kind is not ("conversation" or "internal_thread") || notification.Status is not ("active" or "withdrawn") || notification.Presentation.Title.Length is < 1 or > 160 || notification.Presentation.Body.Length is < 1 or > 512 || notification.Presentation.Sound != "default" || (notification.Status == "active" && notification.WithdrawalReason != null) || (notification.Status == "withdrawn" && notification.WithdrawalReason is not ("read" or "deleted" or "permission_revoked" or "expired"));
        if (invalid) throw new ContractViolationException("Background notification is outside its closed schema.");
        // Only active notifications are checked for expiry; an expiry exactly equal to now already
        // counts as expired. Withdrawn ones pass even when past their expiry.
        if (notification.Status == "active" && notification.PresentationExpiresAt <= now) throw new ContractViolationException("Background notification is already expired.");
    }
    public static BackgroundNotification Decode(ReadOnlySpan<byte> json, DateTimeOffset now)
    {
        // A JSON null literal deserializes to null, which is turned into a contract violation
        // here.
        BackgroundNotification value = JsonSerializer.Deserialize<BackgroundNotification>(json, CommunicationsJson.StrictOptions) ?? throw new ContractViolationException("Background notification decoded to null.");
        Validate(value, now); return value;
    }
}
