/*
 * Issues realtime tickets and drives sync catch-up over an injected JSON transport: manifest,
 * snapshot pages, delta pages and the final completion. Each decoded response is unwrapped from a
 * success envelope with strict options and checked against the request that produced it. Its body
 * bytes are cleared in a finally block, even when decoding fails. SnapshotRawAsync instead returns
 * the raw response uncleared, and DecodeSnapshot decodes it separately. Session problems raise
 * SessionGateException, and response problems raise ContractViolationException.
 */
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using System.Net.Http;
using System.Text.Json;

namespace Bottle.Windows.Core.Api;

public sealed class RealtimeApiService(IBottleJsonTransport transport)
{
    public Task<RealtimeTicket> IssueBootstrapTicketAsync(
        ProductSession session,string appVersion,CancellationToken cancellationToken)
    {
        // A bootstrap session must be unexpired, carry revision 1 or more, name an organization
        // and a device, and have no cache generation yet. The context is built with an empty cache
        // generation, so this path skips RequireRealtime and calls the core method directly.
        if(session.ExpiresAt<=DateTimeOffset.UtcNow||session.AuthorizationRevision<1||
            string.IsNullOrWhiteSpace(session.OrganizationId)||string.IsNullOrWhiteSpace(session.ClientDeviceId)||
            session.CacheGeneration.Length!=0)
        {throw new SessionGateException("Realtime bootstrap session is invalid.");}
        var context=new AuthorizedOrganizationContext(
            session,session.OrganizationId,session.AuthorizationRevision,string.Empty);
        return IssueTicketCoreAsync(context,appVersion,cancellationToken);
    }

    public async Task<RealtimeTicket> IssueTicketAsync(
        AuthorizedOrganizationContext context,string appVersion,CancellationToken cancellationToken)
    {
        RequireRealtime(context);
        return await IssueTicketCoreAsync(context,appVersion,cancellationToken);
    }

    private async Task<RealtimeTicket> IssueTicketCoreAsync(
        AuthorizedOrganizationContext context,string appVersion,CancellationToken cancellationToken)
    {
        RequireRealtimeCapabilities(context.Session);
        var request=RealtimeTicketRequest.Windows(
            context.Session.ClientDeviceId,context.OrganizationId,appVersion);
        var response=await transport.SendAsync(
            HttpMethod.Post,"/api/v2/realtime/tickets",context,request,null,null,cancellationToken);
        try{
            // RealtimeContract.Validate receives the current time, and the body is still cleared
            // if it throws.
            var ticket=Decode<RealtimeTicket>(response.Body,"realtime ticket");
            RealtimeContract.Validate(ticket,DateTimeOffset.UtcNow);return ticket;
        }finally{Array.Clear(response.Body);}
    }

    public async Task<RealtimeSyncManifest> ManifestAsync(
        AuthorizedOrganizationContext context,string catchupId,CancellationToken cancellationToken)
    {
        var response=await GetAsync(
            context,"/api/v2/sync/manifest?catchupId="+Escape(catchupId),cancellationToken);
        try{return Decode<RealtimeSyncManifest>(response.Body,"sync manifest");}
        finally{Array.Clear(response.Body);}
    }

    public async Task<BottleJsonResponse> SnapshotRawAsync(AuthorizedOrganizationContext context,
        string catchupId,string resource,string? cursor,int limit,CancellationToken cancellationToken)
    {
        // Limits outside 1 to 500 are rejected before any request is sent.
        if(limit is<1 or>500)throw new ContractViolationException("Snapshot limit is invalid.");
        var route="/api/v2/sync/snapshot?catchupId="+Escape(catchupId)+"&resource="+Escape(resource)+
            "&limit="+limit;
        // Unlike catchupId and resource, the cursor is only escaped and is not checked by
        // RequireIdentifier.
        if(cursor is not null)route+="&cursor="+Uri.EscapeDataString(cursor);
        return await GetAsync(context,route,cancellationToken);
    }

    /// <summary>
    /// The caller passes the resource it requested, so a page that answers a different resource is
    /// rejected.
    /// </summary>
    public SyncSnapshotPage DecodeSnapshot(byte[] body,string expectedResource)
    {
        var page=Decode<SyncSnapshotPage>(body,"sync snapshot");
        if(page.Resource!=expectedResource||page.Items is null)
            throw new ContractViolationException("Sync snapshot resource changed.");
        return page;
    }

