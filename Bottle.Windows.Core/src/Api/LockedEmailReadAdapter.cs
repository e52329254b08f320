/*
 * Turns native-channel operation calls into typed communication-account and Email models. Most
 * public methods first check the organization context's permissions locally, then build path and
 * query maps, run one named operation through the shared executor, check the response kind and
 * schema name, unwrap the success envelope and map the JSON. The helpers throw
 * ContractViolationException on any shape they reject, and SessionGateException when a permission
 * or capability is missing. All mapping finishes inside the using scopes, because the response and
 * the parsed document are disposed when each method returns.
 */
using System.Globalization;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

/// <summary>Bounded live Communications reads needed by the native Mail shell slice.</summary>
public sealed class LockedEmailReadAdapter
{
    /// <summary>
    /// Shared executor that performs every operation call; the adapter holds no other state.
    /// </summary>
    private LockedOperationExecutor _executor;

    public LockedEmailReadAdapter(LockedOperationExecutor executor) => _executor = executor;

    /// <summary>Reads a full-thread review resource in one bounded native-channel call.</summary>
    public async Task<LockedEmailThreadRead> ReadThreadAsync(AuthorizedOrganizationContext context,
        string threadId, CancellationToken ct)
    {
        // Passes an access credential built from the session's bearer alongside the context; the
        // LockedOrganizationContext methods pass none.
        using var response = await _executor.ExecuteAsync("email.thread.read",
            LockedCredential.Access(context.Session.Bearer),
            new LockedOperationRequest(Path("channelThreadId", threadId)), context, ct);
        using var document = Open(response, "email_thread.v1");
        // Pairs the mapped thread with the response's strong ETag; a weak or missing tag throws
        // even after the body parsed.
        return new LockedEmailThreadRead(Thread(Data(document.RootElement).GetProperty("thread")), StrongETag(response));
    }

    /// <summary>Lists communication accounts scoped to the explicit Organization context.</summary>
    public async Task<LockedCommunicationAccountPage> ListAccountsAsync(LockedOrganizationContext context,
        string? cursor, int? limit, CancellationToken ct)
    {
        // Checks only the communications_read permission; unlike the Email methods, it does not
        // require the mail_read capability.
        RequirePermission(context, "communications_read");
        // A null cursor or limit is left out of the query entirely; a limit of 0 or below throws
        // before the executor runs.
        using var response = await _executor.ExecuteAsync("communication_account.list", new LockedOperationRequest(
            null, Query(("cursor", cursor), ("limit", Number(limit)))), context, ct);
        using var document = Open(response, "communication_account_catalog_page.v1");
        var root = document.RootElement;
        var catalog = Data(root).GetProperty("catalog");
        // ToArray materializes the accounts before the document is disposed at method exit, since
        // a lazy Select would read freed JSON. A non-directional page reads only nextCursor.
        return new LockedCommunicationAccountPage(catalog.GetProperty("accounts").EnumerateArray()
            .Select(Account).ToArray(), Page(Meta(root), false));
    }

    /// <summary>Lists stable subscribed Email account folders.</summary>
    public async Task<IReadOnlyList<LockedEmailFolder>> ListFoldersAsync(LockedOrganizationContext context,
        string accountId, CancellationToken ct)
    {
        RequireMailRead(context);
        using var response = await _executor.ExecuteAsync("email.folder.list", new LockedOperationRequest(
            Path("communicationAccountId", accountId)), context, ct);
        using var document = Open(response, "email_folder_catalog.v1");
        var folders = Data(document.RootElement).GetProperty("folders");
        // Each folder needs a non-blank folderKey; each of the three counts is null when absent or
        // JSON null.
        return folders.EnumerateArray().Select(x => new LockedEmailFolder(Text(x, "folderKey"),
            OptionalInt(x, "threadCount"), OptionalInt(x, "unreadThreadCount"), OptionalInt(x, "draftCount"))).ToArray();
    }

    /// <summary>Lists one bounded Email thread page for an explicit selected account/folder.</summary>
    public async Task<LockedEmailThreadPage> ListThreadsAsync(LockedOrganizationContext context,
        string accountId, string folderKey, string? state, string? cursor, int? limit, CancellationToken ct)
    {
        RequireMailRead(context);
        // folderKey must be non-blank and is always sent; state, cursor and limit are sent only
        // when non-null.
        using var response = await _executor.ExecuteAsync("email.thread.list", new LockedOperationRequest(
            Path("communicationAccountId", accountId), Query(("folderKey", Required(folderKey)),
            ("state", state), ("cursor", cursor), ("limit", Number(limit)))), context, ct);
        using var document = Open(response, "email_thread_page.v1");
        var root = document.RootElement;
        var threads = Data(root).GetProperty("threads");
        return new LockedEmailThreadPage(threads.EnumerateArray().Select(Thread).ToArray(), Page(Meta(root), false));
    }

