/*
 * Maps contact list, read, create and update calls onto named operations of a
 * LockedOperationExecutor and decodes the JSON replies into contact records. Each call builds a
 * LockedOperationRequest, runs it through the executor, opens the response against an expected
 * schema name, and reads the contact or contacts array from the data element. Reads and mutations
 * also return the response's strong ETag. Permission checks run before the executor is called:
 * contacts_read on every call taking a LockedOrganizationContext, plus contacts_write for create
 * and update. Updates must send a strong ETag as If-Match, and creates carry an Idempotency-Key
 * header.
 */
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

/// <summary>Uses the public canonical contact routes through the locked executor.</summary>
public sealed class LockedContactAdapter
{
    /// <summary>
    /// The adapter's only state, shared by every call; nothing is cached between calls.
    /// </summary>
    private readonly LockedOperationExecutor executor;

    public LockedContactAdapter(LockedOperationExecutor executor) { this.executor = executor; }

    /// <summary>
    /// This overload takes an AuthorizedOrganizationContext and sends the session bearer as an
    /// access credential. Unlike the LockedOrganizationContext overload below, it runs no local
    /// contacts_read check.
    /// </summary>
    public async Task<LockedContactPage> ListAsync(
        AuthorizedOrganizationContext context,
        string? query,
        string? archived,
        string? cursor,
        int? limit,
        CancellationToken ct)
    {
        using var response = await executor.ExecuteAsync(
            "contact.list",
            LockedCredential.Access(context.Session.Bearer),
            new LockedOperationRequest(
                Query: LockedEmailReadAdapter.Query(
                    ("query", query), ("archived", archived), ("cursor", cursor), ("limit", LockedEmailReadAdapter.Number(limit)))),
            context,
            ct);
        // The parsed document is disposed when the method returns, so ToArray builds every summary
        // while its JsonElements are still valid; a lazy Select would read them after disposal.
        using var document = LockedEmailReadAdapter.Open(response, "contact_page.v1");
        var root = document.RootElement;
        var items = LockedEmailReadAdapter.Data(root).GetProperty("contacts")
            .EnumerateArray().Select(Summary).ToArray();
        // Paging details come from the meta element, not from data.
        return new(items, LockedEmailReadAdapter.Page(LockedEmailReadAdapter.Meta(root), false));
    }

    public async Task<LockedContactPage> ListAsync(
        LockedOrganizationContext context,
        string? query,
        string? archived,
        string? cursor,
        int? limit,
        CancellationToken ct)
    {
        // Checks contacts_read before the executor is called.
        RequireRead(context);
        using var response = await executor.ExecuteAsync(
            "contact.list",
            new LockedOperationRequest(
                Query: LockedEmailReadAdapter.Query(
                    ("query", query), ("archived", archived), ("cursor", cursor), ("limit", LockedEmailReadAdapter.Number(limit)))),
            context,
            ct);
        using var document = LockedEmailReadAdapter.Open(response, "contact_page.v1");
        var root = document.RootElement;
        var items = LockedEmailReadAdapter.Data(root).GetProperty("contacts")
            .EnumerateArray().Select(Summary).ToArray();
        return new(items, LockedEmailReadAdapter.Page(LockedEmailReadAdapter.Meta(root), false));
    }

    /// <summary>
    /// Returns the decoded contact together with the strong ETag taken from the response, which is
    /// the kind of value UpdateAsync accepts as its etag.
    /// </summary>
    public async Task<LockedContactRead> ReadAsync(LockedOrganizationContext context, string contactId, CancellationToken ct)
    {
        RequireRead(context);
        using var response = await executor.ExecuteAsync(
            "contact.read",
            new LockedOperationRequest(Path: LockedEmailReadAdapter.Path("contactId", contactId)),
            context,
            ct);
        using var document = LockedEmailReadAdapter.Open(response, "contact.v1");
        return new(DecodeContact(LockedEmailReadAdapter.Data(document.RootElement).GetProperty("contact")),
            LockedEmailReadAdapter.StrongETag(response));
    }

