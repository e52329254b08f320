using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Request for sending an internal chat message.
/// </summary>
public sealed record SendInternalChatMessageRequest(
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);
