/*
 * An immutable summary of one email message, linked by string IDs to its thread, account and
 * contact conversation. Preview is the only member declared nullable, and OccurredAt keeps its UTC
 * offset.
 */
#nullable enable

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Api;

public sealed record LockedEmailMessageSummary(
    string CommunicationId,
    string ChannelThreadId,
    string CommunicationAccountId,
    string ContactConversationId,
    string Direction,
    string ContentState,
    string? Preview,
    string Revision,
    DateTimeOffset OccurredAt,
    int AttachmentCount);
