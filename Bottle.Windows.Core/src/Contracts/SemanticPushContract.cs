/*
 * Decodes and checks semantic push deliveries against a closed schema, and binds each delivery to
 * a push ID computed from a canonical JSON rendering of its fields. Decode and DecodeFixture
 * deserialize with the shared strict options and then send every delivery through Validate.
 * Validate checks identifiers, enum-like string values, the pairing rules, the timestamps and the
 * lifetime before it recomputes the hash. RequireWindows adds a narrower addressing check on top
 * of Validate. The canonical builders write keys in alphabetical order, so the hash and the size
 * check depend on that fixed layout.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

public static class SemanticPushContract
{
    public const string Capability = "semantic-push.v1";
    public const int MaximumBytes = 4096;

    public static SemanticPushFixture DecodeFixture(ReadOnlySpan<byte> json)
    {
        var value = JsonSerializer.Deserialize<SemanticPushFixture>(
            json,
            CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException(
                "Semantic push fixture decoded to null.");
        // A fixture set is accepted only at schema version 1 with exactly three deliveries, and
        // each of them must pass the full delivery validation.
        if (value.SchemaVersion != 1 || value.Deliveries.Count != 3)
        {
            throw new ContractViolationException(
                "Semantic push fixture set is unsupported.");
        }

        foreach (var delivery in value.Deliveries)
        {
            Validate(delivery);
        }

        return value;
    }

    public static SemanticPushDelivery Decode(ReadOnlySpan<byte> json)
    {
        // The raw input length is checked before parsing so that oversized payloads are never
        // deserialized; Validate later bounds the canonical form as well.
        if (json.Length > MaximumBytes)
        {
            throw new ContractViolationException(
                "Semantic push delivery exceeds its byte bound.");
        }

        var contract = JsonSerializer.Deserialize<SemanticPushDelivery>(
            json,
            CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException(
                "Semantic push delivery decoded to null.");
        Validate(contract);
        return contract;
    }

    public static void Validate(SemanticPushDelivery delivery)
    {
        // A missing nested object would make the member accesses below throw a null reference, so
        // it is rejected here first.
        if (delivery is null || delivery.Target is null ||
            delivery.DeepLink is null || delivery.Journal is null)
        {
            throw new ContractViolationException(
                "Semantic push delivery is incomplete.");
        }

        RequireIdentifier(delivery.OrganizationId, "Organization");
        RequireIdentifier(delivery.NotificationId, "notification");
        RequireIdentifier(delivery.Target.ClientDeviceId, "client device");
        RequireIdentifier(delivery.Journal.EventId, "journal event");
        RequireNullableIdentifier(delivery.DeepLink.ActivityId, "activity");
        RequireNullableIdentifier(
            delivery.DeepLink.CommunicationId, "communication");
        RequireNullableIdentifier(delivery.DeepLink.ContactId, "contact");
        RequireNullableIdentifier(
            delivery.DeepLink.ConversationId, "conversation");
        RequireNullableIdentifier(delivery.DeepLink.FolderKey, "folder");
        RequireNullableIdentifier(delivery.DeepLink.MailboxId, "mailbox");
        RequireNullableIdentifier(delivery.DeepLink.ThreadId, "thread");

        // Event and presentation key must agree: "notification.available" goes only with
        // "communication.available", and "notification.withdrawn" goes only with
        // "communication.withdrawn". The collapse key is derived from the notification ID, so ID
        // "n-1" requires "notification:n-1".
        if (delivery.SchemaVersion != 1 ||
            delivery.Kind != "semantic-push.delivery" ||
            delivery.Capability != Capability ||
            delivery.Channel is not ("email" or "sms" or
                "internal_chat" or "voice_history") ||
            delivery.Event is not ("notification.available" or
                "notification.withdrawn") ||
            delivery.PresentationKey is not ("communication.available" or
                "communication.withdrawn") ||
            (delivery.Event == "notification.available") !=
                (delivery.PresentationKey == "communication.available") ||
            delivery.DeepLink.Kind != "communication" ||
            delivery.Target.Platform is not ("ios" or "android" or "windows") ||
            delivery.Target.Provider is not (
                "apns" or
                "fcm" or
                "web-push" or
                "wns") ||
            delivery.CollapseKey != $"notification:{delivery.NotificationId}" ||
            delivery.AuthorizationRevision < 0 ||
            delivery.NotificationRevision < 1 ||
            delivery.Journal.ChangeSequence < 1)
        {
            throw new ContractViolationException(
                "Semantic push delivery is outside its closed schema.");
        }

        // Because && binds tighter than ||, each platform clause is tested on its own: ios needs
        // apns, android needs fcm, and windows takes web-push or wns.
        if (delivery.Target.Platform == "ios" &&
            delivery.Target.Provider != "apns" ||
            delivery.Target.Platform == "android" &&
            delivery.Target.Provider != "fcm" ||
            (delivery.Target.Platform == "windows" &&
            delivery.Target.Provider is not ("web-push" or "wns")))
        {
            throw new ContractViolationException(
                "Semantic push platform/provider binding is invalid.");
        }

        // Contact, folder and mailbox IDs cannot serve as the target by themselves; at least one
        // of activity, communication, conversation or thread must be present.
        if (delivery.DeepLink.ActivityId is null &&
            delivery.DeepLink.CommunicationId is null &&
            delivery.DeepLink.ConversationId is null &&
            delivery.DeepLink.ThreadId is null)
        {
            throw new ContractViolationException(
                "Semantic push has no canonical target.");
        }

        var occurredAt = RequireCanonicalTimestamp(
            delivery.OccurredAt,
            "occurredAt");
        var expiresAt = RequireCanonicalTimestamp(
            delivery.ExpiresAt,
            "expiresAt");
        // A lifetime of exactly 30 days passes, while one that is zero, negative or a millisecond
        // over 30 days is rejected.
        var lifetime = expiresAt - occurredAt;
        if (lifetime <= TimeSpan.Zero || lifetime > TimeSpan.FromDays(30))
        {
            throw new ContractViolationException(
                "Semantic push lifetime is invalid.");
        }

        // The push ID is "pushv1_" followed by the lowercase hex SHA-256 (64 characters) of the
        // UTF-8 canonical form without pushId. Any change to a hashed field, or to the key order
        // in the builders, changes the expected ID.
        var canonical = CanonicalWithoutPushId(delivery);
        var expected = "pushv1_" +
            Convert.ToHexString(SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(canonical)))
            .ToLowerInvariant();
        // An ordinal comparison is used, so an uppercase hex push ID does not match.
        if (!StringComparer.Ordinal.Equals(delivery.PushId, expected))
        {
            throw new ContractViolationException(
                "Semantic push ID does not bind its payload.");
        }
        // The bound is applied to the canonical form that includes pushId, and that form can
        // differ in size from the bytes that were received.
        if (System.Text.Encoding.UTF8.GetByteCount(
            CanonicalWithPushId(delivery)) > MaximumBytes)
        {
            throw new ContractViolationException(
                "Semantic push delivery exceeds its byte bound.");
        }
    }

    /// <summary>
    /// Validate accepts both web-push and wns for windows, but this check passes only web-push and
    /// requires the caller's exact client device ID.
    /// </summary>
    public static SemanticPushDelivery RequireWindows(
        SemanticPushDelivery delivery,
        string requiredClientDeviceId)
    {
        Validate(delivery);
        if (delivery.Target.Platform != "windows" ||
            delivery.Target.Provider != "web-push" ||
            delivery.Target.ClientDeviceId != requiredClientDeviceId)
        {
            throw new ContractViolationException(
                "Semantic push is not addressed to this Windows Web Push device.");
        }

        return delivery;
    }

    /// <summary>
    /// Keys are listed in alphabetical order with no whitespace, and numbers use the invariant
    /// culture, so the string and its hash stay the same across machines and locales.
    /// </summary>
    private static string CanonicalWithoutPushId(
        SemanticPushDelivery value) =>
        "{" + string.Join(",", new[]
        {
            Pair("authorizationRevision",
                value.AuthorizationRevision.ToString(
                    CultureInfo.InvariantCulture)),
            Pair("capability", Quote(value.Capability)),
            Pair("channel", Quote(value.Channel)),
            Pair("collapseKey", Quote(value.CollapseKey)),
            Pair("deepLink", CanonicalDeepLink(value.DeepLink)),
            Pair("event", Quote(value.Event)),
            Pair("expiresAt", Quote(value.ExpiresAt)),
            Pair("journal", CanonicalJournal(value.Journal)),
            Pair("kind", Quote(value.Kind)),
            Pair("notificationId", Quote(value.NotificationId)),
            Pair("notificationRevision",
                value.NotificationRevision.ToString(
                    CultureInfo.InvariantCulture)),
            Pair("occurredAt", Quote(value.OccurredAt)),
            Pair("organizationId", Quote(value.OrganizationId)),
            Pair("presentationKey", Quote(value.PresentationKey)),
            Pair("schemaVersion", value.SchemaVersion.ToString(
                CultureInfo.InvariantCulture)),
            Pair("target", CanonicalTarget(value.Target)),
        }) + "}";

    /// <summary>
    /// pushId sorts between presentationKey and schemaVersion, so inserting it before the top-level
    /// schemaVersion key keeps the output alphabetical. That key is the last match because only
    /// target keys follow it.
    /// </summary>
    private static string CanonicalWithPushId(SemanticPushDelivery value)
    {
        var canonical = CanonicalWithoutPushId(value);
        var insertionPoint = canonical.LastIndexOf(
            ",\"schemaVersion\"", StringComparison.Ordinal);
        return canonical.Insert(
            insertionPoint,
            ",\"pushId\":" + Quote(value.PushId));
    }

    private static string CanonicalDeepLink(SemanticPushDeepLink value) =>
        "{" + string.Join(",", new[]
        {
            Pair("activityId", Nullable(value.ActivityId)),
            Pair("communicationId", Nullable(value.CommunicationId)),
            Pair("contactId", Nullable(value.ContactId)),
            Pair("conversationId", Nullable(value.ConversationId)),
            Pair("folderKey", Nullable(value.FolderKey)),
            Pair("kind", Quote(value.Kind)),
            Pair("mailboxId", Nullable(value.MailboxId)),
            Pair("threadId", Nullable(value.ThreadId)),
        }) + "}";

    private static string CanonicalJournal(SemanticPushJournal value) =>
        "{" + Pair("changeSequence",
            value.ChangeSequence.ToString(CultureInfo.InvariantCulture)) +
        "," + Pair("eventId", Quote(value.EventId)) + "}";

    private static string CanonicalTarget(SemanticPushTarget value) =>
        "{" + Pair("clientDeviceId", Quote(value.ClientDeviceId)) +
        "," + Pair("platform", Quote(value.Platform)) +
        "," + Pair("provider", Quote(value.Provider)) + "}";

    private static string Pair(string key, string value) =>
        Quote(key) + ":" + value;

    /// <summary>
    /// The JSON serializer supplies the quoting and escaping, so the canonical string escapes
    /// values the same way the serializer does.
    /// </summary>
    private static string Quote(string value) => JsonSerializer.Serialize(value);

    private static string Nullable(string? value) =>
        value is null ? "null" : Quote(value);

    /// <summary>
    /// The value must round-trip exactly to the form yyyy-MM-dd'T'HH:mm:ss.fff'Z'. Offsets, a
    /// missing fraction or a fraction that is not three digits fail the round-trip even though they
    /// parse.
    /// </summary>
    private static DateTimeOffset RequireCanonicalTimestamp(
        string value,
        string name)
    {
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var timestamp) ||
            timestamp.ToUniversalTime().ToString(
                "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
            != value)
        {
            throw new ContractViolationException(
                $"Semantic push {name} is invalid.");
        }

        return timestamp;
    }

    private static void RequireNullableIdentifier(string? value, string name)
    {
        if (value is not null)
        {
            RequireIdentifier(value, name);
        }
    }

    /// <summary>
    /// An identifier must be 1 to 200 characters, each an ASCII letter or digit or one of '-', '.',
    /// ':' or '_'.
    /// </summary>
    private static void RequireIdentifier(string value, string name)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 200 ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                character is not ('-' or '.' or ':' or '_')))
        {
            throw new ContractViolationException(
                $"Semantic push {name} identifier is invalid.");
        }
    }
}
