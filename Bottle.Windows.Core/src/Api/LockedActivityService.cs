/*
 * Talks to a remote activity-conversation API through a LockedOperationExecutor, sending named
 * operations built from path, query, header and body parts and checking the JSON replies before
 * turning them into client records. Each public method sends one request, or a short series of
 * them for pin changes and export polling, and parses the reply against an expected schema name.
 * The shared static decoders then build conversations and activity items, and any reply whose
 * identifiers, scope or enumerated values differ from what was asked for throws
 * ContractViolationException. Reads return strong ETags wrapped in LockedRevisioned so that
 * disposition and delete calls can send them back as If-Match. The executor is the only state the
 * class holds.
 */
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Bottle.Windows.Core.Api;

public sealed class LockedActivityService
{
    /// <summary>
    /// Every request in this class goes through this executor; the class keeps nothing else between
    /// calls.
    /// </summary>
    private readonly LockedOperationExecutor executor;
    public LockedActivityService(LockedOperationExecutor executor) => this.executor = executor;

    /// <summary>
    /// Walks the conversation's activity history page by page, collecting distinct SMS and email
    /// channel-thread IDs, then reads each chosen thread and pins or unpins it. Pinning stops at
    /// the first page that yields any thread and changes only the ordinally smallest ID. Unpinning
    /// scans every page and clears every collected thread. Throws when no SMS or email thread is
    /// found, when a thread reports another contact conversation, or when a write is not confirmed.
    /// </summary>
    public async Task SetPinnedAsync(
        LockedOrganizationContext context,
        LockedActivityConversation conversation,
        bool pinned,
        CancellationToken ct)
    {
        // An ordinal set drops thread IDs that repeat across items and pages, so each thread is
        // read and written at most once.
        var threads = new HashSet<string>(StringComparer.Ordinal);
        // Holds every older cursor already followed; a cursor that comes back a second time means
        // the history shifted during paging, and the loop throws instead of cycling.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? cursor = null;
        do
        {
            // Pages are requested with no anchor and the default limit of 50, moving toward older
            // items through OlderCursor.
            var page = await VisitActivityAsync(context, conversation, null, cursor, ct);
            foreach (var item in page.Items.Where(x => x.Channel is "sms" or "email")) threads.Add(item.ChannelThreadId);
            // A pin needs only one thread, so paging ends as soon as any is found; an unpin keeps
            // paging to gather every thread in the history.
            if (pinned && threads.Count > 0) break;
            cursor = page.OlderCursor;
            if (cursor != null && !seen.Add(cursor))
                throw new ContractViolationException("History changed; retry Unpin.");
        } while (cursor != null);

        // Also reached when the history holds only voice or internal items, since only sms and
        // email items contribute threads.
        if (threads.Count == 0)
            throw new ContractViolationException("No authorized conversation thread can be pinned.");
        var service = new LockedChannelThreadWorkflowService(executor);
        // Ordinal ordering makes the choice deterministic: with threads {"t2","t1"} and pinned
        // true only "t1" is visited; with pinned false both are visited, "t1" first.
        foreach (var id in threads.Order(StringComparer.Ordinal).Take(pinned ? 1 : threads.Count))
        {
            // Each thread is read fresh to get its current pinned flag, owning conversation and
            // ETag just before writing.
            var thread = await service.ReadAsync(context, id, ct);
            // Stops if a thread ID collected from this conversation's history resolves to a
            // different contact conversation.
            if (thread.Thread.ContactConversationId != conversation.ContactConversationId)
                throw new ContractViolationException("Pin crossed conversation scope.");
            // A thread already in the requested state is skipped without a write, so repeating the
            // call does no extra mutations.
            if (thread.Thread.Pinned == pinned) continue;
            // The ETag from the read just above goes with the write, so the mutation is tied to
            // the version that was checked.
            var outcome = pinned
                ? await service.PutPinAsync(context, id, thread.ETag, ct)
                : await service.DeletePinAsync(context, id, thread.ETag, ct);
            // Any outcome other than Confirmed ends the loop with an error; threads already
            // changed earlier in the loop stay changed.
            if (outcome is not LockedMutationOutcome<LockedChannelThreadVersion>.Confirmed)
                throw new IOException("Pin could not be confirmed. Refresh before retrying.");
        }
    }


