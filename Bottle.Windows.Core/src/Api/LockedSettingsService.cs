/*
 * Runs settings operations through the shared executor and decodes their JSON replies under strict
 * checks. Each public method checks its inputs, sends a named operation, then passes the reply
 * through Parse, which checks response kind, schema name and the success flag. Object and Exact
 * then require exact key sets, Required checks string fields, and the decoded result is compared
 * with the requested id, channel or organization. Read and replace results carry the reply's
 * strong ETag, and replace sends the caller's ETag as If-Match. List results add page metadata
 * whose lease must lie inside the session's lifetime.
 */
using System.Net.Http.Headers;
using System.Linq;
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.Api;

public sealed class LockedSettingsService
{
    /// <summary>
    /// Request bodies go out with camelCase property names; only the preference replacement is
    /// serialized with these options.
    /// </summary>
    private static readonly JsonSerializerOptions RequestJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly LockedOperationExecutor _executor;

    public LockedSettingsService(LockedOperationExecutor executor)
    {
        _executor = executor;
    }

    /// <summary>
    /// Sends an empty request; the reply must use the notification_preferences.v1 schema and is
    /// decoded by DecodePreferences.
    /// </summary>
    public async Task<LockedRevisioned<LockedNotificationPreferences>> ReadNotificationPreferencesAsync(
        LockedOrganizationContext context,
        CancellationToken cancellationToken)
    {
        using var response = await _executor.ExecuteAsync(
            "notification.preference.read",
            new LockedOperationRequest(),
            context,
            cancellationToken);
        return DecodePreferences(response, "notification_preferences.v1", context);
    }

    public async Task<LockedRevisioned<LockedNotificationPreferences>> ReplaceNotificationPreferencesAsync(
        LockedOrganizationContext context,
        LockedNotificationPreferenceReplacement replacement,
        string currentETag,
        CancellationToken cancellationToken)
    {
        // The ETag is checked before anything is serialized or sent, so a weak, wildcard or
        // malformed tag fails locally instead of being sent as If-Match.
        RequireStrongETag(currentETag);
        var body = JsonSerializer.SerializeToUtf8Bytes(replacement, RequestJson);
        using var response = await _executor.ExecuteAsync(
            "notification.preference.put",
            new LockedOperationRequest(Headers: new Dictionary<string, string> { ["If-Match"] = currentETag }, Body: body),
            context,
            cancellationToken);
        // The update reply uses its own schema name but has the same shape as a read, so it shares
        // the decoder.
        return DecodePreferences(response, "notification_preferences_updated.v1", context);
    }

    public async Task<LockedCatalogPage<LockedTemplateSummary>> ListTemplatesAsync(
        LockedOrganizationContext context,
        string channel,
        string? cursor,
        CancellationToken cancellationToken)
    {
        // Only "email" or "sms" is accepted; the same value is then sent as the channel query and
        // checked against the reply.
        RequireChannel(channel);
        var query = PageQuery(cursor);
        query["channel"] = channel;
        using var response = await _executor.ExecuteAsync(
            "template.list",
            new LockedOperationRequest(Query: query),
            context,
            cancellationToken);
        // The data object must hold exactly channel and templates, and both the page channel and
        // every item's channel must match the request.
        var root = Parse(response, "template_page.v1");
        var data = Object(root, "data", "channel", "templates");
        if (Required(data, "channel") != channel) throw new ContractViolationException("Template catalog crossed channel scope.");
        var templates = data.GetProperty("templates").EnumerateArray().Select(DecodeTemplateSummary).ToArray();
        if (templates.Any(item => item.Channel != channel)) throw new ContractViolationException("Template catalog contains a cross-channel item.");
        return DecodePage(templates, root, context);
    }

