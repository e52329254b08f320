/*
 * Maps each product action to a named locked operation and hands it to one shared
 * LockedOperationExecutor, packing route values, query, conditional and idempotency headers and a
 * JSON body into a LockedOperationRequest. Session and organization-list calls send a bearer
 * credential with no organization context. Organization-scoped calls go through Scoped, which
 * takes the bearer from the context's session and forwards the context itself. Session refresh and
 * the realtime stream present a refresh token or a realtime ticket instead. No method awaits or
 * inspects the response; each returns the executor's task as it is.
 */
using System.Text.Json;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

public sealed class LockedProductJourneys
{
    /// <summary>
    /// The executor is the class's only state, and every public method ends in its ExecuteAsync,
    /// either directly or through Scoped.
    /// </summary>
    readonly LockedOperationExecutor _executor;
    public LockedProductJourneys(LockedOperationExecutor executor) { _executor = executor; }
    /// <summary>
    /// Serializes against the value's runtime type, and Web defaults produce camelCase names, so
    /// new{state="seen"} becomes {"state":"seen"}; a null value throws NullReferenceException at
    /// GetType before anything is serialized.
    /// </summary>
    static byte[] JsonBody(object value) => JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
    /// <summary>
    /// Wraps a single route value; SyncSnapshotAsync needs two, so it builds its own dictionary.
    /// </summary>
    static IReadOnlyDictionary<string,string> Path(string name, string value) => new Dictionary<string,string>{[name]=value};

    /// <summary>
    /// As used throughout, the request arguments are in the order route values, query, headers,
    /// body; new() sends none of them, and the null fourth argument means no organization context.
    /// </summary>
    public Task<LockedOperationResponse> SessionReadAsync(ProductBearer bearer, CancellationToken ct) =>
        _executor.ExecuteAsync("session.read.native", LockedCredential.Access(bearer), new(), null, ct);
    /// <summary>
    /// The refresh token itself is the credential rather than a bearer; If-Match makes the request
    /// conditional on the caller's etag, and the idempotency key lets a retried refresh be matched
    /// to the first attempt.
    /// </summary>
    public Task<LockedOperationResponse> SessionRefreshAsync(string refreshToken, string etag, string idempotencyKey, CancellationToken ct) =>
        _executor.ExecuteAsync("session.refresh.native", new(LockedCredentialKind.RefreshToken, refreshToken), new(null,null, new Dictionary<string,string>{["If-Match"]=etag,["Idempotency-Key"]=idempotencyKey}), null, ct);
    public Task<LockedOperationResponse> SessionLogoutAsync(ProductBearer bearer, string etag, string idempotencyKey, CancellationToken ct) =>
        _executor.ExecuteAsync("session.logout.native", LockedCredential.Access(bearer), new(null,null, new Dictionary<string,string>{["If-Match"]=etag,["Idempotency-Key"]=idempotencyKey}), null, ct);
    /// <summary>
    /// Sends the same two headers as logout, plus the caller's body serialized to JSON, and still
    /// passes no organization context.
    /// </summary>
    public Task<LockedOperationResponse> SelectOrganizationAsync(ProductBearer bearer,string etag,string idempotencyKey,object body,CancellationToken ct) =>
        _executor.ExecuteAsync("session.organization.select", LockedCredential.Access(bearer), new(null,null, new Dictionary<string,string>{["If-Match"]=etag,["Idempotency-Key"]=idempotencyKey}, JsonBody(body)), null, ct);
    /// <summary>
    /// The query may be null and is forwarded unchanged.
    /// </summary>
    public Task<LockedOperationResponse> OrganizationsAsync(ProductBearer bearer,IReadOnlyDictionary<string,string>? query,CancellationToken ct) =>
        _executor.ExecuteAsync("organization.list", LockedCredential.Access(bearer), new(null,query), null, ct);

