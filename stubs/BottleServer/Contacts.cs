// Stand-in: the organization's contact catalog: contacts with their handles (phone numbers, SMS
// short codes, email addresses), and companies with their own handles.
using System.Globalization;
using System.Text.Json;

namespace BottleServer;

internal sealed class StoredEndpoint
{
    public required string ContactEndpointId { get; init; }
    public required string Kind { get; init; }
    public required string Value { get; init; }
    public required string Label { get; set; }
    public bool IsPrimary { get; set; }
}

internal sealed class StoredContact
{
    public required string ContactId { get; init; }
    public required string OrganizationId { get; init; }
    public ulong Revision { get; set; } = 1;
    public string DisplayName { get; set; } = "";
    public string? GivenName { get; set; }
    public string? FamilyName { get; set; }
    public string? BusinessName { get; set; }
    public string? ContactCompanyId { get; set; }
    public string? Department { get; set; }
    public string? Birthday { get; set; }
    public Dictionary<string, string?> PostalAddress { get; set; } = new();
    public string[] Tags { get; set; } = [];
    public string? Notes { get; set; }
    public string? Website { get; set; }
    public string? AvatarId { get; set; }
    public bool Archived { get; set; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }
    public List<StoredEndpoint> Endpoints { get; } = [];
    public string ETag => StandInState.Tag("ctc", ContactId, Revision);
}

internal sealed class StoredCompany
{
    public required string ContactCompanyId { get; init; }
    public required string OrganizationId { get; init; }
    public ulong Revision { get; set; } = 1;
    public string DisplayName { get; set; } = "";
    public string? Website { get; set; }
    public bool Archived { get; set; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }
    public List<StoredEndpoint> Endpoints { get; } = [];
    public string ETag => StandInState.Tag("cco", ContactCompanyId, Revision);
}

public sealed partial class StandInState
{
    internal Dictionary<string, StoredContact> Contacts { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, StoredCompany> Companies { get; } = new(StringComparer.Ordinal);
    internal ulong CatalogRevision { get; set; } = 1;
}

internal static class Contacts
{
    private static readonly string[] AddressFields = ["street1", "street2", "city", "region", "postalCode", "countryCode"];

    public static void Register(Dictionary<string, LockedHandler> handlers)
    {
        handlers["contact.list"] = List;
        handlers["contact.read"] = call => { var s = call.RequireSession(); var c = Find(call.State, s, call.Path["contactId"]); return new LockedReply(200, new { contact = Contact(c) }, s, c.ETag); };
        handlers["contact.create"] = Create;
        handlers["contact.update"] = Update;
        handlers["contact.endpoint.create"] = call => EndpointChange(call, "create");
        handlers["contact.endpoint.update"] = call => EndpointChange(call, "update");
        handlers["contact.endpoint.delete"] = call => EndpointChange(call, "delete");
        handlers["contact_company.list"] = ListCompanies;
        handlers["contact_company.read"] = call => { var s = call.RequireSession(); var c = FindCompany(call.State, s, call.Path["contactCompanyId"]); return new LockedReply(200, new { contactCompany = Company(c) }, s, c.ETag); };
        handlers["contact_company.create"] = CreateCompany;
        handlers["contact_company.update"] = UpdateCompany;
        handlers["contact_company.endpoint.list"] = call => CompanyEndpoints(call, null);
        handlers["contact_company.endpoint.create"] = call => CompanyEndpoints(call, "create");
        handlers["contact_company.endpoint.update"] = call => CompanyEndpoints(call, "update");
        handlers["contact_company.endpoint.delete"] = call => CompanyEndpoints(call, "delete");
    }

    public static StoredContact Find(StandInState state, NativeSession session, string id) =>
        state.Contacts.TryGetValue(id, out var contact) && contact.OrganizationId == session.ActiveOrganizationId
            ? contact : throw new LockedError(404, "resource_not_found", "No such contact.");

    private static StoredCompany FindCompany(StandInState state, NativeSession session, string id) =>
        state.Companies.TryGetValue(id, out var company) && company.OrganizationId == session.ActiveOrganizationId
            ? company : throw new LockedError(404, "resource_not_found", "No such company.");

    private static object Endpoint(StoredEndpoint x) => new { contactEndpointId = x.ContactEndpointId, kind = x.Kind, value = x.Value, label = x.Label, isPrimary = x.IsPrimary };

    private static object? Primary(StoredContact contact, string kind) =>
        contact.Endpoints.FirstOrDefault(x => x.Kind == kind && x.IsPrimary) is { } endpoint ? Endpoint(endpoint) : null;

    private static object Contact(StoredContact x) => new
    {
        contactId = x.ContactId, revision = x.Revision.ToString(CultureInfo.InvariantCulture), displayName = x.DisplayName,
        givenName = x.GivenName, familyName = x.FamilyName, businessName = x.BusinessName, avatarId = x.AvatarId,
        contactCompanyId = x.ContactCompanyId, department = x.Department, birthday = x.Birthday,
        postalAddress = AddressFields.ToDictionary(f => f, f => x.PostalAddress.GetValueOrDefault(f)),
        tags = x.Tags, notes = x.Notes, website = x.Website, endpoints = x.Endpoints.Select(Endpoint),
        archived = x.Archived, createdAt = x.CreatedAt, updatedAt = x.UpdatedAt,
    };

