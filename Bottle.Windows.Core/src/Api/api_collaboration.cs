/*
 * Wraps the organization's directory and presence operations around LockedOperationExecutor,
 * turning caller input into an operation request and the JSON reply into typed records. Each call
 * checks its input first, runs one named operation under the given organization context, and
 * parses the reply against a named schema. Any page or value whose shape, size or content breaks
 * the rules kept here is rejected with ContractViolationException. All list calls share one flow:
 * decode every array element, cap the count at limit, require distinct ids, then let
 * LockedApiShape build the page. Presence writes carry an optional StateETag and return the new
 * availability together with the response ETag.
 */
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
namespace Bottle.Windows.Core.Api;
/// <summary>
/// LockedPresence pairs a directory user with their availability, LockedPresenceWrite is serialized
/// as the body of the override put, and LockedETagged carries a value with the ETag returned for
/// it.
/// </summary>
public sealed record LockedPresence(LockedDirectoryUser User, LockedAvailability Availability); public sealed record LockedPresenceWrite(string State, DateTimeOffset ExpiresAt); public sealed record LockedETagged<T>(T Value, string ETag);
public sealed record LockedUserProfile(string Revision, LockedDirectoryUser User, string EmailAddress);
/// <summary>
/// Overload for the older AuthorizedOrganizationContext. FromLegacy rejects an
/// AuthorizationRevision below 1 with SessionGateException, so the cast to ulong never sees a
/// negative value. It then copies bearer, permissions, capabilities, expiry and user id from the
/// session and marks the result with the legacy_session_context tag.
/// </summary>
public sealed class LockedDirectoryService { private LockedOperationExecutor _executor; public LockedDirectoryService(LockedOperationExecutor executor){_executor=executor;} public Task<LockedDirectoryPage<LockedDirectoryCrew>> ListCrewsAsync(AuthorizedOrganizationContext context,string? query,string? cursor,int limit,CancellationToken cancellationToken)=>ListCrewsAsync(FromLegacy(context),query,cursor,limit,cancellationToken);
 /// <summary>
 /// Teammate pages are keyed on userId, so a repeated userId fails the whole page.
 /// </summary>
 public Task<LockedDirectoryPage<LockedDirectoryUser>> ListTeammatesAsync(LockedOrganizationContext context,string? query,string? cursor,int limit,CancellationToken cancellationToken)=>ListAsync("directory.teammate.list","teammate_page.v1","teammates",context,query,cursor,limit,DecodeUser,x=>x.UserId,cancellationToken);
 /// <summary>
 /// Crew pages are keyed on crewId, and DecodeCrew also rejects a negative memberCount.
 /// </summary>
 public Task<LockedDirectoryPage<LockedDirectoryCrew>> ListCrewsAsync(LockedOrganizationContext context,string? query,string? cursor,int limit,CancellationToken cancellationToken)=>ListAsync("directory.crew.list","crew_page.v1","crews",context,query,cursor,limit,DecodeCrew,x=>x.CrewId,cancellationToken);
 /// <summary>
 /// A non-null search must be non-whitespace, at most 160 UTF-16 units long and at most 640 UTF-8
 /// bytes, so 160 ASCII characters pass while 161 fail on length; a null search adds no query key.
 /// The reply's data object must hold the collection as an array. The page fails if it holds more
 /// than limit items, or two items whose identities match under ordinal comparison, e.g. ids "a"
 /// and "a" with limit 50.
 /// </summary>
 private async Task<LockedDirectoryPage<T>> ListAsync<T>(string operation,string schema,string collection,LockedOrganizationContext context,string? search,string? cursor,int limit,Func<JsonElement,T> decode,Func<T,string> identity,CancellationToken cancellationToken){LockedApiShape.RequirePageInput(cursor,limit); if(search is not null && (string.IsNullOrWhiteSpace(search) || search.Length>160 || Encoding.UTF8.GetByteCount(search)>640)) throw new ContractViolationException("Directory search is invalid."); Dictionary<string,string> query=LockedApiShape.PageQuery(cursor,limit); if(search is not null)query["query"]=search;
 using LockedOperationResponse response=await _executor.ExecuteAsync(operation,new(null,query,null,null),context,cancellationToken);JsonElement root=LockedApiShape.Parse(response,schema,context,true);JsonElement data=LockedApiShape.Object(root,"data",collection);JsonElement array=data.GetProperty(collection); if(array.ValueKind!=JsonValueKind.Array)throw new ContractViolationException("Directory collection is invalid."); T[] items=array.EnumerateArray().Select(decode).ToArray(); if(items.Length>limit || items.Select(identity).Distinct(StringComparer.Ordinal).Count()!=items.Length)throw new ContractViolationException("Directory page is invalid."); return LockedApiShape.Page(items,root,limit);} private static LockedDirectoryUser DecodeUser(JsonElement value){LockedApiShape.Exact(value,"avatarId","displayName","userId");return new(LockedApiShape.Id(value,"userId"),LockedApiShape.Name(value,"displayName"),LockedApiShape.NullableId(value,"avatarId"));} private static LockedDirectoryCrew DecodeCrew(JsonElement value){LockedApiShape.Exact(value,"crewId","displayName","memberCount");int count=value.GetProperty("memberCount").GetInt32(); if(count<0)throw new ContractViolationException("Crew member count is invalid.");return new(LockedApiShape.Id(value,"crewId"),LockedApiShape.Name(value,"displayName"),count);} private static LockedOrganizationContext FromLegacy(AuthorizedOrganizationContext context){ if(context.AuthorizationRevision<1)throw new SessionGateException("Current Organization authorization is required.");return new(context.Session.Bearer,context.OrganizationId,(ulong)context.AuthorizationRevision,context.Session.PermissionSet,context.Session.Capabilities,context.Session.ExpiresAt,context.Session.UserId,"legacy_session_context");}}
