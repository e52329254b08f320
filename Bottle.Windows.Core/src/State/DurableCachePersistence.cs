/*
 * Persists one authorized organization's response cache, sync checkpoints and catch-up progress as
 * a single protected blob. SaveAsync base64-encodes entries and hashes the serialized payload with
 * SHA-256. It wraps the payload in an envelope with a schema version and a scope derived from the
 * session, then protects the envelope and writes it atomically. LoadAsync reverses this and
 * rejects the blob when its size, scope, hash or checkpoint revisions disagree with the current
 * context; each such rejection deletes the stored blob before throwing. Decrypted and protected
 * buffers are cleared once each call finishes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.State;

public sealed class DurableCachePersistence
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads. Disallow makes
    /// deserialization throw on any JSON property the records lack, which LoadAsync turns into
    /// cache_unprotect_failed plus a deletion.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };
    private readonly ICacheBlobProtector _protector;
    private readonly IProtectedCacheBlobStore _store;
    private const int SchemaVersion = 1;
    /// <summary>
    /// 24 * 1024 * 1024 = 25,165,824 bytes, applied to the protected size on read before
    /// unprotecting and on write before storing.
    /// </summary>
    private const int MaxProtectedBytes = 24 * 1024 * 1024;

    public DurableCachePersistence(ICacheBlobProtector protector, IProtectedCacheBlobStore store)
    {
        _protector = protector;
        _store = store;
    }

    public async ValueTask<DurableCacheState> LoadAsync(
        AuthorizedOrganizationContext context,
        CancellationToken cancellationToken)
    {
        var scope = CacheScope.From(context);
        var protectedBytes = await _store.ReadAsync(scope.AccountKey, cancellationToken);
        if (protectedBytes is null)
        {
            return Empty();
        }
        // Checked before unprotecting, so an oversized blob is never decrypted; it is deleted
        // before the exception is thrown.
        if (protectedBytes.Length > MaxProtectedBytes)
        {
            await _store.DeleteAsync(scope.AccountKey, cancellationToken);
            throw new DurableCacheException("cache_too_large");
        }

        // Starts empty so the finally block can clear it even when UnprotectAsync throws.
        var plaintext = Array.Empty<byte>();
        try
        {
            plaintext = await _protector.UnprotectAsync(protectedBytes, cancellationToken);
            var envelope = JsonSerializer.Deserialize<CacheEnvelope>(plaintext, Json)
                ?? throw new DurableCacheException("cache_invalid");
            // CacheScope is a record, so != compares all six fields by value. A different user,
            // organization, authorization revision, cache generation or any capability, permission
            // or feature change rejects the cache.
            if (envelope.SchemaVersion != SchemaVersion || envelope.Scope != scope)
            {
                throw new DurableCacheException("cache_scope_changed");
            }
            // The hash is taken over a reserialization of the deserialized payload, not over the
            // stored bytes, so it matches only when reserializing with the same options reproduces
            // the bytes SaveAsync hashed.
            var hash = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(envelope.Payload, Json));
            // Malformed hex throws FormatException, which the general catch below maps to
            // cache_unprotect_failed.
            var expected = Convert.FromHexString(envelope.PayloadSha256);
            // FixedTimeEquals takes the same time however many leading bytes match.
            if (expected.Length != hash.Length
                || !CryptographicOperations.FixedTimeEquals(expected, hash))
            {
                throw new DurableCacheException("cache_integrity_failed");
            }
            // Each checkpoint carries its own authorization revision, so one stale checkpoint
            // rejects the whole cache even though the scope revision already matched.
            if (envelope.Payload.Checkpoints.Values.Any(
                value => value.AuthorizationRevision != context.AuthorizationRevision))
            {
                throw new DurableCacheException("cache_checkpoint_scope_changed");
            }

            // The rebuilt dictionaries use ordinal keys, like Empty and SaveAsync. Invalid base64
            // in any entry throws FormatException here, which also deletes the blob.
            return new DurableCacheState(
                envelope.Payload.Entries.ToDictionary(
                    pair => pair.Key,
                    pair => new CachedResponse(
                        Convert.FromBase64String(pair.Value.BytesBase64),
                        pair.Value.ETag,
                        pair.Value.StoredAt),
                    StringComparer.Ordinal),
                envelope.Payload.Checkpoints.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value,
                    StringComparer.Ordinal),
                envelope.Payload.CatchupProgress.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value,
                    StringComparer.Ordinal));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without deleting, so a cancelled load leaves the stored
            // blob in place.
            throw;
        }
        catch (DurableCacheException)
        {
            await _store.DeleteAsync(scope.AccountKey, cancellationToken);
            throw;
        }
        catch (Exception ex) when (ex is not DurableCacheException)
        {
            await _store.DeleteAsync(scope.AccountKey, cancellationToken);
            throw new DurableCacheException("cache_unprotect_failed");
        }
        finally
        {
            // Runs only once the try is entered, so the null-read and oversized paths above skip
            // it.
            Array.Clear(plaintext);
            Array.Clear(protectedBytes);
        }
    }

    public async ValueTask SaveAsync(
        AuthorizedOrganizationContext context,
        IReadOnlyDictionary<string, CachedResponse> entries,
        IReadOnlyDictionary<string, DurableCacheCheckpoint> checkpoints,
        IReadOnlyDictionary<string, DurableCatchupProgress> catchupProgress,
        CancellationToken cancellationToken)
    {
        // The scope comes from the current context, so a later load under a different context
        // fails the scope check.
        var scope = CacheScope.From(context);
        var payload = new CachePayload(
            entries.ToDictionary(
                pair => pair.Key,
                pair => new CacheEntry(
                    Convert.ToBase64String(pair.Value.Bytes),
                    pair.Value.ETag,
                    pair.Value.StoredAt),
                StringComparer.Ordinal),
            checkpoints.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal),
            catchupProgress.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal));
        // These exact bytes are hashed; LoadAsync compares the hash against its own
        // reserialization of the payload.
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        var envelope = new CacheEnvelope(
            SchemaVersion,
            scope,
            payload,
            Convert.ToHexString(SHA256.HashData(payloadBytes)).ToLowerInvariant());
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(envelope, Json);
        var protectedBytes = Array.Empty<byte>();
        try
        {
            protectedBytes = await _protector.ProtectAsync(plaintext, cancellationToken);
            // An oversized result throws before WriteAtomicAsync, so nothing is written.
            if (protectedBytes.Length > MaxProtectedBytes)
            {
                throw new DurableCacheException("cache_too_large");
            }
            await _store.WriteAtomicAsync(scope.AccountKey, protectedBytes, cancellationToken);
        }
        finally
        {
            // The serialized copies are wiped, but the base64 strings and the hex hash remain as
            // immutable strings.
            Array.Clear(payloadBytes);
            Array.Clear(plaintext);
            Array.Clear(protectedBytes);
        }
    }

    /// <summary>
    /// AccountKey is always "active-account", so this deletes the same blob whichever organization
    /// the context names.
    /// </summary>
    public ValueTask PurgeAsync(AuthorizedOrganizationContext context, CancellationToken cancellationToken) =>
        _store.DeleteAsync(CacheScope.From(context).AccountKey, cancellationToken);

    private static DurableCacheState Empty() => new(
        new Dictionary<string, CachedResponse>(StringComparer.Ordinal),
        new Dictionary<string, DurableCacheCheckpoint>(StringComparer.Ordinal),
        new Dictionary<string, DurableCatchupProgress>(StringComparer.Ordinal));

    private sealed record CacheEnvelope(
        int SchemaVersion,
        CacheScope Scope,
        CachePayload Payload,
        string PayloadSha256);

    private sealed record CachePayload(
        Dictionary<string, CacheEntry> Entries,
        Dictionary<string, DurableCacheCheckpoint> Checkpoints,
        Dictionary<string, DurableCatchupProgress> CatchupProgress);

    private sealed record CacheEntry(
        string BytesBase64,
        string? ETag,
        DateTimeOffset StoredAt);

    /// <summary>
    /// AccountKey is the storage slot and is fixed for every context. The remaining fields are only
    /// compared on load to tell one owner's cache from another's.
    /// </summary>
    private sealed record CacheScope(
        string AccountKey,
        string AccountId,
        string OrganizationId,
        long AuthorizationRevision,
        string CacheGeneration,
        string CapabilitySha256)
    {
        public static CacheScope From(AuthorizedOrganizationContext context)
        {
            var session = context.Session;
            // Sorting each set ordinally makes the hash independent of set order. For example,
            // capabilities {b, a} and {a, b} both yield the line "capabilities:a,b".
            var capabilityMaterial = string.Join(
                "\n",
                "capabilities:" + string.Join(",", session.Capabilities.Order(StringComparer.Ordinal)),
                "permissions:" + string.Join(",", session.PermissionSet.Order(StringComparer.Ordinal)),
                "features:" + string.Join(",", session.FeatureSet.Order(StringComparer.Ordinal)));
            return new CacheScope(
                "active-account",
                session.UserId,
                context.OrganizationId,
                context.AuthorizationRevision,
                context.CacheGeneration,
                Hash(capabilityMaterial));
        }

        private static string Hash(string value) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}