    private static object Company(StoredCompany x) => new
    {
        contactCompanyId = x.ContactCompanyId, revision = x.Revision.ToString(CultureInfo.InvariantCulture), displayName = x.DisplayName,
        website = x.Website, archived = x.Archived, createdAt = x.CreatedAt, updatedAt = x.UpdatedAt,
    };

    private static IEnumerable<T> Filter<T>(LockedCall call, IEnumerable<T> items, Func<T, bool> archived, Func<T, string> name)
    {
        var selector = call.Query.GetValueOrDefault("archived") ?? "exclude";
        items = selector switch
        {
            "exclude" => items.Where(x => !archived(x)),
            "only" => items.Where(archived),
            "include" => items,
            _ => throw new LockedError(400, "invalid_request", "archived is exclude, include or only."),
        };
        if (call.Query.TryGetValue("query", out var query))
            items = items.Where(x => name(x).Contains(query.Trim(), StringComparison.OrdinalIgnoreCase));
        return items.OrderBy(name, StringComparer.OrdinalIgnoreCase);
    }

    private static LockedReply List(LockedCall call)
    {
        var session = call.RequireSession();
        var all = Filter(call, call.State.Contacts.Values.Where(x => x.OrganizationId == session.ActiveOrganizationId), x => x.Archived, x => x.DisplayName).ToArray();
        var page = Pages.Cut(call, all, call.State.CatalogRevision);
        return new LockedReply(200, new
        {
            contacts = page.Items.Select(x => new
            {
                contactId = x.ContactId, displayName = x.DisplayName, contactCompanyId = x.ContactCompanyId, avatarId = x.AvatarId,
                archived = x.Archived, revision = x.Revision.ToString(CultureInfo.InvariantCulture), updatedAt = x.UpdatedAt,
                businessName = x.BusinessName, primaryEmailEndpoint = Primary(x, "email"), primaryPhoneEndpoint = Primary(x, "phone"),
                primarySmsShortCodeEndpoint = Primary(x, "sms_short_code"),
            }),
        }, session, Meta: page.MetaBlock);
    }

    private static void Apply(StandInState state, NativeSession session, StoredContact contact, JsonElement body)
    {
        var name = LockedCall.Optional(body, "display_name") ?? throw new LockedError(422, "validation_failed", "display_name is required.");
        var company = LockedCall.Optional(body, "contact_company_id");
        if (company is not null) FindCompany(state, session, company);
        contact.DisplayName = name;
        contact.GivenName = LockedCall.Optional(body, "given_name");
        contact.FamilyName = LockedCall.Optional(body, "family_name");
        contact.BusinessName = LockedCall.Optional(body, "business_name");
        contact.ContactCompanyId = company;
        contact.Department = LockedCall.Optional(body, "department");
        contact.Birthday = LockedCall.Optional(body, "birthday");
        contact.Notes = LockedCall.Optional(body, "notes");
        contact.Website = LockedCall.Optional(body, "website");
        contact.PostalAddress = body.TryGetProperty("postal_address", out var address) && address.ValueKind == JsonValueKind.Object
            ? AddressFields.ToDictionary(f => f, f => LockedCall.Optional(address, f)) : new();
        contact.Tags = body.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Array
            ? tags.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).ToArray() : [];
        contact.UpdatedAt = state.Now;
        state.CatalogRevision++;
    }

    private static LockedReply Create(LockedCall call)
    {
        var session = call.RequireSession();
        var contact = new StoredContact { ContactId = StandInState.NewId("ctc_"), OrganizationId = session.ActiveOrganizationId!, CreatedAt = call.State.Now };
        Apply(call.State, session, contact, call.Body ?? throw new LockedError(400, "invalid_request", "A body is required."));
        call.State.Contacts[contact.ContactId] = contact;
        return new LockedReply(201, new { contact = Contact(contact) }, session, contact.ETag);
    }

    private static LockedReply Update(LockedCall call)
    {
        var session = call.RequireSession();
        var contact = Find(call.State, session, call.Path["contactId"]);
        call.RequireIfMatch(contact.ETag);
        Apply(call.State, session, contact, call.Body ?? throw new LockedError(400, "invalid_request", "A body is required."));
        contact.Revision++;
        return new LockedReply(200, new { contact = Contact(contact) }, session, contact.ETag);
    }

