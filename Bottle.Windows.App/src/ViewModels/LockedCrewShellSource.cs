/*
 * Builds shell crew entries by joining a directory crew listing with the internal-chat thread
 * list. Each crew is matched to its crew-kind thread to supply unread count, chat target and
 * latest message time.
 */
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.App.ViewModels;

public sealed class LockedCrewShellSource
{
    private readonly LockedDirectoryService _directory;
    private readonly LockedInternalChatService _chat;
    private readonly AuthorizedOrganizationContext _context;

    public LockedCrewShellSource(LockedDirectoryService directory, LockedInternalChatService chat, AuthorizedOrganizationContext context)
    {
        _directory = directory;
        _chat = chat;
        _context = context;
    }

    public async Task<IReadOnlyList<NativeCrew>> ListAsync(string query, CancellationToken cancellationToken)
    {
        // A blank or whitespace-only query becomes null.
        var crews = await _directory.ListCrewsAsync(_context, cursor: null, query: string.IsNullOrWhiteSpace(query) ? null : query, limit: 50, cancellationToken: cancellationToken);
        // Threads are fetched after crews, one call at a time.
        var threads = await _chat.ListThreadsAsync(_context, null, cancellationToken);
        return crews.Items.Select(value =>
        {
            // SingleOrDefault throws if two crew threads share a CrewId. With no match, the unread
            // count is 0, the target is null and the latest time falls back to the Unix epoch.
            var thread = threads.Items.SingleOrDefault(item => item.Kind == "crew" && item.CrewId == value.CrewId);
            return new NativeCrew(value.CrewId, _context.OrganizationId, "crew", value.DisplayName, null, new NativeCrewIcon("initials", Initials(value.DisplayName)), value.MemberCount, null, new NativeCrewReadState("viewer", thread?.UnreadCount ?? 0), thread is null ? null : new NativeCrewTarget(thread.ThreadId, $"/api/v2/internal-chat/threads/{thread.ThreadId}/messages"), thread?.LatestMessageAt ?? DateTimeOffset.UnixEpoch);
        }).ToArray();
    }

    private static string Initials(string value)
    {
        // Takes the upper-cased first letter of up to two space-separated words, so "north yard
        // team" gives "NY". An empty or all-space name gives "?".
        return new string(value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => char.ToUpperInvariant(part[0])).ToArray()) is { Length: > 0 } result ? result : "?";
    }
}
