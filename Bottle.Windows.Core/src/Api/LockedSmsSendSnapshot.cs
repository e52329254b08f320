/*
 * Captures the text, attachment ids and idempotency key of an SMS send as an immutable record, and
 * checks saved JSON workflow state before it is restored. ValidateRestore first rejects duplicate
 * property names. It then uses the Channel field to decide whether the state belongs to SMS at
 * all. For a pending SMS create or send, it checks the keys, the frozen contents, and the target
 * thread or recipient. Every rejection surfaces as InvalidDataException, including contract
 * violations from the workflow services, which a single catch converts.
 */
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.Api;

public sealed record LockedSmsSendSnapshot(
    string? Text,
    IReadOnlyList<string> AttachmentIds,
    string IdempotencyKey
)
{
    /// <summary>
    /// Empty or whitespace-only text becomes null. The attachment ids are copied into an array
    /// before being wrapped read-only, so later changes to the caller's sequence do not reach the
    /// snapshot.
    /// </summary>
    public static LockedSmsSendSnapshot Capture(
        string? text,
        IEnumerable<string> attachmentIds,
        string key
    ) =>
        new(
            string.IsNullOrWhiteSpace(text) ? null : text,
            Array.AsReadOnly(attachmentIds.ToArray()),
            key
        );

    /// <summary>
    /// Uses an ordinal comparison, and a null Text compares as "". For example, with Text "hi" a
    /// current text of "hi" yields "", while "hi!" is returned unchanged.
    /// </summary>
    public string RemainingText(string currentText) =>
        string.Equals(currentText, Text ?? "", StringComparison.Ordinal) ? "" : currentText;

    public static void ValidateRestore(JsonElement state)
    {
        // Compares the count of distinct names with the count of all names. A duplicated name
        // means a lookup could not tell which value is meant, so the state is refused.
        static void UniqueObject(JsonElement value)
        {
            if (
                value.ValueKind != JsonValueKind.Object
                || value
                    .EnumerateObject()
                    .Select(x => x.Name)
                    .Distinct(StringComparer.Ordinal)
                    .Count() != value.EnumerateObject().Count()
            )
            {
                throw new InvalidDataException("Saved SMS state is ambiguous and has been preserved.");
            }
        }

        UniqueObject(state);
        var pending = Optional(state, "Pending");
        var channel = Optional(state, "Channel");
        var smsSend = Optional(state, "SmsSend");
        // A SmsSend property that is present but JSON null counts as absent.
        var hasSms = smsSend is { ValueKind: not JsonValueKind.Null };
        // Channel may be missing, null or a string; any other kind is refused.
        if (
            channel is { ValueKind: not JsonValueKind.Null and not JsonValueKind.String }
        )
        {
            throw new InvalidDataException("Saved channel is invalid and has been preserved.");
        }

        // A channel other than "sms" means the state belongs elsewhere. It passes only when there
        // is no SmsSend and, if Pending is set, the channel is "email" or "note". For example,
        // "email" with Pending "send" returns, while "fax" with Pending set throws.
        if (
            channel is { ValueKind: JsonValueKind.String } known
            && known.GetString() != "sms"
        )
        {
            if (
                hasSms
                || (
                    pending is { ValueKind: not JsonValueKind.Null }
                    && known.GetString() is not ("email" or "note")
                )
            )
            {
                throw new InvalidDataException(
                    "Saved operation has ambiguous channel identity and has been preserved."
                );
            }
            return;
        }

        // With no pending operation there is nothing to restore, but a frozen SmsSend without one
        // is contradictory.
        if (pending is null or { ValueKind: JsonValueKind.Null })
        {
            if (hasSms)
            {
                throw new InvalidDataException(
                    "Saved frozen SMS lacks its issued state and has been preserved."
                );
            }
            return;
        }

        // A pending operation with a missing or null Channel fails here, because RequireString
        // demands the actual string "sms".
        if (
            RequireString(state, "Channel") is not "sms"
            || RequireString(state, "Pending") is not ("create" or "send")
        )
        {
            throw new InvalidDataException("Saved SMS operation is unknown and has been preserved.");
        }

        if (RequireString(state, "Scope").Length == 0)
        {
            throw new InvalidDataException("Saved SMS lacks its owner and has been preserved.");
        }

        // ContractViolationException from the Require checks is converted below.
        // InvalidDataException thrown inside this block passes through unchanged.
        try
        {
            var createKey = RequireString(state, "CreateKey");
            var sendKey = RequireString(state, "SendKey");
            LockedChannelThreadWorkflowService.RequireIdempotencyKey(createKey);
            LockedChannelThreadWorkflowService.RequireIdempotencyKey(sendKey);
            var send = RequireElement(state, "SmsSend");
            UniqueObject(send);
            var durableKey = RequireString(send, "IdempotencyKey");
            LockedChannelThreadWorkflowService.RequireIdempotencyKey(durableKey);
            // The key frozen with the contents must be the same as the send key held in the state.
            if (durableKey != sendKey)
            {
                throw new InvalidDataException(
                    "Saved SMS keys disagree and have been preserved."
                );
            }

            var text = RequireElement(send, "Text");
            if (text.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
            {
                throw new InvalidDataException("Saved SMS text is invalid and has been preserved.");
            }

            var attachmentIds = RequireElement(send, "AttachmentIds");
            if (
                attachmentIds.ValueKind != JsonValueKind.Array
                || attachmentIds.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String)
            )
            {
                throw new InvalidDataException(
                    "Saved SMS attachment identity is invalid and has been preserved."
                );
            }

            // Applies the send-time content rule to the frozen text and attachments. The
            // null-forgiving GetString is sound because every element was checked to be a string
            // above.
            LockedSmsWorkflowService.RequireSendContents(
                text.ValueKind == JsonValueKind.Null ? null : text.GetString(),
                attachmentIds.EnumerateArray().Select(x => x.GetString()!).ToArray()
            );
            var threadId = Optional(state, "ThreadId");
            // A "send" needs an existing ThreadId. A "create" must have no ThreadId, missing or
            // null, and instead needs FromId and To.
            if (RequireString(state, "Pending") == "send")
            {
                LockedChannelThreadWorkflowService.RequireId(
                    RequireString(state, "ThreadId"),
                    "SMS thread"
                );
            }
            else
            {
                if (threadId is { ValueKind: not JsonValueKind.Null })
                {
                    throw new InvalidDataException(
                        "Saved SMS create has a contradictory target and has been preserved."
                    );
                }
                LockedChannelThreadWorkflowService.RequireId(
                    RequireString(state, "FromId"),
                    "SMS account"
                );
                var to = RequireString(state, "To");
                var company = Optional(state, "CompanyRecipient");
                LockedSmsRecipient smsRecipient;
                // A company recipient must be a unique-named object with valid ids, and its Value
                // must equal To exactly. Otherwise To is parsed as a direct recipient.
                if (company is { ValueKind: not JsonValueKind.Null } companyElement)
                {
                    UniqueObject(companyElement);
                    var recipient = new LockedCompanyRecipient(
                        RequireString(companyElement, "CompanyId"),
                        RequireString(companyElement, "CompanyName"),
                        RequireString(companyElement, "EndpointId"),
                        RequireString(companyElement, "Kind"),
                        RequireString(companyElement, "Value")
                    );
                    LockedChannelThreadWorkflowService.RequireId(
                        recipient.CompanyId,
                        "SMS Company"
                    );
                    LockedChannelThreadWorkflowService.RequireId(
                        recipient.EndpointId,
                        "SMS Company endpoint"
                    );
                    if (to != recipient.Value)
                    {
                        throw new InvalidDataException(
                            "Saved SMS recipients disagree and have been preserved."
                        );
                    }
                    smsRecipient = recipient.SmsRecipient();
                }
                else
                {
                    smsRecipient = LockedSmsRecipient.ParseDirect(to);
                }

                LockedSmsWorkflowService.RequireRecipient(smsRecipient);
            }
        }
        catch (ContractViolationException)
        {
            throw new InvalidDataException(
                "Saved SMS original request is invalid and has been preserved."
            );
        }
    }

    /// <summary>
    /// TryGetProperty throws on non-objects, so every caller passes an element already checked by
    /// UniqueObject. A missing name gives null, while a JSON null property gives an element whose
    /// ValueKind is Null.
    /// </summary>
    internal static JsonElement? Optional(JsonElement value, string name) =>
        value.TryGetProperty(name, out var child) ? child : null;

    internal static JsonElement RequireElement(JsonElement value, string name) =>
        Optional(value, name)
        ?? throw new InvalidDataException(
            "Saved SMS lacks original request fields and has been preserved."
        );

    /// <summary>
    /// A missing property throws RequireElement's message and a non-string throws this one. An
    /// empty string is accepted here, which is why Scope checks its length separately.
    /// </summary>
    internal static string RequireString(JsonElement value, string name) =>
        RequireElement(value, name).ValueKind == JsonValueKind.String
            ? RequireElement(value, name).GetString()!
            : throw new InvalidDataException(
                "Saved SMS has invalid original request fields and has been preserved."
            );
}
