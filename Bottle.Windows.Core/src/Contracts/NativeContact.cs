/*
 * Immutable records describe a contact as JSON, mapped to camelCase keys with System.Text.Json
 * attributes. A contact nests a list of endpoint records and one states record.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// The property target puts each JSON name on the generated property, not the constructor
/// parameter, so serialized keys stay camelCase.
/// </summary>
public sealed record NativeContact(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("company")] string Company,
    [property: JsonPropertyName("avatarUrl")] string AvatarUrl,
    [property: JsonPropertyName("endpoints")] IReadOnlyList<NativeContactEndpoint> Endpoints,
    [property: JsonPropertyName("states")] NativeContactStates States,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

/// <summary>
/// Kind, Status and VerificationState are plain strings, so any value in the JSON is accepted
/// unchecked.
/// </summary>
public sealed record NativeContactEndpoint(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("displayValue")] string DisplayValue,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("verificationState")] string VerificationState);

/// <summary>
/// The three flags are independent, so a contact can be archived, spam and unsubscribed at once.
/// </summary>
public sealed record NativeContactStates(
    [property: JsonPropertyName("archived")] bool Archived,
    [property: JsonPropertyName("spam")] bool Spam,
    [property: JsonPropertyName("unsubscribed")] bool Unsubscribed);