    public async Task<LockedRevisioned<LockedTemplate>> ReadTemplateAsync(
        LockedOrganizationContext context,
        string templateId,
        CancellationToken cancellationToken)
    {
        RequireId(templateId);
        // The id is sent as the templateId path value and must come back unchanged in the reply.
        using var response = await _executor.ExecuteAsync(
            "template.read",
            new LockedOperationRequest(Path: new Dictionary<string, string> { ["templateId"] = templateId }),
            context,
            cancellationToken);
        var data = Object(Parse(response, "template.v1"), "data", "template");
        var template = data.GetProperty("template");
        // The expected key set depends on the channel the reply reports: email templates must
        // include subject and others must not, so an sms template that carries a subject is
        // rejected.
        Exact(template, Required(template, "channel") == "email"
            ? ["body", "channel", "createdAt", "createdByUserId", "name", "revision", "subject", "templateId", "updatedAt", "updatedByUserId"]
            : ["body", "channel", "createdAt", "createdByUserId", "name", "revision", "templateId", "updatedAt", "updatedByUserId"]);
        // detail: true skips the summary key check, because the full template also has body and,
        // for email, subject.
        var summary = DecodeTemplateSummary(template, detail: true);
        if (summary.TemplateId != templateId) throw new ContractViolationException("Template response crossed resource scope.");
        string? subject = null;
        LockedTemplateBody body;
        if (summary.Channel == "email")
        {
            // For email the subject may be null or any string, including an empty one, up to the
            // 256 KiB default.
            subject = NullableString(template, "subject");
            var bodyObject = Object(template, "body", "format", "html", "plainText");
            if (Required(bodyObject, "format") != "bottle_email_compose_html.v1")
                throw new ContractViolationException("Template body format is invalid.");
            // Email bodies are objects with a fixed format name; plainText and html may both be
            // empty, and html may be up to 512 KiB of UTF-8 instead of the 256 KiB default.
            body = new LockedTemplateBody(Required(bodyObject, "plainText", true), Required(bodyObject, "html", true, 512 * 1024));
        }
        else
        {
            // For sms the body is a plain non-blank string and the html part stays null.
            body = new LockedTemplateBody(Required(template, "body"), null);
        }
        // The template and the reply's ETag are returned together, and ResponseETag rejects a
        // reply that has none.
        return new LockedRevisioned<LockedTemplate>(new LockedTemplate(summary, subject, body), ResponseETag(response));
    }

    public async Task<LockedCatalogPage<LockedSignatureSummary>> ListSignaturesAsync(
        LockedOrganizationContext context,
        string? cursor,
        CancellationToken cancellationToken)
    {
        // Signatures are paged with the same fixed limit and cursor as templates but have no
        // channel filter.
        using var response = await _executor.ExecuteAsync(
            "signature.list",
            new LockedOperationRequest(Query: PageQuery(cursor)),
            context,
            cancellationToken);
        var root = Parse(response, "signature_page.v1");
        var data = Object(root, "data", "signatures");
        var signatures = data.GetProperty("signatures").EnumerateArray()
            .Select(DecodeSignatureSummary)
            .ToArray();
        return DecodePage(signatures, root, context);
    }

    public async Task<LockedRevisioned<LockedSignature>> ReadSignatureAsync(
        LockedOrganizationContext context,
        string signatureId,
        CancellationToken cancellationToken)
    {
        RequireId(signatureId);
        using var response = await _executor.ExecuteAsync(
            "signature.read",
            new LockedOperationRequest(Path: new Dictionary<string, string> { ["signatureId"] = signatureId }),
            context,
            cancellationToken);
        var data = Object(Parse(response, "signature.v1"), "data", "signature");
        var signature = data.GetProperty("signature");
        // The full signature must have exactly these keys; DecodeSignatureSummary then checks the
        // same set again in detail mode.
        Exact(signature, "body", "createdAt", "name", "ownerUserId", "revision", "signatureId", "updatedAt");
        var summary = DecodeSignatureSummary(signature, detail: true);
        if (summary.SignatureId != signatureId) throw new ContractViolationException("Signature response crossed resource scope.");
        var bodyObject = Object(signature, "body", "format", "html", "plainText");
        // Unlike template bodies, signature html must be non-blank; only plainText may be empty.
        var body = new LockedSignatureBody(
            Required(bodyObject, "format"),
            Required(bodyObject, "html"),
            Required(bodyObject, "plainText", true));
        if (body.Format != "bottle_email_compose_html.v1") throw new ContractViolationException("Signature body format is invalid.");
        return new LockedRevisioned<LockedSignature>(new LockedSignature(summary, body), ResponseETag(response));
    }

