/*
 * Lists outbound SMS numbers and contacts for an organization and finds or creates a conversation
 * from a number to either a known contact id or a manually entered contact. Each call first
 * requires the communications.v1 capability and validates its arguments, then sends through the
 * transport and validates the decoded result against the request or context. A 401, 403 or 404
 * purges the organization's cached responses and becomes a SessionGateException. A successful
 * creation invalidates cached entries under the all: and activity: prefixes.
 */
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using System.Net;
using System.Text.Json;

namespace Bottle.Windows.Core.Api;

public sealed class NativeSmsInitiationService(IBottleJsonTransport transport, ScopedResponseCache cache)
{
    public async Task<NativeSmsPage<NativeSmsNumber>> ListNumbersAsync(
        AuthorizedOrganizationContext context, int page, int perPage, CancellationToken cancellationToken)
    {
        RequireCapability(context);
        NativeSmsInitiationContract.RequirePage(page, perPage);
        var result = await SendAsync<NativeSmsPage<NativeSmsNumber>>(
            HttpMethod.Get, BottleApiRoutes.OutboundMessagingNumbers(context.OrganizationId, page, perPage),
            context, null, null, cancellationToken);
        NativeSmsInitiationContract.Validate(result, context);
        return result;
    }

    public async Task<NativeSmsPage<NativeSmsContact>> ListContactsAsync(
        AuthorizedOrganizationContext context, string numberId, string? search, int page, int perPage,
        CancellationToken cancellationToken)
    {
        RequireCapability(context);
        NativeSmsInitiationContract.RequireId(numberId);
        NativeSmsInitiationContract.RequireSearch(search);
        NativeSmsInitiationContract.RequirePage(page, perPage);
        var result = await SendAsync<NativeSmsPage<NativeSmsContact>>(
            HttpMethod.Get, BottleApiRoutes.OutboundMessagingContacts(
                context.OrganizationId, numberId, search, page, perPage), context, null, null, cancellationToken);
        // Contacts are validated against the requested number id, while numbers are validated
        // against the organization context.
        NativeSmsInitiationContract.Validate(result, numberId);
        return result;
    }

    /// <summary>
    /// Both overloads build the same request with exactly one target set: a contact id here, a
    /// manual contact in the next overload.
    /// </summary>
    public Task<NativeSmsConversation> FindOrCreateAsync(
        AuthorizedOrganizationContext context, string numberId, string contactId, string idempotencyKey,
        CancellationToken cancellationToken) => CreateAsync(context,
        new CreateNativeSmsConversationRequest(numberId, contactId, null, idempotencyKey), cancellationToken);

    public Task<NativeSmsConversation> FindOrCreateAsync(
        AuthorizedOrganizationContext context, string numberId, NativeSmsManualContact contact,
        string idempotencyKey, CancellationToken cancellationToken) => CreateAsync(context,
        new CreateNativeSmsConversationRequest(numberId, null, contact, idempotencyKey), cancellationToken);

    private async Task<NativeSmsConversation> CreateAsync(
        AuthorizedOrganizationContext context, CreateNativeSmsConversationRequest request,
        CancellationToken cancellationToken)
    {
        RequireCapability(context);
        NativeSmsInitiationContract.RequireId(request.NumberId);
        NativeSmsInitiationContract.RequireIdempotencyKey(request.IdempotencyKey);
        // The equality is true when both targets are null or both are set, so for example an id
        // plus a manual contact gives false == false and throws.
        if ((request.ContactId is null) == (request.Contact is null))
            throw new ContractViolationException("Exactly one SMS contact target is required.");
        if (request.ContactId is not null)
            NativeSmsInitiationContract.RequireId(request.ContactId);
        if (request.Contact is not null)
            NativeSmsInitiationContract.RequireManualContact(request.Contact);
        var envelope = await SendAsync<NativeSmsConversationEnvelope>(
            HttpMethod.Post, "/api/v2/conversations", context, request, request.IdempotencyKey, cancellationToken);
        if (!envelope.Success)
            throw new ContractViolationException("SMS conversation creation failed.");
        NativeSmsInitiationContract.Validate(envelope.Data.Conversation, context,
            request.NumberId, request.ContactId);
        // Invalidation runs only after the returned conversation passes validation, and the cache
        // is persisted afterwards.
        await cache.InvalidatePrefixesAndPersistAsync(context,
            new[] { "all:", "activity:" }, cancellationToken);
        return envelope.Data.Conversation;
    }

    private async Task<T> SendAsync<T>(
        HttpMethod method, string route, AuthorizedOrganizationContext context,
        object? body, string? idempotencyKey, CancellationToken cancellationToken)
    {
        try
        {
            var response = await transport.SendAsync(method, route, context, body, idempotencyKey, null, cancellationToken);
            try
            {
                return JsonSerializer.Deserialize<T>(response.Body, CommunicationsJson.StrictOptions)
                    ?? throw new ContractViolationException("SMS initiation response decoded to null.");
            }
            finally
            {
                // Zeroes the transport's body bytes whether decoding succeeded or threw.
                Array.Clear(response.Body);
            }
        }
        catch (BottleHttpException failure) when (failure.StatusCode is HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            // All three statuses are treated as revoked access: the cache is purged and persisted
            // before the gate exception, which does not carry the original as its inner exception,
            // while other failures propagate unchanged.
            await cache.PurgeAndPersistAsync(context, cancellationToken);
            throw new SessionGateException("SMS initiation authorization was revoked.");
        }
    }

    private static void RequireCapability(AuthorizedOrganizationContext context)
    {
        // A plain string lookup in the session's capability set; without it no request is sent.
        if (!context.Session.Capabilities.Contains("communications.v1"))
            throw new SessionGateException("SMS initiation capability is unavailable.");
    }
}
