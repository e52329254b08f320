/*
 * Immutable records for email sender identities, recipient endpoints and two request payloads,
 * each property pinned to a camelCase JSON name through System.Text.Json attributes, so the wire
 * names stay fixed even if the C# property names change.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// CapabilityState is a plain string, so nothing here limits which values it can hold.
/// </summary>
public sealed record FromIdentity(
    [property: JsonPropertyName("fromEndpointId")] string FromEndpointId,
    [property: JsonPropertyName("addressId")] string AddressId,
    [property: JsonPropertyName("mailboxId")] string MailboxId,
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("capabilityState")] string CapabilityState);

/// <summary>
/// EffectiveTo is nullable and serializes as JSON null when absent, whereas EffectiveFrom must
/// always carry a value.
/// </summary>
public sealed record EmailRecipientEndpoint(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("normalizedValue")] string NormalizedValue,
    [property: JsonPropertyName("displayValue")] string DisplayValue,
    [property: JsonPropertyName("contactId")] string ContactId,
    [property: JsonPropertyName("effectiveFrom")] DateTimeOffset EffectiveFrom,
    [property: JsonPropertyName("effectiveTo")] DateTimeOffset? EffectiveTo,
    [property: JsonPropertyName("associationState")] string AssociationState);

/// <summary>
/// The records do no validation, so empty or null strings pass through unchanged.
/// </summary>
public sealed record ResolveEmailRecipientRequest(
    [property: JsonPropertyName("mailboxId")] string MailboxId,
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);

/// <summary>
/// ThroughSequence is a long, so sequence values beyond the int range still round-trip as JSON
/// numbers.
/// </summary>
public sealed record MarkEmailThreadReadRequest(
    [property: JsonPropertyName("throughCommunicationId")] string ThroughCommunicationId,
    [property: JsonPropertyName("throughSequence")] long ThroughSequence,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);
