/*
 * Reads pages of cached encrypted conversation message bodies through a locked operation executor
 * and pairs each page of activity headers with its bodies. ReadAsync calls ReadPageAsync and
 * halves the limit each time the response is too large. ReadPageAsync builds the query, parses the
 * JSON and rejects a page whose items leave the requested conversation or account, exceed the
 * limit, or whose bodies do not match page items by id and revision. ReadCurrentWindowAsync
 * returns headers with no bodies when the context lacks the disclose-content permission.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.Api;

/// <summary>Locked encrypted contact conversation message-body cache capability.</summary>
public sealed record LockedCacheMessagePage(LockedActivityPage<LockedActivityItem> Page, IReadOnlyList<JsonElement> Contents)
{
    public IReadOnlyList<LockedActivityItem> Items => Page.Items;
    public string SnapshotRevision => Page.SnapshotRevision;
    public string? NextCursor => Page.NextCursor;
    public string? OlderCursor => Page.OlderCursor;
    public string? NewerCursor => Page.NewerCursor;

    /// <summary>The cursor that continues reading older history: the older cursor, else the next one.</summary>
    public string? ContinuationCursor => Page.OlderCursor ?? Page.NextCursor;

    /// <summary>
    /// The newest snapshot any header of the page was read at: the page snapshot, or a later
    /// per-item snapshot. Revisions compare as decimal integers.
    /// </summary>
    public string FinalSnapshotRevision => (Page.ItemSnapshots?.Values ?? [])
        .Append(Page.SnapshotRevision)
        .MaxBy(x => BigInteger.Parse(x, CultureInfo.InvariantCulture))!;

    /// <summary>The 1-based position of this page within one read.</summary>
    public int PageIndex { get; init; } = 1;

    /// <summary>Whether the read holds further pages of the same snapshot after this one.</summary>
    public bool HasMorePersisted { get; init; }

    /// <summary>
    /// Lets a cache page be passed where an activity page is expected; Contents, PageIndex and
    /// HasMorePersisted are dropped in the conversion.
    /// </summary>
    public static implicit operator LockedActivityPage<LockedActivityItem>(LockedCacheMessagePage page) => page.Page;
}

public sealed class LockedConversationCacheService
{
    private readonly LockedOperationExecutor executor;
    public LockedConversationCacheService(LockedOperationExecutor executor) => this.executor = executor;

    /// <summary>Reads one exact authorized cache window, shrinking the execution-allocator bound instead of failing small-memory buyers.</summary>
    public async Task<LockedCacheMessagePage> ReadAsync(LockedOrganizationContext context, string conversation, string? account, string? cursor, string? anchor, CancellationToken ct, int requestedLimit = 100)
    {
        // The 1 to 100 range matches the upper bound that ReadPageAsync enforces on the number of
        // returned bodies.
        if (requestedLimit < 1 || requestedLimit > 100) throw new ArgumentOutOfRangeException(nameof(requestedLimit));
        var limit = requestedLimit;
        while (true)
        {
            try { return await ReadPageAsync(context, conversation, account, cursor, anchor, limit, ct); }
            catch (LockedResponseSizeException) when (limit > 1) { ct.ThrowIfCancellationRequested(); }
            // Example: a limit of 100 shrinks to 50, 25, 12, 6, 3 and then 1, which is the last
            // attempt.
            limit = Math.Max(1, limit / 2);
        }
    }

    /// <summary>Reads cached encrypted bodies only inside the exact current Locked ActivityService window.</summary>
    public async Task<LockedCacheMessagePage> ReadCurrentWindowAsync(LockedOrganizationContext context, LockedActivityConversation conversation, string? cursor, CancellationToken ct, string? anchor = null)
    {
        // Without this permission the headers come from the activity service with a limit of 20,
        // and the bodies are left empty.
        if (!context.Permissions.Contains("communications_disclose_content"))
            return new LockedCacheMessagePage(await new LockedActivityService(executor).VisitActivityAsync(context, conversation, anchor, cursor, ct, 20), Array.Empty<JsonElement>());
        return await ReadAsync(context, conversation.ContactConversationId, conversation.ScopeAccountId, cursor, anchor, ct, 20);
    }

    private async Task<LockedCacheMessagePage> ReadPageAsync(LockedOrganizationContext context, string conversation, string? account, string? cursor, string? anchor, int limit, CancellationToken ct)
    {
        var query = new Dictionary<string, string> { ["limit"] = limit.ToString(CultureInfo.InvariantCulture) };
        if (account is not null) query["communicationAccountId"] = account;
        if (cursor is not null) query["cursor"] = cursor;
        if (anchor is not null) query["anchorCommunicationId"] = anchor;
        using var response = await executor.ExecuteAsync("cache.conversation.messages.list",
            new LockedOperationRequest(new Dictionary<string, string> { ["contactConversationId"] = conversation }, query, null, null), context, ct);
        // A response with no bytes is rejected here instead of being parsed as empty JSON.
        using var document = JsonDocument.Parse(response.Bytes ?? throw new InvalidDataException("Empty cache response."));
        var root = document.RootElement; var data = root.GetProperty("data"); var page = root.GetProperty("meta").GetProperty("page");
        var items = data.GetProperty("activities").EnumerateArray().Select(LockedActivityService.DecodeActivity).ToArray();
        // Every item must belong to the requested conversation. The account is checked only when
        // one was supplied.
        if (items.Any(x => x.ContactConversationId != conversation || (account is not null && x.CommunicationAccountId != account)))
            throw new ContractViolationException("Cache page crossed conversation or account scope.");
        if (items.Length > limit) throw new ContractViolationException("Cache page exceeds its bound.");
        // Clone keeps the bodies valid after the document is disposed at the end of the method.
        var contents = data.GetProperty("contents").EnumerateArray().Select(x => x.Clone()).ToArray();
        // Bodies are capped at 100 and must have unique communication ids. Each body must match a
        // page item with the same id and revision, while items may have no body.
        if (contents.Length > 100 || contents.Select(x => x.GetProperty("communicationId").GetString()).Distinct().Count() != contents.Length ||
            contents.Any(x => !items.Any(item => item.CommunicationId == x.GetProperty("communicationId").GetString() && item.Revision == x.GetProperty("communicationRevision").GetString())))
            throw new ContractViolationException("Cache bodies do not match their authorized page.");
        // A missing or non-string cursor, including JSON null, becomes null, which ends paging in
        // that direction.
        string? Cursor(string name) => page.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        string? revision = page.GetProperty("snapshotRevision").GetString();
        // The snapshot must parse as a non-negative integer, consistent with the integer
        // comparison in FinalSnapshotRevision.
        if (!BigInteger.TryParse(revision, out var parsedRevision) || parsedRevision < 0) throw new ContractViolationException("Invalid cache snapshot.");
        return new(new(items, revision, Cursor("nextCursor"), Cursor("olderCursor"), Cursor("newerCursor"), null, false), contents);
    }
}
