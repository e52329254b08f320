/*
 * Immutable record of one email endpoint and its optional contact link, with normalized and
 * display forms of the address. System.Text.Json maps each property to the camelCase name in its
 * attribute.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Only ContactId, ContactDisplayName and CompanyName are declared nullable; AssociationRevision is
/// a 64-bit integer.
/// </summary>
public sealed record EmailCorrespondent(
    [property: JsonPropertyName("endpointId")] string EndpointId,
    [property: JsonPropertyName("normalizedValue")] string NormalizedValue,
    [property: JsonPropertyName("displayValue")] string DisplayValue,
    [property: JsonPropertyName("contactId")] string? ContactId,
    [property: JsonPropertyName("associationState")] string AssociationState,
    [property: JsonPropertyName("associationRevision")] long AssociationRevision,
    [property: JsonPropertyName("contactDisplayName")] string? ContactDisplayName,
    [property: JsonPropertyName("companyName")] string? CompanyName);
