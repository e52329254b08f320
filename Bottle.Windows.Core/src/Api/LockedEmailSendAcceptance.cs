/*
 * Immutable positional record bundling an acceptance timestamp, identifier and revision strings, a
 * delivery state, a replay flag and the communication as raw JSON.
 */
using System;
using System.Text.Json;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// Positional parameters become init-only properties, and record equality compares all eleven
/// members.
/// </summary>
public sealed record LockedEmailSendAcceptance(
    DateTimeOffset AcceptedAt,
    string CommunicationId,
    string ChannelThreadId,
    string CommunicationAccountId,
    string ContactConversationId,
    string SourceDraftId,
    string SourceDraftRevision,
    string CommunicationRevision,
    string DeliveryState,
    bool Replayed,
    JsonElement Communication);