    public async Task<SyncDeltaPage> DeltaAsync(
        AuthorizedOrganizationContext context,string catchupId,long afterSequence,int limit,
        CancellationToken cancellationToken)
    {
        if(afterSequence<0||limit is<1 or>500)
            throw new ContractViolationException("Delta boundary is invalid.");
        var route="/api/v2/sync/delta?catchupId="+Escape(catchupId)+
            "&afterSequence="+afterSequence+"&limit="+limit;
        var response=await GetAsync(context,route,cancellationToken);
        try{var page=Decode<SyncDeltaPage>(response.Body,"sync delta");ValidateDelta(page,afterSequence);return page;}
        finally{Array.Clear(response.Body);}
    }

    public async Task<CatchupCompletion> CompleteAsync(
        AuthorizedOrganizationContext context,string receiverId,
        CatchupCompletionRequest request,CancellationToken cancellationToken)
    {
        var response=await transport.SendAsync(HttpMethod.Post,
            "/api/v2/realtime/receivers/"+Safe(receiverId)+"/catch-up/complete",context,request,
            request.AttemptId,null,cancellationToken);
        try{
            var completion=Decode<CatchupCompletion>(response.Body,"catch-up completion");
            // Worked case: applied 40, accepted 40, watermark 45, not eligible, and
            // nextAfterSequence 40 with a sync token passes. The same case throws if
            // nextAfterSequence is null or the token is blank. An accepted sequence below 40, or a
            // watermark below the accepted sequence, always throws.
            var cursorAdvanced=completion.NextAfterSequence is {} cursor &&
                cursor==completion.AcceptedSequence &&
                !string.IsNullOrWhiteSpace(completion.SyncToken);
            if(completion.AcceptedSequence<request.AppliedThroughSequence||
                completion.HighWatermark<completion.AcceptedSequence||
                (!completion.Eligible&&!cursorAdvanced))
                throw new ContractViolationException("Catch-up completion regressed.");
            return completion;
        }finally{Array.Clear(response.Body);}
    }

    private Task<BottleJsonResponse> GetAsync(
        AuthorizedOrganizationContext context,string route,CancellationToken cancellationToken)=>
        transport.SendAsync(HttpMethod.Get,route,context,null,null,null,cancellationToken);

    /// <summary>
    /// A null result, success false, or null data each throws, with name included in the message.
    /// </summary>
    private static T Decode<T>(byte[] bytes,string name)
    {
        var envelope=JsonSerializer.Deserialize<ObjectEnvelope<T>>(
            bytes,CommunicationsJson.StrictOptions)??throw new ContractViolationException(name+" decoded to null.");
        if(!envelope.Success||envelope.Data is null)throw new ContractViolationException(name+" was unsuccessful.");
        return envelope.Data;
    }

    /// <summary>
    /// Sequences must rise strictly from afterSequence and stay within ThroughSequence. With
    /// afterSequence 10 and through 13, the sequence 11 then 13 passes, while 11 then 11, or any
    /// 14, throws. Each EventId may appear only once, only the communications domain with upsert or
    /// delete is allowed, and an empty page passes when the watermarks hold.
    /// </summary>
    private static void ValidateDelta(SyncDeltaPage page,long afterSequence)
    {
        if(page.ThroughSequence<afterSequence||page.HighWatermark<page.ThroughSequence)
            throw new ContractViolationException("Sync delta watermark regressed.");
        var previous=afterSequence;var seen=new HashSet<string>(StringComparer.Ordinal);
        foreach(var item in page.Changes)
        {
            if(item.Sequence<=previous||item.Sequence>page.ThroughSequence||item.Domain!="communications"||
                item.Operation is not("upsert"or"delete")||!seen.Add(item.EventId))
                throw new ContractViolationException("Sync delta is not monotonic.");
            previous=item.Sequence;
        }
    }
    /// <summary>
    /// Tickets for an established context also need a non-blank cache generation, in addition to
    /// the capability check.
    /// </summary>
    private static void RequireRealtime(AuthorizedOrganizationContext context)
    {
        if(string.IsNullOrWhiteSpace(context.CacheGeneration))
            throw new SessionGateException("Realtime cache authority is unavailable.");
        RequireRealtimeCapabilities(context.Session);
    }

    /// <summary>
    /// Both ticket paths reach this check, which needs a device ID and the communications.v1
    /// capability.
    /// </summary>
    private static void RequireRealtimeCapabilities(ProductSession session)
    {
        if(session.ClientDeviceId.Length==0||!session.Capabilities.Contains("communications.v1"))
            throw new SessionGateException("Realtime capability is unavailable.");
    }

    private static string Escape(string value)
    {ClientDeviceContract.RequireIdentifier(value,"realtime identifier");return Uri.EscapeDataString(value);}
    /// <summary>
    /// Validates the receiver ID but, unlike Escape, inserts it into the path unescaped.
    /// </summary>
    private static string Safe(string value){ClientDeviceContract.RequireIdentifier(value,"receiver");return value;}
}
