/*
 * Defines the JSON contracts for the notification center and the realtime receiver ticket, along
 * with their validation rules. DecodeFixture parses a document, takes the notifications list
 * envelope, checks its success flag and contract version, and then validates each item. Validating
 * an item enforces the closed field schema, calls Resolve for its target checks, and then matches
 * the target shape to the channel. Preference and replacement validation reject unknown channels
 * and suppression times that are not in the future. The ticket and frame records hide the bearer
 * ticket from ToString.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

public sealed record ReplaceNotificationPreferencesRequest(
    [property: JsonPropertyName("preferences")] IReadOnlyList<ReplaceNotificationPreference> Preferences,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);

public sealed record NotificationPreferencesResult([property: JsonPropertyName("preferences")] IReadOnlyList<NotificationPreference> Preferences);

public sealed record MarkNotificationReadRequest([property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);

public static class NotificationCenterContract
{
    public const string Version = "notification-center.v1";

    public static ListEnvelope<NotificationCenterItem> DecodeFixture(ReadOnlySpan<byte> json)
    {
        // The span is copied into an array because JsonDocument must hold onto memory that a span
        // cannot provide.
        using var document = JsonDocument.Parse(json.ToArray());
        // GetProperty throws its own KeyNotFoundException if "lists" or "notifications" is
        // missing, so only a null result maps to ContractViolationException.
        var envelope = JsonSerializer.Deserialize<ListEnvelope<NotificationCenterItem>>(document.RootElement.GetProperty("lists").GetProperty("notifications"), CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException("Notification fixture decoded to null.");
        // A failed envelope and a version mismatch are rejected with the same error.
        if (!envelope.Success || envelope.Meta.ContractVersion != Version) throw new ContractViolationException("Notification center contract is unsupported.");
        // One invalid item rejects the whole fixture.
        foreach (var item in envelope.Data) Validate(item);
        return envelope;
    }

    public static void Validate(NotificationCenterItem notification)
    {
        ClientDeviceContract.RequireIdentifier(notification.Id, "notification");
        // The read check pairs the state with ReadAt. For example, "unread" with a ReadAt value
        // gives false != true and throws. The title must be 1–160 characters and the body at most
        // 500. WebPath must start with exactly one slash, so "//host" is rejected.
        if (notification.OrganizationId.Length == 0 || notification.Channel is not ("email" or "sms" or "internal_chat" or "voice_history")
            || notification.State is not ("read" or "unread") || notification.Revision < 1 || notification.State == "read" != notification.ReadAt.HasValue
            || notification.Presentation.Title.Length is < 1 or > 160 || notification.Presentation.Body.Length > 500
            || ContainsControl(notification.Presentation.Title) || ContainsControl(notification.Presentation.Body)
            || notification.Target.Path.Length == 0 || !notification.Target.WebPath.StartsWith("/", StringComparison.Ordinal) || notification.Target.WebPath.StartsWith("//", StringComparison.Ordinal))
            throw new ContractViolationException("Notification is outside its closed schema.");
        // The returned route is discarded, and the call runs only for its checks. Because the
        // item's own organization is passed in, the organization comparison cannot fail here, but
        // the path, state and mail-target checks still can.
        Resolve(notification, notification.OrganizationId);
        switch (notification.Channel)
        {
            // Each case applies only when its channel's target has the wrong shape, and all four
            // share the throw below. A well-formed target matches no case and passes. Email must
            // point at an inbox communication with mailbox, thread and communication ids.
            case "email" when notification.Target is not { Kind: "communication", MailboxId: not null, ThreadId: not null, CommunicationId: not null, FolderKey: "inbox" }:
            case "voice_history" when notification.Target is not { Kind: "voice_call", CommunicationId: not null }:
            case "sms" when notification.Target.Kind != "conversation":
            case "internal_chat" when notification.Target.Kind != "internal_thread":
                throw new ContractViolationException("Notification target does not match its channel.");
        }
    }

    public static void Validate(NotificationPreference preference, DateTimeOffset now)
    {
        ClientDeviceContract.RequireIdentifier(preference.Id, "notification preference");
        // SuppressUntil must be strictly after now, so a value equal to now is rejected.
        if (preference.Channel is not ("email" or "sms" or "internal_chat" or "voice_history")
            || preference.Revision < 1 || preference.SuppressUntil is { } until && until <= now)
            throw new ContractViolationException("Notification preference is invalid.");
    }

    public static void Validate(ReplaceNotificationPreferencesRequest request, DateTimeOffset now)
    {
        // At most 100 entries are allowed, and an empty list passes.
        if (request.Preferences.Count > 100) throw new ContractViolationException("Too many notification preferences.");
        MailProductContract.RequireIdempotencyKey(request.IdempotencyKey);
        // The identity key is the channel plus a NUL plus the account id, with a null account
        // counted as empty. Two "email" entries without an account make the second Add return
        // false and throw.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var preference in request.Preferences)
        {
            if (preference.Channel is not ("email" or "sms" or "internal_chat" or "voice_history") || preference.SuppressUntil is { } until && until <= now
                || !identities.Add(preference.Channel + "\0" + (preference.AccountId ?? string.Empty)))
                throw new ContractViolationException("Notification preference replacement is invalid.");
        }
    }

    public static NativeNotificationRoute Resolve(NotificationCenterItem notification, string requiredOrganizationId)
    {
        // The target path must sit under /api/v2/. WebPath may not contain "token" in any letter
        // case or an "@".
        if (notification.OrganizationId != requiredOrganizationId || notification.State is not ("read" or "unread") || notification.Revision < 1
            || !notification.Target.Path.StartsWith("/api/v2/", StringComparison.Ordinal)
            || notification.Target.WebPath.Contains("token", StringComparison.OrdinalIgnoreCase) || notification.Target.WebPath.Contains("@", StringComparison.Ordinal))
            throw new ContractViolationException("Notification target is unauthorized or unsafe.");
        Api.BottleApiRoutes.RequireProductRoute(notification.Target.Path);
        // MailboxId and ThreadId must be both null or both set. CommunicationId and FolderKey are
        // not paired here.
        if (notification.Target.MailboxId is null != (notification.Target.ThreadId is null)) throw new ContractViolationException("Notification mail target is incomplete.");
        return new NativeNotificationRoute(notification.Id, notification.OrganizationId, notification.Target.ContactId, notification.Target.ActivityId, notification.Target.MailboxId, notification.Target.ThreadId, notification.Target.CommunicationId, notification.Target.FolderKey);
    }

    /// <summary>
    /// This counts characters below U+0020 and U+007F as control characters.
    /// </summary>
    private static bool ContainsControl(string value) => value.Any(character => character < ' ' || character == '\u007f');
}

public sealed record RealtimeTicketRequest(
    [property: JsonPropertyName("transport")] string Transport,
    [property: JsonPropertyName("clientDeviceId")] string ClientDeviceId,
    [property: JsonPropertyName("activeOrganizationId")] string ActiveOrganizationId,
    [property: JsonPropertyName("appVersion")] string AppVersion,
    [property: JsonPropertyName("formFactor")] string FormFactor,
    [property: JsonPropertyName("capabilities")] IReadOnlyList<string> Capabilities)
{
    /// <summary>
    /// This fixes the transport, the form factor and the capability list for the desktop client, so
    /// callers supply only the identity values.
    /// </summary>
    public static RealtimeTicketRequest Windows(string clientDeviceId, string organizationId, string appVersion) => new(
        "desktop_websocket", clientDeviceId, organizationId, appVersion, "desktop", ["events.v1", "heartbeat.v1", "presence.v1", "sync.v1"]);
}

public sealed record RealtimeTicket(
    [property: JsonPropertyName("ticket")] string Ticket,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("websocketUrl")] Uri WebsocketUrl,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion)
{
    // Bearer grants must never flow through normal record/exception formatting.
    public override string ToString() => $"RealtimeTicket {{ Ticket = [redacted], ExpiresAt = {ExpiresAt:O}, ProtocolVersion = {ProtocolVersion} }}";
}

public sealed record ReceiverAuthenticationFrame([property: JsonPropertyName("type")] string Type, [property: JsonPropertyName("protocolVersion")] int ProtocolVersion, [property: JsonPropertyName("ticket")] string Ticket)
{
    /// <summary>
    /// Copies the ticket string and protocol version from the issued ticket, and the override below
    /// keeps the ticket redacted when logged.
    /// </summary>
    public static ReceiverAuthenticationFrame From(RealtimeTicket ticket) => new(
        "receiver.authenticate", ticket.ProtocolVersion, ticket.Ticket);
    public override string ToString() => $"ReceiverAuthenticationFrame {{ Type = {Type}, ProtocolVersion = {ProtocolVersion}, Ticket = [redacted] }}";
}