    /// <summary>
    /// Reads the conversation projection for the requested scope to get its ID and ETag, asks the
    /// server to create an export job, and polls that job about once a second for up to 60
    /// attempts. When the job is available, streams its content into output while checking the byte
    /// count and SHA-256 digest against the job's metadata. Throws IOException when the job reports
    /// a state other than pending or available, or is still pending after the last attempt.
    /// </summary>
    public async Task ExportAsync(LockedOrganizationContext context, LockedActivityConversation conversation, Stream output, CancellationToken ct)
    {
        // Bind the durable projection object for this exact scope; the export
        // and every job poll also carry the stable export ID.
        var scoped = await ReadAsync(context, conversation.ContactConversationId, ct, conversation.ScopeAccountId);
        // Scope sent in the body: kind "all" when the conversation has no scope account, otherwise
        // "account" plus communicationAccountId. The same dictionary is compared against the job
        // on every poll.
        var scope = new Dictionary<string, string> {
            ["kind"] = conversation.ScopeAccountId == null ? "all" : "account"
        };
        var scopeAccount = conversation.ScopeAccountId;
        if (scopeAccount != null) scope["communicationAccountId"] = scopeAccount;
        // The projection ETag goes out as If-Match, and a fresh key is made on each call:
        // "windows_export_" followed by 32 hex digits from the "N" GUID format.
        var created = await executor.ExecuteAsync("activity_conversation.export.create", new(
            new Dictionary<string, string> {
                ["activityConversationProjectionId"] = scoped.Value.ActivityConversationProjectionId
            },
            null,
            new Dictionary<string, string> {
                ["If-Match"] = scoped.ETag,
                ["Idempotency-Key"] = "windows_export_" + Guid.NewGuid().ToString("N")
            },
            JsonSerializer.SerializeToUtf8Bytes(new
            {
                scope,
                format = "bottle_activity_conversation_json.v1",
                includeAttachments = false
            })), context, ct);
        // The creation response stays open only until the loop ends; the job element it produced
        // is cloned, so later polls never depend on it.
        using (created)
        {
            // Clone detaches the export element from its JsonDocument so it stays valid after the
            // response is disposed and when later polls replace it.
            var job = LockedApiShape.Parse(created, "activity_conversation_export_requested.v1", context).GetProperty("data").GetProperty("export").Clone();
            // The export ID is captured once from the creation reply, and every later job snapshot
            // must carry the same ID.
            var id = LockedApiShape.Id(job, "activityConversationExportId");
            // The accepted service prepares from an immutable snapshot in the
            // background. A single synchronous read is only a short path, not
            // the completion contract for large histories.
            for (var attempt = 0; attempt < 60; attempt++)
            {
                // Runs on the creation reply first and then on each polled reply, so every
                // snapshot is checked before its state is trusted.
                var jobScope = job.GetProperty("scope");
                // Rejects a job whose ID, contact conversation, scope kind, scope account or
                // format differs from the request, or that claims to include attachments.
                if (LockedApiShape.Id(job, "activityConversationExportId") != id ||
                    LockedApiShape.Id(job, "contactConversationId") != conversation.ContactConversationId ||
                    Required(jobScope, "kind") != scope["kind"] ||
                    Optional(jobScope, "communicationAccountId") != conversation.ScopeAccountId ||
                    Required(job, "format") != "bottle_activity_conversation_json.v1" ||
                    job.GetProperty("includeAttachments").GetBoolean())
                    throw new ContractViolationException("Export crossed its conversation scope.");
                // Only the "available" state leads to a content download; "pending" leads to
                // another poll, and any other state throws below.
                if (Required(job, "state") == "available")
                {
                    // The content comes back as a stream rather than JSON; await using disposes it
                    // however the copy ends.
                    await using var content = await executor.ExecuteAsync("activity_conversation.export.content.read", new(
                        new Dictionary<string, string> { ["activityConversationExportId"] = id },
                        null, null, null), context, ct);
                    // A missing ContentLength is null, and null compared with sizeBytes is
                    // unequal, so an undeclared length is rejected before anything is copied.
                    if (content.Stream == null || content.ContentLength != job.GetProperty("sizeBytes").GetInt64())
                        throw new ContractViolationException("Export size is invalid.");
                    // The digest is fed exactly the bytes written to output, in the same order, so
                    // the final comparison covers what the caller received.
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    // The copy goes through a 64 KiB buffer, so a large export never needs to fit
                    // in memory at once.
                    var buffer = new byte[64 * 1024];
                    long copied = 0;
                    try
                    {
                        int read;
                        while ((read = await content.Stream.ReadAsync(buffer, ct)) > 0)
                        {
                            // The running count is checked before writing, so a stream longer than
                            // declared throws before the extra chunk reaches output; earlier
                            // chunks are already written.
                            copied += read;
                            if (copied > content.ContentLength!.Value)
                                throw new ContractViolationException("Export exceeded its declared size.");
                            hash.AppendData(buffer, 0, read);
                            await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        }
                        // After end of stream, a short copy is also rejected. ToHexString produces
                        // uppercase hex, so the comparison ignores case and accepts a lowercase
                        // sha256 from the job.
                        if (copied != content.ContentLength!.Value ||
                            !Convert.ToHexString(hash.GetHashAndReset()).Equals(Required(job, "sha256"), StringComparison.OrdinalIgnoreCase))
                            throw new ContractViolationException("Export digest is invalid.");
                    }
                    finally { CryptographicOperations.ZeroMemory(buffer); }
                    return;
                }
                // Any state other than available or pending, for example a failed job, ends the
                // export without retrying.
                if (Required(job, "state") != "pending")
                    throw new IOException("Export could not be prepared.");
                // With 60 attempts and a one-second delay before each poll, the method waits at
                // least about a minute before giving up; ct cancels the delay.
                await Task.Delay(1000, ct);
                // Each poll response is disposed at the end of its iteration, after the new job
                // element has been cloned out of it.
                using var poll = await executor.ExecuteAsync("activity_conversation.export.read", new(
                    new Dictionary<string, string> { ["activityConversationExportId"] = id },
                    null, null, null), context, ct);
                job = LockedApiShape.Parse(poll, "activity_conversation_export.v1", context).GetProperty("data").GetProperty("export").Clone();
            }
            throw new IOException("Export is still being prepared. Retry later.");
        }
    }


    /// <summary>
    /// Creates a visit on the expected projection using the caller's idempotency key. The body
    /// names the optional channel thread, or is an empty JSON object when there is none. The reply
    /// must contain data.visit with the listed fields, checked by LockedApiShape.Exact, and the
    /// visit must point at the expected projection and contact conversation. Its ID and
    /// firstUnreadCommunicationId are for later calls such as OpenVisitAsync.
    /// </summary>
    public async Task<LockedConversationVisit> BeginVisitAsync(
        LockedOrganizationContext context,
        LockedActivityConversation expected,
        string key,
        CancellationToken cancellationToken,
        string? channelThreadId = null)
    {
        // The projection ID binds the server to the conversation that was read;
        // the optional thread is endpoint context only. In particular, SMS
        // delivery history belongs to the immutable phone-number thread, while
        // the conversation remains the reconciliation scope.
        LockedApiShape.RequireId(expected.ActivityConversationProjectionId);
        // The thread ID is checked only when one is given; omitting it changes only the request
        // body.
        if (channelThreadId != null) LockedApiShape.RequireId(channelThreadId);
        LockedChannelThreadWorkflowService.RequireIdempotencyKey(key);
        using var response = await executor.ExecuteAsync("activity_conversation.visit.create", new(
            new Dictionary<string, string> {
                ["activityConversationProjectionId"] = expected.ActivityConversationProjectionId
            }, null,
            new Dictionary<string, string> { ["Idempotency-Key"] = key },
            channelThreadId == null ? "{}"u8.ToArray()
                : JsonSerializer.SerializeToUtf8Bytes(new { channelThreadId })), context, cancellationToken);
        var root = LockedApiShape.Parse(response, "conversation_visit.v1", context);
        LockedApiShape.Exact(root.GetProperty("data"), "visit");
        var item = root.GetProperty("data").GetProperty("visit");
        LockedApiShape.Exact(item, "visitId", "activityConversationProjectionId", "contactConversationId",
            "firstUnreadCommunicationId", "expiresAt");
        // firstUnreadCommunicationId may be absent, null or a string; only a present string is
        // validated as an ID.
        var firstUnread = Optional(item, "firstUnreadCommunicationId");
        if (firstUnread != null) LockedApiShape.RequireId(firstUnread);
        var visit = new LockedConversationVisit(
            LockedApiShape.Id(item, "visitId"),
            LockedApiShape.Id(item, "activityConversationProjectionId"),
            LockedApiShape.Id(item, "contactConversationId"),
            firstUnread,
            item.GetProperty("expiresAt").GetDateTimeOffset());
        // A visit created for another projection or contact conversation is rejected before the
        // caller can use it.
        if (visit.ActivityConversationProjectionId != expected.ActivityConversationProjectionId ||
            visit.ContactConversationId != expected.ContactConversationId)
            throw new ContractViolationException("Conversation visit crossed projection authority.");
        return visit;
    }

