/*
 * Immutable records carry communication activity data and contact choices, compared by value as C#
 * records.
 */
namespace Bottle.Windows.Core.Api;

/// <summary>
/// Only the trailing seven parameters are optional and default to null, so callers can build an
/// item from the twelve required strings and timestamp alone.
/// </summary>
public sealed record LockedActivityItem(
    string CommunicationId,
    string ContactConversationId,
    string ChannelThreadId,
    string CommunicationAccountId,
    string Channel,
    string Direction,
    DateTimeOffset OccurredAt,
    string Preview,
    string RouteDisplayName,
    string RouteAddress,
    string Revision,
    string Subject,
    string? DeliveryState = null,
    LockedMessageReadReceipt? ReadReceipt = null,
    string? Kind = null,
    int? DurationSeconds = null,
    string? RecordingState = null,
    string? TranscriptState = null,
    string? UnresolvedSmsParticipantId = null);

/// <summary>
/// All four fields are required, non-nullable strings.
/// </summary>
public sealed record LockedConversationContactChoice(
    string ContactId,
    string Kind,
    string Address,
    string DisplayName);
