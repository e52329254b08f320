/*
 * Wraps the mail endpoints of the Bottle API: each public method checks session capabilities or
 * permissions, validates the request locally, sends it through the JSON transport, and then
 * cross-checks the decoded response against the request and organization before returning it.
 * Every call goes through SendRawAsync, which turns 401 and 403 responses into a cache purge plus
 * a SessionGateException. Response bodies are zeroed with Array.Clear once decoding finishes,
 * whether or not it succeeded. Successful mutations then drop cached entries under key prefixes
 * such as "threads:" so later reads refetch. Draft reads are also saved to a durable workspace,
 * which serves as the fallback when the transport fails.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// Takes a transport and a response cache; the attachment uploader and draft workspace are
/// optional, and when no workspace is given one is built over the same cache, so draft copies share
/// the cache's organization scoping.
/// </summary>
public sealed class MailProductService(
    IBottleJsonTransport transport,
    ScopedResponseCache cache,
    IDraftAttachmentUploader? uploader = null,
    DurableDraftWorkspace? draftWorkspace = null)
{
    private IBottleJsonTransport _transport = transport;
    private ScopedResponseCache _cache = cache;
    private IDraftAttachmentUploader? _uploader = uploader;
    /// <summary>
    /// Readonly, unlike the other fields, and exposed through DraftWorkspace, so callers and this
    /// service operate on the same instance.
    /// </summary>
    private readonly DurableDraftWorkspace _draftWorkspace = draftWorkspace ?? new(cache);

    public async Task<MailContent> GetContentAsync(AuthorizedOrganizationContext context, string communicationId,
        CancellationToken cancellationToken)
    {
        // Both gates run before any network call, so a session lacking read access or the
        // "mail-content.v1" capability fails without contacting the server.
        MailCapabilityGate.RequireRead(context);
        RequireCapability(context, "mail-content.v1");
        MailContent value;
        try
        {
            value = await SendObjectAsync<MailContent>(HttpMethod.Get, BottleApiRoutes.CommunicationContent(communicationId),
                context, null, null, null, cancellationToken);
        }
        catch (BottleHttpException exception) when (exception.StatusCode == HttpStatusCode.Locked &&
                                                    exception.Code == "content_quarantined")
        {
            // A 423 carrying the code "content_quarantined" means the content exists but is
            // withheld; a 423 with any other code is not caught here and propagates unchanged.
            throw new MailContentUnavailableException("quarantined");
        }
        catch (BottleHttpException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            // For this endpoint a 404 is treated as lost disclosure authorization, so cached data
            // for the context is purged and persisted before the session gate is raised. The 401
            // and 403 cases were already handled inside SendRawAsync.
            await _cache.PurgeAndPersistAsync(context, cancellationToken);
            throw new SessionGateException("Mail disclosure authorization was revoked.");
        }
        // Checks the decoded content against the requested communication id before it reaches the
        // caller.
        MailProductContract.Validate(value, communicationId);
        return value;
    }

    public async Task<IReadOnlyList<FromIdentity>> ListFromIdentitiesAsync(AuthorizedOrganizationContext context,
        string mailboxId, CancellationToken cancellationToken)
    {
        MailCapabilityGate.RequireCompose(context);
        // Uses the raw response rather than SendObjectAsync because this endpoint returns a list
        // envelope, not the object envelope DecodeObject expects.
        var response = await SendRawAsync(HttpMethod.Get, BottleApiRoutes.MailboxFromIdentities(mailboxId), context,
            null, null, null, cancellationToken);
        try
        {
            var decoded = JsonSerializer.Deserialize<ListEnvelope<FromIdentity>>(response.Body,
                CommunicationsJson.StrictOptions) ?? throw new ContractViolationException("From identities decoded to null.");
            // The whole list is rejected if it is empty, if the contract version is not
            // "communications.v1", or if any single entry belongs to another mailbox, is not
            // "enabled", or has an empty endpoint id or address. No partial list is ever returned.
            if (!decoded.Success || decoded.Meta.ContractVersion != "communications.v1" || decoded.Data.Count == 0 ||
                decoded.Data.Any(item => item.MailboxId != mailboxId || item.CapabilityState != "enabled" ||
                                         item.FromEndpointId.Length == 0 || item.Address.Length == 0))
                throw new ContractViolationException("From identities crossed mailbox scope.");
            return decoded.Data;
        }
        finally
        {
            // Runs after the return value is chosen and also on every throw, so the raw JSON bytes
            // are zeroed on every exit path.
            Array.Clear(response.Body);
        }
    }

    public async Task<EmailRecipientEndpoint> ResolveRecipientAsync(AuthorizedOrganizationContext context,
        ResolveEmailRecipientRequest request, CancellationToken cancellationToken)
    {
        MailCapabilityGate.RequireCompose(context);
        // The idempotency key is checked first and then also sent as the request header, so a
        // retried resolve can be matched to the original on the server.
        MailProductContract.RequireIdempotencyKey(request.IdempotencyKey);
        ValidateEmailAddress(request.Address);
        var endpoint = await SendObjectAsync<EmailRecipientEndpoint>(HttpMethod.Post, "/api/v2/email-recipient-endpoints/resolve",
            context, request, request.IdempotencyKey, null, cancellationToken);
        // The resolved endpoint must belong to the caller's organization, be of kind "email",
        // carry non-empty ids, and be either "confirmed" or "unlinked"; any other association
        // state is rejected.
        if (endpoint.OrganizationId != context.OrganizationId || endpoint.Kind != "email" || endpoint.Id.Length == 0 ||
            endpoint.NormalizedValue.Length == 0 || endpoint.AssociationState is not ("confirmed" or "unlinked"))
            throw new ContractViolationException("Recipient endpoint crossed scope.");
        return endpoint;
    }

    public async Task<EmailThreadReadReceipt> MarkReadAsync(AuthorizedOrganizationContext context, string threadId,
        MarkEmailThreadReadRequest request, CancellationToken cancellationToken)
    {
        MailCapabilityGate.RequireRead(context);
        MailProductContract.RequireIdempotencyKey(request.IdempotencyKey);
        // A watermark needs both a communication id and a sequence of at least 1; a sequence of 0
        // is refused before sending.
        if (string.IsNullOrEmpty(request.ThroughCommunicationId) || request.ThroughSequence < 1)
            throw new ContractViolationException("Read watermark is invalid.");
        var receipt = await SendObjectAsync<EmailThreadReadReceipt>(HttpMethod.Post, BottleApiRoutes.EmailThreadRead(threadId),
            context, request, request.IdempotencyKey, null, cancellationToken);
        // The server may answer with a watermark that is already further along. For example, a
        // request through sequence 5 at "c5" accepts a receipt at sequence 7 with any id, but a
        // receipt at sequence 5 must name "c5", and one at 4 fails. The optional ReadBy identity,
        // when present, must agree with ReadByUserId, and UpdatedAt may not precede ReadAt.
        if (receipt.ThreadId != threadId || receipt.ThroughSequence < request.ThroughSequence ||
            string.IsNullOrEmpty(receipt.ThroughCommunicationId) ||
            receipt.ThroughSequence == request.ThroughSequence &&
            receipt.ThroughCommunicationId != request.ThroughCommunicationId ||
            string.IsNullOrEmpty(receipt.ReadByUserId) || receipt.ReadBy is { } identity &&
            identity.UserId != receipt.ReadByUserId || receipt.ReadAt == default || receipt.UpdatedAt < receipt.ReadAt)
            throw new ContractViolationException("Read watermark response is invalid.");
        // Invalidation runs only after the receipt passes validation, so a rejected response
        // leaves cached thread lists in place.
        await InvalidateThreadAsync(context, cancellationToken);
        return receipt;
    }

    public async Task<EmailWorkStateResult> SetWorkStateAsync(AuthorizedOrganizationContext context, string threadId,
        SetEmailWorkStateRequest request, CancellationToken cancellationToken)
    {
        // RequirePermission also enforces the read capability, so workflow permission alone is not
        // enough.
        RequirePermission(context, "communication:workflow");
        MailProductContract.RequireIdempotencyKey(request.IdempotencyKey);
        // Only "open" and "complete" are accepted, and the expected revision must be at least 1.
        if (request.State is not ("open" or "complete") || request.ExpectedRevision < 1)
            throw new ContractViolationException("Work-state request is invalid.");
        var result = await SendObjectAsync<EmailWorkStateResult>(HttpMethod.Patch, BottleApiRoutes.EmailThreadWorkState(threadId),
            context, request, request.IdempotencyKey, null, cancellationToken);
        // The returned revision must be strictly greater than the expected one (expected 4 needs 5
        // or more). NeedsReply and its basis id go together: true requires a non-empty id, and
        // false requires null. A "complete" thread can never need a reply.
        if (result.ThreadId != threadId || result.State != request.State || result.Revision <= request.ExpectedRevision ||
            string.IsNullOrEmpty(result.UpdatedByUserId) || result.UpdatedBy is { } identity &&
            identity.UserId != result.UpdatedByUserId || result.UpdatedAt == default ||
            result.NeedsReply && string.IsNullOrEmpty(result.NeedsReplyBasisCommunicationId) ||
            !result.NeedsReply && result.NeedsReplyBasisCommunicationId is not null || result.State == "complete" && result.NeedsReply)
            throw new ContractViolationException("Work-state response is inconsistent.");
        await InvalidateThreadAsync(context, cancellationToken);
        return result;
    }

    public async Task<EmailFolderResult> SetFolderAsync(AuthorizedOrganizationContext context, string threadId,
SetEmailFolderRequest request, CancellationToken cancellationToken)
    {
        RequirePermission(context, "communication:workflow");
        MailProductContract.RequireIdempotencyKey(request.IdempotencyKey);
        // Unlike work state, an expected revision of 0 is allowed here, and the reason is capped
        // at 1000 characters only when one is supplied.
        if (request.Folder is not ("inbox" or "archive" or "spam" or "trash") || request.ExpectedRevision < 0 ||
            request.Reason is { Length: > 1000 })
            throw new ContractViolationException("Folder-placement request is invalid.");
        var result = await SendObjectAsync<EmailFolderResult>(HttpMethod.Patch, BottleApiRoutes.EmailThreadFolder(threadId),
            context, request, request.IdempotencyKey, null, cancellationToken);
        // The result revision only has to be no lower than the expected one, so an unchanged
        // revision (expected 2, result 2) is accepted.
        if (result.ThreadId != threadId || string.IsNullOrEmpty(result.MailboxId) ||
            result.Folder != request.Folder || result.Revision < request.ExpectedRevision ||
            result.UpdatedAt == default)
            throw new ContractViolationException("Folder-placement response is inconsistent.");
        // Folder moves also affect folder listings, so "folders:" is cleared along with
        // "threads:".
        await _cache.InvalidatePrefixesAndPersistAsync(context, ["threads:", "folders:"], cancellationToken);
        return result;
    }

    public async Task<CommunicationAssociationReceipt> AssociateContactAsync(AuthorizedOrganizationContext context,
        string communicationId, AssociateCommunicationContactRequest request, CancellationToken cancellationToken)
    {
        RequirePermission(context, "communication:reassign");
        MailProductContract.RequireIdempotencyKey(request.IdempotencyKey);
        // Moving historical thread items is never requested by this client; a request with
        // MoveHistoricalThread set is rejected before it is sent.
        if (string.IsNullOrEmpty(request.ContactId) || request.ContactId.Length > 500 ||
            request.ExpectedAssociationRevision < 1 || request.MoveHistoricalThread ||
            request.Reason is { Length: > 1000 })
            throw new ContractViolationException("Communication association request is invalid.");
        var receipt = await SendObjectAsync<CommunicationAssociationReceipt>(
            HttpMethod.Post, BottleApiRoutes.CommunicationAssociation(communicationId), context, request,
            request.IdempotencyKey, null, cancellationToken);
        // The association revision must advance by exactly one (expected 3 requires 4), and the
        // receipt must come back "confirmed" with the same contact and no historical move.
        if (receipt.CommunicationId != communicationId || string.IsNullOrEmpty(receipt.EndpointId) ||
            receipt.EndpointId.Length > 500 || receipt.ContactId != request.ContactId ||
            receipt.AssociationState != "confirmed" ||
            receipt.AssociationRevision != request.ExpectedAssociationRevision + 1 ||
            receipt.MoveHistoricalThread || receipt.UpdatedAt == default)
            throw new ContractViolationException("Communication association receipt is inconsistent.");
        // A new association changes how threads, activity, the all-mail view and search results
        // are attributed, so all four prefixes are cleared.
        await _cache.InvalidatePrefixesAndPersistAsync(context,
            ["threads:", "activity:", "all:", "search:"], cancellationToken);
        return receipt;
    }

    public async Task<CreateContactForCommunicationResult> CreateContactForCommunicationAsync(
        AuthorizedOrganizationContext context, string communicationId, string endpointId,
        string normalizedInboundEmail, CreateContactForCommunicationRequest request,
        CancellationToken cancellationToken)
    {
        RequirePermission(context, "communication:reassign");
        MailProductContract.RequireIdempotencyKey(request.IdempotencyKey);
        // Names and company must already be trimmed and within length limits, optional ones may be
        // null but not empty, and a phone number is never accepted. The reason, when present, must
        // also be trimmed (null passes because null equals null?.Trim()).
        if (string.IsNullOrEmpty(communicationId) || communicationId.Length > 500 ||
            string.IsNullOrEmpty(endpointId) || endpointId.Length > 500 ||
            request.ExpectedAssociationRevision < 1 || request.MoveHistoricalThread || request.Contact is null ||
            request.Contact.Phone is not null || !IsCanonicalRequiredText(request.Contact.Name, 300) ||
            !IsCanonicalOptionalText(request.Contact.FirstName, 200) ||
            !IsCanonicalOptionalText(request.Contact.LastName, 200) ||
            !IsCanonicalOptionalText(request.Contact.Company, 300) ||
            request.Reason is { Length: > 1000 } || request.Reason != request.Reason?.Trim())
            throw new ContractViolationException("Communication Contact creation request is invalid.");
        ValidateEmailAddress(request.Contact.Email);
        // The contact email must match the server-supplied inbound address, ignoring case, so only
        // the actual sender can become the new contact.
        if (!string.Equals(request.Contact.Email, normalizedInboundEmail, StringComparison.OrdinalIgnoreCase))
            throw new ContractViolationException("Contact email must be the exact server-authored inbound sender.");
        var response = await SendRawAsync(HttpMethod.Post, BottleApiRoutes.CommunicationContact(communicationId), context,
            request, request.IdempotencyKey, null, cancellationToken);
        try
        {
            // This endpoint must answer with 201 Created; any other success status is treated as a
            // contract violation.
            if (response.StatusCode != HttpStatusCode.Created)
                throw new ContractViolationException("Communication Contact creation did not return HTTP 201.");
            ObjectEnvelope<CreateContactForCommunicationResult> envelope;
            try
            {
                envelope = JsonSerializer.Deserialize<ObjectEnvelope<CreateContactForCommunicationResult>>(
                    response.Body, CommunicationsJson.StrictOptions) ??
                    throw new ContractViolationException("Communication Contact creation decoded to null.");
            }
            catch (JsonException)
            {
                // Here a JSON decoding failure is reported as a ContractViolationException,
                // whereas DecodeObject lets a JsonException propagate as it is.
                throw new ContractViolationException("Communication Contact creation violated its closed response schema.");
            }
            if (!envelope.Success || envelope.Data is null || envelope.Meta?.ContractVersion != "communications.v1")
                throw new ContractViolationException("Communication Contact creation envelope is invalid.");
            var result = envelope.Data;
            // Cross-checks all three parts of the result against each other. The contact echoes
            // the request fields and the inbound email. The association links this communication
            // and endpoint to the new contact id at revision expected+1. The receipt repeats the
            // organization, communication, contact and revision and reports "created".
            if (string.IsNullOrEmpty(result.Contact.Id) || result.Contact.Id.Length > 500 ||
                result.Contact.Name != request.Contact.Name || result.Contact.FirstName != request.Contact.FirstName ||
                result.Contact.LastName != request.Contact.LastName ||
                result.Contact.Company != request.Contact.Company ||
                !string.Equals(result.Contact.Email, normalizedInboundEmail, StringComparison.OrdinalIgnoreCase) ||
                result.Contact.Phone is not null || result.Association.CommunicationId != communicationId ||
                result.Association.EndpointId != endpointId || result.Association.ContactId != result.Contact.Id ||
                result.Association.AssociationState != "confirmed" ||
                result.Association.AssociationRevision != request.ExpectedAssociationRevision + 1 ||
                result.Association.MoveHistoricalThread || result.Association.UpdatedAt == default ||
                result.Receipt.Kind != "communicationContactCreateReceipt" || result.Receipt.SchemaVersion != 1 ||
                result.Receipt.OrganizationId != context.OrganizationId ||
                result.Receipt.CommunicationId != communicationId ||
                result.Receipt.ContactId != result.Contact.Id || result.Receipt.AssociationRevision !=
                result.Association.AssociationRevision || result.Receipt.Result != "created")
                throw new ContractViolationException("Communication Contact creation receipt is inconsistent.");
            // Adds "directory:contacts:" to the association prefixes, since a new contact also
            // changes the contact directory.
            await _cache.InvalidatePrefixesAndPersistAsync(context,
                ["threads:", "activity:", "all:", "search:", "directory:contacts:"], cancellationToken);
            return result;
        }
        finally
        {
            Array.Clear(response.Body);
        }
    }

    public async Task<EmailInternalNote> CreateInternalNoteAsync(AuthorizedOrganizationContext context, string threadId,
        CreateInternalNoteRequest request, CancellationToken cancellationToken)
    {
        RequirePermission(context, "communication:internal-note:write");
        MailProductContract.RequireIdempotencyKey(request.IdempotencyKey);
        // Text must be non-empty and at most 20,000 characters.
        if (string.IsNullOrEmpty(request.PlainText) || request.PlainText.Length > 20_000)
            throw new ContractViolationException("Internal note is invalid.");
        var note = await SendObjectAsync<EmailInternalNote>(HttpMethod.Post, BottleApiRoutes.EmailThreadInternalNotes(threadId), context,
            request, request.IdempotencyKey, null, cancellationToken);
        // The note must come back unchanged, in this organization and thread, and authored by the
        // current session user. Its revision must be at least 1, and UpdatedAt may not precede
        // CreatedAt.
        if (note.OrganizationId != context.OrganizationId || note.ThreadId != threadId || string.IsNullOrEmpty(note.Id) ||
            string.IsNullOrEmpty(note.MailboxId) || note.Kind != "internalNote" || note.PlainText != request.PlainText ||
            note.AuthoredByUserId != context.Session.UserId || note.AuthoredBy is { } identity &&
            identity.UserId != note.AuthoredByUserId || note.Revision < 1 || note.CreatedAt == default ||
            note.UpdatedAt < note.CreatedAt)
            throw new ContractViolationException("Internal-note response crossed scope.");
        await InvalidateThreadAsync(context, cancellationToken);
        return note;
    }

    public async Task<EmailPinResult> SetPinAsync(AuthorizedOrganizationContext context, string threadId, string targetId,
        bool pinned, string idempotencyKey, CancellationToken cancellationToken)
    {
        RequirePermission(context, "communication:internal-note:write");
        MailProductContract.RequireIdempotencyKey(idempotencyKey);
        if (string.IsNullOrEmpty(targetId))
            throw new ContractViolationException("Pin target is invalid.");
        // PUT pins and DELETE unpins the same route, and both carry the idempotency key in the
        // body as well as in the header.
        var result = await SendObjectAsync<EmailPinResult>(
            pinned ? HttpMethod.Put : HttpMethod.Delete, BottleApiRoutes.EmailThreadPin(threadId, targetId),
context, new PinMutationRequest(idempotencyKey), idempotencyKey, null, cancellationToken);
        // A pinned result must name who pinned it and a non-default time. An unpinned result must
        // have both of those null. The target kind must be a communication or an internal note.
        if (result.ThreadId != threadId || result.TargetId != targetId || result.Pinned != pinned ||
            string.IsNullOrEmpty(result.MailboxId) || result.TargetKind is not ("communication" or "internal_note") ||
            pinned && (string.IsNullOrEmpty(result.PinnedByUserId) || result.PinnedAt is not { } pinnedAt ||
                       pinnedAt == default) || !pinned && (result.PinnedByUserId is not null || result.PinnedAt is not null))
            throw new ContractViolationException("Pin response is inconsistent.");
        await InvalidateThreadAsync(context, cancellationToken);
        return result;
    }

    public async Task<DraftMutationResult?> GetDraftAsync(AuthorizedOrganizationContext context, string draftId,
        CancellationToken cancellationToken)
    {
        MailCapabilityGate.RequireCompose(context);
        BottleJsonResponse response;
        try
        {
            response = await SendRawAsync(HttpMethod.Get, BottleApiRoutes.EmailDraft(draftId),
                context, null, null, null, cancellationToken);
        }
        catch (BottleTransportException)
        {
            if (_draftWorkspace.TryRestoreDraft(context, draftId, out var cached) && cached is not null) return cached;
            throw;
        }
        try
        {
            // Validation and the strong-ETag check both happen before the draft is remembered, so
            // an invalid or ETag-less response never overwrites the saved copy.
            var draft = DecodeObject<EmailDraft>(response.Body, "draft reload");
            ComposeContract.Validate(draft, context.OrganizationId, context.Session.UserId);
            RequireStrongEtag(response.ETag);
            var result = new DraftMutationResult(draft, response.ETag);
            // The saved copy is what the transport-failure path above restores.
            await _draftWorkspace.RememberDraftAsync(context, result, cancellationToken);
            return result;
        }
        finally
        {
            Array.Clear(response.Body);
        }
    }

    /// <summary>
    /// Lets callers store a draft result they obtained elsewhere in the same workspace that
    /// GetDraftAsync falls back to.
    /// </summary>
    public Task RememberDraftAsync(AuthorizedOrganizationContext context, DraftMutationResult result,
        CancellationToken cancellationToken) =>
        _draftWorkspace.RememberDraftAsync(context, result, cancellationToken);

    public DurableDraftWorkspace DraftWorkspace => _draftWorkspace;

    public async Task<OutboundDraftAttachment> StageAttachmentAsync(AuthorizedOrganizationContext context,
        string draftId, StageDraftAttachmentRequest request, string idempotencyKey,
        CancellationToken cancellationToken)
    {
        // Requires compose access plus both the attachment capability and the feature flag.
        RequireDraftAttachments(context);
        MailProductContract.Validate(request);
        MailProductContract.RequireIdempotencyKey(idempotencyKey);
        var attachment = await SendObjectAsync<OutboundDraftAttachment>(
            HttpMethod.Post, BottleApiRoutes.DraftAttachments(draftId), context, request, idempotencyKey,
            null, cancellationToken);
        // The response is validated against the draft id it was staged on.
        MailProductContract.Validate(attachment, draftId);
        return attachment;
    }

    /// <summary>
    /// Finalize and remove share one path and differ only in HTTP method and route; neither sends a
    /// body.
    /// </summary>
    public Task<OutboundDraftAttachment> FinalizeAttachmentAsync(AuthorizedOrganizationContext context,
        string draftId, string attachmentId, string idempotencyKey, CancellationToken cancellationToken) =>
        MutateAttachmentAsync(context, HttpMethod.Post, BottleApiRoutes.FinalizeDraftAttachment(draftId, attachmentId),
            draftId, idempotencyKey, cancellationToken);

    public Task<OutboundDraftAttachment> RemoveAttachmentAsync(AuthorizedOrganizationContext context,
        string draftId, string attachmentId, string idempotencyKey, CancellationToken cancellationToken) =>
        MutateAttachmentAsync(context, HttpMethod.Delete, BottleApiRoutes.DraftAttachment(draftId, attachmentId),
            draftId, idempotencyKey, cancellationToken);

    private async Task<OutboundDraftAttachment> MutateAttachmentAsync(AuthorizedOrganizationContext context,
        HttpMethod method, string route, string draftId, string idempotencyKey,
        CancellationToken cancellationToken)
    {
        RequireDraftAttachments(context);
        MailProductContract.RequireIdempotencyKey(idempotencyKey);
        var attachment = await SendObjectAsync<OutboundDraftAttachment>(method, route, context, null,
            idempotencyKey, null, cancellationToken);
        MailProductContract.Validate(attachment, draftId);
        return attachment;
    }

    /// <summary>
    /// Decodes the object envelope and zeroes the raw bytes whether decoding succeeds or throws.
    /// </summary>
    private async Task<T> SendObjectAsync<T>(HttpMethod method, string route, AuthorizedOrganizationContext context,
        object? body, string? idempotencyKey, string? ifMatch, CancellationToken cancellationToken)
    {
        var response = await SendRawAsync(method, route, context, body, idempotencyKey, ifMatch, cancellationToken);
        try { return DecodeObject<T>(response.Body, "mail product response"); }
        finally { Array.Clear(response.Body); }
    }

    /// <summary>
    /// This is the single point where 401 and 403 from any mail call become a purge of the
    /// context's cache plus a SessionGateException. Other HTTP errors pass through to the calling
    /// method.
    /// </summary>
    private async Task<BottleJsonResponse> SendRawAsync(HttpMethod method, string route,
        AuthorizedOrganizationContext context, object? body, string? idempotencyKey, string? ifMatch,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _transport.SendAsync(method, route, context, body, idempotencyKey, ifMatch, cancellationToken);
        }
        catch (BottleHttpException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden)
        {
            await _cache.PurgeAndPersistAsync(context, cancellationToken);
            throw new SessionGateException("Mail authorization was revoked.");
        }
    }

    /// <summary>
    /// The default invalidation set for thread-level changes: thread lists, activity and the
    /// all-mail view.
    /// </summary>
    private Task InvalidateThreadAsync(AuthorizedOrganizationContext context, CancellationToken cancellationToken) =>
        _cache.InvalidatePrefixesAndPersistAsync(context, ["threads:", "activity:", "all:"], cancellationToken);

    /// <summary>
    /// Returns Data only when the envelope decoded, reports Success and carries a non-null payload;
    /// the name parameter only labels the error message.
    /// </summary>
    private static T DecodeObject<T>(byte[] bytes, string name)
    {
        var envelope = JsonSerializer.Deserialize<ObjectEnvelope<T>>(bytes, CommunicationsJson.StrictOptions) ??
                       throw new ContractViolationException($"{name} decoded to null.");
        if (!envelope.Success || envelope.Data is null)
            throw new ContractViolationException($"{name} was unsuccessful.");
        return envelope.Data;
    }

    /// <summary>
    /// Accepts a non-empty string of at most maximum characters with no leading or trailing
    /// whitespace; " Ann" and "" both fail.
    /// </summary>
    private static bool IsCanonicalRequiredText(string? value, int maximum) => value is
    { Length: > 0 } && value.Length <= maximum && value == value.Trim();

    /// <summary>
    /// Same rule as IsCanonicalRequiredText, except that null is also accepted; an empty string is
    /// still rejected.
    /// </summary>
    private static bool IsCanonicalOptionalText(string? value, int maximum) =>
        value is null || value.Length > 0 && value.Length <= maximum && value == value.Trim();

    private static void RequireCapability(AuthorizedOrganizationContext context, string capability)
    {
        if (!context.Session.Capabilities.Contains(capability))
            throw new SessionGateException(capability + " is unavailable.");
    }

    /// <summary>
    /// Every permission-gated operation first requires mail read capability, then the named
    /// permission in the session's permission set.
    /// </summary>
    private static void RequirePermission(AuthorizedOrganizationContext context, string permission)
    {
        MailCapabilityGate.RequireRead(context);
        if (!context.Session.PermissionSet.Contains(permission))
            throw new SessionGateException("Shared mail operation is unavailable.");
    }

    private static void RequireDraftAttachments(AuthorizedOrganizationContext context)
    {
        MailCapabilityGate.RequireCompose(context);
        if (!context.Session.Capabilities.Contains("mail-draft-attachments.v1") ||
            !context.Session.FeatureSet.Contains("mailDraftAttachments"))
            throw new SessionGateException("Draft attachments are unavailable.");
    }

    /// <summary>
    /// A light shape check, not full address parsing: 3 to 254 characters, no whitespace, commas or
    /// line breaks, and exactly one '@'. For example "a@b" passes and "a@b@c" fails. The same
    /// message is used in every failing case.
    /// </summary>
    private static void ValidateEmailAddress(string value)
    {
        if (value.Length is < 3 or > 254 || value.Any(char.IsWhiteSpace) || value.Contains(',') ||
            value.Contains('\r') || value.Contains('\n') || value.Count(character => character == '@') != 1)
            throw new ContractViolationException("One email recipient is required.");
    }

    /// <summary>
    /// Requires a quoted strong ETag such as "\"v1\"". A weak tag beginning with W/ and the empty
    /// quoted value "\"\"", which is shorter than 3 characters, are both rejected.
    /// </summary>
    private static void RequireStrongEtag(string? value)
    {
        if (value is null || value.Length < 3 || !value.StartsWith('"') || !value.EndsWith('"') ||
            value.StartsWith("W/", StringComparison.Ordinal))
            throw new ContractViolationException("Draft response omitted its strong ETag.");
    }
}
