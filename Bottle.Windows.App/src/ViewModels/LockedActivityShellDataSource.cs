/*
 * Turns the restricted activity feed into the shell's conversation, activity and email-thread
 * models, scoped to a single authorized organization context. LoadAsync fetches the first page and
 * caches the converted conversations, and LoadCurrentAsync returns that cache without any service
 * call, so it yields an empty list until a LoadAsync has finished. The other load methods take a
 * conversation built by this class and fetch its activity or email thread. Revisions arrive as
 * strings and are parsed to long; a value that does not parse throws ContractViolationException. A
 * shared helper maps feed channel names to shell names.
 */
using System.Text.Json;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.App.ViewModels;

public sealed class LockedActivityShellDataSource : IShellConversationDataSource
{
    private readonly LockedActivityService _service;
    private readonly LockedEmailReadAdapter _email;
    private readonly AuthorizedOrganizationContext _context;
    /// <summary>
    /// Starts empty and is replaced as a whole by each successful LoadAsync.
    /// </summary>
    private IReadOnlyList<ActivityConversation> _current;

    public LockedActivityShellDataSource(LockedActivityService service, LockedEmailReadAdapter email, AuthorizedOrganizationContext context)
    {
        _service = service;
        _email = email;
        _context = context;
        _current = [];
    }

    public async Task<IReadOnlyList<ActivityConversation>> LoadAsync(CancellationToken cancellationToken)
    {
        // The cursor is null, so only the first page is read and later pages are never requested
        // here.
        var page = await _service.ListAllAsync(_context, cursor: null, cancellationToken: cancellationToken);
        // ToArray converts every item before assigning. If any revision fails to parse, the
        // exception leaves the previous cache in place.
        _current = page.Items.Select(ToShell).ToArray();
        return _current;
    }

    public Task<IReadOnlyList<ActivityConversation>> LoadCurrentAsync(CancellationToken cancellationToken)
    {
        // The cancellation token is not used because no I/O happens.
        return Task.FromResult(_current);
    }

    public async Task<IReadOnlyList<CustomerActivity>> LoadActivityAsync(ActivityConversation conversation, CancellationToken cancellationToken)
    {
        var items = await _service.ListActivityAsync(_context, conversation.Id, cursor: null, cancellationToken: cancellationToken);
        // Reverse flips the page order, so items A, B, C come back as C, B, A. Each item also
        // takes its contact id and read flag from the conversation.
        return items.Items.Reverse().Select(item => ToShell(item, conversation)).ToArray();
    }

    public async Task<EmailThreadRow?> LoadEmailThreadAsync(ActivityConversation conversation, CancellationToken cancellationToken)
    {
        // The target channel has already passed through Channel, and "email" keeps its name, so
        // this test matches email conversations; any other channel returns null.
        if (conversation.Target.Channel != "email") return null;
        // The null-forgiving ThreadId assumes email targets always carry a thread id.
        var read = await _email.ReadThreadAsync(_context, conversation.Target.ThreadId!, cancellationToken);
        var value = read.Thread;
        if (!long.TryParse(value.Revision, out var revision)) throw new ContractViolationException("Email thread revision is invalid.");
        // Fields the restricted read does not supply are null. The unread flag becomes an unread
        // count of 1 or 0, and the parsed revision fills both the work state and the row.
        return new EmailThreadRow(
            value.ChannelThreadId,
            null,
            value.CommunicationAccountId,
            null,
            null,
            value.Subject,
            value.LatestCommunicationId,
            value.FolderKey,
            new ThreadReadState(value.Unread ? 1 : 0, null, value.MessageCount, null, null, null),
            new ThreadWorkState(value.WorkflowState, false, null, null, null, value.UpdatedAt, revision),
            revision,
            value.UpdatedAt,
            null);
    }

    private ActivityConversation ToShell(LockedActivityConversation value)
    {
        if (!long.TryParse(value.Revision, out var revision)) throw new ContractViolationException("Conversation revision is invalid.");
        var latest = value.LatestActivity;
        // The mapped channel is reused for the channel list, the latest activity and the target,
        // so all three agree.
        var channel = Channel(latest.Channel);
        // A party that is not resolved gets subject kind "unresolved" and otherwise "contact",
        // with no contact id. Any needs-reply count above zero sets the flag. UpdatedAt is written
        // as a UTC round-trip ("O") string.
        return new ActivityConversation(
            value.ContactConversationId,
            _context.OrganizationId,
            new ActivitySubject(value.IsUnresolvedParty ? "unresolved" : "contact", null, null, value.DisplayName),
            [channel],
            new LatestActivity(latest.CommunicationId, channel, latest.Direction, latest.OccurredAt, latest.Preview, Route(latest)),
            new ConversationReadState(value.UnreadThreadCount, 0, null, null, null),
            value.NeedsReplyThreadCount > 0,
            new ActivityTarget(channel, latest.CommunicationAccountId, latest.ChannelThreadId, latest.CommunicationId),
            value.UpdatedAt.ToUniversalTime().ToString("O"),
            revision);
    }

    private CustomerActivity ToShell(LockedActivityItem value, ActivityConversation conversation)
    {
        // Read state comes from the conversation, not the item: an unread count of 0 marks every
        // item read, and a count of 3 marks every item unread.
        var read = conversation.ReadState.UnreadCount == 0;
        // CommunicationId fills both the id and the source id. The summary is fixed to
        // "unavailable", and the payload is an empty JSON object cloned so that it does not depend
        // on the parsed document.
        return new CustomerActivity(
            value.CommunicationId,
            _context.OrganizationId,
            conversation.Subject.ContactId,
            value.CommunicationId,
            Channel(value.Channel),
            "communication",
            value.Direction,
            value.OccurredAt,
            value.Preview,
            value.Subject,
            Route(value),
            new ActivitySummary("unavailable", null, null),
            JsonDocument.Parse("{}").RootElement.Clone(),
            null,
            new ActivityReadState(read, null, null));
    }

    /// <summary>
    /// The restricted feed names calls "voice" and notes "internal"; the shell names them
    /// "voice_history" and "internal_chat". Email and SMS keep their names.
    /// </summary>
    private static string Channel(string value) => value switch
    {
        "voice" => "voice_history",
        "internal" => "internal_chat",
        _ => value
    };

    /// <summary>
    /// Only "inbound" maps to "receiving"; any other direction, including null, maps to "sending".
    /// The route status is always "active".
    /// </summary>
    private static CommunicationRoute Route(LockedActivityItem value)
    {
        return new CommunicationRoute(
            value.Direction == "inbound" ? "receiving" : "sending",
            value.CommunicationAccountId,
            value.RouteAddress,
            null,
            value.RouteDisplayName,
            "active");
    }
}
