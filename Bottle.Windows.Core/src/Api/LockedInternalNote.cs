/*
 * Immutable record of an internal note on a channel thread, with author, revision and preview
 * text.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedInternalNote(
    string CommunicationId,
    string ChannelThreadId,
    string CommunicationAccountId,
    string ContactConversationId,
    ulong Revision,
    string AuthorUserId,
    string Preview,
    string ContentState,
    DateTimeOffset OccurredAt);