    /// <summary>
    /// Create passes a null contactId, so no path parameter is sent. The idempotency key goes
    /// through Required before the header dictionary is built.
    /// </summary>
    public Task<LockedContactRead> CreateAsync(
        LockedOrganizationContext context,
        LockedContactMutation mutation,
        string idempotencyKey,
        CancellationToken ct) =>
        MutateAsync("contact.create", context, null, mutation, "contact_created.v1",
            new Dictionary<string, string> { ["Idempotency-Key"] = LockedEmailReadAdapter.Required(idempotencyKey) }, ct);

    /// <summary>
    /// The ETag is validated by RequireStrongRequestETag while the header dictionary is built, so a
    /// weak or unquoted tag fails locally and no request is sent.
    /// </summary>
    public Task<LockedContactRead> UpdateAsync(
        LockedOrganizationContext context,
        string contactId,
        LockedContactMutation mutation,
        string etag,
        CancellationToken ct) =>
        MutateAsync("contact.update", context, contactId, mutation, "contact_updated.v1",
            new Dictionary<string, string> { ["If-Match"] = RequireStrongRequestETag(etag) }, ct);

    /// <summary>
    /// Shared body of create and update; the operation name, schema name and headers are what
    /// distinguish the two.
    /// </summary>
    private async Task<LockedContactRead> MutateAsync(
        string operation,
        LockedOrganizationContext context,
        string? contactId,
        LockedContactMutation mutation,
        string schema,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken ct)
    {
        // Checks contacts_read, then contacts_write, then runs DisplayName through Required, all
        // before the body is serialized.
        RequireRead(context);
        LockedEmailReadAdapter.RequirePermission(context, "contacts_write");
        LockedEmailReadAdapter.Required(mutation.DisplayName);
        // Web defaults apply camelCase naming, but these names are already lower-case snake_case,
        // so they go out as written. A null postal address becomes
        // LockedContactPostalAddress.Empty and null tags become an empty array, so neither is sent
        // as null; other unset fields serialize as JSON null.
        var json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            display_name = mutation.DisplayName,
            given_name = mutation.GivenName,
            family_name = mutation.FamilyName,
            business_name = mutation.BusinessName,
            contact_company_id = mutation.ContactCompanyId,
            department = mutation.Department,
            birthday = mutation.Birthday,
            postal_address = mutation.PostalAddress ?? LockedContactPostalAddress.Empty,
            tags = mutation.Tags ?? [],
            notes = mutation.Notes,
            website = mutation.Website,
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // With a null contactId the Path is null (create); otherwise the id fills the contactId
        // path parameter (update).
        using var response = await executor.ExecuteAsync(operation,
            new LockedOperationRequest(contactId is null ? null : LockedEmailReadAdapter.Path("contactId", contactId), Headers: headers, Body: json),
            context, ct);
        using var document = LockedEmailReadAdapter.Open(response, schema);
        return new(DecodeContact(LockedEmailReadAdapter.Data(document.RootElement).GetProperty("contact")),
            LockedEmailReadAdapter.StrongETag(response));
    }

    private static void RequireRead(LockedOrganizationContext context) =>
        LockedEmailReadAdapter.RequirePermission(context, "contacts_read");

    /// <summary>
    /// The null-or-whitespace test comes first so StartsWith never runs on null. Example: "\"abc\""
    /// passes; "W/\"abc\"" is rejected as weak; "\"\"" is rejected because its length is 2; abc is
    /// rejected for lacking quotes.
    /// </summary>
    private static string RequireStrongRequestETag(string value) => string.IsNullOrWhiteSpace(value)
        || value.StartsWith("W/", StringComparison.OrdinalIgnoreCase)
        || value.Length < 3
        || value[0] != '"'
        || value[^1] != '"'
        ? throw new ContractViolationException("A strong contact ETag is required.")
        : value;