    /// <summary>
    /// Opens a visit that BeginVisitAsync returned. Local checks run before the request, so a visit
    /// that points at another conversation is never sent. The opened conversation must match the
    /// expected projection, contact conversation and scope account, and the result carries the
    /// strong ETag from the response header for later conditional writes.
    /// </summary>
    public async Task<LockedRevisioned<LockedActivityConversation>> OpenVisitAsync(
        LockedOrganizationContext context,
        LockedActivityConversation expected,
        LockedConversationVisit visit,
        string key,
        CancellationToken cancellationToken)
    {
        LockedChannelThreadWorkflowService.RequireIdempotencyKey(key);
        LockedApiShape.RequireId(visit.VisitId);
        if (visit.ActivityConversationProjectionId != expected.ActivityConversationProjectionId ||
            visit.ContactConversationId != expected.ContactConversationId)
            throw new ContractViolationException("Conversation visit changed target.");
        // The visit is addressed by its own ID; the projection is not part of the path, which is
        // why it is compared locally above.
        using var response = await executor.ExecuteAsync("activity_conversation.visit.open", new(
            new Dictionary<string, string> { ["visitId"] = visit.VisitId },
            null, new Dictionary<string, string> { ["Idempotency-Key"] = key }, "{}"u8.ToArray()), context, cancellationToken);
        var root = LockedApiShape.Parse(response, "conversation_opened.v1", context);
        LockedApiShape.Exact(root.GetProperty("data"), "conversation");
        var opened = DecodeConversation(root.GetProperty("data").GetProperty("conversation"));
        if (opened.ActivityConversationProjectionId != expected.ActivityConversationProjectionId ||
            opened.ContactConversationId != expected.ContactConversationId ||
            opened.ScopeAccountId != expected.ScopeAccountId)
            throw new ContractViolationException("Opened conversation crossed projection authority.");
        // RequireStrongETag checks the response ETag before it is wrapped with the opened
        // conversation.
        return new(opened, LockedChannelThreadWorkflowService.RequireStrongETag(response.ETag));
    }

    /// <summary>
    /// Fetches one page of a conversation's activity, optionally from an anchor communication and a
    /// cursor, with a page size of 1 to 100. Account-scoped conversations add their account to the
    /// query, and every returned item must belong to the contact conversation and, when scoped, to
    /// that account. The page cursors come from the reply's meta section.
    /// </summary>
    public async Task<LockedActivityPage<LockedActivityItem>> VisitActivityAsync(
        LockedOrganizationContext context,
        LockedActivityConversation conversation,
        string? anchor,
        string? cursor,
        CancellationToken cancellationToken,
        int limit = 50)
    {
        // Query seeds limit "50" and the cursor; the limit is replaced with the caller's value
        // just below.
        var query = Query(cursor);
        // The limit is checked before any request is sent, so a bad value never reaches the
        // server.
        if (limit is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(limit));
        query["limit"] = limit.ToString(CultureInfo.InvariantCulture);
        if (anchor != null) { LockedApiShape.RequireId(anchor); query["anchorCommunicationId"] = anchor; }
        var account = conversation.ScopeAccountId;
        // Scoped conversations filter by account on the server, and each item is also checked
        // against the account below.
        if (account != null) query["communicationAccountId"] = account;
        using var response = await executor.ExecuteAsync("activity_conversation.activity.list", new(
            new Dictionary<string, string> { ["contactConversationId"] = conversation.ContactConversationId },
            query, null, null), context, cancellationToken);
        var json = LockedApiShape.Parse(response, "activity_page.v1", context, true);
        var items = json.GetProperty("data").GetProperty("activities").EnumerateArray().Select(DecodeActivity).ToArray();
        if (items.Any(x => x.ContactConversationId != conversation.ContactConversationId ||
            (conversation.ScopeAccountId != null && x.CommunicationAccountId != conversation.ScopeAccountId)))
            throw new ContractViolationException("Visit history crossed projection authority.");
        // A reply with more items than requested is rejected; for example, limit 20 with 21 items
        // throws.
        if (items.Length > limit) throw new ContractViolationException("Visit history exceeds its page bound.");
        return Page(items, json);
    }

    /// <summary>
    /// Fetches the page around one communication. No cursor is sent, the query carries only the
    /// anchor and not the default limit, and items are checked only for their contact conversation,
    /// not for an account. Both IDs go through the local RequireId check.
    /// </summary>
    public async Task<LockedActivityPage<LockedActivityItem>> ListActivityAtAsync(
        LockedOrganizationContext context,
        string conversationId,
        string communicationId,
        CancellationToken cancellationToken)
    {
        RequireId(conversationId); RequireId(communicationId);
        using var response = await executor.ExecuteAsync("activity_conversation.activity.list", new(
            new Dictionary<string, string> { ["contactConversationId"] = conversationId },
            new Dictionary<string, string> { ["anchorCommunicationId"] = communicationId }, null, null), context, cancellationToken);
        var json = Parse(response, "activity_page.v1");
        var items = json.GetProperty("data").GetProperty("activities").EnumerateArray().Select(DecodeActivity).ToArray();
        if (items.Any(x => x.ContactConversationId != conversationId)) throw new ContractViolationException("Anchored activity crossed conversation scope.");
        return Page(items, json);
    }