    /// <summary>
    /// Shared by read and replace: the preferences object must have exactly the listed keys, and
    /// its organizationId must equal the session's organization before anything is built.
    /// </summary>
    private static LockedRevisioned<LockedNotificationPreferences> DecodePreferences(
        LockedOperationResponse response,
        string schema,
        LockedOrganizationContext context)
    {
        var root = Parse(response, schema);
        var data = Object(root, "data", "preferences");
        var preferences = Object(
            data,
            "preferences",
            "assignments",
            "deliveryFailures",
            "internalChat",
            "mentions",
            "newCommunications",
            "notificationPreferencesId",
            "organizationId",
            "ownerUserId",
            "revision",
            "updatedAt");
        if (Required(preferences, "organizationId") != context.OrganizationId)
            throw new ContractViolationException("Notification preferences crossed Organization scope.");
        return new LockedRevisioned<LockedNotificationPreferences>(
            new LockedNotificationPreferences(
                Required(preferences, "notificationPreferencesId"),
                Required(preferences, "organizationId"),
                Required(preferences, "ownerUserId"),
                Required(preferences, "revision"),
                preferences.GetProperty("updatedAt").GetDateTimeOffset(),
                preferences.GetProperty("assignments").GetBoolean(),
                preferences.GetProperty("deliveryFailures").GetBoolean(),
                preferences.GetProperty("internalChat").GetBoolean(),
                preferences.GetProperty("mentions").GetBoolean(),
                preferences.GetProperty("newCommunications").GetBoolean()),
            ResponseETag(response));
    }

    /// <summary>
    /// This one-argument overload lets the list path pass it to Select as a method group.
    /// </summary>
    private static LockedTemplateSummary DecodeTemplateSummary(JsonElement item) => DecodeTemplateSummary(item, detail: false);

    private static LockedTemplateSummary DecodeTemplateSummary(JsonElement item, bool detail)
    {
        // Only list items are key-checked here; in detail mode ReadTemplateAsync has already
        // checked the larger key set.
        if (!detail) Exact(item, "channel", "createdAt", "createdByUserId", "name", "revision", "templateId", "updatedAt", "updatedByUserId");
        var channel = Required(item, "channel");
        RequireChannel(channel);
        return new LockedTemplateSummary(
            Required(item, "templateId"),
            channel,
            Required(item, "name"),
            Required(item, "revision"),
            Required(item, "createdByUserId"),
            Required(item, "updatedByUserId"),
            item.GetProperty("createdAt").GetDateTimeOffset(),
            item.GetProperty("updatedAt").GetDateTimeOffset());
    }

    private static LockedSignatureSummary DecodeSignatureSummary(JsonElement item) => DecodeSignatureSummary(item, detail: false);

    private static LockedSignatureSummary DecodeSignatureSummary(JsonElement item, bool detail)
    {
        // Detail mode expects body on top of the summary keys, so a list item that carries a body
        // is rejected.
        Exact(item, detail
            ? ["body", "createdAt", "name", "ownerUserId", "revision", "signatureId", "updatedAt"]
            : ["createdAt", "name", "ownerUserId", "revision", "signatureId", "updatedAt"]);
        return new LockedSignatureSummary(
            Required(item, "signatureId"),
            Required(item, "name"),
            Required(item, "ownerUserId"),
            Required(item, "revision"),
            item.GetProperty("createdAt").GetDateTimeOffset(),
            item.GetProperty("updatedAt").GetDateTimeOffset());
    }

    /// <summary>
    /// Builds a page from decoded items and the reply's meta object; only meta.page is key-checked,
    /// while meta.serverTime and meta.metadataLeaseExpiresAt are read directly.
    /// </summary>
    private static LockedCatalogPage<T> DecodePage<T>(IReadOnlyList<T> items, JsonElement root, LockedOrganizationContext context)
    {
        var meta = root.GetProperty("meta");
        var page = Object(meta, "page", "limit", "nextCursor", "snapshotRevision");
        var serverTime = meta.GetProperty("serverTime").GetDateTimeOffset();
        var metadataLease = meta.GetProperty("metadataLeaseExpiresAt").GetDateTimeOffset();
        // The lease must lie between server time and session expiry, both bounds included. With
        // server time 10:00 and a session ending at 10:03, a lease of 10:05 is rejected, and so is
        // 09:59.
        if (metadataLease < serverTime || metadataLease > context.ExpiresAt)
            throw new ContractViolationException("Settings metadata lease is outside session authority.");
        return new LockedCatalogPage<T>(
            items,
            Required(page, "snapshotRevision"),
            Optional(page, "nextCursor"),
            page.GetProperty("limit").GetInt32(),
            serverTime,
            metadataLease);
    }

