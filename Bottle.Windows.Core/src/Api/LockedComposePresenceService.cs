/*
 * Wraps a locked operation executor for two kinds of compose work: presence leases on an SMS
 * conversation or email thread, and reading, updating, deleting and sending email drafts. Each
 * public call first checks the caller's context against the current session and the needed
 * capability. It then sends the request with the session bearer and decodes a JSON success
 * envelope. It also checks that the response echoes the requested identity and carries a strong
 * ETag where one is required. Leases live only in memory under one lock and are cleared whenever
 * the bound authorization context changes, so heartbeat and stop only work on a lease recorded by
 * an earlier start or heartbeat in the same context. Transport failures and cancellations the
 * caller did not request become outcome-unknown errors that carry a retry binding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
namespace Bottle.Windows.Core.Api { public sealed class LockedComposePresenceService { private LockedOperationExecutor _executor;private ScopedResponseCache _cache;private ComposePresenceConvergence _presence;
 /// <summary>
 /// _gate guards both _leases and _leaseContext, which change together. Lease ids are compared
 /// ordinally. The serializer options use web defaults, omit null properties when writing, and
 /// reject response members with no matching record property. That rejection raises a
 /// JsonException, which is not an outcome-unknown type, so it reaches the caller unchanged.
 /// </summary>
 private readonly object _gate = new(); private readonly Dictionary<string,LockedComposePresenceLease> _leases = new(StringComparer.Ordinal); private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){DefaultIgnoreCondition=JsonIgnoreCondition.WhenWritingNull,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow}; private AuthorizedOrganizationContext? _leaseContext;
    /// <summary>
    /// The presence convergence collaborator is purged whenever the lease table is cleared, both by
    /// Purge and by a context change in Bind.
    /// </summary>
    public LockedComposePresenceService(LockedOperationExecutor executor,ScopedResponseCache cache,ComposePresenceConvergence presence){_executor=executor;_cache=cache;_presence=presence;}
    /// <summary>Starts an SMS-conversation or email-thread presence lease for the authorized organization, account, and client instance.</summary>
    public async Task<LockedComposePresenceLease> StartAsync(AuthorizedOrganizationContext context,LockedComposePresenceTarget target,string idempotencyKey,CancellationToken cancellationToken){RequirePresence(context);Validate(target);RequireIdempotencyKey(idempotencyKey);Bind(context);try{await using var response=await ExecuteAsync("compose_presence.start",context,new LockedOperationRequest(null,null,Headers(("Idempotency-Key",idempotencyKey)),Body(new{contextType=target.ContextType,contextId=target.ContextId,accountId=target.AccountId,clientInstanceId=target.ClientInstanceId})),cancellationToken);var lease=ValidateLease(DecodeData<ProductPresenceLeaseEnvelope>(response,true).Presence,target,RequireStrongETag(response.ETag));lock(_gate)_leases[lease.LeaseId]=lease;return lease;}catch(Exception error)when(OutcomeUnknown(error,cancellationToken)){throw new LockedOutcomeUnknownException(new LockedRetryBinding("compose_presence.start",TargetKey(target),idempotencyKey,null),error);}} 
    /// <summary>Refreshes the exact transient presence lease captured at start; stale authority surfaces typed recovery.</summary>
    public async Task<LockedComposePresenceLease> HeartbeatAsync(AuthorizedOrganizationContext context,string leaseId,string etag,string idempotencyKey,CancellationToken cancellationToken){RequirePresence(context);RequireIdentifier(leaseId,"presence lease");RequireIdempotencyKey(idempotencyKey);etag=RequireStrongETag(etag);var bound=RequireLease(context,leaseId,etag);try{await using var response=await ExecuteAsync("compose_presence.heartbeat",context,new LockedOperationRequest(Path("leaseId",leaseId),null,Headers(("Idempotency-Key",idempotencyKey),("If-Match",etag)),null),cancellationToken);var lease=ValidateLease(DecodeData<ProductPresenceLeaseEnvelope>(response,true).Presence,bound.Target,RequireStrongETag(response.ETag));if(lease.LeaseId!=leaseId)throw new ContractViolationException("Presence heartbeat changed lease identity.");lock(_gate)_leases[leaseId]=lease;return lease;}catch(Exception error)when(OutcomeUnknown(error,cancellationToken)){throw new LockedOutcomeUnknownException(new LockedRetryBinding("compose_presence.heartbeat",leaseId,idempotencyKey,etag),error);}} 
    /// <summary>Clears the exact lease only after product acknowledgement.</summary>
    public async Task StopAsync(AuthorizedOrganizationContext context,string leaseId,string etag,string idempotencyKey,CancellationToken cancellationToken){RequirePresence(context);RequireIdentifier(leaseId,"presence lease");RequireIdempotencyKey(idempotencyKey);etag=RequireStrongETag(etag);RequireLease(context,leaseId,etag);try{await using var response=await ExecuteAsync("compose_presence.stop",context,new LockedOperationRequest(Path("leaseId",leaseId),null,Headers(("Idempotency-Key",idempotencyKey),("If-Match",etag)),null),cancellationToken);var acknowledgement=DecodeData<ProductAcknowledgementEnvelope>(response,false).Acknowledgement;if(acknowledgement.Operation!="compose_presence.stop"||acknowledgement.ResourceId!=leaseId)throw new ContractViolationException("Presence stop acknowledgement is inconsistent.");lock(_gate)_leases.Remove(leaseId);}catch(Exception error)when(OutcomeUnknown(error,cancellationToken)){throw new LockedOutcomeUnknownException(new LockedRetryBinding("compose_presence.stop",leaseId,idempotencyKey,etag),error);}} 
    /// <summary>Reads a complete server-owned draft revision with its exact strong ETag required by the update/delete/send CAS contracts.</summary>
    public async Task<LockedDraftDocument> ReadDraftAsync(AuthorizedOrganizationContext context,string emailDraftId,CancellationToken cancellationToken){RequireMailCompose(context);RequireIdentifier(emailDraftId,"email draft");Bind(context);await using var response=await ExecuteAsync("email.draft.read",context,new LockedOperationRequest(Path("emailDraftId",emailDraftId),null,null,null),cancellationToken);var draft=DecodeData<ProductDraftEnvelope>(response,true).EmailDraft;ValidateDraft(draft,emailDraftId,context);return new(draft,RequireStrongETag(response.ETag));} 
    /// <summary>Replaces a draft only when the exact strong ETag still identifies the reviewed revision.</summary>
    public async Task<LockedDraftDocument> UpdateDraftAsync(AuthorizedOrganizationContext context,string emailDraftId,string etag,object request,CancellationToken cancellationToken){RequireMailCompose(context);RequireIdentifier(emailDraftId,"email draft");etag=RequireStrongETag(etag);ArgumentNullException.ThrowIfNull(request);Bind(context);try{await using var response=await ExecuteAsync("email.draft.update",context,new LockedOperationRequest(Path("emailDraftId",emailDraftId),null,Headers(("If-Match",etag)),Body(request)),cancellationToken);var draft=DecodeData<ProductDraftEnvelope>(response,true).EmailDraft;ValidateDraft(draft,emailDraftId,context);return new(draft,RequireStrongETag(response.ETag));}catch(Exception error)when(OutcomeUnknown(error,cancellationToken)){throw new LockedOutcomeUnknownException(new LockedRetryBinding("email.draft.update",emailDraftId,null,etag),error);}} 
    /// <summary>Deletes only the exact ETag-qualified draft revision; an unproven outcome surfaces as outcome-unknown recovery.</summary>
    public async Task<LockedDraftDeleteReceipt> DeleteDraftAsync(AuthorizedOrganizationContext context,string emailDraftId,string etag,string idempotencyKey,CancellationToken cancellationToken){RequireMailCompose(context);RequireIdentifier(emailDraftId,"email draft");RequireIdempotencyKey(idempotencyKey);etag=RequireStrongETag(etag);Bind(context);try{await using var response=await ExecuteAsync("email.draft.delete",context,new LockedOperationRequest(Path("emailDraftId",emailDraftId),null,Headers(("Idempotency-Key",idempotencyKey),("If-Match",etag)),null),cancellationToken);var receipt=DecodeData<ProductDraftDeleteEnvelope>(response,false).Deleted;if(receipt.EmailDraftId!=emailDraftId||receipt.State!="deleted"||receipt.DeletedAt==default)throw new ContractViolationException("Draft deletion receipt is inconsistent.");return receipt;}catch(Exception error)when(OutcomeUnknown(error,cancellationToken)){throw new LockedOutcomeUnknownException(new LockedRetryBinding("email.draft.delete",emailDraftId,idempotencyKey,etag),error);}} 
    /// <summary>Sends one ETag-qualified draft; a state conflict surfaces its review boundary and produces no receipt.</summary>
    public async Task<LockedEmailSendReceipt> SendDraftAsync(AuthorizedOrganizationContext context,string emailDraftId,string etag,string idempotencyKey,object request,CancellationToken cancellationToken){RequireMailCompose(context);RequireIdentifier(emailDraftId,"email draft");RequireIdempotencyKey(idempotencyKey);etag=RequireStrongETag(etag);ArgumentNullException.ThrowIfNull(request);Bind(context);try{await using var response=await ExecuteAsync("email.draft.send",context,new LockedOperationRequest(Path("emailDraftId",emailDraftId),null,Headers(("Idempotency-Key",idempotencyKey),("If-Match",etag)),Body(request)),cancellationToken);var receipt=DecodeData<ProductEmailSendEnvelope>(response,false).Send;if(receipt.State!="accepted"||receipt.IdempotencyKey!=idempotencyKey||string.IsNullOrWhiteSpace(receipt.OperationId))throw new ContractViolationException("Email send receipt is inconsistent.");return receipt;}catch(LockedOperationException error)when(error.Error.Code=="state_conflict"){throw DecodeCollision(error,emailDraftId,idempotencyKey,etag);}catch(Exception error)when(OutcomeUnknown(error,cancellationToken)){throw new LockedOutcomeUnknownException(new LockedRetryBinding("email.draft.send",emailDraftId,idempotencyKey,etag),error);}} 
    /// <summary>Drops transient lease and presence state only.</summary>
    public void Purge(){lock(_gate){_leases.Clear();_leaseContext=null;}_presence.Purge();}
    /// <summary>
    /// Every request goes through here with the session bearer as an access credential. A
    /// locked-operation error that AuthorizationLost classifies as lost authorization clears local
    /// lease state. It also purges and persists the scoped cache for this context, then surfaces as
    /// a SessionGateException without the original error attached. Every other exception
    /// propagates, so the callers' outcome-unknown filters see transport failures directly. A
    /// SessionGateException does not match those filters.
    /// </summary>
    private async Task<LockedOperationResponse> ExecuteAsync(string operationId,AuthorizedOrganizationContext context,LockedOperationRequest request,CancellationToken cancellationToken){try{return await _executor.ExecuteAsync(operationId,LockedCredential.Access(context.Session.Bearer),request,context,cancellationToken);}catch(LockedOperationException error)when(AuthorizationLost(error)){Purge();await _cache.PurgeAndPersistAsync(context,cancellationToken);throw new SessionGateException("Compose authorization was revoked.");}} 
    /// <summary>
    /// Bind runs first, so after a context change the table is empty and any lookup fails. The
    /// stored ETag must equal the supplied one exactly. After a heartbeat stores a newer ETag, the
    /// older one is refused. The stored lease is returned so heartbeat can validate the response
    /// against the target captured at start.
    /// </summary>
    private LockedComposePresenceLease RequireLease(AuthorizedOrganizationContext context,string leaseId,string etag){Bind(context);lock(_gate){if(!_leases.TryGetValue(leaseId,out var lease)||lease.ETag!=etag)throw new SessionGateException("Exact transient presence lease is unavailable.");return lease;}}
    /// <summary>
    /// The first call only records the context. A later context that differs in organization,
    /// authorization revision, cache generation or user drops all leases and presence state before
    /// being recorded. The stored reference is replaced even when the contexts match.
    /// </summary>
    private void Bind(AuthorizedOrganizationContext context){lock(_gate){if(_leaseContext is not null&&!Same(_leaseContext,context)){_leases.Clear();_presence.Purge();}_leaseContext=context;}}
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a missing ETag fails only when requireETag is set.
    /// Stop, delete and send pass false. A non-JSON kind or missing bytes always fails. A null
    /// decode or Success set to false throws a contract violation. The Data payload itself is
    /// returned without further checks here.
    /// </summary>
    private static T DecodeData<T>(LockedOperationResponse response,bool requireETag){if(response.Kind!=LockedResponseKind.Json||response.Bytes is null||requireETag&&response.ETag is null)throw new ContractViolationException("Locked compose response is incomplete.");var envelope=JsonSerializer.Deserialize<ProductEnvelope<T>>(response.Bytes,Json)??throw new ContractViolationException("Locked compose response decoded to null.");if(!envelope.Success)throw new ContractViolationException("Locked compose response reported failure.");return envelope.Data;}
    /// <summary>
    /// The response must echo all four target fields exactly and expire strictly after the current
    /// UTC time. An ExpiresAt equal to now is rejected. The returned lease keeps the caller's
    /// target object and the response ETag rather than the server's echoed strings.
    /// </summary>
    private static LockedComposePresenceLease ValidateLease(ProductPresenceLease value,LockedComposePresenceTarget target,string etag){RequireIdentifier(value.LeaseId,"presence lease");if(value.ContextType!=target.ContextType||value.ContextId!=target.ContextId||value.AccountId!=target.AccountId||value.ClientInstanceId!=target.ClientInstanceId||value.ExpiresAt<=DateTimeOffset.UtcNow)throw new ContractViolationException("Presence lease is inconsistent.");return new(value.LeaseId,target,value.ExpiresAt,etag);}
    /// <summary>
    /// The identity check runs before the shared compose contract, which receives the organization
    /// and session user.
    /// </summary>
    private static void ValidateDraft(EmailDraft draft,string emailDraftId,AuthorizedOrganizationContext context){if(draft.Id!=emailDraftId)throw new ContractViolationException("Draft response changed resource identity.");ComposeContract.Validate(draft,context.OrganizationId,context.Session.UserId);}
    /// <summary>
    /// The pattern compares ordinally, so only the exact strings "smsConversation" and
    /// "emailThread" pass. "EmailThread" is rejected. The three identifiers are then checked by the
    /// shared device contract.
    /// </summary>
    private static void Validate(LockedComposePresenceTarget target){if(target.ContextType is not("smsConversation" or "emailThread"))throw new ContractViolationException("Compose presence context is unsupported.");RequireIdentifier(target.ContextId,"presence context");RequireIdentifier(target.AccountId,"presence account");RequireIdentifier(target.ClientInstanceId,"client instance");}
    /// <summary>
    /// The session must still be current before the live_compose capability is consulted.
    /// </summary>
    private static void RequirePresence(AuthorizedOrganizationContext context){RequireCurrent(context);if(!context.Session.Capabilities.Contains("live_compose"))throw new SessionGateException("Live compose capability is unavailable.");}
    /// <summary>
    /// Either of the two capability spellings is enough. Both are exact, case-sensitive set
    /// lookups.
    /// </summary>
    private static void RequireMailCompose(AuthorizedOrganizationContext context){RequireCurrent(context);if(!context.Session.Capabilities.Contains("mail_compose")&&!context.Session.Capabilities.Contains("mail-compose.v1"))throw new SessionGateException("Mail compose capability is unavailable.");}
    /// <summary>
    /// The session gate is asked for a fresh context using the current time. If it differs from the
    /// caller's context in any field Same compares, the call is refused before any request is sent.
    /// </summary>
    private static void RequireCurrent(AuthorizedOrganizationContext context){if(!Same(ProductSessionGate.RequireCommunications(context.Session,context.OrganizationId,DateTimeOffset.UtcNow),context))throw new SessionGateException("Product authorization context changed.");}
    /// <summary>
    /// Only these four values define sameness. The session object and bearer are not compared, so a
    /// rotated token with the same user, revision and generation counts as the same context.
    /// </summary>
    private static bool Same(AuthorizedOrganizationContext left,AuthorizedOrganizationContext right)=>left.OrganizationId==right.OrganizationId&&left.AuthorizationRevision==right.AuthorizationRevision&&left.CacheGeneration==right.CacheGeneration&&left.Session.UserId==right.Session.UserId;
    /// <summary>
    /// A 401 or 403 status counts as lost authorization whatever the error code. Any of the five
    /// codes counts whatever the status.
    /// </summary>
    private static bool AuthorizationLost(LockedOperationException error)=>error.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden||error.Error.Code is "authentication_required" or "session_expired" or "permission_denied" or "capability_unavailable" or "scope_revoked";
    /// <summary>
    /// Network and IO failures count as unknown outcomes. So does a cancellation the caller's token
    /// did not request, for example an executor timeout. A caller-requested cancellation propagates
    /// as is. Contract violations and product errors are also excluded, since the server answered.
    /// </summary>
    private static bool OutcomeUnknown(Exception error,CancellationToken callerToken)=>error is HttpRequestException or IOException||error is OperationCanceledException&&!callerToken.IsCancellationRequested;
    /// <summary>
    /// The conflict is usable only if its details form an object with both revisions as 64-bit
    /// integers of at least 1. They also need a reviewBoundary object holding a non-empty
    /// communicationId and a parsable occurredAt. A currentDraftRevision of 0 or a missing boundary
    /// makes this a contract violation instead. The resulting collision carries the same send retry
    /// binding as an outcome-unknown error would.
    /// </summary>
    private static LockedDraftCollisionException DecodeCollision(LockedOperationException error,string emailDraftId,string idempotencyKey,string etag){if(error.Error.Details is not{ValueKind:JsonValueKind.Object} details||!details.TryGetProperty("currentDraftRevision",out var draftRevision)||!draftRevision.TryGetInt64(out var currentDraftRevision)||currentDraftRevision<1||!details.TryGetProperty("currentThreadRevision",out var threadRevision)||!threadRevision.TryGetInt64(out var currentThreadRevision)||currentThreadRevision<1||!details.TryGetProperty("reviewBoundary",out var boundary)||boundary.ValueKind!=JsonValueKind.Object||!boundary.TryGetProperty("communicationId",out var idValue)||idValue.GetString() is not{Length:>0}communicationId||!boundary.TryGetProperty("occurredAt",out var occurredValue)||!occurredValue.TryGetDateTimeOffset(out var occurredAt))throw new ContractViolationException("Draft collision omitted its safe review boundary.");RequireIdentifier(communicationId,"review communication");return new(new(emailDraftId,currentDraftRevision,currentThreadRevision,communicationId,occurredAt,new("email.draft.send",emailDraftId,idempotencyKey,etag)));}
    /// <summary>
    /// The value is returned unchanged, so it can be echoed in If-Match and compared exactly. The
    /// shortest accepted value is three characters, such as a quoted single letter. An empty quoted
    /// pair has length 2 and fails. Any "W/" prefix, in either case, fails.
    /// </summary>
    private static string RequireStrongETag(string? value){if(value is null||value.StartsWith("W/",StringComparison.OrdinalIgnoreCase)||value.Length<3||value[0]!='"'||value[^1]!='"')throw new ContractViolationException("A strong exact ETag is required.");return value;}
    /// <summary>
    /// Keys from 8 to 200 characters inclusive are accepted. A 7-character key, or any key
    /// containing a space, tab or newline, is rejected.
    /// </summary>
    private static void RequireIdempotencyKey(string value){if(value.Length is<8 or>200||value.Any(char.IsWhiteSpace))throw new ContractViolationException("Idempotency key is invalid.");}
    /// <summary>
    /// Identifier rules are delegated to the shared device contract, so presence, draft and review
    /// identifiers all follow one rule.
    /// </summary>
    private static void RequireIdentifier(string value,string kind)=>ClientDeviceContract.RequireIdentifier(value,kind);
    /// <summary>
    /// Start has no lease id yet, so its retry binding uses this colon-joined target, for example
    /// "emailThread:t1:a1:c1".
    /// </summary>
    private static string TargetKey(LockedComposePresenceTarget target)=>$"{target.ContextType}:{target.ContextId}:{target.AccountId}:{target.ClientInstanceId}";
    /// <summary>
    /// Body serializes by runtime type, so anonymous objects and untyped request objects keep all
    /// their properties, in camelCase with nulls dropped. Headers builds an ordinal dictionary, so
    /// a repeated header name throws during ToDictionary. The private records fix the exact
    /// response shapes, and unknown members are refused at decode.
    /// </summary>
    private static byte[] Body(object value)=>JsonSerializer.SerializeToUtf8Bytes(value,value.GetType(),Json);private static IReadOnlyDictionary<string,string> Path(string name,string value)=>new Dictionary<string,string>(StringComparer.Ordinal){[name]=value};private static IReadOnlyDictionary<string,string> Headers(params(string Name,string Value)[] values)=>values.ToDictionary(value=>value.Name,value=>value.Value,StringComparer.Ordinal);private sealed record ProductEnvelope<T>(bool Success,T Data);private sealed record ProductPresenceLeaseEnvelope(ProductPresenceLease Presence);private sealed record ProductPresenceLease(string LeaseId,string ContextType,string ContextId,string AccountId,string ClientInstanceId,DateTimeOffset ExpiresAt);private sealed record ProductAcknowledgementEnvelope(ProductAcknowledgement Acknowledgement);private sealed record ProductAcknowledgement(string Operation,string ResourceId);private sealed record ProductDraftEnvelope(EmailDraft EmailDraft);private sealed record ProductDraftDeleteEnvelope(LockedDraftDeleteReceipt Deleted);private sealed record ProductEmailSendEnvelope(LockedEmailSendReceipt Send); }}
