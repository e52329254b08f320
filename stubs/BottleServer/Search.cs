// Stand-in: searching the organization's SMS, email and internal notes for text, and reading one
// communication (a search result, a notification target, a later message of a draft's thread).
namespace BottleServer;

internal static class Search
{
    public static void Register(Dictionary<string, LockedHandler> handlers)
    {
        handlers["communication.search"] = Find;
        handlers["communication.read"] = Read;
    }

    private static string ResultType(StoredCommunication c) => c.Channel == "internal" ? "internal_note" : c.Channel;

    private static LockedReply Find(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read", "internal_chat_read");
        var text = call.Query["query"].Trim();
        if (text.Length is 0 or > 500) throw new LockedError(400, "invalid_request", "query must be 1 to 500 characters.");
        call.Query.TryGetValue("resultType", out var type);
        if (type is not (null or "sms" or "email" or "internal_note")) throw new LockedError(400, "invalid_request", "resultType is sms, email or internal_note.");
        var organization = Views.Organization(call);
        string? accountId = null;
        if (call.Query.TryGetValue("communicationAccountId", out var account))
            accountId = call.State.Account(organization, account)?.CommunicationAccountId ?? throw new LockedError(400, "invalid_request", "No such communication account.");
        var matches = call.State.Newest(x => x.OrganizationId == organization && x.Channel is "sms" or "email" or "internal" &&
                (type is null || ResultType(x) == type) && (accountId is null || x.CommunicationAccountId == accountId))
            .Select(x => (Communication: x, Field: Matched(x, text)))
            .Where(x => x.Field is not null)
            .ToArray();
        var page = Pages.Cut(call, matches, call.State.CommunicationsRevision);
        var items = page.Items;
        return new LockedReply(200, new
        {
            results = items.Select(x => new
            {
                resultType = ResultType(x.Communication),
                relevance = Occurrences(x.Field == "subject" ? x.Communication.Subject! : x.Communication.Text, text),
                matchedField = x.Field,
                snippet = Snippet(x.Field == "subject" ? x.Communication.Subject! : x.Communication.Text, text),
                occurredAt = x.Communication.OccurredAt,
                target = new
                {
                    channel = x.Communication.Channel, channelThreadId = x.Communication.ChannelThreadId,
                    communicationId = x.Communication.CommunicationId, contactConversationId = x.Communication.ContactConversationId,
                    kind = x.Communication.Kind,
                },
                activity = Views.Activity(call.State, x.Communication),
            }).ToArray(),
        }, call.Session, Meta: page.MetaBlock);
    }

    private static string? Matched(StoredCommunication c, string text) =>
        c.Subject?.Contains(text, StringComparison.OrdinalIgnoreCase) == true ? "subject"
        : c.Text.Contains(text, StringComparison.OrdinalIgnoreCase) ? "body" : null;

    private static int Occurrences(string value, string text)
    {
        var count = 0;
        for (var at = value.IndexOf(text, StringComparison.OrdinalIgnoreCase); at >= 0; at = value.IndexOf(text, at + text.Length, StringComparison.OrdinalIgnoreCase)) count++;
        return count;
    }

    private static string Snippet(string value, string text)
    {
        var at = value.IndexOf(text, StringComparison.OrdinalIgnoreCase);
        var start = Math.Max(0, at - 60);
        var length = Math.Min(value.Length - start, text.Length + 120);
        return (start > 0 ? "…" : "") + value.Substring(start, length) + (start + length < value.Length ? "…" : "");
    }

    public static string ETag(StoredCommunication c) => StandInState.Tag("com", c.CommunicationId, c.Revision);

    private static LockedReply Read(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read");
        var communication = Views.Communication(call, call.Path["communicationId"]);
        var value = Views.Activity(call.State, communication);
        value["revision"] = Views.Text(communication.Revision);
        return new LockedReply(200, new { communication = value }, call.Session, ETag(communication));
    }
}
