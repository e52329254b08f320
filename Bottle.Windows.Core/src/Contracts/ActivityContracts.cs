/*
 * Decodes activity-conversation list payloads under a strict JSON contract and rejects any that
 * break the identity or state rules. DecodeAllFixture reads a wrapper object. It checks the root
 * contractVersion and then decodes the envelope nested under lists.activityConversations.
 * DecodeAllResponse decodes the envelope straight from the bytes and also requires every item to
 * belong to one organization. Both paths share StrictOptions and finish with Validate.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

public sealed record PlainTextContent(
    [property: JsonPropertyName("plainText")] string PlainText);

public sealed record DraftReference(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("revision")] long Revision);

public sealed record ActivityReadState(
    [property: JsonPropertyName("read")] bool Read,
    [property: JsonPropertyName("readAt")] DateTimeOffset? ReadAt,
    [property: JsonPropertyName("readByUserId")] string? ReadByUserId);

public sealed record ActivitySummary(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("text")] string? Text,
    [property: JsonPropertyName("artifactId")] string? ArtifactId);

public sealed record ActivityConversation(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("subject")] ActivitySubject Subject,
    [property: JsonPropertyName("channels")] IReadOnlyList<string> Channels,
    [property: JsonPropertyName("latestActivity")] LatestActivity LatestActivity,
    [property: JsonPropertyName("readState")] ConversationReadState ReadState,
    [property: JsonPropertyName("needsReply")] bool NeedsReply,
    [property: JsonPropertyName("target")] ActivityTarget Target,
    [property: JsonPropertyName("sortKey")] string SortKey,
    [property: JsonPropertyName("revision")] long Revision);

/// <summary>
/// Raised by the contract checks below, so callers can tell a contract breach apart from a JSON
/// syntax error.
/// </summary>
public sealed class ContractViolationException(string message) : Exception(message);

public static class CommunicationsJson
{
    /// <summary>
    /// One shared instance. Property names must match case exactly, and any JSON property with no
    /// matching member makes deserialization throw instead of being skipped.
    /// </summary>
    public static JsonSerializerOptions StrictOptions { get; } = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Expects input shaped like
    /// {"contractVersion":"communications.v1","lists":{"activityConversations":{...}}}. The root
    /// version is checked before the nested list is looked up.
    /// </summary>
    public static ListEnvelope<ActivityConversation> DecodeAllFixture(ReadOnlySpan<byte> json)
    {
        // The span is copied to an array because JsonDocument.Parse takes memory rather than a
        // span. The document is disposed on return, so the nested element is fully deserialized
        // before then.
        using var document = JsonDocument.Parse(json.ToArray());
        var root = document.RootElement;
        RequireExactContract(root);
        if (!root.TryGetProperty("lists", out var lists) ||
            !lists.TryGetProperty("activityConversations", out var list))
        {
            throw new ContractViolationException("Canonical fixture is missing lists.activityConversations.");
        }

        // A literal null at lists.activityConversations deserializes to null and is turned into a
        // contract violation.
        var result = JsonSerializer.Deserialize<ListEnvelope<ActivityConversation>>(list, StrictOptions)
                     ?? throw new ContractViolationException("All queue decoded to null.");
        Validate(result);
        return result;
    }

    /// <summary>
    /// No root contractVersion is read here. The version check relies only on the envelope's Meta
    /// inside Validate.
    /// </summary>
    public static ListEnvelope<ActivityConversation> DecodeAllResponse(ReadOnlySpan<byte> json, string requiredOrganizationId)
    {
        var result = JsonSerializer.Deserialize<ListEnvelope<ActivityConversation>>(json, StrictOptions)
                     ?? throw new ContractViolationException("All queue decoded to null.");
        Validate(result);
        // The comparison is ordinal, so "Org1" and "org1" count as different organizations. An
        // empty Data list passes.
        if (result.Data.Any(item => !StringComparer.Ordinal.Equals(item.OrganizationId, requiredOrganizationId)))
        {
            throw new ContractViolationException("All queue contained an item from another Organization.");
        }

        return result;
    }

    private static void RequireExactContract(JsonElement root)
    {
        // The version must be a JSON string equal to "communications.v1". A number, a null or a
        // missing property all fail.
        if (!root.TryGetProperty("contractVersion", out var version) ||
            version.ValueKind != JsonValueKind.String ||
            version.GetString() != "communications.v1")
        {
            throw new ContractViolationException("Expected communications.v1.");
        }
    }

    private static void Validate(ListEnvelope<ActivityConversation> result)
    {
        if (!result.Success || result.Meta.ContractVersion != "communications.v1")
        {
            throw new ContractViolationException("All response is unsuccessful or uses an unsupported contract.");
        }

        // Ids are compared ordinally, so "a" and "A" are distinct, while a repeated id fails
        // seen.Add.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in result.Data)
        {
            // Any single failed rule rejects the whole response. For example, Revision 0 or
            // channel "SMS" fails, because the patterns are case-sensitive.
            var invalid = !seen.Add(item.Id) ||
                          item.Revision < 1 ||
                          item.ReadState.UnreadCount < 0 ||
                          item.ReadState.LatestSequence < 0 ||
                          string.IsNullOrWhiteSpace(item.OrganizationId) ||
                          string.IsNullOrWhiteSpace(item.SortKey) ||
                          item.LatestActivity.Route.State is not ("active" or "inactive") ||
                          item.LatestActivity.Route.Role is not ("receiving" or "sending") ||
                          item.Target.Channel is not ("sms" or "email" or "internal_chat" or "voice_history");
            if (invalid)
            {
                throw new ContractViolationException("All response violated its closed identity/state domain.");
            }
        }
    }
}