    private static JsonElement Parse(LockedOperationResponse response, string schema)
    {
        // Kind, schema name and bytes are checked before parsing, so a reply carrying another
        // operation's schema never reaches the decoders.
        if (response.Kind != LockedResponseKind.Json || response.Schema != schema || response.Bytes is null)
            throw new ContractViolationException("Locked settings response is invalid.");
        using var document = JsonDocument.Parse(response.Bytes);
        var root = document.RootElement;
        if (!root.GetProperty("success").GetBoolean()) throw new ContractViolationException("Locked settings success envelope is invalid.");
        // The JsonDocument is disposed when this method returns, so the root is cloned to stay
        // usable by the callers.
        return root.Clone();
    }

    private static Dictionary<string, string> PageQuery(string? cursor)
    {
        // Page size is always 50; a cursor, when given, must be non-blank and at most 8192
        // characters.
        var query = new Dictionary<string, string> { ["limit"] = "50" };
        if (cursor is not null) { RequireValue(cursor, "cursor"); query["cursor"] = cursor; }
        return query;
    }

    /// <summary>
    /// Returns the named child after requiring its exact key set; a missing child makes GetProperty
    /// throw KeyNotFoundException rather than a contract error.
    /// </summary>
    private static JsonElement Object(JsonElement parent, string name, params string[] properties)
    {
        var value = parent.GetProperty(name);
        Exact(value, properties);
        return value;
    }

    private static void Exact(JsonElement value, params string[] properties)
    {
        // Key names are compared ordinally as a set, so any extra or missing key fails, as does
        // any value that is not an object.
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Select(property => property.Name).ToHashSet(StringComparer.Ordinal).SetEquals(properties) is false)
            throw new ContractViolationException("Locked settings object shape is invalid.");
    }

    /// <summary>
    /// The value must be a JSON string, non-blank unless allowEmpty is set, and within maxBytes of
    /// UTF-8.
    /// </summary>
    private static string Required(JsonElement value, string name, bool allowEmpty = false, int maxBytes = 256 * 1024)
    {
        if (value.GetProperty(name).ValueKind != JsonValueKind.String) throw new ContractViolationException($"Locked settings {name} is invalid.");
        var text = value.GetProperty(name).GetString() ?? "";
        // && binds tighter than ||, so the size limit applies even when empty text is allowed. For
        // example, "  " with allowEmpty false is rejected.
        if (!allowEmpty && string.IsNullOrWhiteSpace(text) || Encoding.UTF8.GetByteCount(text) > maxBytes) throw new ContractViolationException($"Locked settings {name} is invalid.");
        return text;
    }

    /// <summary>
    /// Accepts null or a string and applies no length limit.
    /// </summary>
    private static string? Optional(JsonElement value, string name) => value.GetProperty(name).ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.String => value.GetProperty(name).GetString(),
        _ => throw new ContractViolationException($"Locked settings {name} is invalid.")
    };

    /// <summary>
    /// Accepts null, or a string that passes Required with empty allowed, so unlike Optional it
    /// keeps the size limit.
    /// </summary>
    private static string? NullableString(JsonElement value, string name) => value.GetProperty(name).ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.String => Required(value, name, allowEmpty: true),
        _ => throw new ContractViolationException($"Locked settings {name} is invalid.")
    };

    private static string ResponseETag(LockedOperationResponse response)
    {
        // A reply without an ETag is rejected, so every revisioned result carries a usable tag.
        if (response.ETag is null) throw new ContractViolationException("Settings ETag is absent.");
        RequireStrongETag(response.ETag);
        return response.ETag;
    }

    private static void RequireStrongETag(string value)
    {
        // The tag must be at most 512 characters, parse as an entity tag, and be neither weak nor
        // "*"; "\"r1\"" passes, while W/"r1" and * fail.
        if (value.Length > 512 || EntityTagHeaderValue.TryParse(value, out var tag) is false || tag.IsWeak || tag.Tag == "*")
            throw new ContractViolationException("A strong settings ETag is required.");
    }

    private static void RequireChannel(string value)
    {
        // The comparison is case-sensitive, so "Email" is rejected.
        if (value is not ("email" or "sms"))
            throw new ContractViolationException("Template channel is invalid.");
    }

    private static void RequireId(string value) => RequireValue(value, "identifier");

    private static void RequireValue(string value, string label)
    {
        // Blank values and values longer than 8192 UTF-16 characters are rejected.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 8192)
            throw new ContractViolationException($"Locked settings {label} is invalid.");
    }
}
