/*
 * Describes one account from the local provider and its optional SMS/MMS limits, and checks
 * outgoing text and attachments against those limits. Decode builds the limits from a JSON object
 * and accepts it only when it has exactly the seven expected properties with values in range.
 * Validate then checks each message against the decoded limits. Both methods report a rejected
 * value by throwing ContractViolationException.
 */
using Bottle.Windows.Core.Contracts;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bottle.Windows.Core.Api;

/// <summary>One communication account resolved by the local account provider.</summary>
/// <param name="SmsSendConstraints">Platform-enforced SMS/MMS limits when the account has SMS capability.</param>
public sealed record LockedCommunicationAccount(
    string CommunicationAccountId,
    string DisplayName,
    string Kind,
    string State,
    string Revision,
    string? Address,
    IReadOnlyList<string> EnabledChannels,
    bool CanRead,
    bool CanManageWorkflow,
    bool CanSendSms,
    LockedSmsSendConstraints? SmsSendConstraints = null);

/// <summary>Platform-enforced outbound SMS and MMS limits for one provider account.</summary>
public sealed record LockedSmsSendConstraints(
    bool MmsSupported,
    int MaxTextCodePoints,
    int MaxTextUtf8Bytes,
    int MaxAttachmentCount,
    long MaxAttachmentBytes,
    long MaxTotalAttachmentBytes,
    IReadOnlyList<string> AllowedMediaTypes)
{
    /// <summary>
    /// Rejects text or attachments outside the exact limits enforced by the local transport.
    /// </summary>
    public void Validate(string text, IReadOnlyList<LockedAttachment> attachments)
    {
        // Counting runes counts a surrogate pair as one code point, so both limits are checked
        // separately: an emoji is 1 code point but 4 UTF-8 bytes.
        if (text.EnumerateRunes().Count() > MaxTextCodePoints ||
            System.Text.Encoding.UTF8.GetByteCount(text) > MaxTextUtf8Bytes)
            throw new ContractViolationException("The text exceeds this SMS account's limits.");

        // A text-only message passes even when MMS is unsupported, because Decode forces every
        // attachment limit to zero in that case.
        if (attachments.Count == 0)
            return;
        // Each attachment must be 1 to MaxAttachmentBytes in size and have a media type in the
        // allowed list, compared case-sensitively.
        if (!MmsSupported || attachments.Count > MaxAttachmentCount ||
            attachments.Any(x => x.SizeBytes <= 0 || x.SizeBytes > MaxAttachmentBytes || !AllowedMediaTypes.Contains(x.MediaType, StringComparer.Ordinal)) ||
            attachments.Sum(x => x.SizeBytes) > MaxTotalAttachmentBytes)
            throw new ContractViolationException("The attachments exceed this SMS account's supported media or size limits.");
    }

    /// <summary>
    /// A missing property or a value of the wrong JSON kind makes GetProperty or the Get methods
    /// throw their own exceptions before the checks below run.
    /// </summary>
    internal static LockedSmsSendConstraints Decode(JsonElement value)
    {
        LockedSmsSendConstraints constraints = new(
            value.GetProperty("mmsSupported").GetBoolean(),
            value.GetProperty("maxTextCodePoints").GetInt32(),
            value.GetProperty("maxTextUtf8Bytes").GetInt32(),
            value.GetProperty("maxAttachmentCount").GetInt32(),
            value.GetProperty("maxAttachmentBytes").GetInt64(),
            value.GetProperty("maxTotalAttachmentBytes").GetInt64(),
            value.GetProperty("allowedMediaTypes").EnumerateArray().Select(x => x.GetString()!).ToArray());
        string[] names = ["mmsSupported", "maxTextCodePoints", "maxTextUtf8Bytes", "maxAttachmentCount", "maxAttachmentBytes", "maxTotalAttachmentBytes", "allowedMediaTypes"];
        // The name set must equal the expected names, so any extra property is rejected. Media
        // types must be lower-case type/subtype strings of 3 to 127 characters. With MMS, every
        // attachment limit must be at least one and the total cap must not be below the
        // per-attachment cap. Without MMS, all attachment limits must be zero and the media type
        // list must be empty.
        if (!value.EnumerateObject().Select(x => x.Name).ToHashSet().SetEquals(names) ||
            constraints.MaxTextCodePoints is < 1 or > 16_000 ||
            constraints.MaxTextUtf8Bytes is < 1 or > 65_536 ||
            constraints.MaxAttachmentCount is < 0 or > 10 ||
            constraints.MaxAttachmentBytes is < 0 or > LockedAttachmentService.MaximumAttachmentBytes ||
            constraints.MaxTotalAttachmentBytes is < 0 or > LockedAttachmentService.MaximumAttachmentBytes ||
            constraints.AllowedMediaTypes.Count > 100 ||
            constraints.AllowedMediaTypes.Distinct(StringComparer.Ordinal).Count() != constraints.AllowedMediaTypes.Count ||
            constraints.AllowedMediaTypes.Any(x => x is null || x.Length is < 3 or > 127 || !Regex.IsMatch(x, @"\A[a-z0-9.+-]+/[a-z0-9.+-]+\z")) ||
            (constraints.MmsSupported
                ? constraints.MaxAttachmentCount < 1 || constraints.MaxAttachmentBytes < 1 || constraints.MaxTotalAttachmentBytes < constraints.MaxAttachmentBytes || constraints.AllowedMediaTypes.Count < 1
                : constraints.MaxAttachmentCount != 0 || constraints.MaxAttachmentBytes != 0 || constraints.MaxTotalAttachmentBytes != 0 || constraints.AllowedMediaTypes.Count != 0))
        {
            throw new ContractViolationException("The SMS account's constraints are invalid.");
        }
        return constraints;
    }
}
