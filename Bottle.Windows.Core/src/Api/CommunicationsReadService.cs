/*
 * Serves read-only communications data (conversations, activity, mailboxes, search results, thread
 * lists, folders and thread messages) for one authorized organization, falling back to a response
 * cache keyed by context and cache key. Each public method checks capability, ownership and input
 * rules, then builds a route, a cache key and a decode delegate, and hands them to ReadAsync.
 * ReadAsync either reads from cache only, or fetches over the transport, decodes, and then stores
 * the raw body. Certain HTTP statuses and transport failures make it fall back to DecodeCached,
 * while 401, 403 and 404 purge the cache. Response and cached byte buffers are cleared once
 * decoding ends.
 */
using System.Net;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Core.Api;

public sealed class CommunicationsReadService
{
	private IBottleJsonTransport transport;
	/// <summary>
	/// The cache is written after each successful network decode and read on fallback;
	/// PurgeAndPersistAsync empties it for the context when authorization is revoked.
	/// </summary>
	private ScopedResponseCache cache;
	public CommunicationsReadService(IBottleJsonTransport transport, ScopedResponseCache cache)
	{
		this.transport = transport;
		this.cache = cache;
	}
	/// <summary>
	/// The cache key uses the raw cursor here, whereas search, thread and message keys hash it
	/// through CachePart; a null cursor becomes "initial" in every case.
	/// </summary>
	public Task<CommunicationsReadResult<ListEnvelope<ActivityConversation>>> ListAllAsync(AuthorizedOrganizationContext context, string? cursor = null, ReadConnectivity connectivity = ReadConnectivity.NetworkPreferred, CancellationToken cancellationToken = default) =>
		ReadAsync(context, "all:" + (cursor ?? "initial"), BottleApiRoutes.ActivityConversations(cursor), connectivity, b => CommunicationsJson.DecodeAllResponse(b, context.OrganizationId), cancellationToken);
	public Task<CommunicationsReadResult<ListEnvelope<CustomerActivity>>> ListActivityAsync(
		AuthorizedOrganizationContext context, ActivityConversation conversation, string? cursor = null, ReadConnectivity connectivity = ReadConnectivity.NetworkPreferred, CancellationToken cancellationToken = default)
	{
		// Rejects a conversation from another organization before any network or cache access
		// takes place.
		if (conversation.OrganizationId != context.OrganizationId) throw new SessionGateException("Conversation belongs to another Organization.");
		return ReadAsync(context, "activity:" + conversation.Id + ":" + (cursor ?? "initial"), BottleApiRoutes.Activity(conversation.Id, cursor), connectivity, b => CommunicationReadContract.DecodeActivity(b, conversation), cancellationToken);
	}
	public Task<CommunicationsReadResult<ListEnvelope<Mailbox>>> ListMailboxesAsync(AuthorizedOrganizationContext context, ReadConnectivity connectivity, CancellationToken cancellationToken)
	{
		// Mailbox and mail-related reads require the mail read capability, a check that
		// ListAllAsync and ListActivityAsync do not make.
		MailCapabilityGate.RequireRead(context);
		return ReadAsync(context, "mailboxes:all", "/api/v2/mailboxes", connectivity, b => CommunicationReadContract.DecodeMailboxes(b, context.OrganizationId), cancellationToken);
	}
	public Task<CommunicationsReadResult<ListEnvelope<CommunicationSearchResult>>> SearchAsync(AuthorizedOrganizationContext context, string query, string? cursor, DateTimeOffset? expectedSnapshotAt, ReadConnectivity connectivity, CancellationToken cancellationToken)
	{
		MailCapabilityGate.RequireRead(context);
		string trimmed = query.Trim();
		// Length is measured after trimming, so a query of only spaces fails, while 500 characters
		// wrapped in spaces pass.
		if (trimmed.Length is < 1 or > 500) throw new ContractViolationException("Search query must contain 1 to 500 characters.");
		ValidateCursor(cursor);
		// Search pages hold 25 items, whereas thread and message pages below use 50.
		string route = BottleApiRoutes.CommunicationsSearch(trimmed, cursor, 25);
		return ReadAsync(context, "search:" + CachePart(trimmed) + ":" + CachePart(cursor), route, connectivity, bytes => {
			var envelope = CommunicationReadContract.DecodeSearch(bytes);
			// The snapshot check runs inside the decode delegate, so it also applies to cached
			// fallback data, and a mismatching network page throws before it is stored.
			if (expectedSnapshotAt is DateTimeOffset expected && envelope.Pagination.SnapshotAt != expected)
				throw new ContractViolationException("Communications search pagination snapshot changed.");
			return envelope;
		}, cancellationToken);
	}
	/// <summary>
	/// Resolves to the six-argument public overload below, which lists the inbox with no filter and
	/// no snapshot expectation.
	/// </summary>
	public Task<CommunicationsReadResult<ThreadListEnvelope>> ListThreadsAsync(
		AuthorizedOrganizationContext context, string mailboxId, string? cursor, ReadConnectivity connectivity, CancellationToken cancellationToken) =>
		ListThreadsAsync(context, mailboxId, cursor, null, connectivity, cancellationToken);
	public Task<CommunicationsReadResult<ThreadListEnvelope>> ListInboxAsync(
		AuthorizedOrganizationContext context, Mailbox mailbox, string? cursor, DateTimeOffset? expectedSnapshotAt,
		ReadConnectivity connectivity, CancellationToken cancellationToken) =>
		ListInboxAsync(context, mailbox, EmailThreadQueueFilter.All, cursor, expectedSnapshotAt, connectivity, cancellationToken);
	public Task<CommunicationsReadResult<ThreadListEnvelope>> ListInboxAsync(
		AuthorizedOrganizationContext context, Mailbox mailbox, EmailThreadQueueFilter filter, string? cursor, DateTimeOffset? expectedSnapshotAt,
		ReadConnectivity connectivity, CancellationToken cancellationToken)
	{
		// Status must equal "active" exactly (ordinal, case-sensitive), and the mailbox must be
		// readable and belong to the context's organization.
		if (mailbox.OrganizationId != context.OrganizationId || !mailbox.CanRead || mailbox.Status != "active")
			throw new SessionGateException("Selected mailbox is no longer authorized.");
		return ListThreadsAsync(context, mailbox.Id, "inbox", filter, cursor, expectedSnapshotAt, connectivity, cancellationToken);
	}
	public Task<CommunicationsReadResult<ListEnvelope<MailboxFolder>>> ListMailboxFoldersAsync(
		AuthorizedOrganizationContext context, Mailbox mailbox, ReadConnectivity connectivity, CancellationToken cancellationToken)
	{
		RequireMailbox(context, mailbox);
		return ReadAsync(context, "folders:" + mailbox.Id, BottleApiRoutes.MailboxFolders(mailbox.Id), connectivity,
			bytes => CommunicationReadContract.DecodeMailboxFolders(bytes), cancellationToken);
	}
	public Task<CommunicationsReadResult<ListEnvelope<EmailThreadMessage>>> ListEmailThreadMessagesAsync(
		AuthorizedOrganizationContext context, EmailThreadRow thread, string? cursor, DateTimeOffset? expectedSnapshotAt,
		ReadConnectivity connectivity, CancellationToken cancellationToken)
	{
		MailCapabilityGate.RequireRead(context);
		// Both identifiers are validated even though only the thread id appears in the route.
		ClientDeviceContract.RequireIdentifier(thread.Id, "email thread");
		ClientDeviceContract.RequireIdentifier(thread.MailboxId, "mailbox");
		ValidateCursor(cursor);
		// For example, cursor "abc=" yields ".../messages?limit=50&cursor=abc%3D"; with a null
		// cursor no cursor parameter is added.
		string route = BottleApiRoutes.EmailThreadMessages(thread.Id) + "?limit=50" +
			(cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
		return ReadAsync(context, "messages:" + thread.Id + ":" + CachePart(cursor), route, connectivity, bytes => {
			var envelope = CommunicationReadContract.DecodeEmailThreadMessages(bytes, context.OrganizationId, thread);
			if (expectedSnapshotAt is DateTimeOffset expected && envelope.Pagination.SnapshotAt != expected)
				throw new ContractViolationException("Email thread message pagination snapshot changed.");
			return envelope;
		}, cancellationToken);
	}
	public Task<CommunicationsReadResult<ThreadListEnvelope>> ListMailboxFolderAsync(
		AuthorizedOrganizationContext context, Mailbox mailbox, MailboxFolder folder, string? cursor,
		DateTimeOffset? expectedSnapshotAt, ReadConnectivity connectivity, CancellationToken cancellationToken) =>
		ListMailboxFolderAsync(context, mailbox, folder, EmailThreadQueueFilter.All, cursor, expectedSnapshotAt, connectivity, cancellationToken);
	public Task<CommunicationsReadResult<ThreadListEnvelope>> ListMailboxFolderAsync(
		AuthorizedOrganizationContext context, Mailbox mailbox, MailboxFolder folder, EmailThreadQueueFilter filter,
		string? cursor, DateTimeOffset? expectedSnapshotAt,
		ReadConnectivity connectivity, CancellationToken cancellationToken)
	{
		RequireMailbox(context, mailbox);
		// The folder key is validated here and again in the private ListThreadsAsync.
		CommunicationReadContract.RequireFolderKey(folder.Key);
		return ListThreadsAsync(context, mailbox.Id, folder.Key, filter, cursor, expectedSnapshotAt, connectivity, cancellationToken);
	}
	/// <summary>
	/// Always lists the inbox with the All filter.
	/// </summary>
	public Task<CommunicationsReadResult<ThreadListEnvelope>> ListThreadsAsync(
		AuthorizedOrganizationContext context, string mailboxId, string? cursor, DateTimeOffset? expectedSnapshotAt, ReadConnectivity connectivity, CancellationToken cancellationToken)
		=> ListThreadsAsync(context, mailboxId, "inbox", EmailThreadQueueFilter.All, cursor, expectedSnapshotAt, connectivity, cancellationToken);
	private Task<CommunicationsReadResult<ThreadListEnvelope>> ListThreadsAsync(
		AuthorizedOrganizationContext context, string mailboxId, string folderKey, EmailThreadQueueFilter filter,
		string? cursor, DateTimeOffset? expectedSnapshotAt, ReadConnectivity connectivity, CancellationToken cancellationToken)
	{
		MailCapabilityGate.RequireRead(context);
		ClientDeviceContract.RequireIdentifier(mailboxId, "mailbox");
		CommunicationReadContract.RequireFolderKey(folderKey);
		// Maps the filter to a query-string suffix; any value outside the three known members,
		// such as a cast integer, throws.
		string suffix = filter switch {
			EmailThreadQueueFilter.All => "",
			EmailThreadQueueFilter.Unread => "&unread=true",
			EmailThreadQueueFilter.NeedsReply => "&needsReply=true",
			_ => throw new ContractViolationException("Email thread queue filter is unsupported."),
		};
		ValidateCursor(cursor);
		// For example, folder "inbox", filter Unread and cursor "abc=" give
		// "?folder=inbox&unread=true&limit=50&cursor=abc%3D" after the mailbox threads path.
		string route = BottleApiRoutes.MailboxThreads(mailboxId) + "?folder=" + Uri.EscapeDataString(folderKey) + suffix + "&limit=50" +
			(cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
		// The filter name is part of the key, so Unread, NeedsReply and All pages of the same
		// folder and cursor are cached separately.
		return ReadAsync(context, $"threads:{mailboxId}:{folderKey}:{filter}:{CachePart(cursor)}", route, connectivity, bytes => {
			var envelope = CommunicationReadContract.DecodeThreads(bytes, mailboxId, folderKey);
			// Since && binds tighter than ||, this reads as (Unread and some item has zero unread)
			// or (NeedsReply and some item's NeedsReply is not true, including null); either case
			// rejects the whole page.
			if (filter == EmailThreadQueueFilter.Unread &&
				envelope.Data.Any(item => item.ReadState.UnreadCount == 0) ||
				filter == EmailThreadQueueFilter.NeedsReply &&
				envelope.Data.Any(item => item.WorkState.NeedsReply != true))
				throw new ContractViolationException("Email thread queue response violated its server filter.");
			if (expectedSnapshotAt is DateTimeOffset expected && envelope.Pagination.SnapshotAt != expected)
				throw new ContractViolationException("Mailbox folder pagination snapshot changed.");
			return envelope;
		}, cancellationToken);
	}
	/// <summary>
	/// Shares the same ownership, readability and "active" status rule that ListInboxAsync applies
	/// inline.
	/// </summary>
	private static void RequireMailbox(AuthorizedOrganizationContext context, Mailbox mailbox)
	{
		if (mailbox.OrganizationId != context.OrganizationId || !mailbox.CanRead || mailbox.Status != "active")
			throw new SessionGateException("Selected mailbox is no longer authorized.");
	}

	/// <summary>
	/// Decode exceptions such as ContractViolationException are not caught here, so a malformed
	/// network response propagates instead of falling back to cache.
	/// </summary>
	private async Task<CommunicationsReadResult<T>> ReadAsync<T>(
		AuthorizedOrganizationContext context, string cacheKey, string route, ReadConnectivity connectivity, Func<byte[], T> decode, CancellationToken cancellationToken)
	{
		// Cache-only mode never touches the network; a cache miss throws from DecodeCached.
		if (connectivity == ReadConnectivity.ProtectedCacheOnly) return DecodeCached(context, cacheKey, decode);
		try {
			// A plain GET with no body, idempotency key or ETag.
			var response = await transport.SendAsync(HttpMethod.Get, route, context, null, null, null, cancellationToken);
			try {
				// Cancellation is checked before decoding, after decoding and after storing, so a
				// canceled caller gets no value even if the store completed.
				cancellationToken.ThrowIfCancellationRequested();
				T value = decode(response.Body);
				cancellationToken.ThrowIfCancellationRequested();
				// The same timestamp is stored with the cache entry and returned, so callers see
				// when this data was saved.
				DateTimeOffset storedAt = DateTimeOffset.UtcNow;
				await cache.StoreAndPersistAsync(context, cacheKey, response.Body, response.ETag, storedAt, cancellationToken);
				cancellationToken.ThrowIfCancellationRequested();
				// False marks the value as coming from the network rather than the cache.
				return new(value, false, storedAt);
			} finally {
				// The body is cleared whether decoding and storing succeeded or threw.
				Array.Clear(response.Body);
			}
		} catch (BottleHttpException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound) {
			await cache.PurgeAndPersistAsync(context, cancellationToken);
			throw new SessionGateException("Bottle authorization was revoked.");
		} catch (BottleHttpException exception) when (exception.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or
			(HttpStatusCode)425 or >= HttpStatusCode.InternalServerError) {
			return DecodeCached(context, cacheKey, decode);
		} catch (BottleTransportException) {
			return DecodeCached(context, cacheKey, decode);
		}
	}

	private CommunicationsReadResult<T> DecodeCached<T>(
		AuthorizedOrganizationContext context, string cacheKey, Func<byte[], T> decode)
	{
		// A miss throws "offline_cache_miss", which replaces the error that caused the fallback.
		if (!cache.TryRead(context, cacheKey, out CachedResponse? cached) || cached is null)
			throw new BottleTransportException("offline_cache_miss", false);
		// True marks a cached result, dated by the stored timestamp; the cached bytes are cleared
		// after decoding.
		try { return new(decode(cached.Bytes), true, cached.StoredAt); }
		finally { Array.Clear(cached.Bytes); }
	}
	private static void ValidateCursor(string? cursor)
	{
		// Null means the first page and is allowed; an empty or whitespace cursor, or one over
		// 8192 UTF-8 bytes, is rejected, so 3000 three-byte characters (9000 bytes) fail.
		if (cursor is not null &&
			(string.IsNullOrWhiteSpace(cursor) || System.Text.Encoding.UTF8.GetByteCount(cursor) > 8192))
			throw new ContractViolationException("Inbox cursor is invalid.");
	}
	private static string CachePart(string? cursor)
	{
		// Produces a fixed-length key part: the first 24 hex characters (96 bits) of the SHA-256
		// of the UTF-8 text, lowercased, so raw cursor or query text never appears in cache keys.
		if (cursor is null) return "initial";
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(cursor);
		try { return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..24].ToLowerInvariant(); }
		finally { Array.Clear(bytes); }
	}
}
