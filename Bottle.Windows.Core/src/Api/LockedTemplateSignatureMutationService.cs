/*
 * Creates, updates and deletes message templates and mail signatures through a
 * LockedOperationExecutor, checking permissions and inputs before each call and the reply
 * afterwards. Each public method checks the context, ids, ETags and idempotency keys, then builds
 * a LockedOperationRequest from a path, headers and a JSON body. Replies go through Open, which
 * checks the kind, the schema and the success/data/meta envelope, and then through a decoder. The
 * decoded resource must echo the written fields and carry a strong ETag. Transport failures and
 * timeouts the caller did not cancel become LockedOutcomeUnknownException only where an
 * idempotency key was sent, so update failures surface unchanged.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

public sealed class LockedTemplateSignatureMutationService
{
    /// <summary>
    /// Web defaults read property names case-insensitively and write camelCase; the anonymous
    /// request bodies already use lowercase names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly LockedOperationExecutor _executor;
    public LockedTemplateSignatureMutationService(LockedOperationExecutor executor) => _executor = executor;

    /// <summary>
    /// A create sends an Idempotency-Key and no path; passing a null ETag makes
    /// TemplateMutationAsync choose that header.
    /// </summary>
    public Task<LockedRevisioned<LockedTemplate>> CreateTemplateAsync(LockedOrganizationContext context, LockedTemplateWrite write, string idempotencyKey, CancellationToken cancellationToken)
    { RequireTemplates(context); Validate(write); RequireIdempotencyKey(idempotencyKey); return TemplateMutationAsync("template.create", "template_created.v1", context, null, write, null, idempotencyKey, cancellationToken); }
    /// <summary>
    /// An update passes a null idempotency key, so TemplateMutationAsync does not wrap its
    /// transport failures into an outcome-unknown error.
    /// </summary>
    public Task<LockedRevisioned<LockedTemplate>> UpdateTemplateAsync(LockedOrganizationContext context, string templateId, LockedTemplateWrite write, string currentETag, CancellationToken cancellationToken)
    { RequireTemplates(context); RequireId(templateId); Validate(write); RequireStrongETag(currentETag); return TemplateMutationAsync("template.update", "template_updated.v1", context, templateId, write, currentETag, null, cancellationToken); }
    /// <summary>
    /// Only the permission is checked here; DeleteAsync checks the id, the ETag and the key.
    /// </summary>
    public Task<LockedDeletionTombstone> DeleteTemplateAsync(LockedOrganizationContext context, string templateId, string currentETag, string idempotencyKey, CancellationToken cancellationToken)
    { RequireTemplates(context); return DeleteAsync("template.delete", "template_deleted.v1", "template", "templateId", templateId, context, currentETag, idempotencyKey, cancellationToken); }
    public async Task<LockedRevisioned<LockedSignature>> CreateSignatureAsync(LockedOrganizationContext context, LockedSignatureWrite write, string idempotencyKey, CancellationToken cancellationToken)
    {
        RequireSignatures(context); Validate(write); RequireIdempotencyKey(idempotencyKey);
        try
        {
            // Unlike templates, the signature body is the serialized write record itself.
            using var response = await _executor.ExecuteAsync("signature.create", new LockedOperationRequest(Headers: new Dictionary<string, string> { ["Idempotency-Key"] = idempotencyKey }, Body: JsonSerializer.SerializeToUtf8Bytes(write, Json)), context, cancellationToken);
            var result = DecodeSignature(response, "signature_created.v1", context, null);
            // A reply whose name or body differs from what was sent is rejected even though the
            // server accepted it.
            ValidateSignatureResult(result.Value, write);
            return result;
        }
        catch (Exception exception) when (OutcomeUnknown(exception, cancellationToken)) { throw Unknown("signature.create", "new", idempotencyKey, null, exception); }
    }
    public async Task<LockedRevisioned<LockedSignature>> UpdateSignatureAsync(LockedOrganizationContext context, string signatureId, LockedSignatureWrite write, string currentETag, CancellationToken cancellationToken)
    {
        RequireSignatures(context); RequireId(signatureId); Validate(write); RequireStrongETag(currentETag);
        // There is no try block: without an idempotency key, any transport error propagates as
        // thrown.
        using var response = await _executor.ExecuteAsync("signature.update", new LockedOperationRequest(Path("signatureId", signatureId), Headers: IfMatch(currentETag), Body: JsonSerializer.SerializeToUtf8Bytes(write, Json)), context, cancellationToken);
        var result = DecodeSignature(response, "signature_updated.v1", context, signatureId); ValidateSignatureResult(result.Value, write); return result;
    }
    public Task<LockedDeletionTombstone> DeleteSignatureAsync(LockedOrganizationContext context, string signatureId, string currentETag, string idempotencyKey, CancellationToken cancellationToken)
    { RequireSignatures(context); return DeleteAsync("signature.delete", "signature_deleted.v1", "signature", "signatureId", signatureId, context, currentETag, idempotencyKey, cancellationToken); }

    private async Task<LockedRevisioned<LockedTemplate>> TemplateMutationAsync(string operation, string schema, LockedOrganizationContext context, string? templateId, LockedTemplateWrite write, string? etag, string? idempotencyKey, CancellationToken token)
    {
        // A null ETag means a create, and callers then supply the key, so the null-forgiving
        // operator relies on that pairing.
        var headers = etag is null ? new Dictionary<string, string> { ["Idempotency-Key"] = idempotencyKey! } : IfMatch(etag);
        try
        {
            // A create has no path, and SerializeTemplate adds the channel field only when
            // templateId is null.
            using var response = await _executor.ExecuteAsync(operation, new LockedOperationRequest(templateId is null ? null : Path("templateId", templateId), Headers: headers, Body: SerializeTemplate(write, templateId is null)), context, token);
            var result = DecodeTemplate(response, schema, templateId);
            // The channel in the reply must equal the written channel, and the name, subject and
            // body must match exactly.
            if (result.Value.Summary.Channel != write.Channel || result.Value.Summary.Name != write.Name || result.Value.Subject != write.Subject || result.Value.Body != write.Body) throw new ContractViolationException("Template mutation result differs from the requested representation.");
            return result;
        }
        catch (Exception exception) when (idempotencyKey is not null && OutcomeUnknown(exception, token)) { throw Unknown(operation, templateId ?? "new", idempotencyKey, etag, exception); }
    }
    /// <summary>
    /// A delete sends both If-Match and Idempotency-Key, so it needs a strong ETag and a valid key.
    /// </summary>
    private async Task<LockedDeletionTombstone> DeleteAsync(string operation, string schema, string resourceType, string pathName, string id, LockedOrganizationContext context, string etag, string idempotencyKey, CancellationToken token)
    {
        RequireId(id); RequireStrongETag(etag); RequireIdempotencyKey(idempotencyKey);
        try
        {
            using var response = await _executor.ExecuteAsync(operation, new LockedOperationRequest(Path(pathName, id), Headers: new Dictionary<string, string> { ["If-Match"] = etag, ["Idempotency-Key"] = idempotencyKey }), context, token);
            // Open has already required that "data" holds exactly one key, "tombstone".
            using var document = Open(response, schema, "tombstone"); var item = document.RootElement.GetProperty("data").GetProperty("tombstone");
            // The tombstone must have exactly these five properties, and deletedRevision must be a
            // non-zero decimal string.
            Exact(item, "resourceType", "resourceId", "deletedRevision", "deletedAt", "expiresAt"); var result = new LockedDeletionTombstone(Required(item, "resourceType"), Required(item, "resourceId"), Revision(item, "deletedRevision"), item.GetProperty("deletedAt").GetDateTimeOffset(), item.GetProperty("expiresAt").GetDateTimeOffset());
            // The tombstone must name the requested type and id and must expire strictly after its
            // deletion time.
            if (result.ResourceType != resourceType || result.ResourceId != id || result.ExpiresAt <= result.DeletedAt) throw new ContractViolationException("Deletion tombstone is invalid."); return result;
        }
        catch (Exception exception) when (OutcomeUnknown(exception, token)) { throw Unknown(operation, id, idempotencyKey, etag, exception); }
    }

    /// <summary>
    /// Decodes a template reply, with the shape required depending on the returned channel;
    /// expectedId is null for creates, so any id is then accepted.
    /// </summary>
    private static LockedRevisioned<LockedTemplate> DecodeTemplate(LockedOperationResponse response, string schema, string? expectedId)
    {
        using var document = Open(response, schema, "template"); var item = document.RootElement.GetProperty("data").GetProperty("template"); var channel = Required(item, "channel");
        var summary = new LockedTemplateSummary(Required(item, "templateId"), channel, Required(item, "name"), Revision(item, "revision"), Required(item, "createdByUserId"), Required(item, "updatedByUserId"), item.GetProperty("createdAt").GetDateTimeOffset(), item.GetProperty("updatedAt").GetDateTimeOffset()); string? subject = null; LockedTemplateBody body;
        // An email subject may be JSON null, html and plainText may be empty, and the body format
        // must be the fixed compose-HTML version.
        if (channel == "email") { Exact(item, "templateId", "revision", "channel", "name", "subject", "body", "createdByUserId", "updatedByUserId", "createdAt", "updatedAt"); subject = Nullable(item, "subject"); var value = item.GetProperty("body"); Exact(value, "format", "html", "plainText"); if (Required(value, "format") != "bottle_email_compose_html.v1") throw new ContractViolationException("Email template format is invalid."); body = new LockedTemplateBody(Required(value, "plainText", true), Required(value, "html", true)); }
        else if (channel == "sms") { Exact(item, "templateId", "revision", "channel", "name", "body", "createdByUserId", "updatedByUserId", "createdAt", "updatedAt"); body = new LockedTemplateBody(Required(item, "body"), null); }
        else throw new ContractViolationException("Template channel is invalid.");
        if (expectedId is not null && summary.TemplateId != expectedId) throw new ContractViolationException("Template response crossed resource scope.");
        // The ETag comes from the response, not the body, and must pass the same strong-ETag rule
        // as request ETags.
        return new LockedRevisioned<LockedTemplate>(new LockedTemplate(summary, subject, body), StrongResponseETag(response));
    }
    private static LockedRevisioned<LockedSignature> DecodeSignature(LockedOperationResponse response, string schema, LockedOrganizationContext context, string? expectedId)
    {
        // The signature and its body must each have exactly the listed properties.
        using var document = Open(response, schema, "signature"); var item = document.RootElement.GetProperty("data").GetProperty("signature"); Exact(item, "signatureId", "revision", "ownerUserId", "name", "body", "createdAt", "updatedAt"); var value = item.GetProperty("body"); Exact(value, "format", "html", "plainText");
        var result = new LockedSignature(new LockedSignatureSummary(Required(item, "signatureId"), Required(item, "name"), Required(item, "ownerUserId"), Revision(item, "revision"), item.GetProperty("createdAt").GetDateTimeOffset(), item.GetProperty("updatedAt").GetDateTimeOffset()), new LockedSignatureBody(Required(value, "format"), Required(value, "html", true), Required(value, "plainText", true)));
        // A wrong format, an owner other than the current user or a different id throws
        // SessionGateException rather than a contract violation.
        if (result.Body.Format != "bottle_email_compose_html.v1" || result.Summary.OwnerUserId != context.UserId || expectedId is not null && result.Summary.SignatureId != expectedId) throw new SessionGateException("Signature response crossed owner or resource scope.");
        return new LockedRevisioned<LockedSignature>(result, StrongResponseETag(response));
    }
    /// <summary>
    /// Builds the request body: SMS bodies send plain text only, email bodies add html and subject,
    /// and only creates include the channel.
    /// </summary>
    private static byte[] SerializeTemplate(LockedTemplateWrite write, bool creating)
    {
        if (write.Channel == "sms") return creating ? JsonSerializer.SerializeToUtf8Bytes(new { channel = "sms", name = write.Name, body = write.Body.PlainText }, Json) : JsonSerializer.SerializeToUtf8Bytes(new { name = write.Name, body = write.Body.PlainText }, Json);
        // The null-forgiving on Html relies on Validate having rejected email writes without HTML.
        var body = new { format = "bottle_email_compose_html.v1", html = write.Body.Html!, plainText = write.Body.PlainText };
        return creating ? JsonSerializer.SerializeToUtf8Bytes(new { channel = "email", name = write.Name, subject = write.Subject!, body }, Json) : JsonSerializer.SerializeToUtf8Bytes(new { name = write.Name, subject = write.Subject!, body }, Json);
    }
    /// <summary>
    /// The caller owns the returned document and must dispose it; on any failure inside, Open
    /// disposes it before rethrowing.
    /// </summary>
    private static JsonDocument Open(LockedOperationResponse response, string schema, string dataKey)
    {
        if (response.Kind != LockedResponseKind.Json || response.Schema != schema || response.Bytes is null) throw new ContractViolationException("Locked catalog mutation response is invalid.");
        // The meta object must have exactly these four keys, though their values are not read
        // here.
        var document = JsonDocument.Parse(response.Bytes); try { var root = document.RootElement; Exact(root, "success", "data", "meta"); if (!root.GetProperty("success").GetBoolean()) throw new ContractViolationException("Success envelope is false."); Exact(root.GetProperty("data"), dataKey); Exact(root.GetProperty("meta"), "requestId", "schema", "organizationId", "authorizationRevision"); return document; }
        catch { document.Dispose(); throw; }
    }
    private static void RequireTemplates(LockedOrganizationContext context) => LockedEmailReadAdapter.RequirePermission(context, "communications_manage_templates");
    /// <summary>
    /// Signatures need the send-email permission and also the mail_compose capability in the
    /// current organization.
    /// </summary>
    private static void RequireSignatures(LockedOrganizationContext context) { LockedEmailReadAdapter.RequirePermission(context, "communications_send_email"); if (!context.Capabilities.Contains("mail_compose")) throw new SessionGateException("Current Organization mail-compose capability is required."); }
    private static void Validate(LockedTemplateWrite write)
    {
        RequireName(write.Name);
        // SMS requires no subject, no HTML and non-blank text. Email requires HTML of at most
        // 524,288 UTF-8 bytes, plain text of at most 262,144 bytes and a subject of at most 998
        // UTF-16 characters. A null subject passes, because null?.Length > 998 is false.
        if (write.Channel == "sms") { if (write.Subject is not null || write.Body.Html is not null || string.IsNullOrWhiteSpace(write.Body.PlainText)) throw new ContractViolationException("SMS template write is invalid."); }
        else if (write.Channel == "email") { if (write.Body.Html is null || Encoding.UTF8.GetByteCount(write.Body.Html) > 512 * 1024 || Encoding.UTF8.GetByteCount(write.Body.PlainText) > 256 * 1024 || write.Subject?.Length > 998) throw new ContractViolationException("Email template write is invalid."); }
        else throw new ContractViolationException("Template channel is invalid.");
    }
    /// <summary>
    /// Signatures use the same byte limits as email templates and require the compose-HTML format.
    /// </summary>
    private static void Validate(LockedSignatureWrite write) { RequireName(write.Name); if (write.Body.Format != "bottle_email_compose_html.v1" || Encoding.UTF8.GetByteCount(write.Body.Html) > 512 * 1024 || Encoding.UTF8.GetByteCount(write.Body.PlainText) > 256 * 1024) throw new ContractViolationException("Signature write is invalid."); }
    private static void ValidateSignatureResult(LockedSignature signature, LockedSignatureWrite write) { if (signature.Summary.Name != write.Name || signature.Body != write.Body) throw new ContractViolationException("Signature mutation result differs from the requested representation."); }
    /// <summary>
    /// Names must be non-blank, untrimmed-clean and at most 160 characters, so " Sales" fails and
    /// "Sales" passes.
    /// </summary>
    private static void RequireName(string value) { if (string.IsNullOrWhiteSpace(value) || value != value.Trim() || value.Length > 160) throw new ContractViolationException("Catalog name is invalid."); }
    private static Dictionary<string, string> IfMatch(string value) => new() { ["If-Match"] = RequireStrongETag(value) };
    private static Dictionary<string, string> Path(string name, string value) => new() { [name] = RequireId(value) };
    /// <summary>
    /// Ids are returned unchanged when non-blank, at most 512 characters and free of '/' and "..",
    /// which keeps them from altering the request path.
    /// </summary>
    private static string RequireId(string value) => string.IsNullOrWhiteSpace(value) || value.Length > 512 || value.Contains('/') || value.Contains("..", StringComparison.Ordinal) ? throw new ContractViolationException("Catalog identifier is invalid.") : value;
    /// <summary>
    /// The ETag must be 3 to 512 characters and wrapped in double quotes, with no CR or LF. For
    /// example, "\"a\"" passes, while the two-character "\"\"" fails.
    /// </summary>
    private static string RequireStrongETag(string value) => value.Length is < 3 or > 512 || value[0] != '"' || value[^1] != '"' || value.StartsWith("W/", StringComparison.OrdinalIgnoreCase) || value.Contains('\r') || value.Contains('\n') ? throw new ContractViolationException("A strong catalog ETag is required.") : value;
    private static string StrongResponseETag(LockedOperationResponse response) => RequireStrongETag(response.ETag ?? throw new ContractViolationException("Catalog ETag is absent."));
    /// <summary>
    /// Keys must be 16 to 128 characters of ASCII letters, digits, '-' or '_'.
    /// </summary>
    private static void RequireIdempotencyKey(string value) { if (value.Length is < 16 or > 128 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) throw new ContractViolationException("Idempotency key is invalid."); }
    /// <summary>
    /// The comparison is by name set, so property order does not matter, and a non-object value is
    /// rejected.
    /// </summary>
    private static void Exact(JsonElement value, params string[] names) { if (value.ValueKind != JsonValueKind.Object || !value.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal).SetEquals(names)) throw new ContractViolationException("Catalog mutation DTO shape is invalid."); }
    /// <summary>
    /// A missing property makes GetProperty throw KeyNotFoundException rather than a contract
    /// violation. With allowEmpty, empty or whitespace strings are accepted.
    /// </summary>
    private static string Required(JsonElement value, string name, bool allowEmpty = false) { if (value.GetProperty(name).ValueKind != JsonValueKind.String) throw new ContractViolationException($"Catalog {name} is invalid."); var result = value.GetProperty(name).GetString()!; return allowEmpty || !string.IsNullOrWhiteSpace(result) ? result : throw new ContractViolationException($"Catalog {name} is invalid."); }
    /// <summary>
    /// Returns the string or null; any other JSON kind is rejected.
    /// </summary>
    private static string? Nullable(JsonElement value, string name) => value.GetProperty(name).ValueKind switch { JsonValueKind.String => value.GetProperty(name).GetString(), JsonValueKind.Null => null, _ => throw new ContractViolationException($"Catalog {name} is invalid.") };
    /// <summary>
    /// NumberStyles.None allows only digits, so signs, spaces and "0" fail. The original text is
    /// returned, so "007" passes and stays "007".
    /// </summary>
    private static string Revision(JsonElement value, string name) { var text = Required(value, name); if (!ulong.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var revision) || revision == 0) throw new ContractViolationException("Catalog revision is invalid."); return text; }
    /// <summary>
    /// The retry binding records the operation, the id (or "new" for creates), the idempotency key
    /// and the ETag used.
    /// </summary>
    private static LockedOutcomeUnknownException Unknown(string operation, string id, string key, string? etag, Exception error) => new(new LockedRetryBinding(operation, id, key, etag), error);
    /// <summary>
    /// A TaskCanceledException counts as an unknown outcome only when the caller's token was not
    /// cancelled, as with a timeout; caller cancellation propagates.
    /// </summary>
    private static bool OutcomeUnknown(Exception error, CancellationToken caller) => error is HttpRequestException or IOException || error is TaskCanceledException && !caller.IsCancellationRequested;
}
