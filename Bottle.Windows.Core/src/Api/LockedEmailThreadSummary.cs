/*
 * An immutable summary of one email thread, linked by string IDs to its account, contact
 * conversation, folder and latest message. None of its eleven members is declared nullable, and
 * two instances are equal only when all eleven match.
 */
#nullable enable

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Api;

public sealed record LockedEmailThreadSummary(
    string ChannelThreadId,
    string CommunicationAccountId,
    string ContactConversationId,
    string FolderKey,
    string Subject,
    string Revision,
    DateTimeOffset UpdatedAt,
    int MessageCount,
    string LatestCommunicationId,
    bool Unread,
    string WorkflowState);