    /// <summary>Adds, relabels or removes a handle in a handle list; answers the new handle's id on create.</summary>
    private static string? ChangeEndpoints(LockedCall call, List<StoredEndpoint> endpoints, string action)
    {
        if (action == "create")
        {
            var body = call.RequireBody("kind", "value", "label", "isPrimary");
            var endpoint = new StoredEndpoint
            {
                ContactEndpointId = StandInState.NewId("cep_"), Kind = LockedCall.Text(body, "kind"),
                Value = LockedCall.Text(body, "value"), Label = LockedCall.Text(body, "label"), IsPrimary = body.GetProperty("isPrimary").GetBoolean(),
            };
            if (endpoint.Kind is not ("phone" or "sms_short_code" or "email")) throw new LockedError(422, "validation_failed", "Unknown handle kind.");
            if (endpoints.Any(x => x.Kind == endpoint.Kind && x.Value == endpoint.Value)) throw new LockedError(409, "state_conflict", "The handle is already there.");
            if (endpoint.IsPrimary) endpoints.Where(x => x.Kind == endpoint.Kind).ToList().ForEach(x => x.IsPrimary = false);
            endpoints.Add(endpoint);
            return endpoint.ContactEndpointId;
        }
        var target = endpoints.FirstOrDefault(x => x.ContactEndpointId == call.Path["contactEndpointId"])
            ?? throw new LockedError(404, "resource_not_found", "No such handle.");
        if (action == "delete") { endpoints.Remove(target); return null; }
        var update = call.RequireBody("label", "isPrimary");
        target.Label = LockedCall.Text(update, "label");
        target.IsPrimary = update.GetProperty("isPrimary").GetBoolean();
        if (target.IsPrimary) endpoints.Where(x => x.Kind == target.Kind && x != target).ToList().ForEach(x => x.IsPrimary = false);
        return null;
    }

    private static LockedReply EndpointChange(LockedCall call, string action)
    {
        var session = call.RequireSession();
        var contact = Find(call.State, session, call.Path["contactId"]);
        call.RequireIfMatch(contact.ETag);
        var created = ChangeEndpoints(call, contact.Endpoints, action);
        // A new handle links the organization's conversations with that address to the contact.
        if (contact.Endpoints.FirstOrDefault(x => x.ContactEndpointId == created) is { } handle)
            foreach (var conversation in call.State.Conversations.Values.Where(x => x.OrganizationId == contact.OrganizationId
                && x.Counterpart == StandInState.NormalizeAddress(handle.Value) && x.ContactId != contact.ContactId))
            {
                conversation.ContactId = contact.ContactId;
                call.State.Touch(conversation);
            }
        contact.Revision++;
        contact.UpdatedAt = call.State.Now;
        call.State.CatalogRevision++;
        object data = created is null ? new { contact = Contact(contact) } : new { contact = Contact(contact), createdContactEndpointId = created };
        return new LockedReply(action == "create" ? 201 : 200, data, session, contact.ETag);
    }

    private static LockedReply ListCompanies(LockedCall call)
    {
        var session = call.RequireSession();
        var all = Filter(call, call.State.Companies.Values.Where(x => x.OrganizationId == session.ActiveOrganizationId), x => x.Archived, x => x.DisplayName).ToArray();
        var page = Pages.Cut(call, all, call.State.CatalogRevision);
        return new LockedReply(200, new { contactCompanies = page.Items.Select(Company) }, session, Meta: page.MetaBlock);
    }

    private static void ApplyCompany(LockedCall call, StoredCompany company)
    {
        var body = call.RequireBody("displayName", "website");
        company.DisplayName = LockedCall.Text(body, "displayName");
        company.Website = LockedCall.Optional(body, "website");
        company.UpdatedAt = call.State.Now;
        call.State.CatalogRevision++;
    }

    private static LockedReply CreateCompany(LockedCall call)
    {
        var session = call.RequireSession();
        var company = new StoredCompany { ContactCompanyId = StandInState.NewId("cco_"), OrganizationId = session.ActiveOrganizationId!, CreatedAt = call.State.Now };
        ApplyCompany(call, company);
        call.State.Companies[company.ContactCompanyId] = company;
        return new LockedReply(201, new { contactCompany = Company(company) }, session, company.ETag);
    }

    private static LockedReply UpdateCompany(LockedCall call)
    {
        var session = call.RequireSession();
        var company = FindCompany(call.State, session, call.Path["contactCompanyId"]);
        call.RequireIfMatch(company.ETag);
        ApplyCompany(call, company);
        company.Revision++;
        return new LockedReply(200, new { contactCompany = Company(company) }, session, company.ETag);
    }

    /// <summary>A company's handles, read or changed; the company's tag guards every change.</summary>
    private static LockedReply CompanyEndpoints(LockedCall call, string? action)
    {
        var session = call.RequireSession();
        var company = FindCompany(call.State, session, call.Path["contactCompanyId"]);
        string? created = null;
        if (action is not null)
        {
            call.RequireIfMatch(company.ETag);
            created = ChangeEndpoints(call, company.Endpoints, action);
            company.Revision++;
            company.UpdatedAt = call.State.Now;
            call.State.CatalogRevision++;
        }
        var data = new Dictionary<string, object?> { ["contactCompany"] = Company(company), ["endpoints"] = company.Endpoints.Select(Endpoint) };
        if (created is not null) data["createdContactEndpointId"] = created;
        return new LockedReply(action == "create" ? 201 : 200, data, session, company.ETag);
    }
}