    /// <summary>
    /// Unlike Summary, this requires endpoints, postalAddress, tags and every NullableField
    /// property to be present, because JsonElement.GetProperty throws KeyNotFoundException when one
    /// is missing. A null entry in tags raises ContractViolationException.
    /// </summary>
    internal static LockedContact DecodeContact(JsonElement x) => new(
        LockedEmailReadAdapter.Text(x, "contactId"),
        LockedEmailReadAdapter.Text(x, "displayName"),
        LockedEmailReadAdapter.OptionalText(x, "givenName"),
        LockedEmailReadAdapter.OptionalText(x, "familyName"),
        LockedEmailReadAdapter.OptionalText(x, "contactCompanyId"),
        LockedEmailReadAdapter.OptionalText(x, "avatarId"),
        LockedEmailReadAdapter.Bool(x, "archived"),
        LockedEmailReadAdapter.Revision(x, "revision"),
        LockedEmailReadAdapter.Time(x, "createdAt"),
        LockedEmailReadAdapter.Time(x, "updatedAt"),
        x.GetProperty("endpoints").EnumerateArray().Select(Endpoint).ToArray(),
        NullableField(x, "businessName"),
        NullableField(x, "department"),
        NullableField(x, "birthday"),
        PostalAddress(x.GetProperty("postalAddress")),
        x.GetProperty("tags").EnumerateArray().Select(tag =>
            tag.GetString() ?? throw new ContractViolationException("Contact tag is invalid.")).ToArray(),
        NullableField(x, "notes"),
        NullableField(x, "website"));

    /// <summary>
    /// The three primary endpoint fields may be absent or null here, which OptionalEndpoint maps to
    /// null.
    /// </summary>
    private static LockedContactSummary Summary(JsonElement x) => new(
        LockedEmailReadAdapter.Text(x, "contactId"),
        LockedEmailReadAdapter.Text(x, "displayName"),
        LockedEmailReadAdapter.OptionalText(x, "contactCompanyId"),
        LockedEmailReadAdapter.OptionalText(x, "avatarId"),
        LockedEmailReadAdapter.Bool(x, "archived"),
        LockedEmailReadAdapter.Revision(x, "revision"),
        LockedEmailReadAdapter.Time(x, "updatedAt"),
        OptionalEndpoint(x, "primaryEmailEndpoint"),
        OptionalEndpoint(x, "primaryPhoneEndpoint"),
        LockedEmailReadAdapter.OptionalText(x, "businessName"),
        OptionalEndpoint(x, "primarySmsShortCodeEndpoint"));

    /// <summary>
    /// A present JSON null maps to null. A missing property throws KeyNotFoundException, and a
    /// value that is neither a string nor null makes GetString throw InvalidOperationException.
    /// </summary>
    private static string? NullableField(JsonElement value, string field) =>
        value.GetProperty(field).ValueKind == JsonValueKind.Null ? null : value.GetProperty(field).GetString();

    /// <summary>
    /// Every address part must be present in the element, though each may be null.
    /// </summary>
    private static LockedContactPostalAddress PostalAddress(JsonElement value) => new(
        NullableField(value, "street1"),
        NullableField(value, "street2"),
        NullableField(value, "city"),
        NullableField(value, "region"),
        NullableField(value, "postalCode"),
        NullableField(value, "countryCode"));

    /// <summary>
    /// TryGetProperty and the Null check together treat an absent field and an explicit null the
    /// same way.
    /// </summary>
    private static LockedContactEndpoint? OptionalEndpoint(JsonElement x, string name) =>
        x.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? Endpoint(value) : null;

    private static LockedContactEndpoint Endpoint(JsonElement x) => new(
        LockedEmailReadAdapter.Text(x, "contactEndpointId"),
        LockedEmailReadAdapter.Text(x, "kind"),
        LockedEmailReadAdapter.Text(x, "value"),
        LockedEmailReadAdapter.OptionalText(x, "label"),
        LockedEmailReadAdapter.Bool(x, "isPrimary"));
}