    /// <summary>
    /// Lists conversations across all accounts using the session's bearer as an explicit access
    /// credential. Only the default page limit of 50 is available here.
    /// </summary>
    public Task<LockedActivityPage<LockedActivityConversation>> ListAllAsync(
        AuthorizedOrganizationContext context, string? cursor, CancellationToken cancellationToken) =>
        ExecuteAllAsync(request => executor.ExecuteAsync("activity_conversation.list.all",
            LockedCredential.Access(context.Session.Bearer), request, context, cancellationToken), cursor);

    /// <summary>
    /// Same listing with the locked context and a caller-chosen limit of 1 to 100; ExecuteAllAsync
    /// checks the range.
    /// </summary>
    public Task<LockedActivityPage<LockedActivityConversation>> ListAllAsync(
        LockedOrganizationContext context, string? cursor, CancellationToken cancellationToken, int limit = 50) =>
        ExecuteAllAsync(request => executor.ExecuteAsync("activity_conversation.list.all", request, context, cancellationToken), cursor, limit);

    /// <summary>
    /// Lists conversations for one communication account by reusing the shared paging helper with a
    /// different operation, path and schema. Every returned conversation must carry that account as
    /// its scope account.
    /// </summary>
    public async Task<LockedActivityPage<LockedActivityConversation>> ListAccountAsync(
        LockedOrganizationContext context, string account, string? cursor, CancellationToken cancellationToken, int limit = 50)
    {
        RequireId(account);
        // The with expression copies the request the helper built, which has no path, and replaces
        // only Path with the account.
        var page = await ExecuteAllAsync(request => executor.ExecuteAsync("activity_conversation.list.account",
            request with { Path = new Dictionary<string, string> { ["communicationAccountId"] = account } },
            context, cancellationToken), cursor, limit, "account_activity_conversation_page.v1");
        if (page.Items.Any(x => x.ScopeAccountId != account))
            throw new ContractViolationException("Conversation page crossed account scope.");
        return page;
    }

    /// <summary>
    /// Lists one conversation's activity using the session's bearer as an explicit access
    /// credential; paging uses the default limit of 50.
    /// </summary>
    public Task<LockedActivityPage<LockedActivityItem>> ListActivityAsync(
        AuthorizedOrganizationContext context,
        string conversationId,
        string? cursor,
        CancellationToken cancellationToken) =>
        ExecuteActivityAsync(request => executor.ExecuteAsync("activity_conversation.activity.list",
            LockedCredential.Access(context.Session.Bearer), request, context, cancellationToken), conversationId, cursor);

    /// <summary>
    /// Same activity listing with the locked context and no explicit credential.
    /// </summary>
    public Task<LockedActivityPage<LockedActivityItem>> ListActivityAsync(
        LockedOrganizationContext context,
        string conversationId,
        string? cursor,
        CancellationToken cancellationToken) =>
        ExecuteActivityAsync(request => executor.ExecuteAsync(
            "activity_conversation.activity.list", request, context, cancellationToken),
            conversationId, cursor);

    /// <summary>
    /// Reads a conversation projection by contact conversation ID. An account ID, when given, is
    /// sent as a query value and asks for the account-scoped view. The reply's contact conversation
    /// and scope account must equal the request, and its strong ETag is returned with it.
    /// ExportAsync uses this to bind an export to a specific projection revision.
    /// </summary>
    public async Task<LockedRevisioned<LockedActivityConversation>> ReadAsync(
        LockedOrganizationContext context,
        string contactConversationId,
        CancellationToken cancellationToken,
        string? communicationAccountId = null)
    {
        RequireId(contactConversationId);
        if (communicationAccountId != null) RequireId(communicationAccountId);
        using var response = await executor.ExecuteAsync("activity_conversation.read", new(
            new Dictionary<string, string>
            {
                ["contactConversationId"] = contactConversationId
            },
            communicationAccountId == null ? null : new Dictionary<string, string>
            {
                ["communicationAccountId"] = communicationAccountId
            },
            null,
            null), context, cancellationToken);
        var root = Parse(response, "activity_conversation.v1");
        var conversation = DecodeConversation(root.GetProperty("data").GetProperty("conversation"));
        // A null account requires an all-scope reply: requesting account "a1" and getting an
        // all-scope conversation (null) throws, and so does the reverse.
        if (conversation.ContactConversationId != contactConversationId ||
            conversation.ScopeAccountId != communicationAccountId)
            throw new ContractViolationException("Activity conversation read crossed identity scope.");
        return new(conversation, LockedChannelThreadWorkflowService.RequireStrongETag(response.ETag));
    }

