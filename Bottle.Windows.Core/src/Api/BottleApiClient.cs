/*
 * Fetches one page of activity conversations for an organization. It builds the route and checks
 * it, adds the organization header and bearer authorization, and sends the request. A 401 or 403
 * response becomes a session-gate exception; otherwise the body is decoded together with the same
 * organization id.
 */
namespace Bottle.Windows.Core.Api;

using System.Net;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

public sealed class BottleApiClient {
	private readonly HttpClient http;
	public BottleApiClient(HttpClient httpClient)=>http=httpClient;
	public async Task<ListEnvelope<ActivityConversation>> GetAllAsync(
		AuthorizedOrganizationContext context,string? cursor,CancellationToken cancellationToken
	) {
		var route=BottleApiRoutes.ActivityConversations(cursor);
		BottleApiRoutes.RequireProductRoute(route);
		// The request and response are both disposed when the method returns, after the body has
		// been fully read into a byte array.
		using var request=new HttpRequestMessage(HttpMethod.Get,route);
		request.Headers.TryAddWithoutValidation(
			"X-Bottle-Organization-Id",context.OrganizationId);
		context.Session.Bearer.Authorize(request);
		using var response=await http.SendAsync(
			request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);
		// This check comes before EnsureSuccessStatusCode, so a revoked session raises
		// SessionGateException rather than a generic HttpRequestException.
		if(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
			throw new SessionGateException(
				"Bottle authorization was revoked; protected state must be purged.");
		response.EnsureSuccessStatusCode();
		return CommunicationsJson.DecodeAllResponse(
			await response.Content.ReadAsByteArrayAsync(cancellationToken),
			context.OrganizationId);
	}
}
