/*
 * Saves and restores the current inbox location (mailbox, folder, queue filter, optional thread
 * and communication) for an authorized organization context under one fixed cache key. A route is
 * validated before it is written and again after it is read. A stored entry that fails to decode
 * or validate is removed and reported as absent rather than thrown, and byte buffers are zeroed
 * after use.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.State;

/// <summary>
/// CommunicationId is only valid together with ThreadId; see Validate.
/// </summary>
public sealed record AuthorizedInboxRoute(
    string MailboxId,
    string FolderKey,
    string QueueFilter,
    string? ThreadId,
    string? CommunicationId);

public sealed class DurableInboxRouteStore
{
    /// <summary>
    /// One fixed key means each context scope holds a single current route.
    /// </summary>
    private const string CacheKey = "navigation:inbox:current";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    private readonly ScopedResponseCache cache;

    public DurableInboxRouteStore(ScopedResponseCache cache)
        => this.cache = cache;

    public async Task RememberAsync(
        AuthorizedOrganizationContext context,
        AuthorizedInboxRoute route,
        CancellationToken cancellationToken)
    {
        Validate(route);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(route, Json);
        try
        {
            await cache.StoreAndPersistAsync(
                context,
                CacheKey,
                bytes,
                etag: null,
                DateTimeOffset.UtcNow,
                cancellationToken);
        }
        finally
        {
            Array.Clear(bytes);
        }
    }

    /// <summary>
    /// Returns null when nothing is stored or the entry is unusable. Only JsonException (including
    /// unknown members), ContractViolationException and ArgumentException are handled; other
    /// exceptions propagate and leave the entry in place.
    /// </summary>
    public async Task<AuthorizedInboxRoute?> RestoreAsync(
        AuthorizedOrganizationContext context,
        CancellationToken cancellationToken)
    {
        if (!cache.TryRead(context, CacheKey, out var cached) || cached is null)
        {
            return null;
        }
        try
        {
            var route = JsonSerializer.Deserialize<AuthorizedInboxRoute>(cached.Bytes, Json)
                ?? throw new ContractViolationException("Saved Inbox route decoded to null.");
            Validate(route);
            return route;
        }
        catch (Exception exception) when (
            exception is JsonException or ContractViolationException or ArgumentException)
        {
            // The bad entry is removed before returning, so later restores do not fail on it
            // again; the finally block still zeroes the bytes afterwards.
            await cache.RemoveAndPersistAsync(context, CacheKey, cancellationToken);
            return null;
        }
        finally
        {
            Array.Clear(cached.Bytes);
        }
    }

    public Task ForgetAsync(
        AuthorizedOrganizationContext context,
        CancellationToken cancellationToken)
        => cache.RemoveAndPersistAsync(context, CacheKey, cancellationToken);

    private static void Validate(AuthorizedInboxRoute route)
    {
        ClientDeviceContract.RequireIdentifier(route.MailboxId, "mailbox");
        CommunicationReadContract.RequireFolderKey(route.FolderKey);
        // The match is exact and case-sensitive, so "Unread" is rejected.
        if (route.QueueFilter is not ("all" or "unread" or "needsReply"))
        {
            throw new ContractViolationException("Saved Inbox queue filter is unsupported.");
        }
        // Example: ThreadId null with CommunicationId "c1" throws. ThreadId "t1" with a null
        // CommunicationId is valid.
        if (route.ThreadId is null)
        {
            if (route.CommunicationId is not null)
            {
                throw new ContractViolationException("Saved Inbox communication requires a thread.");
            }
            return;
        }
        ClientDeviceContract.RequireIdentifier(route.ThreadId, "email thread");
        if (route.CommunicationId is not null)
        {
            ClientDeviceContract.RequireIdentifier(route.CommunicationId, "communication");
        }
    }
}