    /// <summary>
    /// Records that the given communications were read within the expected projection, using the
    /// caller's idempotency key. Sends the IDs in sorted order and returns the updated conversation
    /// with its strong ETag after checking that its projection, contact conversation and scope
    /// account are unchanged.
    /// </summary>
    public async Task<LockedRevisioned<LockedActivityConversation>> ObserveReadAsync(
        LockedOrganizationContext context,
        LockedActivityConversation expected,
        IReadOnlyList<string> communicationIds,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        LockedApiShape.RequireId(expected.ActivityConversationProjectionId);
        // Requires 1 to 100 IDs with no ordinal duplicates: an empty list throws, and ["c1","c1"]
        // has one distinct value against a count of two, so it throws too.
        if (communicationIds.Count is < 1 or > 100 || communicationIds.Distinct(StringComparer.Ordinal).Count() != communicationIds.Count)
            throw new ContractViolationException("Observation requires 1–100 unique communication IDs.");
        foreach (var id in communicationIds) LockedApiShape.RequireId(id);
        LockedChannelThreadWorkflowService.RequireIdempotencyKey(idempotencyKey);
        using var response = await executor.ExecuteAsync("activity_conversation.read_observation.create", new(
            new Dictionary<string, string> {
                ["activityConversationProjectionId"] = expected.ActivityConversationProjectionId
            }, null,
            new Dictionary<string, string> { ["Idempotency-Key"] = idempotencyKey },
            JsonSerializer.SerializeToUtf8Bytes(new
            {
                communicationIds = communicationIds.OrderBy(x => x, StringComparer.Ordinal).ToArray()
            })), context, cancellationToken);
        var root = LockedApiShape.Parse(response, "activity_conversation_read_observed.v1", context);
        LockedApiShape.Exact(root.GetProperty("data"), "conversation");
        var conversation = DecodeConversation(root.GetProperty("data").GetProperty("conversation"));
        if (conversation.ActivityConversationProjectionId != expected.ActivityConversationProjectionId ||
            conversation.ContactConversationId != expected.ContactConversationId ||
            conversation.ScopeAccountId != expected.ScopeAccountId)
            throw new ContractViolationException("Observation response crossed its projection scope.");
        return new(conversation, LockedChannelThreadWorkflowService.RequireStrongETag(response.ETag));
    }

    /// <summary>
    /// Sets a projection's disposition to active, archived or spam under If-Match with the caller's
    /// strong ETag. Nothing is returned; the reply's receipt is only checked. It must echo the
    /// projection, contact conversation and disposition, have a scope shaped like the expected one,
    /// a non-negative affected message count and a revision that parses as an unsigned integer.
    /// </summary>
    public async Task PutDispositionAsync(
        LockedOrganizationContext context,
        LockedActivityConversation expected,
        string disposition,
        string currentETag,
        CancellationToken cancellationToken)
    {
        var id = expected.ActivityConversationProjectionId;
        RequireId(id);
        if (disposition is not ("active" or "archived" or "spam"))
            throw new ContractViolationException("Activity disposition is invalid.");
        LockedChannelThreadWorkflowService.RequireStrongETag(currentETag);
        using var response = await executor.ExecuteAsync("activity_conversation.disposition.put", new(
            new Dictionary<string, string> { ["activityConversationProjectionId"] = id }, null,
            new Dictionary<string, string> { ["If-Match"] = currentETag },
            JsonSerializer.SerializeToUtf8Bytes(new { disposition })), context, cancellationToken);
        // This operation expects the v2 receipt schema, unlike the v1 schemas used elsewhere in
        // the class.
        var root = LockedApiShape.Parse(response, "activity_conversation_disposition_applied.v2", context);
        LockedApiShape.Exact(root.GetProperty("data"), "receipt");
        var receipt = root.GetProperty("data").GetProperty("receipt");
        LockedApiShape.Exact(receipt, "activityConversationProjectionId", "contactConversationId", "scope", "disposition", "affectedMessageCount", "revision");
        var receiptScope = receipt.GetProperty("scope");
        // An all-scope receipt may carry only kind, and an account-scoped one must carry kind and
        // communicationAccountId.
        if (expected.ScopeAccountId == null) LockedApiShape.Exact(receiptScope, "kind");
        else LockedApiShape.Exact(receiptScope, "kind", "communicationAccountId");
        // For example, revision "42" passes while "abc" fails, and an affectedMessageCount of -1
        // fails.
        if (Required(receipt, "activityConversationProjectionId") != expected.ActivityConversationProjectionId ||
            Required(receipt, "contactConversationId") != expected.ContactConversationId ||
            Required(receipt, "disposition") != disposition ||
            Required(receiptScope, "kind") != (expected.ScopeAccountId == null ? "all" : "account") ||
            Optional(receiptScope, "communicationAccountId") != expected.ScopeAccountId ||
            receipt.GetProperty("affectedMessageCount").GetInt32() < 0 ||
            !ulong.TryParse(Required(receipt, "revision"), out _))
            throw new ContractViolationException("Disposition receipt crossed projection authority.");
    }

    /// <summary>
    /// Deletes a projection under If-Match with a strong ETag and an idempotency key, then decodes
    /// the returned tombstone. Its scope kind must be "all" or "account", with the account ID read
    /// only for account scope. Only the projection ID is compared with the request.
    /// </summary>
    public async Task<LockedActivityConversationTombstone> DeleteAsync(
        LockedOrganizationContext context,
        string activityConversationProjectionId,
        string currentETag,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        RequireId(activityConversationProjectionId);
        LockedChannelThreadWorkflowService.RequireStrongETag(currentETag);
        LockedChannelThreadWorkflowService.RequireIdempotencyKey(idempotencyKey);
        using var response = await executor.ExecuteAsync("activity_conversation.delete", new(
            new Dictionary<string, string> { ["activityConversationProjectionId"] = activityConversationProjectionId },
            null, new Dictionary<string, string> { ["If-Match"] = currentETag, ["Idempotency-Key"] = idempotencyKey }, null),
            context, cancellationToken);
        var tombstone = Parse(response, "activity_conversation_deleted.v1").GetProperty("data").GetProperty("tombstone");
        var scope = tombstone.GetProperty("scope"); var kind = Required(scope, "kind");
        // The account ID is read before the kind is validated; for an unknown kind it stays null
        // and the next check throws.
        var accountId = kind == "account" ? Required(scope, "communicationAccountId") : null;
        if (kind is not ("all" or "account")) throw new ContractViolationException("Activity deletion tombstone scope is invalid.");
        var result = new LockedActivityConversationTombstone(
            Required(tombstone, "activityConversationProjectionId"),
            Required(tombstone, "contactConversationId"),
            Required(tombstone, "revision"),
            kind,
            accountId,
            Required(tombstone, "deletedThroughPosition"),
            tombstone.GetProperty("deletedAt").GetDateTimeOffset());
        // Contact conversation and scope are not compared because the caller supplies only the
        // projection ID.
        if (result.ActivityConversationProjectionId != activityConversationProjectionId)
            throw new ContractViolationException("Activity deletion tombstone changed target.");
        return result;
    }