/// <summary>
/// Reads organization presence and sets or clears the caller's own availability override.
/// </summary>
public sealed class LockedPresenceService { private LockedOperationExecutor _executor; public LockedPresenceService(LockedOperationExecutor executor){_executor=executor;}
 /// <summary>
 /// ListAsync follows the directory paging rules, keyed on user id. PutMeAsync accepts only
 /// available, busy or away with a future ExpiresAt and sends camelCase JSON, while DeleteMeAsync
 /// sends no body. MutateAsync adds StateETag only when an ETag is given, then requires the
 /// returned source to match the call: user_override after a put, automatic after a delete.
 /// DecodeAvailability sets expiresAt exactly when source is user_override: automatic with a null
 /// expiry passes, automatic with an expiry fails, and a user_override may never be offline.
 /// </summary>
 public async Task<LockedDirectoryPage<LockedPresence>> ListAsync(LockedOrganizationContext context,string? cursor,int limit,CancellationToken cancellationToken){LockedApiShape.RequirePageInput(cursor,limit); using LockedOperationResponse response=await _executor.ExecuteAsync("presence.list",new(null,LockedApiShape.PageQuery(cursor,limit),null,null),context,cancellationToken);JsonElement root=LockedApiShape.Parse(response,"presence_page.v1",context,true);JsonElement data=LockedApiShape.Object(root,"data","presence");JsonElement array=data.GetProperty("presence"); if(array.ValueKind!=JsonValueKind.Array)throw new ContractViolationException("Presence collection is invalid."); LockedPresence[] items=array.EnumerateArray().Select(DecodePresence).ToArray(); if(items.Length>limit || items.Select(x=>x.User.UserId).Distinct(StringComparer.Ordinal).Count()!=items.Length)throw new ContractViolationException("Presence page is invalid.");return LockedApiShape.Page(items,root,limit);} public async Task<LockedETagged<LockedAvailability>> PutMeAsync(LockedOrganizationContext context,LockedPresenceWrite write,string? currentETag,CancellationToken cancellationToken){ if(!(write.State is "available" or "busy" or "away") || write.ExpiresAt<=DateTimeOffset.UtcNow)throw new ContractViolationException("Presence override is invalid."); return await MutateAsync("presence.me.put","presence_override_updated.v1",context,currentETag,JsonSerializer.SerializeToUtf8Bytes(write,RequestJson),"user_override",cancellationToken);} public Task<LockedETagged<LockedAvailability>> DeleteMeAsync(LockedOrganizationContext context,string? currentETag,CancellationToken cancellationToken)=>MutateAsync("presence.me.delete","presence_override_cleared.v1",context,currentETag,null,"automatic",cancellationToken); private async Task<LockedETagged<LockedAvailability>> MutateAsync(string operation,string schema,LockedOrganizationContext context,string? currentETag,byte[]? body,string expectedSource,CancellationToken cancellationToken){using LockedOperationResponse response=await _executor.ExecuteAsync(operation,new(null,null,currentETag is null?null:new Dictionary<string,string>{["StateETag"]=currentETag},body),context,cancellationToken);JsonElement root=LockedApiShape.Parse(response,schema,context);LockedAvailability current=DecodeAvailability(root.GetProperty("availability")); if(current.Source!=expectedSource)throw new ContractViolationException("Availability source is invalid.");return new(current,response.ETag!);} private static LockedPresence DecodePresence(JsonElement value){LockedApiShape.Exact(value,"availability","user");JsonElement user=value.GetProperty("user");LockedApiShape.Exact(user,"avatarId","displayName","userId");return new(new(LockedApiShape.Id(user,"userId"),LockedApiShape.Name(user,"displayName"),LockedApiShape.NullableId(user,"avatarId")),DecodeAvailability(value.GetProperty("availability")));} private static LockedAvailability DecodeAvailability(JsonElement value){LockedApiShape.Exact(value,"changedAt","expiresAt","revision","source","state");string state=LockedApiShape.Required(value,"state"), source=LockedApiShape.Required(value,"source"); if(state is not("available" or "busy" or "away" or "offline") || source is not("automatic" or "user_override") || source=="user_override"&&state=="offline")throw new ContractViolationException("Availability state is invalid.");DateTimeOffset? expires=LockedApiShape.NullableDate(value,"expiresAt"); if((source=="automatic")==expires.HasValue)throw new ContractViolationException("Availability expiry is invalid.");return new(state,source,LockedApiShape.Revision(value,"revision"),value.GetProperty("changedAt").GetDateTimeOffset(),expires);} private static readonly JsonSerializerOptions RequestJson=new(JsonSerializerDefaults.Web);}
