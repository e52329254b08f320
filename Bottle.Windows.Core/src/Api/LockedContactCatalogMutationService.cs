/*
 * Validates contact, company and endpoint writes locally, sends each one through the injected
 * executor as a named operation, then decodes and checks the JSON reply before returning it. Every
 * request is preceded by a permission check: reads need contacts_read, and writes need both
 * contacts_read and contacts_write. Each reply first passes Open, which demands a JSON response
 * with the expected schema and an envelope whose keys match exactly. DTO decoders then reject any
 * missing or extra property. Mutation helpers compare the decoded state with what was requested
 * and throw ContractViolationException on any difference. Calls that carry an idempotency key turn
 * transport failures into LockedOutcomeUnknownException, with a retry binding that records the
 * operation, key and ETag.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.Api;

/// <summary>Typed live mutations for contacts, companies and their endpoints.</summary>
public sealed class LockedContactCatalogMutationService(LockedOperationExecutor executor)
{
    /// <summary>
    /// Web defaults give camelCase member names. DefaultIgnoreCondition.Never writes null members
    /// as explicit JSON nulls instead of leaving them out, so a company write with no website is
    /// sent as "website": null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Sends no headers or body, only the company path. The company id goes to the decoder so that
    /// a reply for another company is rejected.
    /// </summary>
    public async Task<LockedCompanyEndpoints> ReadCompanyEndpointsAsync(
        LockedOrganizationContext context,
        string companyId,
        CancellationToken token
    )
    {
        RequireContactRead(context);
        LockedApiShape.RequireId(companyId);
        // The response is disposed when this method returns, so decoding must finish inside the
        // using scope.
        using var response = await executor.ExecuteAsync(
            "contact_company.endpoint.list",
            new LockedOperationRequest(CompanyPath(companyId), null, null, null),
            context,
            token
        );
        return DecodeCompanyEndpoints(
            response,
            "contact_company_endpoints_read.v1",
            companyId
        );
    }

    /// <summary>
    /// The body and the key are checked before anything is sent. The request itself is passed as
    /// the created argument so the helper can check that the returned endpoint matches it field for
    /// field. Passing the key also turns on the outcome-unknown wrapping in the helper.
    /// </summary>
    public Task<LockedCompanyEndpoints> CreateCompanyEndpointAsync(
        LockedOrganizationContext context,
        string companyId,
        LockedContactEndpointCreate write,
        string companyETag,
        string key,
        CancellationToken token
    )
    {
        ValidateEndpointCreate(write);
        RequireIdempotencyKey(key);
        return CompanyEndpointMutationAsync(
            context,
            companyId,
            "create",
            null,
            companyETag,
            key,
            JsonSerializer.SerializeToUtf8Bytes(write, Json),
            write,
            null,
            token
        );
    }

    /// <summary>
    /// Only the label is checked locally. The helper later requires the returned endpoint to carry
    /// the requested label and primary flag. No idempotency key is passed, so transport failures
    /// from an update propagate unwrapped.
    /// </summary>
    public Task<LockedCompanyEndpoints> UpdateCompanyEndpointAsync(
        LockedOrganizationContext context,
        string companyId,
        string endpointId,
        LockedContactEndpointUpdate write,
        string companyETag,
        CancellationToken token
    )
    {
        RequireLabel(write.Label);
        return CompanyEndpointMutationAsync(
            context,
            companyId,
            "update",
            endpointId,
            companyETag,
            null,
            JsonSerializer.SerializeToUtf8Bytes(write, Json),
            null,
            write,
            token
        );
    }

    /// <summary>
    /// No body and no key are sent. The helper treats the delete as confirmed only when the
    /// endpoint id no longer appears in the returned collection.
    /// </summary>
    public Task<LockedCompanyEndpoints> DeleteCompanyEndpointAsync(
        LockedOrganizationContext context,
        string companyId,
        string endpointId,
        string companyETag,
        CancellationToken token
    )
    {
        return CompanyEndpointMutationAsync(
            context,
            companyId,
            "delete",
            endpointId,
            companyETag,
            null,
            null,
            null,
            null,
            token
        );
    }

    /// <summary>
    /// Shared by the company endpoint create, update and delete calls. The action string decides
    /// which result checks run. The checks look at the post-mutation collection the server returns,
    /// not at a status code.
    /// </summary>
    private async Task<LockedCompanyEndpoints> CompanyEndpointMutationAsync(
        LockedOrganizationContext context,
        string companyId,
        string action,
        string? endpointId,
        string etag,
        string? key,
        byte[]? body,
        LockedContactEndpointCreate? created,
        LockedContactEndpointUpdate? updated,
        CancellationToken token
    )
    {
        RequireContactWrite(context);
        LockedApiShape.RequireId(companyId);
        var path = new Dictionary<string, string>
        {
            ["contactCompanyId"] = companyId,
        };
        // Only the create call passes a null endpoint id. Update and delete add a second path
        // value naming the endpoint.
        if (endpointId is not null)
        {
            LockedApiShape.RequireId(endpointId);
            path["contactEndpointId"] = endpointId;
        }
        string operation = "contact_company.endpoint." + action;
        // The schema is built from the action plus a trailing d: "create" gives
        // contact_company_endpoints_created.v1, "update" gives ..._updated.v1 and "delete" gives
        // ..._deleted.v1. A new action must follow the same spelling, or Open rejects every reply.
        string schema = "contact_company_endpoints_" + action + "d.v1";
        try
        {
            // Headers always requires a strong If-Match ETag. It adds Idempotency-Key only when a
            // key was supplied, which happens only on create.
            using var response = await executor.ExecuteAsync(
                operation,
                new LockedOperationRequest(path, null, Headers(etag, key), body),
                context,
                token
            );
            var result = DecodeCompanyEndpoints(response, schema, companyId);
            // The endpoint whose id equals the returned createdContactEndpointId must match the
            // request exactly, using ordinal string equality. For example, a value returned with
            // different formatting fails here even though the id matched.
            if (
                created is not null
                && !result.Endpoints.Any(x =>
                    x.ContactEndpointId == result.CreatedContactEndpointId
                    && x.Kind == created.Kind
                    && x.Value == created.Value
                    && x.Label == created.Label
                    && x.IsPrimary == created.IsPrimary
                )
            )
            {
                throw new ContractViolationException(
                    "Company handle creation result differs from the requested handle."
                );
            }
            // Kind and value are not part of an update, so only the label and the primary flag are
            // compared for the endpoint that was named.
            if (
                updated is not null
                && !result.Endpoints.Any(
                    x =>
                        x.ContactEndpointId == endpointId
                        && x.Label == updated.Label
                        && x.IsPrimary == updated.IsPrimary
                )
            )
            {
                throw new ContractViolationException(
                    "Company handle update result differs from the requested change."
                );
            }
            // A delete is accepted only if the endpoint id is absent from the collection the
            // server returned.
            if (action == "delete" && result.Endpoints.Any(x => x.ContactEndpointId == endpointId))
            {
                throw new ContractViolationException("Unlinked Company handle remained assigned.");
            }
            return result;
        }
        catch (Exception exception)
            when (key is not null && OutcomeUnknown(exception, token))
        {
            // Reached only when a key was supplied and OutcomeUnknown classifies the failure as
            // transport-level. Any other exception, including the contract checks above,
            // propagates unchanged. The binding keeps the operation, company, key and the ETag
            // that was sent, so a retry can replay the same request.
            throw new LockedOutcomeUnknownException(
                new LockedRetryBinding(operation, companyId, key, etag),
                exception
            );
        }
    }

    /// <summary>
    /// Used for both reads and mutations of a company's endpoints. The created schema must also
    /// include createdContactEndpointId among the data keys. Every other schema must not include
    /// it, because Open compares the key set exactly.
    /// </summary>
    private static LockedCompanyEndpoints DecodeCompanyEndpoints(
        LockedOperationResponse response,
        string schema,
        string companyId
    )
    {
        using var document = Open(
            response,
            schema,
            schema == "contact_company_endpoints_created.v1"
                ? ["contactCompany", "endpoints", "createdContactEndpointId"]
                : ["contactCompany", "endpoints"],
            false
        );
        var data = document.RootElement.GetProperty("data");
        var company = DecodeCompany(data.GetProperty("contactCompany"));
        // The owning company in the reply must be the one that was addressed, compared with
        // ordinal string equality.
        if (company.ContactCompanyId != companyId)
        {
            throw new ContractViolationException("Company handles crossed owner scope.");
        }
        var endpoints = data.GetProperty("endpoints")
            .EnumerateArray()
            .Select(DecodeEndpoint)
            .ToArray();
        // Several rules apply to the collection. It may hold at most 64 endpoints. Ids must be
        // unique under ordinal comparison. Each (kind, value) pair may appear only once. Each kind
        // may have at most one primary endpoint. For example, two phone endpoints both flagged
        // primary are rejected, while one primary phone plus one primary email is accepted.
        if (
            endpoints.Length > 64
            || endpoints.Select(x => x.ContactEndpointId).Distinct(StringComparer.Ordinal).Count()
                != endpoints.Length
            || endpoints.Select(x => (x.Kind, x.Value)).Distinct().Count() != endpoints.Length
            || endpoints.Where(x => x.IsPrimary).GroupBy(x => x.Kind).Any(x => x.Count() > 1)
        )
        {
            throw new ContractViolationException("Company handle collection is invalid.");
        }
        // Because Open has already fixed the data key set, this property exists only under the
        // created schema, so created is null for read, update and delete replies.
        var created = data.TryGetProperty("createdContactEndpointId", out _)
            ? LockedApiShape.Id(data, "createdContactEndpointId")
            : null;
        // A created id that is not among the returned endpoints means the reply is inconsistent,
        // so it is rejected even before the caller compares fields.
        if (created is not null && endpoints.All(x => x.ContactEndpointId != created))
        {
            throw new ContractViolationException("Created Company handle is missing from its owner.");
        }
        return new LockedCompanyEndpoints(
            company,
            endpoints,
            LockedEmailReadAdapter.StrongETag(response),
            created
        );
    }

    /// <summary>
    /// Handles the archive and avatar operations on a contact. A null archived or avatarPresent
    /// argument skips that check. A non-null one states what the returned contact must show
    /// afterwards.
    /// </summary>
    private async Task<LockedContactRead> ContactStateMutationAsync(
        string operation,
        string schema,
        LockedOrganizationContext context,
        string contactId,
        string etag,
        object? body,
        bool? archived,
        bool? avatarPresent,
        CancellationToken token
    )
    {
        RequireContactWrite(context);
        using var response = await executor.ExecuteAsync(
            operation,
            new LockedOperationRequest(
                ContactPath(contactId),
                null,
                Headers(etag),
                body is null ? null : JsonSerializer.SerializeToUtf8Bytes(body, Json)
            ),
            context,
            token
        );
        // Contact state replies never carry a created endpoint id, so the out value is discarded.
        var result = DecodeContact(response, schema, contactId, out _);
        // The avatar check is inverted on purpose. If avatarPresent is true but the returned
        // AvatarId is null, then (AvatarId is null) == true and the call throws. If avatarPresent
        // is false and an AvatarId remains, then false == false and it throws as well.
        if (
            (archived is not null && result.Contact.Archived != archived.Value)
            || (avatarPresent is not null && (result.Contact.AvatarId is null) == avatarPresent.Value)
        )
        {
            throw new ContractViolationException(
                "Contact mutation result does not reflect the requested state."
            );
        }
        return result;
    }

    /// <summary>
    /// ContactMutationAsync performs no permission check of its own, so this method checks the
    /// write permission itself before validating the endpoint and the key.
    /// </summary>
    public Task<LockedContactRead> CreateEndpointAsync(
        LockedOrganizationContext context,
        string contactId,
        LockedContactEndpointCreate write,
        string contactETag,
        string idempotencyKey,
        CancellationToken cancellationToken
    )
    {
        RequireContactWrite(context);
        ValidateEndpointCreate(write);
        RequireIdempotencyKey(idempotencyKey);
        // Passing created makes the helper demand an exact field match for the new endpoint.
        // Passing idempotencyKey enables the outcome-unknown wrapping on transport failure.
        return ContactMutationAsync(
            "contact.endpoint.create",
            "contact_endpoint_created.v1",
            context,
            ContactPath(contactId),
            Headers(contactETag, idempotencyKey),
            JsonSerializer.SerializeToUtf8Bytes(write, Json),
            contactId,
            created: write,
            idempotencyKey: idempotencyKey,
            token: cancellationToken
        );
    }

    /// <summary>
    /// The endpoint tuple carries the update, so the helper requires that exact endpoint to come
    /// back with the new label and primary flag.
    /// </summary>
    public Task<LockedContactRead> UpdateEndpointAsync(
        LockedOrganizationContext context,
        string contactId,
        string contactEndpointId,
        LockedContactEndpointUpdate write,
        string contactETag,
        CancellationToken cancellationToken
    )
    {
        RequireContactWrite(context);
        RequireLabel(write.Label);
        return ContactMutationAsync(
            "contact.endpoint.update",
            "contact_endpoint_updated.v1",
            context,
            EndpointPath(contactId, contactEndpointId),
            Headers(contactETag),
            JsonSerializer.SerializeToUtf8Bytes(write, Json),
            contactId,
            endpoint: (contactEndpointId, write),
            token: cancellationToken
        );
    }

    /// <summary>
    /// A tuple with a null update tells the helper that the endpoint must be absent from the
    /// returned contact.
    /// </summary>
    public Task<LockedContactRead> DeleteEndpointAsync(
        LockedOrganizationContext context,
        string contactId,
        string contactEndpointId,
        string contactETag,
        CancellationToken cancellationToken
    )
    {
        RequireContactWrite(context);
        return ContactMutationAsync(
            "contact.endpoint.delete",
            "contact_endpoint_deleted.v1",
            context,
            EndpointPath(contactId, contactEndpointId),
            Headers(contactETag),
            null,
            contactId,
            endpoint: (contactEndpointId, null),
            token: cancellationToken
        );
    }

    /// <summary>
    /// The anonymous body serializes as {"archived":true} or {"archived":false}, and the same value
    /// becomes the expected archived state of the reply.
    /// </summary>
    public Task<LockedContactRead> SetContactArchivedAsync(
        LockedOrganizationContext context,
        string contactId,
        bool archived,
        string contactETag,
        CancellationToken cancellationToken
    )
    {
        return ContactStateMutationAsync(
            "contact.archive_state.put",
            "contact_archive_state_updated.v1",
            context,
            contactId,
            contactETag,
            new { archived },
            archived,
            null,
            cancellationToken
        );
    }

    /// <summary>
    /// The attachment id is checked with the same identifier rules as path ids. The reply must show
    /// some avatar id afterwards, but it is not compared with the attachment id that was sent.
    /// </summary>
    public Task<LockedContactRead> PutContactAvatarAsync(
        LockedOrganizationContext context,
        string contactId,
        string attachmentId,
        string contactETag,
        CancellationToken cancellationToken
    )
    {
        RequireId(attachmentId, "attachment");
        return ContactStateMutationAsync(
            "contact.avatar.put",
            "contact_avatar_updated.v1",
            context,
            contactId,
            contactETag,
            new { attachmentId },
            null,
            true,
            cancellationToken
        );
    }

    /// <summary>
    /// Sends no body and expects the returned contact to have a null avatar id.
    /// </summary>
    public Task<LockedContactRead> DeleteContactAvatarAsync(
        LockedOrganizationContext context,
        string contactId,
        string contactETag,
        CancellationToken cancellationToken
    )
    {
        return ContactStateMutationAsync(
            "contact.avatar.delete",
            "contact_avatar_removed.v1",
            context,
            contactId,
            contactETag,
            null,
            null,
            false,
            cancellationToken
        );
    }

    /// <summary>
    /// A null limit is sent as no limit. A non-null limit must be in the range 1 to 100. For
    /// example, a limit of 0 or 101 throws before any request is made.
    /// </summary>
    public async Task<LockedContactCompanyPage> ListCompaniesAsync(
        LockedOrganizationContext context,
        string? query,
        string? archived,
        string? cursor,
        int? limit,
        CancellationToken cancellationToken
    )
    {
        RequireContactRead(context);
        if (limit is < 1 or > 100)
        {
            throw new ContractViolationException("Company page limit is invalid.");
        }
        // Only the three listed selector strings pass; any other non-null value throws before a
        // request is made.
        if (archived is not null && archived is not ("exclude" or "include" or "only"))
        {
            throw new ContractViolationException("Company archive selector is invalid.");
        }
        using var response = await executor.ExecuteAsync(
            "contact_company.list",
            new LockedOperationRequest(
                null,
                LockedEmailReadAdapter.Query(
                    ("query", query),
                    ("archived", archived),
                    ("cursor", cursor),
                    ("limit", limit?.ToString(CultureInfo.InvariantCulture))
                ),
                null,
                null
            ),
            context,
            cancellationToken
        );
        // Passing true for the page flag makes Open require a page member in meta, alongside the
        // four standard keys.
        using var document = Open(
            response,
            "contact_company_page.v1",
            "contactCompanies",
            true
        );
        var values = document
            .RootElement.GetProperty("data")
            .GetProperty("contactCompanies")
            .EnumerateArray()
            .Select(DecodeCompany)
            .ToArray();
        // The page may not return more items than were asked for, falling back to 100 when no
        // limit was given. For example, a limit of 20 with 21 companies returned throws. Duplicate
        // company ids also make the page invalid.
        if (
            values.Length > (limit ?? 100)
            || values.Select(x => x.ContactCompanyId).Distinct(StringComparer.Ordinal).Count()
                != values.Length
        )
        {
            throw new ContractViolationException("Company page identity is invalid.");
        }
        return new LockedContactCompanyPage(
            values,
            LockedEmailReadAdapter.Page(
                document.RootElement.GetProperty("meta"),
                false
            )
        );
    }

    /// <summary>
    /// Company reads require only read permission, and the reply must describe the requested id.
    /// </summary>
    public async Task<LockedContactCompanyResource> ReadCompanyAsync(
        LockedOrganizationContext context,
        string contactCompanyId,
        CancellationToken cancellationToken
    )
    {
        RequireContactRead(context);
        RequireId(contactCompanyId, "company");
        using var response = await executor.ExecuteAsync(
            "contact_company.read",
            new LockedOperationRequest(CompanyPath(contactCompanyId), null, null, null),
            context,
            cancellationToken
        );
        return DecodeCompanyResource(
            response,
            "contact_company.v1",
            contactCompanyId
        );
    }

    /// <summary>
    /// Creation has no resource yet, so the only header is the idempotency key and no If-Match ETag
    /// is sent. The decoder gets a null expected id because the server assigns the id.
    /// </summary>
    public async Task<LockedContactCompanyResource> CreateCompanyAsync(
        LockedOrganizationContext context,
        LockedContactCompanyWrite write,
        string idempotencyKey,
        CancellationToken cancellationToken
    )
    {
        RequireContactWrite(context);
        ValidateCompanyWrite(write);
        RequireIdempotencyKey(idempotencyKey);
        try
        {
            using var response = await executor.ExecuteAsync(
                "contact_company.create",
                new LockedOperationRequest(
                    null,
                    null,
                    new Dictionary<string, string>
                    {
                        ["Idempotency-Key"] = idempotencyKey,
                    },
                    JsonSerializer.SerializeToUtf8Bytes(write, Json)
                ),
                context,
                cancellationToken
            );
            var result = DecodeCompanyResource(
                response,
                "contact_company_created.v1",
                null
            );
            // The name and website that come back must equal what was written.
            ValidateCompanyResult(result.Company, write);
            return result;
        }
        catch (Exception exception) when (OutcomeUnknown(exception, cancellationToken))
        {
            // The retry binding uses "new" as its resource id and a null ETag, since no existing
            // resource or version was targeted.
            throw new LockedOutcomeUnknownException(
                new LockedRetryBinding(
                    "contact_company.create",
                    "new",
                    idempotencyKey,
                    null
                ),
                exception
            );
        }
    }

    /// <summary>
    /// The write is validated before CompanyMutationAsync checks permissions. CompanyMutationAsync
    /// has no catch, so transport failures on update propagate unwrapped.
    /// </summary>
    public Task<LockedContactCompanyResource> UpdateCompanyAsync(
        LockedOrganizationContext context,
        string contactCompanyId,
        LockedContactCompanyWrite write,
        string companyETag,
        CancellationToken cancellationToken
    )
    {
        ValidateCompanyWrite(write);
        return CompanyMutationAsync(
            "contact_company.update",
            "contact_company_updated.v1",
            context,
            contactCompanyId,
            write,
            companyETag,
            cancellationToken
        );
    }

    /// <summary>
    /// The body here is an anonymous object, not a LockedContactCompanyWrite, so the helper skips
    /// the representation check and compares only the archived flag.
    /// </summary>
    public Task<LockedContactCompanyResource> SetCompanyArchivedAsync(
        LockedOrganizationContext context,
        string contactCompanyId,
        bool archived,
        string companyETag,
        CancellationToken cancellationToken
    )
    {
        return CompanyMutationAsync(
            "contact_company.archive_state.put",
            "contact_company_archive_state_updated.v1",
            context,
            contactCompanyId,
            new { archived },
            companyETag,
            cancellationToken,
            archived
        );
    }

    /// <summary>
    /// Used by the contact endpoint create, update and delete calls. It performs no permission
    /// check itself. Its If-Match lookup in the catch relies on callers building headers through
    /// Headers, which always sets that key.
    /// </summary>
    private async Task<LockedContactRead> ContactMutationAsync(
        string operation,
        string schema,
        LockedOrganizationContext context,
        IReadOnlyDictionary<string, string> path,
        IReadOnlyDictionary<string, string> headers,
        byte[]? body,
        string contactId,
        LockedContactEndpointCreate? created = null,
        (string Id, LockedContactEndpointUpdate? Update)? endpoint = null,
        string? idempotencyKey = null,
        CancellationToken token = default
    )
    {
        try
        {
            using var response = await executor.ExecuteAsync(
                operation,
                new LockedOperationRequest(path, null, headers, body),
                context,
                token
            );
            // createdId is filled only under the created schema. A create whose reply lacks it
            // fails the check below.
            var result = DecodeContact(response, schema, contactId, out string? createdId);
            if (
                created is not null
                && (
                    createdId is null
                    || !result.Contact.Endpoints.Any(x =>
                        x.ContactEndpointId == createdId
                        && x.Kind == created.Kind
                        && x.Value == created.Value
                        && x.Label == created.Label
                        && x.IsPrimary == created.IsPrimary
                    )
                )
            )
            {
                throw new ContractViolationException(
                    "Created contact endpoint was not returned exactly."
                );
            }
            if (endpoint is { } expected)
            {
                // DecodeContact has already rejected duplicate endpoint ids, so SingleOrDefault
                // finds at most one match and cannot throw on duplicates.
                var actual = result.Contact.Endpoints.SingleOrDefault(x =>
                    x.ContactEndpointId == expected.Id
                );
                // For a delete (null update), any surviving endpoint fails. For an update, a
                // missing endpoint or a label or primary flag that differs from the request fails.
                if (
                    expected.Update is null
                        ? actual is not null
                        : actual is null
                            || actual.Label != expected.Update.Label
                            || actual.IsPrimary != expected.Update.IsPrimary
                )
                {
                    throw new ContractViolationException(
                        "Contact endpoint mutation result is invalid."
                    );
                }
            }
            return result;
        }
        catch (Exception exception) when (idempotencyKey is not null && OutcomeUnknown(exception, token))
        {
            throw new LockedOutcomeUnknownException(
                new LockedRetryBinding(
                    operation,
                    contactId,
                    idempotencyKey,
                    headers["If-Match"]
                ),
                exception
            );
        }
    }

    /// <summary>
    /// Shared by the company update and archive calls. The runtime type of write decides the
    /// checks. A LockedContactCompanyWrite gets a name and website comparison. Any archived value
    /// given gets an archive-flag comparison.
    /// </summary>
    private async Task<LockedContactCompanyResource> CompanyMutationAsync(
        string operation,
        string schema,
        LockedOrganizationContext context,
        string id,
        object write,
        string etag,
        CancellationToken token,
        bool? archived = null
    )
    {
        RequireContactWrite(context);
        RequireId(id, "company");
        using var response = await executor.ExecuteAsync(
            operation,
            new LockedOperationRequest(
                CompanyPath(id),
                null,
                Headers(etag),
                JsonSerializer.SerializeToUtf8Bytes(write, Json)
            ),
            context,
            token
        );
        var value = DecodeCompanyResource(response, schema, id);
        if (write is LockedContactCompanyWrite requested)
        {
            ValidateCompanyResult(value.Company, requested);
        }
        if (
            archived is not null && value.Company.Archived != archived.Value
        )
        {
            throw new ContractViolationException("Company archive result is invalid.");
        }
        return value;
    }

    /// <summary>
    /// Creation replies add createdContactEndpointId to the contact key. Every other schema must
    /// contain only the contact key, so createdEndpointId comes back null for them.
    /// </summary>
    private static LockedContactRead DecodeContact(
        LockedOperationResponse response,
        string schema,
        string expectedId,
        out string? createdEndpointId
    )
    {
        using var document = Open(
            response,
            schema,
            schema == "contact_endpoint_created.v1"
                ? ["contact", "createdContactEndpointId"]
                : ["contact"],
            false
        );
        var data = document.RootElement.GetProperty("data");
        // Text requires a non-empty JSON string, so a null or empty created id throws instead of
        // being treated as absent.
        createdEndpointId = data.TryGetProperty("createdContactEndpointId", out var create)
            ? Text(create)
            : null;
        var decoded = DecodeContact(data.GetProperty("contact"));
        // The returned contact must be the one addressed in the path, compared with ordinal string
        // equality.
        if (decoded.ContactId != expectedId)
        {
            throw new ContractViolationException(
                "Contact mutation crossed resource scope."
            );
        }
        return new LockedContactRead(decoded, LockedEmailReadAdapter.StrongETag(response));
    }

    /// <summary>
    /// The expected id is null only for company creation, where any returned id is accepted.
    /// </summary>
    private static LockedContactCompanyResource DecodeCompanyResource(
        LockedOperationResponse response,
        string schema,
        string? expectedId
    )
    {
        using var document = Open(response, schema, "contactCompany", false);
        var value = DecodeCompany(
            document.RootElement.GetProperty("data").GetProperty("contactCompany")
        );
        if (expectedId is not null && value.ContactCompanyId != expectedId)
        {
            throw new ContractViolationException(
                "Company response crossed resource scope."
            );
        }
        return new LockedContactCompanyResource(
            value,
            LockedEmailReadAdapter.StrongETag(response)
        );
    }

    /// <summary>
    /// The company object must have exactly these seven keys. A website may be JSON null. The
    /// revision must be a decimal string above zero, and both timestamps must parse as date-time
    /// offsets.
    /// </summary>
    internal static LockedContactCompany DecodeCompany(JsonElement value)
    {
        Exact(value, "contactCompanyId", "revision", "displayName", "website", "archived", "createdAt", "updatedAt");
        string id = LockedApiShape.Id(value, "contactCompanyId");
        string name = LockedApiShape.Name(value, "displayName");
        return new LockedContactCompany(
            id,
            Revision(value, "revision"),
            name,
            OptionalText(value, "website"),
            value.GetProperty("archived").GetBoolean(),
            value.GetProperty("createdAt").GetDateTimeOffset(),
            value.GetProperty("updatedAt").GetDateTimeOffset()
        );
    }

    /// <summary>
    /// The contact object must have exactly these eighteen keys. The endpoints decoded here serve
    /// only the count limit of 64 and the id-uniqueness check. The returned contact itself is built
    /// by LockedContactAdapter.DecodeContact from the same element.
    /// </summary>
    private static LockedContact DecodeContact(JsonElement value)
    {
        Exact(value, "contactId", "revision", "displayName", "givenName", "familyName", "businessName", "avatarId", "contactCompanyId", "department", "birthday", "postalAddress", "tags", "notes", "website", "endpoints", "archived", "createdAt", "updatedAt");
        var endpoints = value
            .GetProperty("endpoints")
            .EnumerateArray()
            .Select(DecodeEndpoint)
            .ToArray();
        if (endpoints.Length > 64
            || endpoints.Select(x => x.ContactEndpointId).Distinct(StringComparer.Ordinal).Count() != endpoints.Length)
        {
            throw new ContractViolationException(
                "Contact endpoint collection is invalid."
            );
        }
        return LockedContactAdapter.DecodeContact(value);
    }

    /// <summary>
    /// Each returned endpoint must pass the same kind, value and label rules as a write. A single
    /// endpoint outside those rules makes the whole reply fail to decode.
    /// </summary>
    private static LockedContactEndpoint DecodeEndpoint(JsonElement value)
    {
        Exact(value, "contactEndpointId", "kind", "value", "label", "isPrimary");
        var endpoint = new LockedContactEndpoint(
            LockedApiShape.Id(value, "contactEndpointId"),
            RequiredText(value, "kind"),
            RequiredText(value, "value"),
            RequiredText(value, "label"),
            value.GetProperty("isPrimary").GetBoolean()
        );
        ValidateEndpointCreate(
            new LockedContactEndpointCreate(
                endpoint.Kind,
                endpoint.Value,
                endpoint.Label,
                endpoint.IsPrimary
            )
        );
        return endpoint;
    }

    private static JsonDocument Open(
        LockedOperationResponse response,
        string schema,
        string dataProperty,
        bool page
    )
    {
        return Open(response, schema, [dataProperty], page);
    }

    /// <summary>
    /// The response must be JSON, carry exactly the schema the caller expects, and have bytes,
    /// before any parsing happens.
    /// </summary>
    private static JsonDocument Open(
        LockedOperationResponse response,
        string schema,
        string[] dataProperties,
        bool page
    )
    {
        if (
            response.Kind != LockedResponseKind.Json
            || response.Schema != schema
            || response.Bytes is null
        )
        {
            throw new ContractViolationException(
                "Locked contact-catalog response is invalid."
            );
        }
        // A parse failure throws before the try, when no document exists yet, so there is nothing
        // to dispose in that case.
        var document = JsonDocument.Parse(response.Bytes);
        // On success the caller owns the returned document and disposes it with using. On any
        // failure inside, the document is disposed here before the exception is rethrown.
        try
        {
            var root = document.RootElement;
            // The envelope must have exactly success, data and meta, and success must be true even
            // when the response kind and schema already matched.
            Exact(root, "success", "data", "meta");
            if (!root.GetProperty("success").GetBoolean())
            {
                throw new ContractViolationException("Success envelope is false.");
            }
            Exact(root.GetProperty("data"), dataProperties);
            // Meta must have exactly these keys. The page flag only adds page for list replies.
            Exact(
                root.GetProperty("meta"),
                page
                    ? ["requestId", "schema", "organizationId", "authorizationRevision", "page"]
                    : ["requestId", "schema", "organizationId", "authorizationRevision"]
            );
            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    private static void RequireContactRead(LockedOrganizationContext context)
    {
        LockedEmailReadAdapter.RequirePermission(context, "contacts_read");
    }

    /// <summary>
    /// A write requires both permissions, so a context holding only contacts_write is still
    /// refused.
    /// </summary>
    private static void RequireContactWrite(LockedOrganizationContext context)
    {
        RequireContactRead(context);
        LockedEmailReadAdapter.RequirePermission(context, "contacts_write");
    }

    /// <summary>
    /// The id is validated while the dictionary is built, so an invalid id throws before any
    /// request is created.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ContactPath(string id)
    {
        return new Dictionary<string, string>
        {
            ["contactId"] = RequireId(id, "contact"),
        };
    }

    private static IReadOnlyDictionary<string, string> EndpointPath(
        string contactId,
        string endpointId
    )
    {
        return new Dictionary<string, string>
        {
            ["contactId"] = RequireId(contactId, "contact"),
            ["contactEndpointId"] = RequireId(endpointId, "endpoint"),
        };
    }

    private static IReadOnlyDictionary<string, string> CompanyPath(string id)
    {
        return new Dictionary<string, string>
        {
            ["contactCompanyId"] = RequireId(id, "company"),
        };
    }

    /// <summary>
    /// The ETag must be strong. The Idempotency-Key header is added only when a key is passed,
    /// which the callers do only for creates.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Headers(
        string etag,
        string? key = null
    )
    {
        var result = new Dictionary<string, string>
        {
            ["If-Match"] = RequireStrongETag(etag),
        };
        if (key is not null)
        {
            result["Idempotency-Key"] = key;
        }
        return result;
    }

    /// <summary>
    /// The display name must be non-blank, have no surrounding whitespace and be at most 160
    /// characters. For example, " Acme" fails the Trim comparison. A null website passes, because
    /// the lifted comparison null &gt; 2048 is false.
    /// </summary>
    private static void ValidateCompanyWrite(LockedContactCompanyWrite write)
    {
        if (
            string.IsNullOrWhiteSpace(write.DisplayName)
            || write.DisplayName != write.DisplayName.Trim()
            || write.DisplayName.Length > 160
            || write.Website?.Length > 2048
        )
        {
            throw new ContractViolationException("Company write is invalid.");
        }
    }

    /// <summary>
    /// Uses exact ordinal comparison, so a website sent as null must also come back null, and a
    /// name the server normalized in any way is rejected.
    /// </summary>
    private static void ValidateCompanyResult(
        LockedContactCompany company,
        LockedContactCompanyWrite write
    )
    {
        if (
            company.DisplayName != write.DisplayName
            || company.Website != write.Website
        )
        {
            throw new ContractViolationException(
                "Company mutation result differs from the requested representation."
            );
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the endpoint is valid only if it matches one of three
    /// kinds. Any other kind string is invalid.
    /// </summary>
    public static void ValidateEndpointCreate(LockedContactEndpointCreate write)
    {
        RequireLabel(write.Label);
        // A phone is '+' followed by 8 to 15 ASCII digits, the first of which is not 0. For
        // example, "+14155550123" (12 characters) passes and "+0123456789" fails. A short code is
        // 5 or 6 ASCII digits. An email needs an '@', at most 254 characters and 254 UTF-8 bytes,
        // no control characters and no surrounding whitespace.
        bool valid =
            (
                write.Kind == "phone"
                && write.Value.StartsWith('+')
                && write.Value.Length is >= 9 and <= 16
                && write.Value[1] != '0'
                && write.Value[1..].All(char.IsAsciiDigit)
            )
            || write.Kind == "sms_short_code"
                && write.Value.Length is 5 or 6
                && write.Value.All(char.IsAsciiDigit)
            || write.Kind == "email"
                && write.Value.Contains('@')
                && write.Value.Length <= 254
                && Encoding.UTF8.GetByteCount(write.Value) <= 254
                && !write.Value.Any(char.IsControl)
                && write.Value == write.Value.Trim();
        if (!valid)
        {
            throw new ContractViolationException("Contact endpoint is invalid.");
        }
    }

    /// <summary>
    /// Labels must be non-blank, already trimmed, at most 48 characters and free of control
    /// characters. A null label fails the IsNullOrWhiteSpace test.
    /// </summary>
    private static void RequireLabel(string value)
    {
        if (
            string.IsNullOrWhiteSpace(value)
            || value != value.Trim()
            || value.Length > 48
            || value.Any(char.IsControl)
        )
        {
            throw new ContractViolationException("Contact endpoint label is invalid.");
        }
    }

    /// <summary>
    /// Returns the value so it can be used inline in the path dictionaries. Any '/' and any ".."
    /// anywhere are rejected: "../x" fails, and so does "a..b". Lengths from 1 to 512 are allowed.
    /// </summary>
    private static string RequireId(string value, string label)
    {
        if (
            string.IsNullOrWhiteSpace(value)
            || value.Length > 512
            || value.Contains('/')
            || value.Contains("..", StringComparison.Ordinal)
        )
        {
            throw new ContractViolationException(
                $"Locked {label} identifier is invalid."
            );
        }
        return value;
    }

    /// <summary>
    /// The value must be a quoted string of 3 to 512 characters with no CR or LF. For example,
    /// "\"7\"" passes, while an empty quoted pair of length 2 and a weak W/ tag both fail.
    /// </summary>
    private static string RequireStrongETag(string value)
    {
        if (
            value.Length < 3
            || value.Length > 512
            || value[0] != '"'
            || value[^1] != '"'
            || value.StartsWith("W/", StringComparison.OrdinalIgnoreCase)
            || value.Contains('\r')
            || value.Contains('\n')
        )
        {
            throw new ContractViolationException(
                "A strong resource ETag is required."
            );
        }
        return value;
    }

    /// <summary>
    /// The key must be 16 to 128 characters, using only ASCII letters, digits, '-' and '_'. A
    /// 15-character key or one containing a space is rejected.
    /// </summary>
    private static void RequireIdempotencyKey(string value)
    {
        if (
            value.Length is < 16 or > 128
            || value.Any(c =>
                !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'
            )
        )
        {
            throw new ContractViolationException("Idempotency key is invalid.");
        }
    }

    /// <summary>
    /// Compares key sets, so property order does not matter, but any missing or extra name fails. A
    /// non-object value also fails.
    /// </summary>
    private static void Exact(JsonElement value, params string[] names)
    {
        if (
            value.ValueKind != JsonValueKind.Object
            || !value.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal)
                .SetEquals(names)
        )
        {
            throw new ContractViolationException(
                "Contact-catalog DTO shape is invalid."
            );
        }
    }

    /// <summary>
    /// Callers run Exact first, so the property exists. The value must be a non-empty JSON string,
    /// though whitespace alone is accepted.
    /// </summary>
    private static string RequiredText(JsonElement value, string name)
    {
        if (
            value.GetProperty(name).ValueKind != JsonValueKind.String
            || value.GetProperty(name).GetString()
                is not { Length: > 0 } text
        )
        {
            throw new ContractViolationException(
                $"Contact-catalog {name} is invalid."
            );
        }
        return text;
    }

    private static string Text(JsonElement value)
    {
        if (
            value.ValueKind != JsonValueKind.String
            || value.GetString()
                is not { Length: > 0 } text
        )
        {
            throw new ContractViolationException(
                "Contact-catalog text is invalid."
            );
        }
        return text;
    }

    /// <summary>
    /// A JSON null is returned as null despite the non-nullable return type. Any kind other than
    /// string or null throws.
    /// </summary>
    private static string OptionalText(JsonElement value, string name)
    {
        return value.GetProperty(name).ValueKind switch
        {
            JsonValueKind.String => value.GetProperty(name).GetString()!,
            JsonValueKind.Null => null!,
            _ => throw new ContractViolationException(
                $"Contact-catalog {name} is invalid."
            ),
        };
    }

    /// <summary>
    /// NumberStyles.None accepts only plain digits, so "42" returns "42" while "+5", " 7" and "0"
    /// are rejected. The original string, not the parsed number, is returned.
    /// </summary>
    private static string Revision(JsonElement value, string name)
    {
        string raw = RequiredText(value, name);
        if (!ulong.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var revision) || revision == 0)
        {
            throw new ContractViolationException("Resource revision is invalid.");
        }
        return raw;
    }

    /// <summary>
    /// Treats HttpRequestException and IOException as unknown outcomes. A TaskCanceledException
    /// counts only when the caller's own token was not cancelled, which is how HttpClient reports a
    /// timeout. Cancellation the caller asked for propagates as it is.
    /// </summary>
    private static bool OutcomeUnknown(Exception error, CancellationToken caller)
    {
        return error is HttpRequestException
            or IOException
            || error is TaskCanceledException && !caller.IsCancellationRequested;
    }
}