    /// <summary>
    /// Paging helper for conversation lists. The send callback picks the operation and credential,
    /// while this method builds the query from the limit and cursor and leaves the path, headers
    /// and body empty. The reply is parsed against expectedSchema, each conversation is decoded,
    /// and a page longer than the limit is rejected.
    /// </summary>
    private static async Task<LockedActivityPage<LockedActivityConversation>> ExecuteAllAsync(
        Func<LockedOperationRequest, Task<LockedOperationResponse>> send,
        string? cursor,
        int limit = 50,
        string expectedSchema = "activity_conversation_page.v1")
    {
        if (limit is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(limit));
        var query = Query(cursor);
        query["limit"] = limit.ToString(CultureInfo.InvariantCulture);
        // Path is null here; ListAccountAsync fills it in through the callback.
        using var response = await send(new(null,
            query, null, null));
        var json = Parse(response, expectedSchema);
        var items = new List<LockedActivityConversation>();
        foreach (var item in json.GetProperty("data").GetProperty("conversations").EnumerateArray())
            items.Add(DecodeConversation(item));
        // Decoding runs first, so a malformed item throws before the size bound is checked.
        if (items.Count > limit) throw new ContractViolationException("Conversation page exceeds its bound.");
        return Page(items, json);
    }

    /// <summary>
    /// Paging helper for activity lists. The query carries only the default limit of 50 and the
    /// cursor, and every decoded item must belong to the requested contact conversation.
    /// </summary>
    private static async Task<LockedActivityPage<LockedActivityItem>> ExecuteActivityAsync(
        Func<LockedOperationRequest, Task<LockedOperationResponse>> send,
        string conversationId,
        string? cursor)
    {
        RequireId(conversationId);
        using var response = await send(new(
            new Dictionary<string, string>
            {
                ["contactConversationId"] = conversationId
            },
            Query(cursor), null, null));
        var json = Parse(response, "activity_page.v1");
        var items = json.GetProperty("data").GetProperty("activities").EnumerateArray().Select(DecodeActivity).ToArray();
        if (items.Any(x => x.ContactConversationId != conversationId))
            throw new ContractViolationException("Activity page crossed conversation scope.");
        return Page(items, json);
    }
    /// <summary>
    /// Checks one activity item and flattens it into LockedActivityItem. The channel decides which
    /// sections are required: non-internal items need a route matching their channel and account,
    /// internal items need kind "internal_note", sms and email need a delivery state that fits
    /// their direction, and voice needs a kind, a duration and recording and transcript states.
    /// Other code in the class reuses it for both page items and a conversation's latest activity.
    /// </summary>
    internal static LockedActivityItem DecodeActivity(JsonElement item)
    {
        var channel = Required(item, "channel");
        if (channel is not ("email" or "sms" or "voice" or "internal"))
            throw new ContractViolationException("Locked activity channel is invalid.");
        string? unresolvedSmsParticipantId = null;
        // An unresolved participant is recognized only when remoteParticipant is an object with
        // the string kind "unresolved"; any other shape is left to later checks.
        if (item.TryGetProperty("remoteParticipant", out var remote) &&
            remote.ValueKind == JsonValueKind.Object &&
            remote.TryGetProperty("kind", out var remoteKind) &&
            remoteKind.ValueKind == JsonValueKind.String &&
            remoteKind.GetString() == "unresolved")
        {
            if (channel != "sms")
                throw new ContractViolationException("Unresolved participant is only valid for read-only SMS activity.");
            LockedApiShape.Exact(remote, "kind", "participantId");
            unresolvedSmsParticipantId = LockedApiShape.Id(remote, "participantId");
        }

        var account = Required(item, "communicationAccountId");
        // Internal notes have no route, so they get a fixed label and an empty address.
        var routeName = "Internal note";
        var routeAddress = "";
        if (channel != "internal")
        {
            var route = item.GetProperty("route");
            if (Required(route, "channel") != channel || Required(route, "communicationAccountId") != account)
                throw new ContractViolationException("Activity route crossed channel or account.");
            routeName = Required(route, "displayName");
            routeAddress = Required(route, "address");
        }
        else if (Required(item, "kind") != "internal_note")
        {
            throw new ContractViolationException("Internal activity kind is invalid.");
        }

        // Internal items never read direction; they are given "internal" directly.
        var direction = channel == "internal" ? "internal" : Required(item, "direction");
        if (channel != "internal" && direction is not ("inbound" or "outbound"))
            throw new ContractViolationException("Activity direction is invalid.");
        string? subject = null;
        // The subject is optional; a missing header or subject leaves it null.
        if (item.TryGetProperty("header", out var header) && header.TryGetProperty("subject", out var value))
            subject = value.GetString();

        string? delivery = null;
        if (channel is "sms" or "email")
        {
            delivery = Required(item.GetProperty("delivery"), "state");
            if (delivery is not ("received" or "deferred" or "accepted" or "queued" or "failed" or "submitted" or "delivered" or "cancelled" or "outcome_unknown" or "partial"))
                throw new ContractViolationException("Activity delivery state is invalid.");
            // Inbound requires "received", and outbound may never be "received". Outbound SMS is
            // also barred from partial, deferred, accepted and cancelled, so outbound sms
            // "accepted" throws while outbound email "accepted" passes.
            if ((direction == "inbound" && delivery != "received") ||
                (direction == "outbound" && (delivery == "received" ||
                 (channel == "sms" && delivery is "partial" or "deferred" or "accepted" or "cancelled"))))
                throw new ContractViolationException("Activity delivery crossed channel or direction.");
        }

        LockedMessageReadReceipt? receipt = null;
        // An explicit JSON null counts as no receipt; otherwise only inbound sms or email may
        // carry one.
        if (item.TryGetProperty("readReceipt", out var receiptValue) && receiptValue.ValueKind != JsonValueKind.Null)
        {
            if (channel is not ("sms" or "email") || direction != "inbound")
                throw new ContractViolationException("Read receipt is not an inbound staff observation.");
            var by = receiptValue.GetProperty("readBy");
            receipt = new(Required(by, "userId"), Required(by, "displayName"), receiptValue.GetProperty("readAt").GetDateTimeOffset());
        }

        // Kind is read only for voice and internal items; for sms and email it stays null.
        var activityKind = channel is "voice" or "internal" ? Required(item, "kind") : null;
        int? duration = null; string? recordingState = null, transcriptState = null;
        if (channel == "voice")
        {
            // Duration must be between 0 and 86,400 seconds, one day inclusive.
            duration = item.GetProperty("durationSeconds").GetInt32();
            recordingState = Required(item, "recordingState");
            transcriptState = Required(item, "transcriptState");
            if (activityKind is not ("call" or "voicemail") ||
                duration is < 0 or > 86_400 ||
                recordingState is not ("unavailable" or "available" or "restricted") ||
                transcriptState is not ("unavailable" or "pending" or "available" or "failed"))
                throw new ContractViolationException("Historical voice activity is invalid.");
        }

        // Voice previews are built locally, so a 42-second voicemail shows "Voicemail · 42s".
        // Other channels use the preview string, with null becoming empty.
        var preview = channel == "voice"
            ? (activityKind == "voicemail" ? "Voicemail" : "Call") + $" · {duration}s"
            : item.GetProperty("preview").GetString() ?? "";
        return new(Required(item, "communicationId"), Required(item, "contactConversationId"),
            Required(item, "channelThreadId"), account, channel, direction, item.GetProperty("occurredAt").GetDateTimeOffset(),
            preview, routeName, routeAddress, Required(item, "communicationRevision"), subject, delivery, receipt,
            activityKind, duration, recordingState, transcriptState, unresolvedSmsParticipantId);
    }

