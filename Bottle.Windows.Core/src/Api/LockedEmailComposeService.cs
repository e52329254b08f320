/*
 * Checks email draft and sending-identity requests for one organization context, sends them
 * through the shared operation executor, and strictly decodes the JSON envelope each response
 * comes back in. Each public method first checks the context's capability and permission and its
 * own arguments. It then calls executor.ExecuteAsync with an operation name plus path, query,
 * headers and body, and passes the response to Open. Open checks the response kind, the schema and
 * the exact envelope keys, and per-resource decoders then reject extra or missing fields and
 * out-of-scope results. Create, delete and send carry an idempotency key, and update, delete and
 * send carry a strong If-Match ETag. Create, delete and send turn transport failures into
 * LockedOutcomeUnknownException.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// The executor is the only instance state; every helper is static, so one instance can serve
/// concurrent calls without sharing mutable data.
/// </summary>
public sealed class LockedEmailComposeService
{
    /// <summary>
    /// Web defaults use camelCase property names, so the Body record's Format, Html and PlainText
    /// are written as format, html and plainText.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly LockedOperationExecutor executor;
    public LockedEmailComposeService(LockedOperationExecutor executor){this.executor=executor;}
    public async Task<LockedEmailDraftResource> CreateAsync(LockedOrganizationContext context,LockedEmailDraftCreate write,string idempotencyKey,CancellationToken cancellationToken)
    {
        // Arguments are checked before the try block and before any request, so a bad draft or key
        // fails locally and is never reported as an unknown outcome.
        RequireCompose(context,false);Validate(write);RequireKey(idempotencyKey);
        try {using var response=await executor.ExecuteAsync("email.draft.create",new(Headers:new Dictionary<string,string>{["Idempotency-Key"]=idempotencyKey},Body:SerializeCreate(write)),context,cancellationToken);
            // A null expected id skips the id check, because the server assigns the id of a new
            // draft.
            var outcome=DecodeDraft(response,"email_draft_created.v1",context,null);
            // The server's echo must keep the requested intent and identity; ValidateDraftValue
            // has already required the sendingIdentity key inside value.
            if(outcome.Draft.Intent!=write.Intent||Required(outcome.Draft.Value.GetProperty("sendingIdentity"),"sendingIdentityId")!=write.SendingIdentityId)throw new ContractViolationException("Created email draft does not preserve its exact intent and identity.");
            return outcome;}
        catch(Exception error) when(OutcomeUnknown(error,cancellationToken)){throw Unknown("email.draft.create","new",idempotencyKey,null,error);}
    }
    public async Task<LockedEmailDraftPage> ListAsync(LockedOrganizationContext context,string? communicationAccountId,string? cursor,int limit,CancellationToken cancellationToken)
    {
        // A null account id means no account filter, so it is only validated when present.
        RequireCompose(context,false);RequireLimit(limit);if(communicationAccountId is not null)RequireId(communicationAccountId);
        using var response=await executor.ExecuteAsync("email.draft.list",new(Query:LockedEmailReadAdapter.Query(("communicationAccountId",communicationAccountId),("cursor",cursor),("limit",limit.ToString(CultureInfo.InvariantCulture)))),context,cancellationToken);
        // The page flag makes Open demand the meta keys page, serverTime and
        // metadataLeaseExpiresAt as well as the base keys.
        using var document=Open(response,"email_draft_summary_page.v1","drafts",true);var root=document.RootElement;var data=root.GetProperty("data");var meta=root.GetProperty("meta");
        var drafts=data.GetProperty("drafts").EnumerateArray().Select(DecodeSummary).ToArray();
        // The page is rejected as a whole if it holds more items than asked for or repeats a draft
        // id. It is also rejected if any draft belongs to another account when a filter was given,
        // or to a user other than the session user. For example, limit 20 with 21 drafts throws.
        if(drafts.Length>limit||drafts.Select(x=>x.EmailDraftId).Distinct(StringComparer.Ordinal).Count()!=drafts.Length||communicationAccountId is not null&&drafts.Any(x=>x.CommunicationAccountId!=communicationAccountId)||drafts.Any(x=>x.OwnerUserId!=context.UserId))throw new SessionGateException("Email draft page crossed account or owner scope.");
        // The lease is checked after scope, so a page is returned only when every item is in scope
        // and the lease fits the session.
        var serverTime=meta.GetProperty("serverTime").GetDateTimeOffset();var leaseExpiresAt=meta.GetProperty("metadataLeaseExpiresAt").GetDateTimeOffset();RequireLease(serverTime,leaseExpiresAt,context);
        return new(drafts,LockedEmailReadAdapter.Page(meta,false),serverTime,leaseExpiresAt);
    }
    public async Task<LockedEmailDraftResource> ReadAsync(LockedOrganizationContext context,string emailDraftId,CancellationToken cancellationToken)
    {RequireCompose(context,false);RequireId(emailDraftId);using var response=await executor.ExecuteAsync("email.draft.read",new(Path:Path("emailDraftId",emailDraftId)),context,cancellationToken);return DecodeDraft(response,"email_draft.v1",context,emailDraftId);}
    public async Task<LockedEmailDraftResource> UpdateAsync(LockedOrganizationContext context,string emailDraftId,LockedEmailDraftUpdate write,string currentETag,CancellationToken cancellationToken)
    {RequireCompose(context,true);RequireId(emailDraftId);Validate(write);currentETag=RequireETag(currentETag);using var response=await executor.ExecuteAsync("email.draft.update",new(Path:Path("emailDraftId",emailDraftId),Headers:IfMatch(currentETag),Body:SerializeUpdate(write)),context,cancellationToken);var outcome=DecodeDraft(response,"email_draft_updated.v1",context,emailDraftId);ValidateUpdatedValue(outcome.Draft.Value,write);return outcome;}
    public async Task<LockedDeletionTombstone> DeleteAsync(LockedOrganizationContext context,string emailDraftId,string currentETag,string idempotencyKey,CancellationToken cancellationToken)
    {
        RequireCompose(context,false);RequireId(emailDraftId);currentETag=RequireETag(currentETag);RequireKey(idempotencyKey);
        try{using var response=await executor.ExecuteAsync("email.draft.delete",new(Path:Path("emailDraftId",emailDraftId),Headers:new Dictionary<string,string>{["If-Match"]=currentETag,["Idempotency-Key"]=idempotencyKey}),context,cancellationToken);
            // The tombstone must have exactly these five fields; deletedRevision must be a
            // positive decimal revision string.
            using var document=Open(response,"email_draft_deleted.v1","tombstone",false);var value=document.RootElement.GetProperty("data").GetProperty("tombstone");Exact(value,"resourceType","resourceId","deletedRevision","deletedAt","expiresAt");
            var outcome=new LockedDeletionTombstone(Required(value,"resourceType"),Required(value,"resourceId"),Revision(value,"deletedRevision"),value.GetProperty("deletedAt").GetDateTimeOffset(),value.GetProperty("expiresAt").GetDateTimeOffset());
            // The tombstone must name an email_draft with the requested id and expire strictly
            // after deletion, so equal timestamps are rejected.
            if(outcome.ResourceType!="email_draft"||outcome.ResourceId!=emailDraftId||outcome.ExpiresAt<=outcome.DeletedAt)throw new ContractViolationException("Email draft tombstone is invalid.");
            return outcome;}
        catch(Exception error) when(OutcomeUnknown(error,cancellationToken)){throw Unknown("email.draft.delete",emailDraftId,idempotencyKey,currentETag,error);}
    }
    public async Task<LockedEmailSendAcceptance> SendAsync(LockedOrganizationContext context,string emailDraftId,LockedEmailDraftSend write,string currentETag,string idempotencyKey,CancellationToken cancellationToken)
    {
        RequireCompose(context,false);RequireId(emailDraftId);Validate(write);currentETag=RequireETag(currentETag);RequireKey(idempotencyKey);
        try{using var response=await executor.ExecuteAsync("email.draft.send",new(Path:Path("emailDraftId",emailDraftId),Headers:new Dictionary<string,string>{["If-Match"]=currentETag,["Idempotency-Key"]=idempotencyKey},Body:SerializeSend(write)),context,cancellationToken);
            // The array overload is used because the data object has three keys rather than one.
            using var document=Open(response,"email_send_accepted.v1",["acceptedAt","communication","replayed"],false);
            var data=document.RootElement.GetProperty("data");var communication=data.GetProperty("communication");var source=communication.GetProperty("sourceDraft");var delivery=communication.GetProperty("delivery");
            // communication is cloned because the document is disposed when this method returns;
            // the clone stays valid for the caller.
            var outcome=new LockedEmailSendAcceptance(
                data.GetProperty("acceptedAt").GetDateTimeOffset(),Required(communication,"communicationId"),Required(communication,"channelThreadId"),Required(communication,"communicationAccountId"),Required(communication,"contactConversationId"),
                Required(source,"emailDraftId"),Revision(source,"revision"),Revision(communication,"revision"),Required(delivery,"state"),data.GetProperty("replayed").GetBoolean(),communication.Clone());
            // Channel and source-draft id are checked after construction, so a mismatched
            // acceptance is never returned.
            if(Required(communication,"channel")!="email"||outcome.SourceDraftId!=emailDraftId)throw new ContractViolationException("Email send acceptance crossed draft or channel scope.");
            return outcome;}
        catch(Exception error) when(OutcomeUnknown(error,cancellationToken)){throw Unknown("email.draft.send",emailDraftId,idempotencyKey,currentETag,error);}
    }
    public async Task<LockedEmailSendingIdentityPage> ListSendingIdentitiesAsync(LockedOrganizationContext context,string? communicationAccountId,string? cursor,int limit,CancellationToken cancellationToken)
    {
        // Listing identities always needs both the compose capability and the send-email
        // permission.
        RequireIdentity(context);RequireLimit(limit);if(communicationAccountId is not null)RequireId(communicationAccountId);
        using var response=await executor.ExecuteAsync("email.sending_identity.list",new(Query:LockedEmailReadAdapter.Query(("communicationAccountId",communicationAccountId),("cursor",cursor),("limit",limit.ToString(CultureInfo.InvariantCulture)))),context,cancellationToken);
        using var document=Open(response,"email_sending_identity_page.v1","sendingIdentities",true);var root=document.RootElement;var data=root.GetProperty("data");var meta=root.GetProperty("meta");
        var identities=data.GetProperty("sendingIdentities").EnumerateArray().Select(DecodeIdentity).ToArray();
        // Duplicate ids, any identity not in the "active" state, or an identity outside the
        // requested account fail the whole catalog.
        if(identities.Select(x=>x.SendingIdentityId).Distinct(StringComparer.Ordinal).Count()!=identities.Length||identities.Any(x=>x.State!="active")||communicationAccountId is not null&&identities.Any(x=>x.CommunicationAccountId!=communicationAccountId))throw new ContractViolationException("Sending identity catalog is invalid.");
        var serverTime=meta.GetProperty("serverTime").GetDateTimeOffset();var leaseExpiresAt=meta.GetProperty("metadataLeaseExpiresAt").GetDateTimeOffset();RequireLease(serverTime,leaseExpiresAt,context);
        return new(identities,LockedEmailReadAdapter.Page(meta,false),serverTime,leaseExpiresAt);
    }
    public async Task<LockedEmailSendingIdentity> ReadSendingIdentityAsync(LockedOrganizationContext context,string sendingIdentityId,CancellationToken cancellationToken)
    {RequireIdentity(context);RequireId(sendingIdentityId);using var response=await executor.ExecuteAsync("email.sending_identity.read",new(Path:Path("sendingIdentityId",sendingIdentityId)),context,cancellationToken);using var document=Open(response,"email_sending_identity.v1",["sendingIdentity"],false,true);var identity=DecodeIdentity(document.RootElement.GetProperty("data").GetProperty("sendingIdentity"));var meta=document.RootElement.GetProperty("meta");var serverTime=meta.GetProperty("serverTime").GetDateTimeOffset();RequireLease(serverTime,meta.GetProperty("metadataLeaseExpiresAt").GetDateTimeOffset(),context);if(identity.SendingIdentityId!=sendingIdentityId||identity.State!="active")throw new ContractViolationException("Sending identity response crossed resource scope.");return identity;}
    private static LockedEmailDraftResource DecodeDraft(LockedOperationResponse response,string schema,LockedOrganizationContext context,string? expectedId)
    {
        // Open's document is disposed at the end of this method; value and collision are cloned
        // below so the returned draft does not depend on it.
        using var document=Open(response,schema,"draft",false);var value=document.RootElement.GetProperty("data").GetProperty("draft");
        // Exactly ten keys are allowed; sendingIdentityStatus is required here but not decoded.
        Exact(value,"emailDraftId","communicationAccountId","ownerUserId","revision","intent","sendingIdentityStatus","collision","value","createdAt","updatedAt");
        var intent=DecodeIntent(value.GetProperty("intent"));
        // The organization id is taken from the context, not from the payload, which carries no
        // organization field.
        var outcome=new LockedEmailDraft(Required(value,"emailDraftId"),context.OrganizationId,Required(value,"communicationAccountId"),Required(value,"ownerUserId"),Revision(value,"revision"),intent,value.GetProperty("createdAt").GetDateTimeOffset(),value.GetProperty("updatedAt").GetDateTimeOffset(),value.GetProperty("value").Clone(),value.GetProperty("collision").Clone());
        ValidateDraftValue(outcome.Value);
        // The owner must equal the session user. When expectedId is given, the decoded id must
        // equal it.
        if(outcome.OrganizationId!=context.OrganizationId||outcome.OwnerUserId!=context.UserId||expectedId is not null&&outcome.EmailDraftId!=expectedId)throw new SessionGateException("Email draft crossed Organization, owner, or resource scope.");
        // The response ETag must be present and strong, so a caller can use it for a later
        // If-Match.
        return new(outcome,StrongResponseETag(response));
    }
    private static LockedEmailDraftSummary DecodeSummary(JsonElement value)
    {
        // All thirteen keys must be present even though intent, sendingIdentity,
        // sendingIdentityStatus and collision are not decoded. subject may be an empty string.
        string[] names=["emailDraftId","communicationAccountId","ownerUserId","revision","intent","sendingIdentity","sendingIdentityStatus","collision","subject","recipientCount","attachmentCount","createdAt","updatedAt"];Exact(value,names);
        return new(Required(value,"emailDraftId"),Required(value,"communicationAccountId"),Required(value,"ownerUserId"),Revision(value,"revision"),Required(value,"subject",true),value.GetProperty("recipientCount").GetInt32(),value.GetProperty("attachmentCount").GetInt32(),value.GetProperty("createdAt").GetDateTimeOffset(),value.GetProperty("updatedAt").GetDateTimeOffset());
    }
    private static LockedEmailSendingIdentity DecodeIdentity(JsonElement value)
    {Exact(value,"sendingIdentityId","revision","communicationAccountId","address","displayName","isDefault","state","updatedAt");return new(Required(value,"sendingIdentityId"),Revision(value,"revision"),Required(value,"communicationAccountId"),Required(value,"address"),Nullable(value,"displayName"),value.GetProperty("isDefault").GetBoolean(),Required(value,"state"),value.GetProperty("updatedAt").GetDateTimeOffset());}
    /// <summary>
    /// value must hold exactly seven keys and body exactly three. The body format must be the one
    /// compose format that Validate also enforces on writes.
    /// </summary>
    private static void ValidateDraftValue(JsonElement value){Exact(value,"sendingIdentity","recipients","subject","body","attachmentIds","templateProvenance","signatureProvenance");var body=value.GetProperty("body");Exact(body,"format","html","plainText");if(Required(body,"format")!="bottle_email_compose_html.v1")throw new ContractViolationException("Email draft body format is invalid.");}
    /// <summary>
    /// Comparisons are ordinal string equality. Subject, html and plainText may be empty, but they
    /// must match the write exactly, with no trimming or normalization.
    /// </summary>
    private static void ValidateUpdatedValue(JsonElement value,LockedEmailDraftUpdate expected){ValidateDraftValue(value);var identity=value.GetProperty("sendingIdentity");var body=value.GetProperty("body");if(Required(identity,"sendingIdentityId")!=expected.SendingIdentityId||Required(value,"subject",true)!=expected.Subject||Required(body,"format")!=expected.Body.Format||Required(body,"html",true)!=expected.Body.Html||Required(body,"plainText",true)!=expected.Body.PlainText)throw new ContractViolationException("Updated email draft differs from its exact authored value.");}
    private static byte[] SerializeCreate(LockedEmailDraftCreate write)
    {
        // sourceCommunicationId is omitted rather than sent as null for a new message, matching
        // DecodeIntent, which rejects an explicit null.
        object? source=write.Intent.SourceCommunicationId is null?new{kind=write.Intent.Kind}:new{kind=write.Intent.Kind,sourceCommunicationId=write.Intent.SourceCommunicationId};
        return JsonSerializer.SerializeToUtf8Bytes(new{intent=source,sendingIdentityId=write.SendingIdentityId},Json);
    }
    private static byte[] SerializeUpdate(LockedEmailDraftUpdate write)
    {
        // Contact recipients send contact ids and direct recipients send address and displayName.
        // The cast to object gives both anonymous types one array element type.
        var recipients=write.Recipients.Select(x=>x.Kind=="contact_endpoint"?new{kind=x.Kind,role=x.Role,contactId=x.ContactId,contactEndpointId=x.ContactEndpointId}:(object)new{kind=x.Kind,role=x.Role,address=x.Address,displayName=x.DisplayName}).ToArray();
        // A null selection is written as JSON null. A set selection becomes an object whose id key
        // is templateId or signatureId, plus revision.
        return JsonSerializer.SerializeToUtf8Bytes(new{sendingIdentityId=write.SendingIdentityId,subject=write.Subject,body=write.Body,recipients,attachmentIds=write.AttachmentIds,templateSelection=SelectionValue(write.TemplateSelection,"templateId"),signatureSelection=SelectionValue(write.SignatureSelection,"signatureId")},Json);
    }
    internal static object? SelectionValue(LockedEmailDraftSelection? x,string name)=>x is null?null:new Dictionary<string,object?>{[name]=x.Id,["revision"]=x.Revision};
    /// <summary>
    /// reviewedLaterCommunicationId is sent only with send_anyway, which is the pairing
    /// Validate(LockedEmailDraftSend) requires.
    /// </summary>
    private static byte[] SerializeSend(LockedEmailDraftSend write)=>write.ReviewedLaterCommunicationId is null?JsonSerializer.SerializeToUtf8Bytes(new{collisionResolution=write.CollisionResolution},Json):JsonSerializer.SerializeToUtf8Bytes(new{collisionResolution=write.CollisionResolution,reviewedLaterCommunicationId=write.ReviewedLaterCommunicationId},Json);
    private static JsonDocument Open(LockedOperationResponse response,string schema,string dataKey,bool page)=>Open(response,schema,[dataKey],page);
    private static JsonDocument Open(LockedOperationResponse response,string schema,string[] dataKeys,bool page,bool metadataLease=false)
    {
        // The response must be JSON, carry exactly the expected schema name and have a body before
        // any parsing happens.
        if(response.Kind!=LockedResponseKind.Json||response.Schema!=schema||response.Bytes is null)throw new ContractViolationException("Locked email compose response is invalid.");
        // The caller owns and disposes the returned document. On any failure inside this block,
        // the document is disposed before rethrowing. Meta keys depend on the flags: page takes
        // precedence, then metadataLease, otherwise only the four base keys.
        var document=JsonDocument.Parse(response.Bytes);try{var root=document.RootElement;Exact(root,"success","data","meta");if(!root.GetProperty("success").GetBoolean())throw new ContractViolationException("Success envelope is false.");Exact(root.GetProperty("data"),dataKeys);Exact(root.GetProperty("meta"),page?["requestId","schema","organizationId","authorizationRevision","page","serverTime","metadataLeaseExpiresAt"]:metadataLease?["requestId","schema","organizationId","authorizationRevision","serverTime","metadataLeaseExpiresAt"]:["requestId","schema","organizationId","authorizationRevision"]);return document;}catch{document.Dispose();throw;}
    }
    /// <summary>
    /// The update flag adds the send-email permission on top of the mail_compose capability.
    /// </summary>
    private static void RequireCompose(LockedOrganizationContext context,bool update){if(!context.Capabilities.Contains("mail_compose"))throw new SessionGateException("Current Organization mail-compose capability is required.");if(update)LockedEmailReadAdapter.RequirePermission(context,"communications_send_email");}
    private static void RequireIdentity(LockedOrganizationContext context){RequireCompose(context,false);LockedEmailReadAdapter.RequirePermission(context,"communications_send_email");}
    /// <summary>
    /// For "new", a source id must be absent. Otherwise the kind must be reply, reply_all or
    /// forward and a source id is required. For example, reply with no source throws.
    /// </summary>
    private static void Validate(LockedEmailDraftCreate write){RequireId(write.SendingIdentityId);if(write.Intent.Kind=="new"?write.Intent.SourceCommunicationId is not null:write.Intent.Kind is not ("reply" or "reply_all" or "forward")||write.Intent.SourceCommunicationId is null)throw new ContractViolationException("Email draft intent is invalid.");if(write.Intent.SourceCommunicationId is not null)RequireId(write.Intent.SourceCommunicationId);}
    /// <summary>
    /// Limits count UTF-8 bytes for the body but characters for the subject. A 200,000-character
    /// html body of three-byte characters is 600,000 bytes, which is over 524,288, so it fails.
    /// Contact recipients need both ids (null fails RequireId) and no address or display name.
    /// </summary>
    private static void Validate(LockedEmailDraftUpdate write){RequireId(write.SendingIdentityId);if(write.Subject.Length>998||write.Body.Format!="bottle_email_compose_html.v1"||System.Text.Encoding.UTF8.GetByteCount(write.Body.Html)>524_288||System.Text.Encoding.UTF8.GetByteCount(write.Body.PlainText)>262_144||write.Recipients.Count>100||write.AttachmentIds.Count>25)throw new ContractViolationException("Email draft update is invalid.");foreach(var recipient in write.Recipients){if(recipient.Role is not ("to" or "cc" or "bcc"))throw new ContractViolationException("Recipient role is invalid.");if(recipient.Kind=="contact_endpoint"){RequireId(recipient.ContactId!);RequireId(recipient.ContactEndpointId!);if(recipient.Address is not null||recipient.DisplayName is not null)throw new ContractViolationException("Contact recipient shape is invalid.");continue;}if(recipient.Kind=="email_address")
                {
                    // A direct recipient needs a non-blank address of at most 320 characters and
                    // no contact ids; any kind other than the two known ones throws.
                    if(string.IsNullOrWhiteSpace(recipient.Address)||recipient.Address.Length>320||recipient.ContactId is not null||recipient.ContactEndpointId is not null)throw new ContractViolationException("Direct recipient shape is invalid.");continue;}throw new ContractViolationException("Recipient kind is invalid.");}foreach(var id in write.AttachmentIds)RequireId(id);ValidateSelection(write.TemplateSelection);ValidateSelection(write.SignatureSelection);}
    /// <summary>
    /// The revision must parse as a positive decimal integer; the returned string is discarded.
    /// </summary>
    private static void ValidateSelection(LockedEmailDraftSelection? value){if(value is not null){RequireId(value.Id);Revision(value.Revision);}}
    /// <summary>
    /// "none" forbids a reviewed id. Any other value must be "send_anyway" with a reviewed id.
    /// </summary>
    private static void Validate(LockedEmailDraftSend write){if(write.CollisionResolution=="none"?write.ReviewedLaterCommunicationId is not null:write.CollisionResolution!="send_anyway"||write.ReviewedLaterCommunicationId is null)throw new ContractViolationException("Email collision resolution is invalid.");if(write.ReviewedLaterCommunicationId is not null)RequireId(write.ReviewedLaterCommunicationId);}
    /// <summary>
    /// The source id may be absent, but an explicit null fails. Null picks the one-key shape, and
    /// the object then still holds two keys.
    /// </summary>
    private static LockedEmailDraftIntent DecodeIntent(JsonElement value){var kind=Required(value,"kind");var source=Nullable(value,"sourceCommunicationId",true);Exact(value,source is null?["kind"]:["kind","sourceCommunicationId"]);return new(kind,source);}
    /// <summary>
    /// The lease must not end before server time or after the session's expiry. For example, server
    /// 10:00, lease 10:05 and session end 10:03 throws.
    /// </summary>
    private static void RequireLease(DateTimeOffset server,DateTimeOffset lease,LockedOrganizationContext context){if(lease<server||lease>context.ExpiresAt)throw new SessionGateException("Email metadata lease exceeds session authority.");}
    /// <summary>
    /// The page size must be between 1 and 100 inclusive.
    /// </summary>
    private static void RequireLimit(int value){if(value is<1 or>100)throw new ContractViolationException("Email page limit is invalid.");}
    private static Dictionary<string,string> Path(string name,string value)=>new(){[name]=RequireId(value)};
    private static Dictionary<string,string> IfMatch(string value)=>new(){["If-Match"]=RequireETag(value)};
    /// <summary>
    /// It returns the value so Path can use it inline. Slashes and ".." are refused because ids are
    /// placed in request paths.
    /// </summary>
    private static string RequireId(string value){if(string.IsNullOrWhiteSpace(value)||value.Length>512||value.Contains('/')||value.Contains("..",StringComparison.Ordinal))throw new ContractViolationException("Email identifier is invalid.");return value;}
    /// <summary>
    /// Strong ETags only: at least three characters, quoted at both ends, no weak prefix, no CR or
    /// LF. For example, "\"7\"" passes and "7" fails.
    /// </summary>
    private static string RequireETag(string value){if(value.Length<3||value.Length>512||value[0]!='"'||value[^1]!='"'||value.StartsWith("W/",StringComparison.OrdinalIgnoreCase)||value.Contains('\r')||value.Contains('\n'))throw new ContractViolationException("A strong email draft ETag is required.");return value;}
    private static string StrongResponseETag(LockedOperationResponse response)=>RequireETag(response.ETag??throw new ContractViolationException("Email draft ETag is absent."));
    /// <summary>
    /// The key must be 16 to 128 ASCII letters, digits, hyphens or underscores; any other
    /// character, including non-ASCII letters, fails.
    /// </summary>
    private static void RequireKey(string value){if(value.Length is<16 or>128||value.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-' or '_')))throw new ContractViolationException("Email idempotency key is invalid.");}
    /// <summary>
    /// The object's property names, as an ordinal set, must equal names exactly, so any extra or
    /// missing key fails. Non-objects fail too.
    /// </summary>
    private static void Exact(JsonElement value,params string[] names){if(value.ValueKind!=JsonValueKind.Object||!value.EnumerateObject().Select(x=>x.Name).ToHashSet(StringComparer.Ordinal).SetEquals(names))throw new ContractViolationException("Email compose DTO shape is invalid.");}
    /// <summary>
    /// A missing property makes GetProperty throw KeyNotFoundException rather than
    /// ContractViolationException. Empty strings are accepted only when empty is true.
    /// </summary>
    private static string Required(JsonElement value,string name,bool empty=false){if(value.GetProperty(name).ValueKind!=JsonValueKind.String||value.GetProperty(name).GetString() is not {}s||(!empty&&s.Length==0))throw new ContractViolationException($"Email {name} is invalid.");return s;}
    /// <summary>
    /// A missing property fails unless absent is true. A present value must be a string or JSON
    /// null.
    /// </summary>
    private static string? Nullable(JsonElement value,string name,bool absent=false){if(!value.TryGetProperty(name,out var p)){if(!absent)throw new ContractViolationException($"Email {name} is absent.");return null;}return p.ValueKind switch{JsonValueKind.String=>p.GetString(),JsonValueKind.Null=>null,_=>throw new ContractViolationException($"Email {name} is invalid.")};}
    private static string Revision(JsonElement value,string name)=>Revision(Required(value,name));
    /// <summary>
    /// NumberStyles.None allows only digits, with no sign or whitespace. "0" and values above
    /// ulong.MaxValue fail. "007" passes and is returned unchanged as "007".
    /// </summary>
    private static string Revision(string value){if(!ulong.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out var x)||x==0)throw new ContractViolationException("Email revision is invalid.");return value;}
    /// <summary>
    /// The operation, id, key and ETag are kept with the exception so the caller can tell which
    /// request had an unknown result.
    /// </summary>
    private static LockedOutcomeUnknownException Unknown(string operation,string? id,string? key,string? etag,Exception error)=>new(new(operation,id,key,etag),error);
    /// <summary>
    /// Caller cancellation propagates unchanged. A TaskCanceledException without caller
    /// cancellation, such as a timeout, counts as an unknown outcome.
    /// </summary>
    private static bool OutcomeUnknown(Exception error,CancellationToken caller)=>error is HttpRequestException or IOException||error is TaskCanceledException&&!caller.IsCancellationRequested;
}