    /// <summary>
    /// From here on, most calls go through Scoped, and a null query is passed through to the
    /// executor.
    /// </summary>
    public Task<LockedOperationResponse> AllAsync(AuthorizedOrganizationContext context,IReadOnlyDictionary<string,string>? query,CancellationToken ct) =>
        Scoped("activity_conversation.list.all", context, new(null,query), ct);
    public Task<LockedOperationResponse> ActivityAsync(AuthorizedOrganizationContext context,string conversationId,IReadOnlyDictionary<string,string>? query,CancellationToken ct) =>
        Scoped("activity_conversation.activity.list", context, new(Path("contactConversationId", conversationId),query), ct);
    public Task<LockedOperationResponse> SearchAsync(AuthorizedOrganizationContext context,IReadOnlyDictionary<string,string>? query,CancellationToken ct) =>
        Scoped("communication.search", context, new(null,query), ct);
    public Task<LockedOperationResponse> CommunicationAsync(AuthorizedOrganizationContext context,string communicationId,CancellationToken ct) =>
        Scoped("communication.read", context, new(Path("communicationId",communicationId)), ct);
    /// <summary>
    /// The thread id travels as the channelThreadId route value; only an idempotency key is sent,
    /// with no If-Match.
    /// </summary>
    public Task<LockedOperationResponse> SendSmsAsync(AuthorizedOrganizationContext context,string threadId,string idempotencyKey,object body,CancellationToken ct) =>
        Scoped("sms.message.send", context, new(Path("channelThreadId",threadId),null,new Dictionary<string,string>{["Idempotency-Key"]=idempotencyKey},JsonBody(body)), ct);
    public Task<LockedOperationResponse> EmailFoldersAsync(AuthorizedOrganizationContext context,string accountId,IReadOnlyDictionary<string,string>? query,CancellationToken ct) =>
        Scoped("email.folder.list", context, new(Path("communicationAccountId",accountId),query), ct);
    public Task<LockedOperationResponse> EmailThreadsAsync(AuthorizedOrganizationContext context,string accountId,IReadOnlyDictionary<string,string>? query,CancellationToken ct) =>
        Scoped("email.thread.list", context, new(Path("communicationAccountId",accountId),query), ct);
    public Task<LockedOperationResponse> EmailDraftsAsync(AuthorizedOrganizationContext context,IReadOnlyDictionary<string,string>? query,CancellationToken ct) =>
        Scoped("email.draft.list", context, new(null,query), ct);
    public Task<LockedOperationResponse> EmailDraftAsync(AuthorizedOrganizationContext context,string draftId,CancellationToken ct) =>
        Scoped("email.draft.read", context, new(Path("emailDraftId",draftId)), ct);
    public Task<LockedOperationResponse> NotificationsAsync(AuthorizedOrganizationContext context,IReadOnlyDictionary<string,string>? query,CancellationToken ct) =>
        Scoped("notification.list", context, new(null,query), ct);
    public Task<LockedOperationResponse> NotificationAsync(AuthorizedOrganizationContext context,string notificationId,CancellationToken ct) =>
        Scoped("notification.read", context, new(Path("notificationId",notificationId)), ct);
    /// <summary>
    /// The body is fixed to {"state":"seen"}; If-Match ties the write to the caller's etag, and no
    /// idempotency key is sent.
    /// </summary>
    public Task<LockedOperationResponse> MarkNotificationSeenAsync(AuthorizedOrganizationContext context,string notificationId,string etag,CancellationToken ct) =>
        Scoped("notification.read_state.put", context, new(Path("notificationId",notificationId),null,new Dictionary<string,string>{["If-Match"]=etag},JsonBody(new{state="seen"})), ct);
    /// <summary>
    /// Ticket creation is organization-scoped and idempotent; the opened stream below is not.
    /// </summary>
    public Task<LockedOperationResponse> RealtimeTicketAsync(AuthorizedOrganizationContext context,string idempotencyKey,object body,CancellationToken ct) =>
        Scoped("realtime.ticket.create", context, new(null,null,new Dictionary<string,string>{["Idempotency-Key"]=idempotencyKey},JsonBody(body)), ct);
    /// <summary>
    /// The ticket string is the credential here and no organization context is passed; unlike the
    /// list calls, the query is non-nullable.
    /// </summary>
    public Task<LockedOperationResponse> RealtimeStreamAsync(string connectionId,string ticket,IReadOnlyDictionary<string,string> query,CancellationToken ct) =>
        _executor.ExecuteAsync("realtime.stream.open", new(LockedCredentialKind.RealtimeTicket,ticket), new(Path("connectionId",connectionId),query), null, ct);
    /// <summary>
    /// The catchup id is the route value shared by manifest, delta, snapshot and completion.
    /// </summary>
    public Task<LockedOperationResponse> SyncManifestAsync(AuthorizedOrganizationContext context,string catchupId,CancellationToken ct) =>
        Scoped("sync.manifest.read", context, new(Path("catchupId",catchupId)), ct);
    public Task<LockedOperationResponse> SyncDeltaAsync(AuthorizedOrganizationContext context,string catchupId,IReadOnlyDictionary<string,string> query,CancellationToken ct) =>
        Scoped("sync.delta.read", context, new(Path("catchupId",catchupId),query), ct);
    /// <summary>
    /// This call takes two route values, catchupId and resourceType, so Path cannot be used.
    /// </summary>
    public Task<LockedOperationResponse> SyncSnapshotAsync(AuthorizedOrganizationContext context,string catchupId,string resourceType,IReadOnlyDictionary<string,string> query,CancellationToken ct) =>
        Scoped("sync.snapshot.read", context, new(new Dictionary<string,string>{["catchupId"]=catchupId,["resourceType"]=resourceType},query), ct);
    /// <summary>
    /// Completion posts the caller's body under an idempotency key, so a repeated completion can be
    /// recognized.
    /// </summary>
    public Task<LockedOperationResponse> CompleteSyncAsync(AuthorizedOrganizationContext context,string catchupId,string idempotencyKey,object body,CancellationToken ct) =>
        Scoped("sync.catchup.complete", context, new(Path("catchupId",catchupId),null,new Dictionary<string,string>{["Idempotency-Key"]=idempotencyKey},JsonBody(body)), ct);

    /// <summary>
    /// Reads the bearer from context.Session at call time and forwards the context, so the executor
    /// gets both credential and scope; a null context throws NullReferenceException to the caller
    /// before the executor runs.
    /// </summary>
    Task<LockedOperationResponse> Scoped(string operationId,AuthorizedOrganizationContext context,LockedOperationRequest request,CancellationToken ct) =>
        _executor.ExecuteAsync(operationId, LockedCredential.Access(context.Session.Bearer), request, context, ct);
}