    /// <summary>
    /// Checks one conversation projection and builds LockedActivityConversation. It requires
    /// exactly the listed top-level properties, a known unread indicator, scope and disposition,
    /// and a latest activity from the same contact conversation. Its display name and contact
    /// choices come from the party section. Public, so other code can decode conversations embedded
    /// in other replies.
    /// </summary>
    public static LockedActivityConversation DecodeConversation(JsonElement item)
    {
        LockedApiShape.Exact(item, "activityConversationProjectionId", "contactConversationId",
            "revision", "disposition", "updatedAt", "activityCount",
            "channelThreadCount", "unreadThreadCount", "unreadIndicator",
            "needsReplyThreadCount", "pinnedThreadCount", "scope", "party", "latestActivity");
        var unread = Required(item, "unreadIndicator");
        if (unread is not "read" and not "unread")
            throw new ContractViolationException("Unknown unread indicator.");
        // Account scope must hold exactly kind and communicationAccountId, and all scope must hold
        // only kind; scopeAccount stays null for all scope.
        var scope = item.GetProperty("scope"); var kind = Required(scope, "kind"); string? scopeAccount = null;
        if (kind == "account") { LockedApiShape.Exact(scope, "kind", "communicationAccountId"); scopeAccount = LockedApiShape.Id(scope, "communicationAccountId"); }
        else if (kind == "all") LockedApiShape.Exact(scope, "kind");
        else throw new ContractViolationException("Unknown projection scope.");
        // The latest activity goes through the same checks as any page item, and its contact
        // conversation must match the projection's.
        var latest = DecodeActivity(item.GetProperty("latestActivity"));
        if (latest.ContactConversationId != Required(item, "contactConversationId"))
            throw new ContractViolationException("Latest activity crossed conversation identity.");
        var party = item.GetProperty("party"); var partyKind = Required(party, "kind");
        LockedContactCompany? company = null; string? contactId = null;
        // An unresolved party may hold only kind and is allowed only when the latest activity is
        // an unresolved SMS or an internal note.
        if (partyKind == "unresolved")
        {
            LockedApiShape.Exact(party, "kind");
            if (latest.Channel != "sms" || latest.UnresolvedSmsParticipantId == null)
                if (latest.Channel != "internal" || latest.Kind != "internal_note")
                    throw new ContractViolationException("Unresolved party requires unresolved SMS or an internal note.");
        }
        // A company party is decoded by the contact catalog service; for a contact party only
        // contactId is read here.
        if (partyKind == "company")
        {
            LockedApiShape.Exact(party, "kind", "company");
            company = LockedContactCatalogMutationService.DecodeCompany(party.GetProperty("company"));
        }
        else if (partyKind == "contact") contactId = LockedApiShape.Id(party.GetProperty("contact"), "contactId");
        // Each party kind produces a name. For email parties it is the first party's displayName,
        // falling back to its address, and an empty party list yields null.
        var name = partyKind switch
        {
            "unresolved" => "Unresolved sender",
            "company" => company!.DisplayName,
            "contact" => party.GetProperty("contact").GetProperty("displayName").GetString(),
            "phone_number" => PhonePartyName(party, item.GetProperty("latestActivity")),
            "sms_short_code" when latest.Channel is "sms" or "internal" => ShortCodePartyName(party, item.GetProperty("latestActivity")),
            "sms_short_code" => throw new ContractViolationException("SMS short-code party was used outside an SMS conversation."),
            "email_visible_parties" => party.GetProperty("parties").EnumerateArray().Select(x =>
                x.TryGetProperty("displayName", out var value) ? value.GetString() ?? x.GetProperty("address").GetString() : x.GetProperty("address").GetString()).FirstOrDefault(),
            _ => throw new ContractViolationException("Activity conversation party is invalid.")
        };
        // A null or blank name from any branch falls back to "Authorized conversation".
        var displayName = string.IsNullOrWhiteSpace(name) ? "Authorized conversation" : name;
        var disposition = Required(item, "disposition");
        if (disposition is not ("active" or "archived" or "spam"))
            throw new ContractViolationException("Activity conversation disposition is invalid.");
        var conversationId = Required(item, "activityConversationProjectionId");
        RequireId(conversationId);
        // Contact choices: each email party becomes an "email" choice; a phone or short-code party
        // becomes one "phone" or "sms_short_code" choice with its address; other kinds get none.
        // The last argument is true only for an unresolved party.
        return new(conversationId, Required(item, "contactConversationId"),
            Required(item, "revision"), disposition, item.GetProperty("updatedAt").GetDateTimeOffset(),
            item.GetProperty("unreadThreadCount").GetInt32(), unread, item.GetProperty("needsReplyThreadCount").GetInt32(),
                displayName, latest, contactId, company, scopeAccount, item.GetProperty("pinnedThreadCount").GetInt32(),
                partyKind == "email_visible_parties"
                    ? party.GetProperty("parties").EnumerateArray().Select(x => new LockedConversationContactChoice(
                        Optional(x, "contactId"), "email", Required(x, "address"),
                        Optional(x, "displayName") ?? Required(x, "address"))).ToArray()
                    : partyKind is "phone_number" or "sms_short_code"
                        ? [new LockedConversationContactChoice(null, partyKind == "sms_short_code" ? "sms_short_code" : "phone",
                            Required(party, "address"), name ?? Required(party, "address"))]
                        : Array.Empty<LockedConversationContactChoice>(),
                partyKind == "unresolved");
    }


