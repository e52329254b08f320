/*
 * Checks the registries of HTTP operations embedded in the assembly, then sends one HTTP request
 * per call and accepts only what those registries allow. The constructor loads the main registry
 * of 118 operations and the session registry of 5 operations, checking hashes and counts. The
 * shared cache_sync protocol of 8 operations is loaded lazily on first use. Both ExecuteAsync
 * overloads and OpenSharedStreamAsync lead into ExecuteCoreAsync, which runs lookup, credential
 * and input checks, readiness gates, URL binding, headers and body, the send, and then response
 * classification. A failing response is decoded and thrown; a successful one is handed to
 * LockedOperationResponse, and the HttpResponseMessage is disposed on any exception before that.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.Contracts;
namespace Bottle.Windows.Core.Api;

/// <summary>Closed execution over the locked Product API admission.</summary>
public sealed class LockedOperationExecutor
{
    /// <summary>Effective registry identity supporting the immutable registry member.</summary>
    public const string EffectiveContractSha256 = "251b52aa3e84f1f00b44ccd6944390abb1172a8b7861beef5e9c462063b47aa8";
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes: the largest non-shared body ReadBoundedAsync will buffer.
    /// Shared operations use a 1 MiB limit instead.
    /// </summary>
    private const int MaxBufferedBytes = 4 * 1024 * 1024; // locked Product JSON/problem bound
    /// <summary>
    /// LoadShared compares the lowercase hex SHA-256 of the raw shared protocol resource bytes
    /// against this value before parsing them.
    /// </summary>
    internal const string SharedProtocolSha256 = "f92a6bf325308c9389f6513d4960280f022e7080f05556e725327cb90a221b40";
    private readonly HttpClient _client;
    /// <summary>
    /// Optional readiness checks, each consulted only when not null. _networkReady gates every
    /// send, _currentWindowReady can admit communication calls while the network check fails, and
    /// _sharedCurrentReady gates shared and session-admission calls before and after the request.
    /// </summary>
    private readonly Func<bool>? _networkReady, _currentWindowReady, _sharedCurrentReady;
    /// <summary>
    /// Main registry keyed by operationId with ordinal comparison; ExecuteCoreAsync looks here
    /// first.
    /// </summary>
    private readonly IReadOnlyDictionary<string, RuntimeOperation> _operations;
    /// <summary>
    /// Session registry with exactly five ids; it is looked up only after the main registry misses.
    /// </summary>
    private readonly IReadOnlyDictionary<string, RuntimeOperation> _sessionOperations;
    /// <summary>
    /// Shared empty map that stands in for null header, path or query dictionaries, so the loops
    /// and set comparisons need no null checks.
    /// </summary>
    private static IReadOnlyDictionary<string,string> Empty {get;} = new Dictionary<string,string>();
    /// <summary>
    /// Shape of the session registry JSON. OperationCount and SourceSHA256 are checked in the
    /// constructor against fixed values.
    /// </summary>
    private sealed record SessionAdmissionPin([property:JsonPropertyName("sourceSHA256")]string SourceSHA256,[property:JsonPropertyName("operationCount")]int OperationCount,[property:JsonPropertyName("operations")]List<RuntimeOperation> Operations);
    /// <summary>
    /// Shape of the main registry JSON. The manifest hash, counts and provenance hash are all
    /// checked in the constructor before any operation is indexed.
    /// </summary>
    private sealed record RuntimePin([property:JsonPropertyName("immutableManifestSha256")]string ImmutableManifestSha256,[property:JsonPropertyName("requiredOperationCount")]int RequiredOperationCount,[property:JsonPropertyName("operations")]List<RuntimeOperation> Operations,[property:JsonPropertyName("provenance")]RuntimeProvenance Provenance);
    private sealed record RuntimeProvenance([property:JsonPropertyName("effectiveContractSha256")]string EffectiveContractSha256);
    /// <summary>
    /// One operation contract. The main and session registries deserialize into it, and LoadShared
    /// builds the shared operations into the same shape, so ExecuteCoreAsync treats all three
    /// sources alike.
    /// </summary>
    private sealed record RuntimeOperation([property:JsonPropertyName("operationId")]string OperationId,[property:JsonPropertyName("method")]string Method,[property:JsonPropertyName("path")]string Path,[property:JsonPropertyName("activeOrganizationRequired")]bool ActiveOrganizationRequired,[property:JsonPropertyName("requiredCredential")]RuntimeCredential RequiredCredential,[property:JsonPropertyName("requestAuthority")]RuntimeRequestAuthority RequestAuthority,[property:JsonPropertyName("success")]List<RuntimeStatus> Success,[property:JsonPropertyName("errors")]List<RuntimeErrorStatus> Errors,[property:JsonPropertyName("responseContentTypes")]List<string> ResponseContentTypes);
    private sealed record RuntimeCredential([property:JsonPropertyName("credentialKind")]string? CredentialKind,[property:JsonPropertyName("name")]string Name,[property:JsonPropertyName("scheme")]string? Scheme);
    /// <summary>
    /// Allowed and required inputs of an operation. ExecuteCoreAsync treats BodyAllowed as a
    /// requirement: a body-allowed operation with no body is rejected.
    /// </summary>
    private sealed record RuntimeRequestAuthority([property:JsonPropertyName("path")]List<string> Path,[property:JsonPropertyName("requiredPath")]List<string> RequiredPath,[property:JsonPropertyName("query")]List<string> Query,[property:JsonPropertyName("requiredQuery")]List<string> RequiredQuery,[property:JsonPropertyName("headers")]List<string> Headers,[property:JsonPropertyName("requiredHeaders")]List<string> RequiredHeaders,[property:JsonPropertyName("contentType")]string? ContentType,[property:JsonPropertyName("bodyAllowed")]bool BodyAllowed);
    /// <summary>
    /// A null Schema means ValidateJson does not check the response meta for that success status.
    /// </summary>
    private sealed record RuntimeStatus([property:JsonPropertyName("status")]int Status,[property:JsonPropertyName("schema")]string? Schema);
    private sealed record RuntimeErrorStatus([property:JsonPropertyName("status")]int Status,[property:JsonPropertyName("codes")]List<string> Codes);
    /// <summary>
    /// The revision is held as a string because ValidateJson compares it with the string
    /// meta.authorizationRevision in responses; for example, revision 7 must appear as "7".
    /// </summary>
    private sealed record LockedExecutionScope(string OrganizationId,string AuthorizationRevision);
    /// <summary>Creates an executor only for OpenAPI-derived HTTPS/loopback origins.</summary>
    public LockedOperationExecutor(HttpClient client,Func<bool>? networkReady=null,Func<bool>? currentWindowReady=null,Func<bool>? sharedCurrentReady=null)
    {
        if(client.BaseAddress is null||client.BaseAddress.UserInfo.Length!=0||(client.BaseAddress.Scheme!=Uri.UriSchemeHttps&&(client.BaseAddress.Scheme!=Uri.UriSchemeHttp||!client.BaseAddress.IsLoopback))) throw new InvalidOperationException("Product API origin must be HTTPS or loopback HTTP.");
        _client=client;_networkReady=networkReady;_currentWindowReady=currentWindowReady;_sharedCurrentReady=sharedCurrentReady;
            // A missing resource surfaces as an exception here, so an executor can never exist
            // without its main registry.
            using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Bottle.Windows.Core.product-api-v1.windows-required-registry.v1.json")??throw new InvalidOperationException("Locked Product API registry is absent.");
            // A JSON null document deserializes to null and is rejected here, just like a missing
            // resource.
            var pin=JsonSerializer.Deserialize<RuntimePin>(stream)??throw new InvalidOperationException("Locked Product API registry is invalid.");
            // The main registry counts as intact only if the manifest hash, the declared count,
            // the actual operation count of 118 and the provenance hash all match. Provenance may
            // be null, and then the check fails.
            if(pin.ImmutableManifestSha256!="c92a110a024367779e25acdcc0a68b5dc7c77557cc793519f59bb2322bba08f4"||pin.RequiredOperationCount!=118||pin.Operations.Count!=118||pin.Provenance?.EffectiveContractSha256!=EffectiveContractSha256) throw new InvalidOperationException("Locked Product API registry identity is invalid.");
            // ToDictionary throws on a duplicate operationId, so the count of 118 also means 118
            // distinct ids.
            _operations=pin.Operations.ToDictionary(x=>x.OperationId,StringComparer.Ordinal);
            // The session registry is copied to memory so that the same bytes are both hashed and
            // deserialized. It must then declare and contain exactly five operations whose ids
            // equal the expected set, compared ordinally in any order. ToDictionary would also
            // throw on a repeated id.
            using var sessionStream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Bottle.Windows.Core.session-admission-registry.json")??throw new InvalidOperationException("Session admission registry absent.");using var memory=new MemoryStream();sessionStream.CopyTo(memory);if(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(memory.ToArray())).ToLowerInvariant()!="78c9d0ad67a8c7a82fd5e50e86ffcc3137427d19ed164f7bc26267d2d421ad92")throw new InvalidOperationException("Session admission registry changed.");var session=JsonSerializer.Deserialize<SessionAdmissionPin>(memory.ToArray())?? throw new InvalidOperationException("Session admission registry invalid.");var expected=new[]{"session.contract.accept","session.attempt.ack","session.communication_account.select","session.cache_installation.register","session.cache_admission.read"};if(session.OperationCount!=5||session.SourceSHA256!="aec1e9a2707b9d1b0e8ce055ffe2a60d874f714b6492ba35e858414d54679317"||session.Operations.Count!=5||!session.Operations.Select(x=>x.OperationId).ToHashSet(StringComparer.Ordinal).SetEquals(expected))throw new InvalidOperationException("Session admission operation identity invalid.");_sessionOperations=session.Operations.ToDictionary(x=>x.OperationId,StringComparer.Ordinal);
    }
    /// <summary>Exact registry-typed closed session-admission operation IDs owned by this runtime.</summary>
    public IReadOnlyCollection<string> SessionAdmissionOperationIds=>_sessionOperations.Keys.ToArray();
    /// <summary>Exact registry operation IDs without credential, URL, or state exposure.</summary>
    public IReadOnlyCollection<string> OperationIds=>_operations.Keys.ToArray();
    /// <summary>Executes one current Product operation; success returns an owned response stream.</summary>
    public async Task<LockedOperationResponse> ExecuteAsync(string operationId,LockedCredential credential,LockedOperationRequest input,AuthorizedOrganizationContext? context,CancellationToken cancellationToken)
    {
        // With a context, its organization, revision and cache generation must equal those of its
        // own session. ProductSessionGate.RequireCommunications must then return a gate whose
        // revision and generation still match; otherwise it throws. Only then is a scope built, so
        // responses can be checked against that organization and revision. With no context, the
        // scope stays null, and operations that need an active organization are rejected later.
        LockedExecutionScope? scope=null;if(context is not null){if(context.OrganizationId!=context.Session.OrganizationId||context.AuthorizationRevision!=context.Session.AuthorizationRevision||context.CacheGeneration!=context.Session.CacheGeneration)throw new SessionGateException("Current exact Organization authorization context is required.");var gate=ProductSessionGate.RequireCommunications(context.Session,context.OrganizationId,DateTimeOffset.UtcNow);if(gate.AuthorizationRevision!=context.AuthorizationRevision||gate.CacheGeneration!=context.CacheGeneration)throw new SessionGateException("Product authorization context changed.");scope=new(context.OrganizationId,context.AuthorizationRevision.ToString());}
        return await ExecuteCoreAsync(operationId,credential,input,scope,cancellationToken);
    }
    /// <summary>Executes an organization operation only under the current locked context.</summary>
    public Task<LockedOperationResponse> ExecuteAsync(string operationId,LockedOperationRequest input,LockedOrganizationContext context,CancellationToken cancellationToken)
    {
        // An expired context, a blank organization id or a zero revision is refused before any
        // lookup or network work.
        if(context.ExpiresAt<=DateTimeOffset.UtcNow||string.IsNullOrWhiteSpace(context.OrganizationId)||context.AuthorizationRevision==0)throw new SessionGateException("Current locked Organization authorization is required.");
        // The credential is always an access credential built from the context bearer, so this
        // overload cannot run refresh-token or ticket operations.
        return ExecuteCoreAsync(operationId,LockedCredential.Access(context.Bearer),input,new LockedExecutionScope(context.OrganizationId,context.AuthorizationRevision.ToString()),cancellationToken);
    }
    /// <summary>Executes exactly one locked API layer-1 operation.</summary>
    private async Task<LockedOperationResponse> ExecuteCoreAsync(string operationId,LockedCredential credential,LockedOperationRequest input,LockedExecutionScope? context,CancellationToken cancellationToken)
    {
        // Only ids with this ordinal prefix may fall through to the lazily loaded shared protocol,
        // and they get the 1 MiB bounds and shared error decoding below.
        var sharedOperation=operationId.StartsWith("cache_sync.",StringComparison.Ordinal);
        // Lookup order is main, then session, then shared. For example, "cache_sync.x" missing
        // from the first two registries is tried against the shared operations, while "foo.bar"
        // missing from both throws immediately.
        if(!_operations.TryGetValue(operationId,out var operation)&&!_sessionOperations.TryGetValue(operationId,out operation)){if(!sharedOperation||!SharedOperation(operationId,out operation))throw new ContractViolationException("Operation is not Windows-required in the locked registry.");}
        // The credential mode is checked before any input handling. Session-admission body and
        // header rules apply only to ids in the session registry.
        RequireCredential(operation,credential);if(_sessionOperations.ContainsKey(operationId))RequireSessionAdmissionInput(operationId,input);
        // Three of the five session operations count as session admission for the shared-owner
        // gates; contract accept and attempt ack do not.
        var sessionAdmission=operationId is "session.communication_account.select" or "session.cache_installation.register" or "session.cache_admission.read";
        // This gate runs before sending, and it only throws when the check is supplied and returns
        // false.
        if((sharedOperation||sessionAdmission)&&_sharedCurrentReady is not null&&!_sharedCurrentReady())throw new SessionGateException("Current shared request owner changed.");
        // Operations marked as needing an active organization require a scope. Without one, the
        // response organization and revision could not be verified in ValidateJson.
        if(operation.ActiveOrganizationRequired&&context is null)throw new SessionGateException("Current exact Organization authorization context is required.");
        // Communication reads must be GET and one of the listed ids. Together with the next set,
        // they decide which operations the window readiness can admit and re-check.
        var communicationRead=operation.Method is "GET" && operationId is
            "activity_conversation.list.all" or "activity_conversation.list.account"
            or "activity_conversation.read" or "communication_account.list"
            or "internal_chat.message.list" or "internal_chat.message.read"
            or "cache.conversation.messages.list" or "activity_conversation.activity.list"
            or "notification.read" or "communication.read"
            or "internal_chat.thread.read";
        var communicationOpenOrSend=operationId is "session.communication_account.select" or "session.cache_installation.register" or "session.cache_admission.read" or "channel_thread.read" or "sms.thread.create" or "sms.message.send";
        // The send is refused only when the network check is supplied and returns false. Even
        // then, communication reads and open/send operations pass if the window check returns
        // true, and shared or session-admission operations pass if the shared check returns true.
        // A null _networkReady never blocks.
        if(_networkReady?.Invoke()==false&&!((communicationRead||communicationOpenOrSend)&&_currentWindowReady?.Invoke()==true)&&!((sharedOperation||sessionAdmission)&&_sharedCurrentReady?.Invoke()==true))throw new IOException("A current live API admission is required.");
        // The URL is bound and validated before the request exists. The credential is applied
        // before the caller's headers, so the header loop and RequiredHeaderPresent can see it.
        // Every request asks for no-store caching.
        var path=Bind(operation,input);using var request=new HttpRequestMessage(new HttpMethod(operation.Method),path);ApplyCredential(request,operation,credential);request.Headers.CacheControl=new(){NoStore=true};
        // Each supplied header must be listed for the operation, compared case-insensitively. A
        // header named like the credential header is not added again; its value must equal the
        // locked credential value exactly, or the call fails. Any other header value must pass
        // RequireValue, and a name the request header collection will not accept fails the call.
        foreach(var header in input.Headers??Empty){if(!operation.RequestAuthority.Headers.Contains(header.Key,StringComparer.OrdinalIgnoreCase))throw new ContractViolationException($"Header {header.Key} is not authorized for {operationId}.");if(operation.RequiredCredential?.Name is {} requiredCredentialName&&StringComparer.OrdinalIgnoreCase.Equals(header.Key,requiredCredentialName)){if(!StringComparer.Ordinal.Equals(header.Value,credential.Value))throw new SessionGateException("Request credential does not match the supplied locked credential.");}else if(!request.Headers.TryAddWithoutValidation(header.Key,RequireValue(header.Value)))throw new ContractViolationException($"Header {header.Key} is invalid.");}
        // A required header counts as present if the caller supplied it, or if it is the
        // credential header and ApplyCredential already put it on the request.
        bool RequiredHeaderPresent(string name)=>((input.Headers??Empty).Keys.Contains(name,StringComparer.OrdinalIgnoreCase))||(StringComparer.OrdinalIgnoreCase.Equals(operation.RequiredCredential?.Name,name)&&request.Headers.Contains(name));
        if(!operation.RequestAuthority.RequiredHeaders.All(RequiredHeaderPresent))throw new ContractViolationException("Required operation header is absent.");
        // A body needs BodyAllowed and a declared content type. The content type always comes from
        // the registry and never from the caller.
        if(input.Body is not null){if(!operation.RequestAuthority.BodyAllowed||operation.RequestAuthority.ContentType is null)throw new ContractViolationException("Request body is not authorized.");request.Content=new ByteArrayContent(input.Body);request.Content.Headers.ContentType=MediaTypeHeaderValue.Parse(operation.RequestAuthority.ContentType);}
        else if(operation.RequestAuthority.BodyAllowed)throw new ContractViolationException("Required operation body is absent.");
        // ResponseHeadersRead leaves the body unread, so stream results can be returned without
        // buffering. From here the response is owned by this method until it is handed to
        // LockedOperationResponse.
        var response=await _client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);
        try{
        // Several success entries may share one status. In that case, declared stays null below,
        // and only a JSON meta.schema can choose between them.
        var declaredSuccesses=operation.Success.Where(x=>x.Status==(int)response.StatusCode).ToArray();
        // Any status without a declared success is an error. The body is read within the bound,
        // decoded with the shared or the operation error rules, and thrown as
        // LockedOperationException. For a retryable shared error, Retry-After must be a whole
        // number of seconds from 1 to 300: "30" gives 30, while 0, 301, 2.5 or an HTTP date all
        // throw. Non-shared errors carry no retry value.
        if(declaredSuccesses.Length==0){
            // Product's shared contract explicitly defines bounded shared action errors and its versioned specialized contract/checkpoint failures, not the generic Product ApiError problem schema.
            var bytes=await ReadBoundedAsync(response,cancellationToken,sharedOperation?1024*1024:MaxBufferedBytes);var error=sharedOperation?DecodeSharedError(bytes,(int)response.StatusCode):DecodeError(bytes,operation,(int)response.StatusCode);int? retryAfter=sharedOperation&&error.Retryable?(int?)((response.Headers.RetryAfter?.Delta?.TotalSeconds is {} seconds&&seconds>=1&&seconds<=300&&Math.Truncate(seconds)==seconds)?(int)seconds:throw new ContractViolationException("Shared retry bound absent.")):null;throw new LockedOperationException(response.StatusCode,error,retryAfter);
        }
        // Shared successes must also come back with no-store set.
        var declared=declaredSuccesses.Length==1?declaredSuccesses[0]:null;if(sharedOperation&&response.Headers.CacheControl?.NoStore!=true)throw new ContractViolationException("Shared private no-store required.");
        // The full Content-Type header string, including parameters, is matched against the
        // operation's allowed list.
        var contentType=response.Content.Headers.ContentType?.ToString();if(!ContentTypeAllowed(operation,contentType))throw new ContractViolationException("Response content type is not authorized.");
        // Event streams are returned unread and need exactly one success entry for the status,
        // because no body is available to pick a schema from.
        if(contentType?.StartsWith("text/event-stream",StringComparison.OrdinalIgnoreCase)==true){if(declared is null)throw new ContractViolationException("Ambiguous streaming success contract.");var bodyStream=await response.Content.ReadAsStreamAsync(cancellationToken);return new(response,LockedResponseKind.EventStream,declared.Schema,null,bodyStream);}
        // These two operations return their body as an unread stream. The response must carry
        // no-store and a Content-Length from 1 byte to 1 GiB; a missing length fails.
        if(operationId is "recording.content.read" or "activity_conversation.export.content.read"){if(declared is null)throw new ContractViolationException("Ambiguous binary success contract.");if(response.Headers.CacheControl?.NoStore!=true||response.Content.Headers.ContentLength is not (>=1 and <=1024L*1024*1024))throw new ContractViolationException("Recording content lacks its bounded private response contract.");var binaryStream=await response.Content.ReadAsStreamAsync(cancellationToken);return new(response,LockedResponseKind.Binary,declared.Schema,null,binaryStream);}
        // Other bodies are buffered within the bound. Window and shared readiness are checked
        // again after the read, so a result is dropped if its owner changed while the request was
        // in flight.
        var json=await ReadBoundedAsync(response,cancellationToken,sharedOperation?1024*1024:MaxBufferedBytes);if(sharedOperation&&json.Length>1024*1024)throw new LockedResponseSizeException();if(((communicationRead||communicationOpenOrSend)&&_currentWindowReady?.Invoke()==false)||(sharedOperation&&_sharedCurrentReady?.Invoke()==false))throw new SessionGateException("Current presentation authority changed during the request.");
        // An empty body is a valid success only when exactly one entry matches the status. The
        // empty array is returned as the buffered bytes.
        if(json.Length==0){if(declared is null)throw new ContractViolationException("Ambiguous empty success contract.");return new(response,LockedResponseKind.Empty,declared.Schema,json,null);}
        // With several candidates, meta.schema picks one. ValidateJson then checks the schema and,
        // under a scope, the organization and revision in meta.
        if(contentType?.StartsWith("application/json",StringComparison.OrdinalIgnoreCase)==true){declared??=SelectDeclaredJsonSuccess(json,declaredSuccesses);ValidateJson(json,declared.Schema,context);return new(response,LockedResponseKind.Json,declared.Schema,json,null);}
        // Any other content type is returned as buffered bytes tagged Binary, again only with a
        // single declared success.
        if(declared is null)throw new ContractViolationException("Ambiguous non-JSON success contract.");return new(response,LockedResponseKind.Binary,declared.Schema,json,null);
        }catch{response.Dispose();throw;}
    }
    /// <summary>
    /// Header names repeated up to case are refused, since both spellings could sit in the caller's
    /// dictionary. Idempotency-Key values go to LockedSessionAdmissionService.Key, and If-Match
    /// must be a quoted "session_" tag with 32 to 112 letters, digits, underscores or hyphens.
    /// Cache admission read takes no body, only a clientId query checked by Key. The other
    /// operations need a JSON body of at most 1&lt;&lt;22 = 4,194,304 bytes whose root object has
    /// exactly the listed property names; a repeated name makes the count too large and fails. For
    /// example, {"type":"all","id":"all"} is accepted for account select, and type "number" or
    /// "mailbox" sends id to Key.
    /// </summary>
    private static void RequireSessionAdmissionInput(string operation,LockedOperationRequest input){if(input.Headers is {} actual&&actual.Keys.GroupBy(x=>x,StringComparer.OrdinalIgnoreCase).Any(x=>x.Count()!=1))throw new ContractViolationException("Repeated session admission header.");foreach(var pair in input.Headers??Empty){if(StringComparer.OrdinalIgnoreCase.Equals(pair.Key,"Idempotency-Key"))LockedSessionAdmissionService.Key(pair.Value);if(StringComparer.OrdinalIgnoreCase.Equals(pair.Key,"If-Match")&&!System.Text.RegularExpressions.Regex.IsMatch(pair.Value,"^\"session_[A-Za-z0-9_-]{32,112}\"$"))throw new ContractViolationException("Strong native session ETag required.");}if(operation=="session.cache_admission.read"){if(input.Body is not null)throw new ContractViolationException("Cache admission read has no body.");if(input.Query is null||!input.Query.TryGetValue("clientId",out var queryClient))throw new ContractViolationException("Cache admission client is required.");LockedSessionAdmissionService.Key(queryClient);return;}if(input.Body is null||input.Body.Length>1<<22)throw new ContractViolationException("Session admission body bound.");using var document=JsonDocument.Parse(input.Body);var body=document.RootElement;bool Fields(string[] names){if(body.ValueKind!=JsonValueKind.Object)return false;var actual=body.EnumerateObject().Select(x=>x.Name).ToArray();return actual.Length==names.Length&&actual.ToHashSet(StringComparer.Ordinal).SetEquals(names);}string Text(string name){if(body.GetProperty(name).ValueKind!=JsonValueKind.String)throw new ContractViolationException("Session admission text required.");return body.GetProperty(name).GetString()!;}if(operation=="session.contract.accept"){if(!Fields(["acceptedContract"])||Text("acceptedContract")!="bottle_long_lived_session.v1")throw new ContractViolationException("Unknown accepted session contract.");return;}if(operation=="session.attempt.ack"){if(!Fields(["operationId","idempotencyKey"])||Text("operationId") is not ("session.contract.accept" or "session.refresh.native"))throw new ContractViolationException("Unknown acknowledged attempt.");LockedSessionAdmissionService.Key(Text("idempotencyKey"));return;}if(operation=="session.communication_account.select"){if(Fields(["communicationAccountId"])){LockedSessionAdmissionService.Key(Text("communicationAccountId"));return;}if(!Fields(["id","type"]))throw new ContractViolationException("Communication account selector fields changed.");var type=Text("type");var identifier=Text("id");if(type=="all"){if(identifier!="all")throw new ContractViolationException("All selector identity changed.");return;}if(type is not ("number" or "mailbox"))throw new ContractViolationException("Unknown communication account type.");LockedSessionAdmissionService.Key(identifier);return;}if(operation=="session.cache_installation.register"){if(!Fields(["clientId"]))throw new ContractViolationException("Installation fields changed.");LockedSessionAdmissionService.Key(Text("clientId"));return;}throw new ContractViolationException("Unregistered session admission operation.");}
    /// <summary>Binds only locked path parameters and query parameters into an encoded relative URL.</summary>
    private static string Bind(RuntimeOperation operation,LockedOperationRequest input)
    {
        // The set of path parameter names must equal the operation's set exactly, with no extras
        // and none missing. Each "{name}" is replaced by the escaped value, so "/items/{id}" with
        // id "a b" becomes "/items/a%20b".
        var parameters=input.Path??Empty;if(!parameters.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(operation.RequestAuthority.Path))throw new ContractViolationException("Path parameters do not exactly match operation authority.");var path=operation.Path;foreach(var item in parameters)path=path.Replace("{"+item.Key+"}",Uri.EscapeDataString(RequireValue(item.Value)),StringComparison.Ordinal);
        // Query keys must be allowed, and required keys must be present. Pairs are sorted by key
        // and escaped, so {b:"2", a:"x y"} becomes "?a=x%20y&b=2". With no query, nothing is
        // appended.
        var query=input.Query??Empty;if(query.Keys.Any(key=>!operation.RequestAuthority.Query.Contains(key,StringComparer.Ordinal)))throw new ContractViolationException("Query parameter is not authorized.");if(!operation.RequestAuthority.RequiredQuery.All(query.ContainsKey))throw new ContractViolationException("Required query parameter is absent.");if(query.Count>0)path+="?"+string.Join("&",query.OrderBy(x=>x.Key).Select(x=>Uri.EscapeDataString(x.Key)+"="+Uri.EscapeDataString(RequireValue(x.Value))));
        // The final relative URL, query included, must pass BottleApiRoutes.RequireProductRoute
        // before it is used.
        BottleApiRoutes.RequireProductRoute(path);return path;
    }
    private static void RequireCredential(RuntimeOperation operation,LockedCredential supplied)
    {
        // A non-null credentialKind maps to access or refresh token, and any other value is a
        // registry error. A null kind is decided by the credential header name: one of three names
        // picks a ticket or receiver kind, otherwise the operation is anonymous.
        var expected=operation.RequiredCredential?.CredentialKind switch{"access_token"=>LockedCredentialKind.AccessToken,"refresh_token"=>LockedCredentialKind.RefreshToken,not null=>throw new InvalidOperationException("Unknown locked credential kind."),_ when operation.RequiredCredential?.Name=="Bottle-Realtime-Ticket"=>LockedCredentialKind.RealtimeTicket,_ when operation.RequiredCredential?.Name=="Bottle-Receiver-Activation"=>LockedCredentialKind.ReceiverActivation,_ when operation.RequiredCredential?.Name=="Bottle-Receiver-Refresh"=>LockedCredentialKind.ReceiverRefresh,_=>LockedCredentialKind.Anonymous};
        // The supplied kind must equal the expected kind. A non-anonymous credential also needs a
        // non-blank value or an access bearer, because && binds tighter than || here.
        if(supplied.Kind!=expected||expected!=LockedCredentialKind.Anonymous&&string.IsNullOrWhiteSpace(supplied.Value)&&supplied.AccessBearer is null)throw new SessionGateException("Exact platform credential mode is required.");
    }
    private static void ApplyCredential(HttpRequestMessage request,RuntimeOperation operation,LockedCredential credential)
    {
        // Anonymous requests get nothing. An access bearer object authorizes the request itself
        // and takes priority. Otherwise the value goes into Authorization with the registry
        // scheme, or into the named header, and a missing scheme or name throws.
        if(credential.Kind==LockedCredentialKind.Anonymous)return;var requirement=operation.RequiredCredential;if(credential.AccessBearer is not null){credential.AccessBearer.Authorize(request);return;}if(requirement.Name=="Authorization")request.Headers.Authorization=new(requirement.Scheme??throw new InvalidOperationException("Locked Authorization credential scheme is absent."),credential.Value);else request.Headers.TryAddWithoutValidation(requirement.Name??throw new InvalidOperationException("Locked credential header name is absent."),credential.Value);
    }
    private static LockedApiError DecodeError(byte[] bytes,RuntimeOperation operation,int status)
    {
        // The body must hold an error object with code, message and retryable; a missing property
        // throws from GetProperty. Exactly one error entry may exist for the status, and the code
        // must be in its list. The optional details are cloned so they outlive the disposed
        // document.
        using var document=JsonDocument.Parse(bytes);var error=document.RootElement.GetProperty("error");var code=error.GetProperty("code").GetString()??"invalid_error";var declared=operation.Errors.SingleOrDefault(x=>x.Status==status)??throw new ContractViolationException("Error status/code is not declared by the locked operation.");return declared.Codes.Contains(code,StringComparer.Ordinal)?new(code,error.GetProperty("message").GetString()??"",error.GetProperty("retryable").GetBoolean(),error.TryGetProperty("details",out var details)?details.Clone():null):throw new ContractViolationException("Error status/code is not declared by the locked operation.");
    }
    private static RuntimeStatus SelectDeclaredJsonSuccess(byte[] bytes,RuntimeStatus[] declared)
    {
        // Counting the "meta" and "schema" names rejects duplicate properties, where
        // TryGetProperty alone would quietly pick one of them. The root and meta must be objects,
        // and schema must be a string.
        using var document=JsonDocument.Parse(bytes);var root=document.RootElement;if(root.ValueKind!=JsonValueKind.Object||root.EnumerateObject().Count(x=>x.NameEquals("meta"))!=1||!root.TryGetProperty("meta",out var meta)||meta.ValueKind!=JsonValueKind.Object||meta.EnumerateObject().Count(x=>x.NameEquals("schema"))!=1||!meta.TryGetProperty("schema",out var schema)||schema.ValueKind!=JsonValueKind.String)throw new ContractViolationException("Success alternatives require one exact schema discriminator.");
        // Candidates without a schema can never be selected this way.
        var selected=declared.Where(x=>x.Schema!=null&&x.Schema==schema.GetString()).ToArray();       
        // If no candidate matches, or more than one does, the success is rejected instead of
        // guessed.
        return selected.Length==1?selected[0]:throw new ContractViolationException("Success schema is not one declared alternative.");
    }
    private static void ValidateJson(byte[] bytes,string? schema,LockedExecutionScope? context)
    {
        // The body is parsed even when the schema is null, so malformed JSON still throws. With a
        // schema, meta.schema must equal it exactly.
        using var document=JsonDocument.Parse(bytes);if(schema is null)return;var meta=document.RootElement.GetProperty("meta");if(meta.GetProperty("schema").GetString()!=schema)throw new ContractViolationException("Success schema does not match locked operation.");
        // Under a scope, the response must name the same organization and revision string. This
        // rejects a reply produced for another organization or an older authorization.
        if(context is not null&&(meta.GetProperty("organizationId").GetString()!=context.OrganizationId||meta.GetProperty("authorizationRevision").GetString()!=context.AuthorizationRevision))throw new SessionGateException("Stale or cross-Organization response was rejected.");
    }
    private static bool ContentTypeAllowed(RuntimeOperation operation,string? actual) => actual is null
        ? operation.ResponseContentTypes.Count==0
        : operation.ResponseContentTypes.Any(expected=>expected=="audio/*"
            ? actual.StartsWith("audio/",StringComparison.OrdinalIgnoreCase)
            : expected=="image/*"
                ? actual.StartsWith("image/",StringComparison.OrdinalIgnoreCase)
                : expected=="server_verified_safe_media_type" || actual.Equals(expected,StringComparison.OrdinalIgnoreCase));
    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response,CancellationToken token,int maximumBytes=MaxBufferedBytes)
    {
        // A declared Content-Length over the limit fails before reading. The running total is then
        // checked per 64 KiB chunk, which also covers bodies without a length: with a 1 MiB limit,
        // 1,048,576 bytes pass and one more byte throws. The chunk buffer is cleared whether the
        // read succeeds or fails.
        if(response.Content.Headers.ContentLength>maximumBytes)throw new LockedResponseSizeException();await using var input=await response.Content.ReadAsStreamAsync(token);using var output=new MemoryStream();var buffer=new byte[64*1024];try{for(int n;(n=await input.ReadAsync(buffer,token))>0;){if(output.Length+n>maximumBytes)throw new LockedResponseSizeException();output.Write(buffer,0,n);}return output.ToArray();}finally{Array.Clear(buffer);}
    }
    /// <summary>
    /// Path, query and header values must be non-blank and at most 8192 characters long.
    /// </summary>
    private static string RequireValue(string value){if(string.IsNullOrWhiteSpace(value)||value.Length>8192)throw new ContractViolationException("Operation value is invalid.");return value;}

    /// <summary>
    /// The shared protocol is loaded once, lazily, and hash-checked over its raw bytes. Each of its
    /// 8 operations needs the organization scope. The stream-open operation uses a realtime
    /// ticket, sends no body and expects text/event-stream. The others use a Bearer access token,
    /// JSON bodies and a versioned cache_sync schema, plus a required Idempotency-Key where the
    /// protocol says so. Error codes are grouped by status. OpenSharedStreamAsync re-checks shared
    /// ownership after the stream opens and disposes it if ownership changed.
    /// </summary>
    private static readonly Lazy<(IReadOnlyDictionary<string,RuntimeOperation>,IReadOnlyDictionary<string,(int Status,bool Retryable,string Action)>)> Shared=new(LoadShared);private static(IReadOnlyDictionary<string,RuntimeOperation>,IReadOnlyDictionary<string,(int Status,bool Retryable,string Action)>) LoadShared(){using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Bottle.Windows.Core.cache-sync-v1.protocol.json")??throw new ContractViolationException("Shared protocol is absent.");using var memory=new MemoryStream();stream.CopyTo(memory);var bytes=memory.ToArray();if(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant()!=SharedProtocolSha256)throw new ContractViolationException("Shared protocol identity differs.");using var document=JsonDocument.Parse(bytes);var root=document.RootElement;var errors=root.GetProperty("errors").EnumerateArray().ToDictionary(x=>x.GetProperty("code").GetString()!,x=>(Status:x.GetProperty("status").GetInt32(),Retryable:x.GetProperty("retryable").GetBoolean(),Action:x.GetProperty("action").GetString()!),StringComparer.Ordinal);var operations=new Dictionary<string,RuntimeOperation>(StringComparer.Ordinal);foreach(var item in root.GetProperty("operations").EnumerateArray()){var op=item.GetProperty("id").GetString()!;var openStream=op=="cache_sync.realtime.stream.open";var itemPath=item.GetProperty("path").GetString()!;var itemPathSegments=System.Text.RegularExpressions.Regex.Matches(itemPath,@"\{([^}]+)\}").Select(x=>x.Groups[1].Value).ToList();var itemIdempotencyRequired=item.GetProperty("idempotencyRequired").GetBoolean();operations.Add(op,new(op,item.GetProperty("method").GetString()!,itemPath,true,openStream?new(null,"Bottle-Realtime-Ticket",null):new("access_token","Authorization","Bearer"),new(itemPathSegments,itemPathSegments,[],[],itemIdempotencyRequired?["Idempotency-Key"]:[],itemIdempotencyRequired?["Idempotency-Key"]:[],openStream?null:"application/json",!openStream),[new(item.GetProperty("status").GetInt32(),openStream?null:$"cache_sync_{item.GetProperty("response").GetString()}.v1")],errors.GroupBy(x=>x.Value.Status).Select(x=>new RuntimeErrorStatus(x.Key,x.Select(v=>v.Key).ToList())).ToList(),openStream?["text/event-stream"]:["application/json; charset=utf-8"]));}if(operations.Count!=8)throw new ContractViolationException("Closed shared8 required.");return(operations,errors);}internal Uri SharedApiOrigin=>new(_client.BaseAddress!.GetLeftPart(UriPartial.Authority));internal async Task<LockedOperationResponse> OpenSharedStreamAsync(LockedOrganizationContext context,string connection,string ticket,CancellationToken ct){LockedSharedCacheService.Id(connection);if(!System.Text.RegularExpressions.Regex.IsMatch(ticket,"^[A-Za-z0-9_-]{43,256}$"))throw new ContractViolationException("Shared stream proof invalid.");const string op="cache_sync.realtime.stream.open";var response=await ExecuteCoreAsync(op,new(LockedCredentialKind.RealtimeTicket,ticket,null),new(new Dictionary<string,string>{["connectionId"]=connection},null,null,null),new(context.OrganizationId,context.AuthorizationRevision.ToString(System.Globalization.CultureInfo.InvariantCulture)),ct);if(_sharedCurrentReady is not null&&!_sharedCurrentReady()){await response.DisposeAsync();throw new SessionGateException("Shared stream owner changed.");}return response;}
    /// <summary>Exact registry-typed clean-break shared operation IDs; payload views are owned by SharedCacheService.</summary>
    public IReadOnlyCollection<string> SharedOperationIds=>Shared.Value.Item1.Keys.ToArray();
    /// <summary>
    /// The first call here triggers LoadShared. Its hash or count failure surfaces as an exception
    /// from Lazy on this lookup.
    /// </summary>
    private static bool SharedOperation(string id,out RuntimeOperation operation)=>Shared.Value.Item1.TryGetValue(id,out operation!);
    /// <summary>
    /// The root, error and meta objects must each have exactly the listed properties, and success
    /// must be false. The code must exist in the protocol errors with the same status, retryable
    /// flag and action. The meta requestId, schema and serverTime are checked too. Shared errors
    /// never carry details.
    /// </summary>
    private static LockedApiError DecodeSharedError(byte[] bytes,int status){using var document=JsonDocument.Parse(bytes);var root=document.RootElement;LockedSharedCacheService.Exact(root,["success","error","meta"]);if(root.GetProperty("success").GetBoolean())throw new ContractViolationException("Shared error success flag.");var failure=root.GetProperty("error");LockedSharedCacheService.Exact(failure,["code","message","retryable","action"]);var code=LockedSharedCacheService.Text(failure,"code");if(!Shared.Value.Item2.TryGetValue(code,out var disposition)||disposition.Status!=status||disposition.Retryable!=failure.GetProperty("retryable").GetBoolean()||disposition.Action!=LockedSharedCacheService.Text(failure,"action"))throw new ContractViolationException("Shared error disposition differs.");var meta=root.GetProperty("meta");LockedSharedCacheService.Exact(meta,["requestId","schema","serverTime"]);LockedSharedCacheService.Id(LockedSharedCacheService.Text(meta,"requestId"));if(LockedSharedCacheService.Text(meta,"schema")!="cache_sync_error.v1")throw new ContractViolationException("Shared error schema differs.");LockedSharedCacheService.Timestamp(LockedSharedCacheService.Text(meta,"serverTime"));return new(code,LockedSharedCacheService.Text(failure,"message"),disposition.Retryable,null);}
}
