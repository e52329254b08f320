/*
 * Immutable records that System.Text.Json binds to camelCase chat responses: paged recipient and
 * message lists, plus success-flagged envelopes for a single thread, message or read result. All
 * of them nest their payload under "data".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;


namespace Bottle.Windows.Core.Contracts
{
    /// <summary>
    /// Both page records share InternalChatPagination, so paging metadata is read the same way for
    /// recipients and messages.
    /// </summary>
    public sealed record InternalChatRecipientPage(
        [property: JsonPropertyName("success")] bool Success,
        [property: JsonPropertyName("data")] IReadOnlyList<InternalChatRecipient> Data,
        [property: JsonPropertyName("pagination")] InternalChatPagination Pagination);

    public sealed record InternalChatMessagePage(
        [property: JsonPropertyName("success")] bool Success,
        [property: JsonPropertyName("data")] IReadOnlyList<InternalChatMessage> Data,
        [property: JsonPropertyName("pagination")] InternalChatPagination Pagination);

    /// <summary>
    /// The thread sits one level deeper, at data.thread, which is why this wrapper sits between the
    /// envelope and InternalChatThread.
    /// </summary>
    public sealed record InternalChatThreadData(
        [property: JsonPropertyName("thread")] InternalChatThread Thread);

    public sealed record InternalChatThreadEnvelope(
        [property: JsonPropertyName("success")] bool Success,
        [property: JsonPropertyName("data")] InternalChatThreadData Data);

    /// <summary>
    /// Same extra nesting as threads: data.message.
    /// </summary>
    public sealed record InternalChatMessageData(
        [property: JsonPropertyName("message")] InternalChatMessage Message);

    public sealed record InternalChatMessageEnvelope(
        [property: JsonPropertyName("success")] bool Success,
        [property: JsonPropertyName("data")] InternalChatMessageData Data);

    /// <summary>
    /// Unlike the other payloads, this one holds fields directly under "data" with no named inner
    /// object.
    /// </summary>
    public sealed record InternalChatReadResult(
        [property: JsonPropertyName("threadId")] string ThreadId,
        [property: JsonPropertyName("readMessageIds")] IReadOnlyList<string> ReadMessageIds,
        [property: JsonPropertyName("unreadCount")] int UnreadCount);

    public sealed record InternalChatReadEnvelope(
        [property: JsonPropertyName("success")] bool Success,
        [property: JsonPropertyName("data")] InternalChatReadResult Data);
}