    /// <summary>
    /// Returns the display name for a phone-number party after checking the address is E.164: '+'
    /// then 8 to 15 ASCII digits, the first not zero, which gives a total length of 9 to 16. Unless
    /// the latest activity is internal, the party must match that activity's remote participant.
    /// </summary>
    private static string PhonePartyName(JsonElement party, JsonElement activity)
    {
        var address = Required(party, "address");
        if (address.Length is < 9 or > 16 || address[0] != '+' || address[1] == '0' ||
            !address[1..].All(char.IsAsciiDigit))
            throw new ContractViolationException("Activity phone party is not E.164.");
        // An internal latest activity has no remote participant to compare, so only the address
        // format is checked.
        if (Required(activity, "channel") == "internal") return NullableDisplayName(party, false) ?? address;
        var remote = activity.GetProperty("remoteParticipant");
        // The participant's address must equal the party address, and its kind must be
        // phone_number or contact_endpoint.
        if (Required(remote, "address") != address ||
            Required(remote, "kind") is not ("phone_number" or "contact_endpoint"))
            throw new ContractViolationException("Activity phone party is not correlated to its SMS participant.");
        // For phone parties the display name is optional, so the address is used when none is
        // given.
        return NullableDisplayName(party, false) ?? address;
    }

    /// <summary>
    /// Returns the display name for an SMS short-code party, whose address must be 5 or 6 ASCII
    /// digits. For a non-internal latest activity, the remote participant must be a matching short
    /// code and a display name must be present.
    /// </summary>
    private static string ShortCodePartyName(JsonElement party, JsonElement activity)
    {
        var address = Required(party, "address");
        if (address.Length is < 5 or > 6 || !address.All(char.IsAsciiDigit))
            throw new ContractViolationException("Activity SMS short-code party is invalid.");
        if (Required(activity, "channel") == "internal") return NullableDisplayName(party, false) ?? address;
        var remote = activity.GetProperty("remoteParticipant");
        if (Required(remote, "kind") != "sms_short_code" || Required(remote, "address") != address)
            throw new ContractViolationException("Activity SMS short-code party is not correlated to its participant.");
        // Passing true makes a missing displayName throw, though an explicit JSON null still
        // returns null and falls back to the address.
        return NullableDisplayName(party, true) ?? address;
    }

    /// <summary>
    /// An absent displayName returns null, or throws when required. JSON null returns null either
    /// way. A non-string or blank string throws. The else belongs to the inner if, so it runs only
    /// when the name is absent and not required.
    /// </summary>
    private static string? NullableDisplayName(JsonElement party, bool required)
    {
        if (!party.TryGetProperty("displayName", out var value))
            if (required) throw new ContractViolationException("Activity SMS short-code display name is absent.");
            else return null;
        if (value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new ContractViolationException("Activity party display name is invalid.");
        return value.GetString();
    }
    /// <summary>
    /// Local strict parse: the response must be JSON, carry exactly the named schema and have
    /// bytes. The root is cloned so the JsonDocument can be disposed on return.
    /// </summary>
    private static JsonElement Parse(LockedOperationResponse response, string schema)
    {
        if (response.Kind != LockedResponseKind.Json || response.Schema != schema || response.Bytes == null)
            throw new ContractViolationException("Locked activity response is invalid.");
        using var document = JsonDocument.Parse(response.Bytes);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Builds a page from meta.page: snapshotRevision must be a non-empty string, and the three
    /// cursors are optional, with absent or non-string values giving null.
    /// </summary>
    private static LockedActivityPage<T> Page<T>(IReadOnlyList<T> items,JsonElement root)
    {
        var page = root.GetProperty("meta").GetProperty("page");
        return new(items, Required(page, "snapshotRevision"), Optional(page, "nextCursor"),
            Optional(page, "olderCursor"), Optional(page, "newerCursor"));
    }
    /// <summary>
    /// Every query starts with limit "50"; callers that take a limit overwrite it.
    /// </summary>
    private static Dictionary<string, string> Query(string? cursor)
    {
        var query = new Dictionary<string, string> { ["limit"] = "50" };
        if (cursor != null) query["cursor"] = cursor;
        return query;
    }
    /// <summary>
    /// The property must exist, or GetProperty throws KeyNotFoundException rather than the contract
    /// exception. A JSON null or an empty string gives the contract exception.
    /// </summary>
    private static string Required(JsonElement value, string name)
    {
        if (value.GetProperty(name).GetString() is not { Length: > 0 } result)
            throw new ContractViolationException("Locked activity " + name + " is absent.");
        return result;
    }
    /// <summary>
    /// Absent, null or non-string values give null; an empty string is returned as "" and is not
    /// treated as missing.
    /// </summary>
    private static string? Optional(JsonElement value, string name) =>
        value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;
    /// <summary>
    /// Rejects null, empty or whitespace IDs and IDs over 160 characters, so a 161-character ID
    /// throws; the characters themselves are not checked.
    /// </summary>
    private static void RequireId(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 160)
            throw new ContractViolationException("Locked activity identifier is invalid.");
    }
}
