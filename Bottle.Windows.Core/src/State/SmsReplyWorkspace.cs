/*
 * Saves one pending SMS reply per conversation in the scoped response cache as JSON and restores
 * it later. RememberAsync validates and serializes the intent. TryRestore decodes it and rechecks
 * both its contents and its conversation id. ClearAsync removes the entry. Serialized and cached
 * buffers are zeroed after use.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.State;

public sealed record SmsReplyIntent(
    [property: JsonPropertyName("conversationId")] string ConversationId,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

public sealed class DurableSmsReplyWorkspace
{
    private readonly ScopedResponseCache Cache;
    /// <summary>
    /// Web defaults make names match case-insensitively on read, and Disallow makes a stored
    /// property the record lacks throw during deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public DurableSmsReplyWorkspace(ScopedResponseCache cache) => Cache = cache;

    public async Task RememberAsync(
        AuthorizedOrganizationContext context,
        SmsReplyIntent intent,
        CancellationToken cancellationToken)
    {
        Validate(intent);
        var key = Key(intent.ConversationId);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(intent, Json);
        // The buffer is zeroed in finally once the store call returns, throws or is cancelled.
        try { await Cache.StoreAndPersistAsync(context, key, bytes, null, DateTimeOffset.UtcNow, cancellationToken); }
        finally { Array.Clear(bytes); }
    }

    public bool TryRestore(AuthorizedOrganizationContext context, string conversationId, out SmsReplyIntent? intent)
    {
        // The id is checked before it forms a key, so a malformed id throws instead of returning
        // false. A missing entry returns false, while a stored intent that fails validation or
        // names another conversation throws.
        intent = null; NativeSmsMessagingContract.RequireConversationId(conversationId);
        if (!Cache.TryRead(context, Key(conversationId), out var cached) || cached is null) return false;
        try
        {
            intent = JsonSerializer.Deserialize<SmsReplyIntent>(cached.Bytes, Json) ?? throw new ContractViolationException("SMS reply intent decoded to null.");
            Validate(intent); if (intent.ConversationId != conversationId) throw new ContractViolationException("SMS reply intent target changed."); return true;
        }
        finally { Array.Clear(cached.Bytes); }
    }

    /// <summary>
    /// The id is not validated here; the key is built from it as given.
    /// </summary>
    public Task ClearAsync(AuthorizedOrganizationContext context, string conversationId, CancellationToken cancellationToken)
        => Cache.RemoveAndPersistAsync(context, Key(conversationId), cancellationToken);

    private static void Validate(SmsReplyIntent value)
    {
        NativeSmsMessagingContract.RequireConversationId(value.ConversationId);
        NativeSmsMessagingContract.RequireText(value.Body);
        NativeSmsInitiationContract.RequireIdempotencyKey(value.IdempotencyKey);
    }
    /// <summary>
    /// For conversation c1 the key is sms-reply:intent:c1.
    /// </summary>
    private static string Key(string conversationId) => "sms-reply:intent:" + conversationId;
}
