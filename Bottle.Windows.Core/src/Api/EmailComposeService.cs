/*
 * Performs email draft mutations (create, update, send and discard) for an authorized organization
 * over the JSON transport. Each public method first checks the compose capability and validates
 * the request, then forwards the request's idempotency key with the call. Responses are decoded
 * with strict JSON options and checked for consistency, and their byte buffers are cleared in
 * finally blocks. Update and discard pass the caller's ETag, and create and update return the
 * draft with the strong ETag needed for the next mutation.
 */
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// Pairs the decoded draft with the strong ETag that later UpdateAsync or DiscardAsync calls must
/// pass back.
/// </summary>
public sealed record DraftMutationResult(EmailDraft Draft, string ETag);

public sealed class EmailComposeService
{
	private IBottleJsonTransport transport;
	public EmailComposeService(IBottleJsonTransport transport) { this.transport = transport; }

	public async Task<DraftMutationResult> CreateAsync(AuthorizedOrganizationContext context, CreateDraftRequest request, CancellationToken cancellationToken)
	{
		MailCapabilityGate.RequireCompose(context);
		ComposeContract.Validate(request);
		// Creation sends no ETag, since the draft does not exist yet.
		var response = await SendAsync(HttpMethod.Post, "/api/v2/email-drafts", context, request, request.IdempotencyKey, null, cancellationToken);
		try { return DecodeDraft(response, context); } finally { Array.Clear(response.Body); }
	}
	public async Task<DraftMutationResult> UpdateAsync(AuthorizedOrganizationContext context, string draftId, UpdateDraftRequest request, string etag, CancellationToken cancellationToken)
	{
		MailCapabilityGate.RequireCompose(context);
		ComposeContract.Validate(request);
		// The draft id is validated by Safe before it is concatenated into the route, and the
		// caller's ETag goes to the transport with the patch.
		var response = await SendAsync(HttpMethod.Patch, "/api/v2/email-drafts/" + Safe(draftId), context, request, request.IdempotencyKey, etag, cancellationToken);
		try { return DecodeDraft(response, context); } finally { Array.Clear(response.Body); }
	}
	public async Task<SendOperation> SendAsync(AuthorizedOrganizationContext context, string draftId, SendDraftRequest request, CancellationToken cancellationToken)
	{
		MailCapabilityGate.RequireCompose(context);
		ComposeContract.Validate(request);
		var response = await SendAsync(HttpMethod.Post, "/api/v2/email-drafts/" + Safe(draftId) + "/send", context, request, request.IdempotencyKey, null, cancellationToken);
		try {
			var envelope = System.Text.Json.JsonSerializer.Deserialize<ObjectEnvelope<SendOperation>>(
				response.Body, CommunicationsJson.StrictOptions) ?? throw new ContractViolationException("Send operation decoded to null.");
			// A send counts as accepted only if it succeeded, its kind is "emailSend", its state
			// is "queued", and it echoes the request's idempotency key.
			if (!envelope.Success || envelope.Data.Kind != "emailSend" || envelope.Data.State != "queued" ||
				envelope.Data.IdempotencyKey != request.IdempotencyKey) throw new ContractViolationException("Send operation is inconsistent.");
			return envelope.Data;
		} finally { Array.Clear(response.Body); }
	}
	public async Task<DiscardedDraft> DiscardAsync(AuthorizedOrganizationContext context, string draftId, DiscardDraftRequest request, string etag, CancellationToken cancellationToken)
	{
		MailCapabilityGate.RequireCompose(context);
		ComposeContract.Validate(request);
		// The validated id is kept so the returned discarded draft can be checked against the same
		// id.
		string safeDraftId = Safe(draftId);
		var response = await SendAsync(HttpMethod.Delete, "/api/v2/email-drafts/" + safeDraftId, context, request, request.IdempotencyKey, etag, cancellationToken);
		try {
			var envelope = System.Text.Json.JsonSerializer.Deserialize<ObjectEnvelope<DiscardedDraft>>(
				response.Body, CommunicationsJson.StrictOptions) ?? throw new ContractViolationException("Draft discard decoded to null.");
			if (!envelope.Success) throw new ContractViolationException("Draft discard failed.");
			ComposeContract.Validate(envelope.Data, safeDraftId);
			return envelope.Data;
		} finally { Array.Clear(response.Body); }
	}

	/// <summary>
	/// A thin forwarder whose argument order matches the transport's SendAsync.
	/// </summary>
	private Task<BottleJsonResponse> SendAsync(HttpMethod method, string route, AuthorizedOrganizationContext context, object? body, string idempotencyKey, string? etag, CancellationToken cancellationToken)
		=> transport.SendAsync(method, route, context, body, idempotencyKey, etag, cancellationToken);
	private static DraftMutationResult DecodeDraft(BottleJsonResponse response, AuthorizedOrganizationContext context)
	{
		var envelope = System.Text.Json.JsonSerializer.Deserialize<ObjectEnvelope<EmailDraft>>(response.Body, CommunicationsJson.StrictOptions) ??
			throw new ContractViolationException("Draft response decoded to null.");
		if (!envelope.Success) throw new ContractViolationException("Draft mutation failed.");
		// The draft must belong to the context's organization and the session's user.
		ComposeContract.Validate(envelope.Data, context.OrganizationId, context.Session.UserId);
		// Requires an ETag wrapped in double quotes: "\"abc\"" passes, while a weak W/"abc" fails
		// because it starts with W.
		if (response.ETag is null || !response.ETag.StartsWith('"') || !response.ETag.EndsWith('"'))
			throw new ContractViolationException("Draft mutation omitted its strong ETag.");
		return new(envelope.Data, response.ETag);
	}
	/// <summary>
	/// Returns the id unchanged after validation; no escaping is applied.
	/// </summary>
	private static string Safe(string id) { ClientDeviceContract.RequireIdentifier(id, "draft"); return id; }
}