    /// <summary>Reads one full Email thread by that communication API's opaque stable handle.</summary>
    public async Task<LockedEmailThreadRead> ReadThreadAsync(LockedOrganizationContext context,
        string threadId, CancellationToken ct)
    {
        RequireMailRead(context);
        using var response = await _executor.ExecuteAsync("email.thread.read", new LockedOperationRequest(
            Path("channelThreadId", threadId)), context, ct);
        using var document = Open(response, "email_thread.v1");
        return new LockedEmailThreadRead(Thread(Data(document.RootElement).GetProperty("thread")), StrongETag(response));
    }

    /// <summary>Fetches one complete linked visible-summary window without guessing directional peer cursors.</summary>
    public async Task<LockedEmailMessagePage> ListMessagesAsync(LockedOrganizationContext context, string threadId,
        string? anchorCommunicationId, string? cursor, int? limit, CancellationToken ct)
    {
        RequireMailRead(context);
        // Rejects both being set before any call; either one alone, or neither, is allowed.
        if (anchorCommunicationId is not null && cursor is not null)
            throw new ContractViolationException("Email message anchor and cursor are mutually exclusive.");
        using var response = await _executor.ExecuteAsync("email.thread.message.list", new LockedOperationRequest(
            Path("channelThreadId", threadId), Query(("anchorCommunicationId", anchorCommunicationId),
            ("cursor", cursor), ("limit", Number(limit)))), context, ct);
        using var document = Open(response, "email_thread_message_page.v1");
        var root = document.RootElement;
        var messages = Data(root).GetProperty("messages");
        // Directional page: reads olderCursor and newerCursor and leaves nextCursor null.
        return new LockedEmailMessagePage(messages.EnumerateArray().Select(Message).ToArray(),
            Page(Meta(root), true));
    }

    private static void RequireMailRead(LockedOrganizationContext context)
    {
        RequirePermission(context, "communications_read");
        // The permission is checked first, so a context missing both gets the permission message.
        if (!context.Capabilities.Contains("mail_read"))
            throw new SessionGateException("Current Organization mail-read capability is required.");
    }

    private static LockedCommunicationAccount Account(JsonElement x)
    {
        // access must be present even for email accounts, which still read canRead and
        // canManageWorkflow from it.
        var access = x.GetProperty("access");
        var kind = Text(x, "kind");
        // Only the phone and email kinds are accepted; any other value throws instead of producing
        // a partial account.
        if (kind is not ("phone" or "email")) throw new ContractViolationException("Unknown communication account kind.");
        var phone = kind == "phone";
        // For phone, the address comes from address and the channels from enabledChannels, and
        // canSendSms plus an optional smsSendConstraints are read. For email, primaryAddress is
        // used, the channels are fixed to a single "email", and SMS sending is false with null
        // constraints without reading those properties.
        return new LockedCommunicationAccount(Text(x, "communicationAccountId"), Text(x, "displayName"),
            kind, Text(x, "state"), Revision(x, "revision"), Text(x, phone ? "address" : "primaryAddress"),
            phone ? x.GetProperty("enabledChannels").EnumerateArray().Select(ValueText).ToArray() : ["email"],
            Bool(access, "canRead"), Bool(access, "canManageWorkflow"), phone && Bool(access, "canSendSms"),
            phone && x.TryGetProperty("smsSendConstraints", out var constraints) && constraints.ValueKind != JsonValueKind.Null
                ? LockedSmsSendConstraints.Decode(constraints) : null);
    }

    /// <summary>
    /// unread is true only when readState.state is exactly "unread", so any other state maps to
    /// false. latestActivity, readState and workflow must all be present objects.
    /// </summary>
    private static LockedEmailThreadSummary Thread(JsonElement x) => new(Text(x, "channelThreadId"),
        Text(x, "communicationAccountId"), Text(x, "contactConversationId"), Text(x, "folderKey"),
        Text(x, "subject"), Revision(x, "revision"), Time(x, "updatedAt"), Int(x, "messageCount"),
        Text(x.GetProperty("latestActivity"), "communicationId"), Text(x.GetProperty("readState"), "state") == "unread",
        Text(x.GetProperty("workflow"), "state"));

    /// <summary>
    /// preview is the only optional field; every other property is required, and blank strings
    /// throw.
    /// </summary>
    private static LockedEmailMessageSummary Message(JsonElement x) => new(Text(x, "communicationId"),
        Text(x, "channelThreadId"), Text(x, "communicationAccountId"), Text(x, "contactConversationId"),
        Text(x, "direction"), Text(x, "contentState"), OptionalText(x, "preview"), Revision(x, "revision"),
        Time(x, "occurredAt"), Int(x, "attachmentCount"));

