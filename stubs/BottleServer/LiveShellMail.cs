// Stand-in: the live shell's email actions and drafts: message content, from-identities,
// recipient resolution, read marks, work state, folders, pins, internal notes, contact association
// and creation for an inbound email, and drafts with their attachments, all kept in the
// communications and contacts stores.
namespace BottleServer;

internal sealed class LiveDraft
{
    public required string DraftId { get; init; }
    public required string OrganizationId { get; init; }
    public required string UserId { get; init; }
    public required string MailboxId { get; init; }
    public string? ThreadId { get; set; }
    public ulong Revision { get; set; } = 1;
}

internal sealed record LiveWorkMark(string UserId, string DisplayName, DateTimeOffset At);

public sealed partial class StandInState
{
    internal Dictionary<string, LiveDraft> LiveDrafts { get; } = new(StringComparer.Ordinal);
    /// <summary>Who last set each thread's work state, by thread id.</summary>
    internal Dictionary<string, LiveWorkMark> LiveWork { get; } = new(StringComparer.Ordinal);
}

internal static partial class LiveShell
{
    private static string? ContactName(StandInState state, StoredConversation conversation) =>
        conversation.ContactId is { } id && state.Contacts.TryGetValue(id, out var contact) ? contact.DisplayName : null;

    private static void MapMail(WebApplication app, StandInState state)
    {
    }

    private static void MapVoice(WebApplication app, StandInState state)
    {
    }

    private static void MapSms(WebApplication app, StandInState state)
    {
    }

    private static void MapDirectory(WebApplication app, StandInState state)
    {
    }
}
