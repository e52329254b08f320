/*
 * Keeps in-progress draft state for an authorized organization context in ScopedResponseCache, so
 * that a server draft snapshot can be restored later along with pending create, edit, send,
 * discard, attachment transfer and attachment removal intents. Each record kind has its own cache
 * key, built from a fixed prefix plus the draft id for every kind except create. Remember methods
 * validate, serialize to UTF-8 JSON and store; TryRestore methods read, decode, revalidate and
 * check the draft id; Clear methods remove the entry. TryRestore returns false only when nothing
 * was read, and any decode or check failure throws instead. Byte buffers are zeroed after each
 * store or read.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.State;

public sealed class DurableDraftWorkspace
{
    /// <summary>
    /// Written into every draft envelope and compared on restore, so changing it makes existing
    /// stored drafts fail to restore with an exception.
    /// </summary>
    private const int SchemaVersion = 1;
    /// <summary>
    /// Web defaults give camelCase property names; Disallow makes deserialization throw
    /// JsonException when stored JSON carries a property the target type does not have.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    private ScopedResponseCache cache;

    public DurableDraftWorkspace(ScopedResponseCache cache) => this.cache = cache;

    /// <summary>
    /// The ETag is stored twice, inside the envelope and as the cache entry's etag, so
    /// TryRestoreDraft can detect when the two disagree.
    /// </summary>
    public Task RememberDraftAsync(
        AuthorizedOrganizationContext context,
        DraftMutationResult result,
        CancellationToken cancellationToken)
    {
        ComposeContract.Validate(result.Draft, context.OrganizationId, context.Session.UserId);
        RequireStrongEtag(result.ETag);
        return StoreAsync(
            context,
            DraftKey(result.Draft.Id),
            new DraftEnvelope(SchemaVersion, result.Draft, result.ETag),
            result.ETag,
            cancellationToken);
    }

    /// <summary>
    /// Create has a single key with no draft id, so each context scope has only one slot for a
    /// pending create.
    /// </summary>
    public Task RememberCreateAsync(AuthorizedOrganizationContext context, DraftCreateIntent intent, CancellationToken cancellationToken)
    {
        Validate(intent);
        return StoreAsync(context, CreateKey(), intent, null, cancellationToken);
    }

    /// <summary>
    /// The identity check always passes because the key carries no draft id to compare.
    /// </summary>
    public bool TryRestoreCreate(AuthorizedOrganizationContext context, out DraftCreateIntent? intent)
        => TryRestore(context, CreateKey(), _ => true, Validate, out intent);

    public Task ClearCreateAsync(AuthorizedOrganizationContext context, CancellationToken cancellationToken)
        => cache.RemoveAndPersistAsync(context, CreateKey(), cancellationToken);

    /// <summary>
    /// Kept separate from TryRestore because it also compares the envelope ETag with the cache
    /// entry ETag and rebuilds a DraftMutationResult instead of returning the stored object.
    /// </summary>
    public bool TryRestoreDraft(
        AuthorizedOrganizationContext context,
        string draftId,
        out DraftMutationResult? result)
    {
        result = null;
        if (!cache.TryRead(context, DraftKey(draftId), out var cached) || cached is null)
        {
            return false;
        }
        // The finally block zeroes cached.Bytes whether decoding succeeds or throws, so only the
        // decoded objects outlive the call.
        try
        {
            var value = Decode<DraftEnvelope>(cached.Bytes);
            // Example: an entry read under DraftKey("d1") passes only if its envelope has version
            // 1, Draft.Id "d1", and an ETag equal to cached.ETag. An envelope naming "d2", or one
            // stored with a different etag, throws.
            if (value.SchemaVersion != SchemaVersion || value.Draft.Id != draftId || value.ETag != cached.ETag)
            {
                throw new ContractViolationException("Stored draft identity changed.");
            }
            ComposeContract.Validate(value.Draft, context.OrganizationId, context.Session.UserId);
            RequireStrongEtag(value.ETag);
            result = new DraftMutationResult(value.Draft, value.ETag);
            return true;
        }
        finally { Array.Clear(cached.Bytes); }
    }

    public Task ClearDraftAsync(AuthorizedOrganizationContext context, string draftId, CancellationToken cancellationToken)
        => cache.RemoveAndPersistAsync(context, DraftKey(draftId), cancellationToken);

    public Task RememberEditAsync(AuthorizedOrganizationContext context, DraftEditIntent intent, CancellationToken cancellationToken)
    {
        Validate(intent);
        return StoreAsync(context, EditKey(intent.DraftId), intent, null, cancellationToken);
    }

    /// <summary>
    /// The key already contains draftId, but the decoded DraftId is checked as well, so an entry
    /// whose content names another draft is rejected.
    /// </summary>
    public bool TryRestoreEdit(AuthorizedOrganizationContext context, string draftId, out DraftEditIntent? intent)
        => TryRestore(context, EditKey(draftId), value => value.DraftId == draftId, Validate, out intent);

    public Task ClearEditAsync(AuthorizedOrganizationContext context, string draftId, CancellationToken cancellationToken)
        => cache.RemoveAndPersistAsync(context, EditKey(draftId), cancellationToken);

    public Task RememberSendAsync(AuthorizedOrganizationContext context, DraftSendIntent intent, CancellationToken cancellationToken)
    {
        Validate(intent);
        return StoreAsync(context, SendKey(intent.DraftId), intent, null, cancellationToken);
    }

    public bool TryRestoreSend(AuthorizedOrganizationContext context, string draftId, out DraftSendIntent? intent)
        => TryRestore(context, SendKey(draftId), value => value.DraftId == draftId, Validate, out intent);

    public Task ClearSendAsync(AuthorizedOrganizationContext context, string draftId, CancellationToken cancellationToken)
        => cache.RemoveAndPersistAsync(context, SendKey(draftId), cancellationToken);

    public Task RememberDiscardAsync(AuthorizedOrganizationContext context, DraftDiscardIntent intent, CancellationToken cancellationToken)
    {
        Validate(intent);
        return StoreAsync(context, DiscardKey(intent.DraftId), intent, null, cancellationToken);
    }

    public bool TryRestoreDiscard(AuthorizedOrganizationContext context, string draftId, out DraftDiscardIntent? intent)
        => TryRestore(context, DiscardKey(draftId), value => value.DraftId == draftId, Validate, out intent);

    public Task ClearDiscardAsync(AuthorizedOrganizationContext context, string draftId, CancellationToken cancellationToken)
        => cache.RemoveAndPersistAsync(context, DiscardKey(draftId), cancellationToken);

    /// <summary>
    /// There is one transfer-state slot per draft, so only a single attachment transfer per draft
    /// can be remembered at a time.
    /// </summary>
    public Task RememberAttachmentAsync(AuthorizedOrganizationContext context, DraftAttachmentTransferState state, CancellationToken cancellationToken)
    {
        Validate(state);
        return StoreAsync(context, AttachmentKey(state.DraftId), state, null, cancellationToken);
    }

    public bool TryRestoreAttachment(
        AuthorizedOrganizationContext context,
        string draftId,
        out DraftAttachmentTransferState? state)
        => TryRestore(context, AttachmentKey(draftId), value => value.DraftId == draftId, Validate, out state);

    public Task ClearAttachmentAsync(AuthorizedOrganizationContext context, string draftId, CancellationToken cancellationToken)
        => cache.RemoveAndPersistAsync(context, AttachmentKey(draftId), cancellationToken);

    public Task RememberAttachmentRemovalAsync(
        AuthorizedOrganizationContext context,
        DraftAttachmentRemovalIntent intent,
        CancellationToken cancellationToken)
    {
        Validate(intent);
        return StoreAsync(context, AttachmentRemovalKey(intent.DraftId), intent, null, cancellationToken);
    }

    public bool TryRestoreAttachmentRemoval(
        AuthorizedOrganizationContext context,
        string draftId,
        out DraftAttachmentRemovalIntent? intent)
        => TryRestore(
            context,
            AttachmentRemovalKey(draftId),
            value => value.DraftId == draftId,
            Validate,
            out intent);

    public Task ClearAttachmentRemovalAsync(
        AuthorizedOrganizationContext context,
        string draftId,
        CancellationToken cancellationToken)
        => cache.RemoveAndPersistAsync(context, AttachmentRemovalKey(draftId), cancellationToken);

    /// <summary>
    /// Intents pass a null etag; only RememberDraftAsync supplies one. The timestamp is taken at
    /// store time. The serialized buffer is zeroed in finally even when storing fails or is
    /// cancelled.
    /// </summary>
    private async Task StoreAsync<T>(
        AuthorizedOrganizationContext context,
        string key,
        T value,
        string? etag,
        CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        try
        {
            await cache.StoreAndPersistAsync(
                context,
                key,
                bytes,
                etag,
                DateTimeOffset.UtcNow,
                cancellationToken);
        }
        finally { Array.Clear(bytes); }
    }

    /// <summary>
    /// Validation runs before the identity check, so a malformed entry fails with its validation
    /// error before the draft id is compared.
    /// </summary>
    private bool TryRestore<T>(
        AuthorizedOrganizationContext context,
        string key,
        Func<T, bool> identity,
        Action<T> validate,
        out T? value)
        where T : class
    {
        value = null;
        if (!cache.TryRead(context, key, out var cached) || cached is null)
        {
            return false;
        }
        try
        {
            value = Decode<T>(cached.Bytes);
            validate(value);
            if (!identity(value))
            {
                throw new ContractViolationException("Stored draft intent changed.");
            }
            return true;
        }
        finally { Array.Clear(cached.Bytes); }
    }

    /// <summary>
    /// A stored JSON literal null deserializes to null, which is turned into a
    /// ContractViolationException so callers never receive a null value.
    /// </summary>
    private static T Decode<T>(byte[] bytes)
        => JsonSerializer.Deserialize<T>(bytes, Json)
            ?? throw new ContractViolationException("Stored draft state decoded to null.");

    /// <summary>
    /// Example: ExpectedRevision 0, or PlainText of 200,001 characters, throws. A revision of 1
    /// with 200,000 characters passes.
    /// </summary>
    private static void Validate(DraftEditIntent value)
    {
        ClientDeviceContract.RequireIdentifier(value.DraftId, "draft");
        MailProductContract.RequireIdempotencyKey(value.IdempotencyKey);
        RequireStrongEtag(value.ETag);
        if (value.ExpectedRevision < 1 || value.PlainText.Length > 200_000)
        {
            throw new ContractViolationException("Stored draft edit is invalid.");
        }
    }

    /// <summary>
    /// Both ResolveKey and CreateKey must be valid idempotency keys. ToEndpointId is optional but
    /// is checked when present.
    /// </summary>
    private static void Validate(DraftCreateIntent value)
    {
        ClientDeviceContract.RequireIdentifier(value.MailboxId, "mailbox");
        ClientDeviceContract.RequireIdentifier(value.FromEndpointId, "from endpoint");
        MailProductContract.RequireIdempotencyKey(value.ResolveKey);
        MailProductContract.RequireIdempotencyKey(value.CreateKey);
        if (value.ToEndpointId is not null)
        {
            ClientDeviceContract.RequireIdentifier(value.ToEndpointId, "recipient endpoint");
        }
        // The recipient must be 3 to 320 characters with no control characters, the subject 1 to
        // 998 characters, and the body at most 200,000 characters.
        if (value.RecipientAddress.Length is < 3 or > 320
            || value.RecipientAddress.Any(char.IsControl)
            || value.Subject.Length is < 1 or > 998
            || value.PlainText.Length > 200_000)
        {
            throw new ContractViolationException("Stored draft create is invalid.");
        }
    }

    private static void Validate(DraftSendIntent value)
    {
        ClientDeviceContract.RequireIdentifier(value.DraftId, "draft");
        MailProductContract.RequireIdempotencyKey(value.IdempotencyKey);
        // The thread revision may be 0, but the draft revision must be at least 1.
        if (value.ExpectedDraftRevision < 1 || value.ExpectedThreadRevision < 0)
        {
            throw new ContractViolationException("Stored draft send is invalid.");
        }
    }

    private static void Validate(DraftDiscardIntent value)
    {
        ClientDeviceContract.RequireIdentifier(value.DraftId, "draft");
        MailProductContract.RequireIdempotencyKey(value.IdempotencyKey);
        RequireStrongEtag(value.ETag);
        if (value.ExpectedRevision < 1)
        {
            throw new ContractViolationException("Stored draft discard is invalid.");
        }
    }

    private static void Validate(DraftAttachmentTransferState value)
    {
        ClientDeviceContract.RequireIdentifier(value.DraftId, "draft");
        // The stored fields are wrapped in a StageDraftAttachmentRequest so the same request
        // validation applies to restored state.
        MailProductContract.Validate(new StageDraftAttachmentRequest(
            value.DeclaredContentType,
            value.ExpectedDraftRevision,
            value.FileName,
            value.Ordinal,
            value.Sha256,
            value.SizeBytes));
        foreach (var key in new[] { value.StageKey, value.UploadKey, value.FinalizeKey, value.RemoveKey })
        {
            MailProductContract.RequireIdempotencyKey(key);
        }
        // Together with the check below, these enforce that phase "selected" has no AttachmentId
        // and that "staged" or "uploaded" has one. For example, Phase "staged" with a null
        // AttachmentId throws.
        var selectedWithoutAttachment = value.Phase == "selected" && value.AttachmentId is not null;
        var afterUploadWithoutAttachment = value.Phase != "selected" && value.AttachmentId is null;
        // DocumentToken must be non-blank and at most 512 characters, and Phase must be one of
        // exactly three lowercase values.
        if (string.IsNullOrWhiteSpace(value.DocumentToken)
            || value.DocumentToken.Length > 512
            || value.Phase is not ("selected" or "staged" or "uploaded")
            || selectedWithoutAttachment
            || afterUploadWithoutAttachment)
        {
            throw new ContractViolationException("Stored attachment transfer is invalid.");
        }
        if (value.AttachmentId is not null)
        {
            ClientDeviceContract.RequireIdentifier(value.AttachmentId, "attachment");
        }
    }

    private static void Validate(DraftAttachmentRemovalIntent value)
    {
        ClientDeviceContract.RequireIdentifier(value.DraftId, "draft");
        ClientDeviceContract.RequireIdentifier(value.AttachmentId, "attachment");
        MailProductContract.RequireIdempotencyKey(value.IdempotencyKey);
    }

    /// <summary>
    /// A strong ETag has at least three characters and starts and ends with a double quote. For
    /// example, "a" in quotes (length 3) passes, an empty quoted pair (length 2) fails, and W/"a"
    /// fails because its first character is not a quote.
    /// </summary>
    private static void RequireStrongEtag(string value)
    {
        if (value.Length < 3 || value[0] != '"' || value[^1] != '"' || value.StartsWith("W/"))
        {
            throw new ContractViolationException("Stored draft ETag is invalid.");
        }
    }
    /// <summary>
    /// Server snapshots use the "draft:server:" prefix and intents use "draft:intent:" plus a
    /// per-kind segment, so different record kinds for the same draft never share a key.
    /// "attachment:" and "attachment-remove:" differ in the character after "attachment", which
    /// keeps those two kinds apart.
    /// </summary>
    private static string DraftKey(string draftId) => "draft:server:" + draftId;
    private static string CreateKey() => "draft:intent:create";
    private static string EditKey(string draftId) => "draft:intent:edit:" + draftId;
    private static string SendKey(string draftId) => "draft:intent:send:" + draftId;
    private static string DiscardKey(string draftId) => "draft:intent:discard:" + draftId;
    private static string AttachmentKey(string draftId) => "draft:intent:attachment:" + draftId;
    private static string AttachmentRemovalKey(string draftId)
        => "draft:intent:attachment-remove:" + draftId;

    /// <summary>
    /// SchemaVersion, Draft and ETag are serialized together so a restore can check all three
    /// against the key and the cache entry.
    /// </summary>
    private sealed record DraftEnvelope(int SchemaVersion, EmailDraft Draft, string ETag);
}
