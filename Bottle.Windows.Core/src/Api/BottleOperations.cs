/*
 * Immutable result records for locked SMS operations: a thread snapshot with its disposition,
 * replay flag and ETag, and single communications.
 */
using System.Text.Json;

namespace Bottle.Windows.Core.Api;

public sealed record LockedSmsThreadResult(LockedChannelThreadSnapshot Thread, string Disposition, bool Replayed, string ETag);
/// <summary>
/// Keeps the communication's full JSON Representation as a JsonElement alongside the extracted
/// fields.
/// </summary>
public sealed record LockedSmsCommunication(string CommunicationId, ulong Revision, string ChannelThreadId, string CommunicationAccountId, string ContactConversationId, string ContentState, string DeliveryState, DateTimeOffset OccurredAt, string Preview, int AttachmentCount, JsonElement Representation);
