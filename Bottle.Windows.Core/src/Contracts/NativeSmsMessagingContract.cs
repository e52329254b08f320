/*
 * Defines the records for reading and sending native SMS messages, and the checks that reject
 * malformed data. Validate on a page checks its success flag, its pagination bounds and that
 * message ids are unique, then validates each message against the requested conversation.
 * RequireText guards outgoing text, and every failure throws ContractViolationException.
 */
namespace Bottle.Windows.Core.Contracts;

public sealed record NativeSmsMessagePage(
    [property: System.Text.Json.Serialization.JsonPropertyName("success")] bool Success,
    [property: System.Text.Json.Serialization.JsonPropertyName("data")] IReadOnlyList<NativeSmsMessage> Data,
    [property: System.Text.Json.Serialization.JsonPropertyName("pagination")] NativeSmsPagination Pagination);

/// <summary>
/// Type defaults to "SMS" when the caller leaves it out.
/// </summary>
public sealed record SendNativeSmsTextRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("message")] string Message,
    [property: System.Text.Json.Serialization.JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: System.Text.Json.Serialization.JsonPropertyName("type")] string Type = "SMS");

public sealed record NativeSmsSendConfirmation(string IdempotencyKey, NativeSmsMessage Message, bool IdempotentReplay);

public static class NativeSmsMessagingContract
{
    public const string ProducerRevision = "68ac5776a73e3cb93f60a88e284bccc39f610e74";
    /// <summary>
    /// The limit counts UTF-8 bytes, not characters: 6,000 characters of three bytes each make
    /// 18,000 bytes and fail.
    /// </summary>
    public const int MaximumTextBytes = 16_000;

    public static void RequireConversationId(string value) => ClientDeviceContract.RequireIdentifier(value, "SMS conversation");
    public static void RequireText(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || System.Text.Encoding.UTF8.GetByteCount(value) > MaximumTextBytes)
            throw new ContractViolationException("SMS reply text is invalid.");
    }

    public static void Validate(NativeSmsMessagePage value, string conversationId)
    {
        RequireConversationId(conversationId);
        // A page with PerPage 50 but 51 messages fails, and so does one that repeats an id; ids
        // compare ordinally, so "a" and "A" count as distinct.
        if (!value.Success || value.Pagination.Page < 1 || value.Pagination.PerPage is < 1 or > 100 || value.Pagination.TotalItems < 0 ||
            value.Pagination.TotalPages < 0 || value.Data.Count > value.Pagination.PerPage ||
            value.Data.Select(message => message.Id).Distinct(StringComparer.Ordinal).Count() != value.Data.Count)
            throw new ContractViolationException("SMS message page is invalid.");
        // Each message must belong to conversationId, so a page that mixes conversations fails.
        foreach (var message in value.Data) Validate(message, conversationId);
    }

    public static void Validate(NativeSmsMessage value, string conversationId)
    {
        ClientDeviceContract.RequireIdentifier(value.Id, "SMS message");
        // Notes, drafts and calls are refused, so only plain inbound or outbound texts pass; a
        // default timestamp counts as missing.
        if (value.ConversationId != conversationId || value.Direction is not ("inbound" or "outbound") || value.Note || value.Draft || value.Call ||
            value.Source.Length is < 3 or > 40 || value.Destination.Length is < 3 or > 40 ||
            System.Text.Encoding.UTF8.GetByteCount(value.Body) > MaximumTextBytes || value.Media.Count > 20 ||
            value.CreatedAt == default(DateTimeOffset) || value.UpdatedAt == default(DateTimeOffset))
            throw new ContractViolationException("SMS message crossed its closed text boundary.");
        // A missing delivery status is allowed, but a present one needs non-blank Status text.
        if (value.DeliveryStatus is { } status && string.IsNullOrWhiteSpace(status.Status)) throw new ContractViolationException("SMS delivery status is invalid.");
    }
}
