/*
 * Stores pending internal-chat intents in the scoped response cache as JSON, with one key per
 * thread target and one per thread id for the next message. Remember methods validate the intent,
 * serialize it and hand the bytes to the cache. TryRestore methods read, decode, revalidate and
 * check that the decoded target is the one requested; a corrupt or mismatched entry throws instead
 * of counting as a miss. Clear methods remove the entry. Every cache call receives the caller's
 * organization context along with the key.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.State;

/// <summary>
/// A thread to open for a "direct" or "crew" target; Validate also requires an identifier-shaped
/// TargetId and an idempotency key, and, when InitialMessage is present, non-blank text of at most
/// 65,536 UTF-8 bytes.
/// </summary>
public sealed record InternalThreadIntent([property: JsonPropertyName("targetKind")] string TargetKind, [property: JsonPropertyName("targetId")] string TargetId, [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey, [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt, [property: JsonPropertyName("initialMessage")] string? InitialMessage = null);
/// <summary>
/// Validate requires a non-blank Body of at most 16000 UTF-8 bytes, so 4,000 three-byte characters
/// (12,000 bytes) pass.
/// </summary>
public sealed record InternalMessageIntent([property: JsonPropertyName("threadId")] string ThreadId, [property: JsonPropertyName("body")] string Body, [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey, [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

public sealed class DurableInternalChatWorkspace
{
    private readonly ScopedResponseCache Cache;
    /// <summary>
    /// Web defaults make property names match case-insensitively on read, and Disallow makes
    /// decoding throw a JsonException when stored JSON has a property the record lacks.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    public DurableInternalChatWorkspace(ScopedResponseCache cache) => Cache = cache;
    public Task RememberThreadAsync(AuthorizedOrganizationContext context, InternalThreadIntent intent, CancellationToken cancellationToken) { Validate(intent); return StoreAsync(context, ThreadKey(intent.TargetKind,intent.TargetId), intent, cancellationToken); }
    public bool TryRestoreThread(AuthorizedOrganizationContext context, string targetKind,string targetId,out InternalThreadIntent? intent) => TryRestore(context, ThreadKey(targetKind,targetId), value=>value.TargetKind==targetKind&&value.TargetId==targetId, Validate, out intent);
    public Task ClearThreadAsync(AuthorizedOrganizationContext context,string targetKind,string targetId,CancellationToken cancellationToken)=>Cache.RemoveAndPersistAsync(context,ThreadKey(targetKind,targetId),cancellationToken);
    public Task RememberMessageAsync(AuthorizedOrganizationContext context,InternalMessageIntent intent,CancellationToken cancellationToken){Validate(intent);return StoreAsync(context,MessageKey(intent.ThreadId),intent,cancellationToken);}
    public bool TryRestoreMessage(AuthorizedOrganizationContext context,string threadId,out InternalMessageIntent? intent)=>TryRestore(context,MessageKey(threadId),value=>value.ThreadId==threadId,Validate,out intent);
    public Task ClearMessageAsync(AuthorizedOrganizationContext context,string threadId,CancellationToken cancellationToken)=>Cache.RemoveAndPersistAsync(context,MessageKey(threadId),cancellationToken);
    /// <summary>
    /// The serialized buffer is zeroed in finally, so it is cleared whether the store completes,
    /// fails or is cancelled.
    /// </summary>
    private async Task StoreAsync<T>(AuthorizedOrganizationContext context,string key,T value,CancellationToken cancellationToken){var bytes=JsonSerializer.SerializeToUtf8Bytes(value,Json);try{await Cache.StoreAndPersistAsync(context,key,bytes,null,DateTimeOffset.UtcNow,cancellationToken);}finally{Array.Clear(bytes);}}
    /// <summary>
    /// A missing entry returns false, but an entry that fails to decode, validate or match the
    /// requested target throws. The exact predicate rejects a stored intent whose fields name a
    /// different target than the key it was read under. The cached bytes are zeroed after decoding
    /// on every path.
    /// </summary>
    private bool TryRestore<T>(AuthorizedOrganizationContext context,string key,Func<T,bool> exact,Action<T> validate,out T? value) where T:class{value=null;if(!Cache.TryRead(context,key,out var cached)||cached is null)return false;try{value=JsonSerializer.Deserialize<T>(cached.Bytes,Json)??throw new ContractViolationException("Internal-chat intent decoded to null.");validate(value);if(!exact(value))throw new ContractViolationException("Internal-chat intent target changed.");return true;}finally{Array.Clear(cached.Bytes);}}
    private static void Validate(InternalThreadIntent value){if(value.TargetKind is not ("direct" or "crew"))throw new ContractViolationException("Internal-chat target kind is invalid.");ClientDeviceContract.RequireIdentifier(value.TargetId,"internal-chat target");NativeDirectoryContract.RequireIdempotencyKey(value.IdempotencyKey);if(value.InitialMessage is not null&&(string.IsNullOrWhiteSpace(value.InitialMessage)||Encoding.UTF8.GetByteCount(value.InitialMessage)>64*1024))throw new ContractViolationException("Internal-chat initial message is invalid.");}
    private static void Validate(InternalMessageIntent value){ClientDeviceContract.RequireIdentifier(value.ThreadId,"internal-chat thread");NativeDirectoryContract.RequireIdempotencyKey(value.IdempotencyKey);if(string.IsNullOrWhiteSpace(value.Body)||Encoding.UTF8.GetByteCount(value.Body)>16000)throw new ContractViolationException("Internal-chat message intent is invalid.");}
    /// <summary>
    /// Remember only accepts the kinds direct and crew, so a stored thread key never uses the
    /// message key's "message" segment; kind direct with id abc gives
    /// internal-chat:intent:direct:abc.
    /// </summary>
    private static string ThreadKey(string kind,string id)=>"internal-chat:intent:"+kind+":"+id; private static string MessageKey(string threadId)=>"internal-chat:intent:message:"+threadId;
}