    internal static void RequirePermission(LockedOrganizationContext context, string permission)
    {
        if (!context.Permissions.Contains(permission))
            throw new SessionGateException($"Current Organization {permission} permission is required.");
    }

    internal static JsonDocument Open(LockedOperationResponse response, string schema)
    {
        // Checks the kind, the schema name and the bytes before parsing, so a mismatched schema
        // throws without touching the body. The caller owns and disposes the returned document.
        if (response.Kind != LockedResponseKind.Json || response.Schema != schema || response.Bytes is null)
            throw new ContractViolationException("Locked JSON response kind/schema is invalid.");
        return JsonDocument.Parse(response.Bytes);
    }
    internal static JsonElement Data(JsonElement root)
    {
        // A missing or non-boolean success throws from GetBoolean; a false value throws before
        // data is read.
        if (!Bool(root, "success")) throw new ContractViolationException("Success envelope is false.");
        return root.GetProperty("data");
    }
    internal static JsonElement Meta(JsonElement root) => root.GetProperty("meta");

    /// <summary>
    /// directional picks which cursors are read: true gives older and newer with next null, and
    /// false gives next with older and newer null. snapshotRevision must pass Revision.
    /// </summary>
    internal static LockedPage Page(JsonElement meta, bool directional)
    {
        var page = meta.GetProperty("page");
        return new(Revision(page, "snapshotRevision"), Int(page, "limit"),
            directional ? null : OptionalText(page, "nextCursor"),
            directional ? OptionalText(page, "olderCursor") : null,
            directional ? OptionalText(page, "newerCursor") : null);
    }

    internal static string StrongETag(LockedOperationResponse response)
    {
        var tag = response.ETag;
        // Accepts only a quoted, non-weak tag. A tag of "abc" with its quotes passes, while
        // W/"abc", an unquoted abc, and a bare pair of quotes (length 2) all throw.
        if (string.IsNullOrWhiteSpace(tag) || tag.StartsWith("W/", StringComparison.OrdinalIgnoreCase) ||
            tag.Length < 3 || tag[0] != '"' || tag[^1] != '"')
            throw new ContractViolationException("A strong response ETag is required.");
        return tag;
    }

    /// <summary>
    /// A blank path value throws before the executor runs.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Path(string key, string value) =>
        new Dictionary<string,string>{ [key] = Required(value) };

    /// <summary>
    /// Drops pairs whose value is null and compares keys ordinally; passing the same key twice
    /// would make ToDictionary throw.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Query(params (string Key, string? Value)[] values) =>
        values.Where(x => x.Value is not null).ToDictionary(x => x.Key, x => x.Value!, StringComparer.Ordinal);

    internal static string? Number(int? value)
    {
        // Null passes through as null, and 0 or negatives throw; for example, 25 becomes "25" in
        // the invariant culture.
        if (value is <= 0) throw new ContractViolationException("Page limit must be positive.");
        return value?.ToString(CultureInfo.InvariantCulture);
    }
    internal static string Required(string? value)
    {
        // Null, empty and whitespace-only strings throw, so callers never receive a blank value.
        if (string.IsNullOrWhiteSpace(value)) throw new ContractViolationException("Required DTO value is absent.");
        return value;
    }
    /// <summary>
    /// GetString throws on a non-string value, and a JSON null yields null, which Required rejects.
    /// </summary>
    internal static string Text(JsonElement x, string name) => Required(x.GetProperty(name).GetString());
    internal static string ValueText(JsonElement x) => Required(x.GetString());
    /// <summary>
    /// An absent property or JSON null gives null; a present empty string still throws through
    /// Text.
    /// </summary>
    internal static string? OptionalText(JsonElement x, string name) =>
        x.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? Text(x, name) : null;
    internal static bool Bool(JsonElement x, string name) => x.GetProperty(name).GetBoolean();
    internal static int Int(JsonElement x, string name) => x.GetProperty(name).GetInt32();
    /// <summary>
    /// An absent property or JSON null gives null; a present non-number throws from GetInt32.
    /// </summary>
    internal static int? OptionalInt(JsonElement x, string name) =>
        x.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.GetInt32() : null;
    internal static DateTimeOffset Time(JsonElement x, string name) => x.GetProperty(name).GetDateTimeOffset();
    internal static string Revision(JsonElement x, string name)
    {
        var text = Text(x, name);
        // NumberStyles.None rejects signs, spaces and separators. For example, "42" is returned as
        // the text "42", while "0", "+5", " 42" and values above ulong.MaxValue throw.
        if (!ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value == 0)
            throw new ContractViolationException("DTO revision is invalid.");
        return text;
    }
}
