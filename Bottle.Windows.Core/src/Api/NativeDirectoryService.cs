/*
 * Serves directory contacts, crews, chat recipients, and internal-chat threads and messages for an
 * authorized organization context, using a JSON transport plus a scoped response cache. Every
 * public call first requires the session's "communications.v1" capability and validates its
 * inputs. Contact, crew and message reads go through ReadAsync, which fetches, decodes and
 * validates the body, and then stores it under a cache key. ReadAsync falls back to that cache
 * entry when the transport fails or when only cached data is allowed. Mutations post with an
 * idempotency key where one is given, validate the returned envelope, and then invalidate the
 * cache prefixes the change touches. A 401, 403 or 404 response purges the context's cache and
 * raises a session gate error.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// Result of a cached-capable read: FromProtectedCache is false when ReadAsync decoded a fresh
/// network body and true when DecodeCached served a stored entry.
/// </summary>
public sealed record NativeDirectoryReadResult<T>(T Value, bool FromProtectedCache);

/// <summary>Native-only delegated read, mutation, and cache operations.</summary>
public sealed class NativeDirectoryService
{
    private readonly IBottleJsonTransport transport;
    private readonly ScopedResponseCache cache;

    public NativeDirectoryService(IBottleJsonTransport transport, ScopedResponseCache cache)
    {
        this.transport = transport;
        this.cache = cache;
    }

    /// <summary>
    /// The cache key appends a hash of query, state and cursor, so each filter and page combination
    /// gets its own entry under the "directory:contacts:" prefix. The page size sent to the route
    /// is fixed at 50.
    /// </summary>
    public Task<NativeDirectoryReadResult<NativeDirectoryEnvelope<NativeContact>>> ListContactsAsync(
        AuthorizedOrganizationContext context, string? query, string? state, string? cursor,
        ReadConnectivity connectivity, CancellationToken cancellationToken)
    {
        RequireDirectory(context);
        NativeDirectoryContract.ValidateQuery(query);
        NativeDirectoryContract.ValidateContactState(state);
        ValidateCursor(cursor);
        return ReadAsync(context, "directory:contacts:" + CachePart(query, state, cursor),
            BottleApiRoutes.NativeContacts(context.OrganizationId, query, state, cursor, 50), connectivity,
            bytes => DecodeContacts(bytes, context), cancellationToken);
    }

    public Task<NativeDirectoryReadResult<NativeDirectoryEnvelope<NativeCrew>>> ListCrewsAsync(
        AuthorizedOrganizationContext context, string? query, string? cursor, ReadConnectivity connectivity,
        CancellationToken cancellationToken)
    {
        RequireDirectory(context);
        NativeDirectoryContract.ValidateQuery(query);
        ValidateCursor(cursor);
        return ReadAsync(context, "directory:crews:" + CachePart(query, cursor),
            BottleApiRoutes.NativeCrews(context.OrganizationId, query, cursor, 50), connectivity,
            bytes => DecodeCrews(bytes, context), cancellationToken);
    }

    /// <summary>
    /// Recipients are never cached: there is no connectivity argument, so transport failures
    /// propagate to the caller instead of falling back. Pages hold 100 entries.
    /// </summary>
    public async Task<InternalChatRecipientPage> ListRecipientsAsync(AuthorizedOrganizationContext context, string? search,
        int page, CancellationToken cancellationToken)
    {
        RequireDirectory(context);
        NativeDirectoryContract.ValidateQuery(search);
        ValidatePage(page);
        InternalChatRecipientPage value = await GetObjectAsync<InternalChatRecipientPage>(context,
            BottleApiRoutes.InternalChatRecipients(context.OrganizationId, search, page, 100), cancellationToken);
        NativeDirectoryContract.Validate(value, context);
        return value;
    }

    /// <summary>
    /// Asks for a direct thread with exactly one other user. The predicate rejects any returned
    /// thread that is not direct, carries a crew id, or lacks that user among its participants.
    /// </summary>
    public async Task<InternalChatThread> FindOrCreateDirectThreadAsync(AuthorizedOrganizationContext context,
        string userId, string idempotencyKey, CancellationToken cancellationToken)
        => await CreateThreadAsync(context,
            new CreateInternalChatThreadRequest(context.OrganizationId, "direct", [userId], null, idempotencyKey),
            thread => thread.Type == "direct" && thread.CrewId is null
                && thread.Participants.Any(value => value.UserId == userId), cancellationToken);

    /// <summary>
    /// Crew threads carry no explicit participants. The returned thread must be of type crew and
    /// have the same crew id.
    /// </summary>
    public async Task<InternalChatThread> FindOrCreateCrewThreadAsync(AuthorizedOrganizationContext context,
        string crewId, string idempotencyKey, CancellationToken cancellationToken)
        => await CreateThreadAsync(context,
            new CreateInternalChatThreadRequest(context.OrganizationId, "crew", [], crewId, idempotencyKey),
            thread => thread.Type == "crew" && thread.CrewId == crewId, cancellationToken);

    public Task<NativeDirectoryReadResult<InternalChatMessagePage>> ListMessagesAsync(AuthorizedOrganizationContext context,
        string threadId, int page, ReadConnectivity connectivity, CancellationToken cancellationToken)
    {
        RequireDirectory(context);
        RequireId(threadId);
        ValidatePage(page);
        // The thread id and page go into the key unhashed, so the shared "internal-chat:messages:"
        // prefix used by mutations clears every cached page of every thread.
        return ReadAsync(context, $"internal-chat:messages:{threadId}:{page}",
            BottleApiRoutes.InternalChatMessages(threadId, page, 100), connectivity,
            bytes => DecodeMessages(bytes, context, threadId), cancellationToken);
    }

    public async Task<InternalChatMessage> SendAsync(AuthorizedOrganizationContext context, string threadId,
        string body, string idempotencyKey, CancellationToken cancellationToken)
    {
        RequireDirectory(context);
        RequireId(threadId);
        NativeDirectoryContract.RequireIdempotencyKey(idempotencyKey);
        // The body is trimmed before both checks, and the limit counts UTF-8 bytes. For example,
        // 16,000 ASCII characters pass, but 8,001 two-byte characters (16,002 bytes) are rejected.
        string trimmed = body.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) || Encoding.UTF8.GetByteCount(trimmed) > 16_000)
            throw new ContractViolationException("Internal-chat body is invalid.");
        InternalChatMessageEnvelope envelope = await SendObjectAsync<InternalChatMessageEnvelope>(HttpMethod.Post,
            BottleApiRoutes.InternalChatMessages(threadId), context,
            new SendInternalChatMessageRequest(trimmed, idempotencyKey), idempotencyKey, cancellationToken);
        // An unsuccessful envelope throws before any cache invalidation, so cached pages stay as
        // they were.
        if (!envelope.Success) throw new ContractViolationException("Internal-chat send failed.");
        NativeDirectoryContract.Validate(envelope.Data.Message, threadId);
        // Invalidation runs only after the message has validated against the thread id. It clears
        // every thread's message pages and every crew listing.
        await cache.InvalidatePrefixesAndPersistAsync(context,
            ["internal-chat:messages:", "directory:crews:"], cancellationToken);
        return envelope.Data.Message;
    }

    public async Task<InternalChatReadResult> MarkReadAsync(AuthorizedOrganizationContext context, string threadId,
        CancellationToken cancellationToken)
    {
        RequireDirectory(context);
        RequireId(threadId);
        // Marking read passes no idempotency key, unlike the send and thread-creation posts.
        InternalChatReadEnvelope envelope = await SendObjectAsync<InternalChatReadEnvelope>(HttpMethod.Post,
            BottleApiRoutes.InternalChatRead(threadId), context, new MarkInternalChatReadRequest(), null, cancellationToken);
        if (!envelope.Success) throw new ContractViolationException("Internal-chat read failed.");
        NativeDirectoryContract.Validate(envelope.Data, threadId);
        await cache.InvalidatePrefixesAndPersistAsync(context, ["internal-chat:messages:", "directory:crews:"], cancellationToken);
        return envelope.Data;
    }

    /// <summary>
    /// Maps an external resource name to cache prefixes. Any name other than "contacts" or
    /// "internal_threads" completes without touching the cache.
    /// </summary>
    public Task InvalidateAndPersistAsync(AuthorizedOrganizationContext context, string resource, CancellationToken cancellationToken)
        => resource switch
        {
            "contacts" => cache.InvalidatePrefixesAndPersistAsync(context, ["directory:contacts:"], cancellationToken),
            "internal_threads" => cache.InvalidatePrefixesAndPersistAsync(context,
                ["directory:crews:", "internal-chat:messages:"], cancellationToken),
            _ => Task.CompletedTask,
        };

    private async Task<InternalChatThread> CreateThreadAsync(AuthorizedOrganizationContext context,
        CreateInternalChatThreadRequest request, Func<InternalChatThread, bool> exactTarget, CancellationToken cancellationToken)
    {
        RequireDirectory(context);
        NativeDirectoryContract.RequireIdempotencyKey(request.IdempotencyKey);
        // && binds tighter than ||, so each type-specific clause is grouped as written.
        // Short-circuiting means ParticipantUserIds[0] is read only after Count has been confirmed
        // to be 1. A direct request naming the caller's own user id is rejected.
        bool invalidChoice = request.OrganizationId != context.OrganizationId
            || request.Type is not ("direct" or "crew")
            || request.Type == "direct"
                && (request.ParticipantUserIds.Count != 1 || request.CrewId is not null || request.ParticipantUserIds[0] == context.Session.UserId)
            || request.Type == "crew" && (request.ParticipantUserIds.Count != 0 || request.CrewId is null);
        if (invalidChoice)
            throw new ContractViolationException("Internal-chat target is invalid.");
        // Identifier format checks run only after the structural rules above have passed.
        foreach (string userId in request.ParticipantUserIds) RequireId(userId);
        if (request.CrewId is not null) RequireId(request.CrewId);
        InternalChatThreadEnvelope envelope = await SendObjectAsync<InternalChatThreadEnvelope>(HttpMethod.Post,
            BottleApiRoutes.InternalChatThreads, context, request, request.IdempotencyKey, cancellationToken);
        if (!envelope.Success) throw new ContractViolationException("Internal-chat thread failed.");
        NativeDirectoryContract.Validate(envelope.Data.Thread, context);
        // A thread that passes the general contract but does not match the requested target is
        // rejected, and the cache is left unchanged.
        if (!exactTarget(envelope.Data.Thread))
            throw new ContractViolationException("Internal-chat thread target changed.");
        await cache.InvalidatePrefixesAndPersistAsync(context,
            ["directory:crews:", "internal-chat:messages:"], cancellationToken);
        return envelope.Data.Thread;
    }

    private async Task<NativeDirectoryReadResult<T>> ReadAsync<T>(AuthorizedOrganizationContext context, string cacheKey,
        string route, ReadConnectivity connectivity, Func<byte[], T> decode, CancellationToken cancellationToken)
    {
        // ProtectedCacheOnly skips the network entirely. A missing entry surfaces as a transport
        // exception from DecodeCached.
        if (connectivity == ReadConnectivity.ProtectedCacheOnly) return DecodeCached(context, cacheKey, decode);
        // Only BottleTransportException falls back to the cache. Authorization-loss statuses purge
        // the cache, and other exceptions propagate, including contract violations thrown by
        // decode.
        try
        {
            BottleJsonResponse response = await transport.SendAsync(HttpMethod.Get, route, context,
                cancellationToken: cancellationToken);
            try
            {
                // Decoding and validation happen before storing, so a body that fails validation
                // is never cached. The finally block clears the body array whether or not decoding
                // or storing succeeds.
                T value = decode(response.Body);
                await cache.StoreAndPersistAsync(context, cacheKey, response.Body, response.ETag,
                    DateTimeOffset.UtcNow, cancellationToken);
                return new(value, false);
            }
            finally { Array.Clear(response.Body); }
        }
        catch (BottleHttpException ex) when (AuthorizationLost(ex.StatusCode))
        {
            // The context's whole cache is purged, not just this key, before the session gate
            // exception is thrown.
            await cache.PurgeAndPersistAsync(context, cancellationToken);
            throw new SessionGateException("Directory authorization was revoked.");
        }
        catch (BottleTransportException) { return DecodeCached(context, cacheKey, decode); }
    }

    private NativeDirectoryReadResult<T> DecodeCached<T>(AuthorizedOrganizationContext context, string key,
        Func<byte[], T> decode)
    {
        // A miss throws the same exception type as a network failure, so callers handle offline
        // and cache-miss cases alike.
        if (!cache.TryRead(context, key, out var cached) || cached is null)
            throw new BottleTransportException("offline_cache_miss", false);
        // The cached byte array is cleared after decoding, even when decode throws.
        try { return new(decode(cached.Bytes), true); }
        finally { Array.Clear(cached.Bytes); }
    }

    private async Task<T> GetObjectAsync<T>(AuthorizedOrganizationContext context, string route, CancellationToken cancellationToken)
        => await SendObjectAsync<T>(HttpMethod.Get, route, context, null, null, cancellationToken);

    /// <summary>
    /// Shared path for uncached requests. It has no cache fallback, and a JSON body that
    /// deserializes to null counts as a contract violation.
    /// </summary>
    private async Task<T> SendObjectAsync<T>(HttpMethod method, string route, AuthorizedOrganizationContext context,
        object? body, string? idempotencyKey, CancellationToken cancellationToken)
    {
        try
        {
            BottleJsonResponse response = await transport.SendAsync(method, route, context, body: body,
                idempotencyKey: idempotencyKey, cancellationToken: cancellationToken);
            try { return JsonSerializer.Deserialize<T>(response.Body, CommunicationsJson.StrictOptions)
                ?? throw new ContractViolationException("Directory response decoded to null."); }
            finally { Array.Clear(response.Body); }
        }
        catch (BottleHttpException ex) when (AuthorizationLost(ex.StatusCode))
        {
            await cache.PurgeAndPersistAsync(context, cancellationToken);
            throw new SessionGateException("Directory authorization was revoked.");
        }
    }

    /// <summary>
    /// Contacts are deserialized with the strict options and then validated against the
    /// organization context. Both a null result and a failed validation throw.
    /// </summary>
    private static NativeDirectoryEnvelope<NativeContact> DecodeContacts(byte[] bytes, AuthorizedOrganizationContext context)
    {
        NativeDirectoryEnvelope<NativeContact> value = JsonSerializer.Deserialize<NativeDirectoryEnvelope<NativeContact>>(
            bytes, CommunicationsJson.StrictOptions) ?? throw new ContractViolationException("Contacts decoded to null.");
        NativeDirectoryContract.Validate(value, context);
        return value;
    }

    private static NativeDirectoryEnvelope<NativeCrew> DecodeCrews(byte[] bytes, AuthorizedOrganizationContext context)
    {
        NativeDirectoryEnvelope<NativeCrew> value = JsonSerializer.Deserialize<NativeDirectoryEnvelope<NativeCrew>>(
            bytes, CommunicationsJson.StrictOptions) ?? throw new ContractViolationException("Crew decoded to null.");
        NativeDirectoryContract.Validate(value, context);
        return value;
    }

    /// <summary>
    /// Messages are validated against both the context and the requested thread id, so a page
    /// belonging to another thread is rejected.
    /// </summary>
    private static InternalChatMessagePage DecodeMessages(byte[] bytes, AuthorizedOrganizationContext context, string threadId)
    {
        InternalChatMessagePage value = JsonSerializer.Deserialize<InternalChatMessagePage>(bytes, CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException("Internal-chat messages decoded to null.");
        NativeDirectoryContract.Validate(value, context, threadId);
        return value;
    }

    private static void RequireDirectory(AuthorizedOrganizationContext context)
    {
        // Sessions without the "communications.v1" capability are stopped before any validation or
        // network call.
        if (!context.Session.Capabilities.Contains("communications.v1"))
            throw new SessionGateException("Native directory is unavailable.");
    }

    /// <summary>
    /// A 404 is handled like 401 and 403: any of these purges the cache and ends directory access
    /// for the call.
    /// </summary>
    private static bool AuthorizationLost(HttpStatusCode status) => status is
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound;

    private static void ValidateCursor(string? cursor)
    {
        // A null cursor is allowed and requests the first page. A non-null cursor must contain
        // non-whitespace text and be at most 4096 UTF-8 bytes.
        if (cursor is not null && (string.IsNullOrWhiteSpace(cursor) || Encoding.UTF8.GetByteCount(cursor) > 4096))
            throw new ContractViolationException("Directory cursor is invalid.");
    }

    private static void ValidatePage(int page)
    {
        // Pages are 1-based. Zero, negatives and anything above 1,000,000 are rejected.
        if (page is < 1 or > 1_000_000) throw new ContractViolationException("Internal-chat page is invalid.");
    }

    private static void RequireId(string value) => ClientDeviceContract.RequireIdentifier(value, "native resource");

    private static string CachePart(params string?[] parts)
    {
        // Parts are joined with a NUL separator, so ("ab", null) becomes "ab\0" while ("a", "b")
        // becomes "a\0b". Null maps to empty text, so null and "" produce the same key.
        byte[] buffer = Encoding.UTF8.GetBytes(string.Join('\0', parts.Select(value => value ?? "")));
        // Keeps the first 24 hex characters (96 bits) of the SHA-256 digest. The result is
        // lowercased because Convert.ToHexString returns uppercase.
        try { return Convert.ToHexString(SHA256.HashData(buffer))[..24].ToLowerInvariant(); }
        finally { Array.Clear(buffer); }
    }
}
