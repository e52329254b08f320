using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// Result of creating a Contact from one inbound communication: the new Contact, the confirmed
/// association and the server's receipt tying the two together.
/// </summary>
public sealed record CreateContactForCommunicationResult(
    [property: JsonPropertyName("contact")] CreatedCommunicationContact Contact,
    [property: JsonPropertyName("association")] CommunicationAssociationReceipt Association,
    [property: JsonPropertyName("receipt")] CommunicationContactCreateReceipt Receipt);

/// <summary>
/// The created Contact echoes the request's fields; an email-created Contact has no phone.
/// </summary>
public sealed record CreatedCommunicationContact(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("firstName")] string? FirstName,
    [property: JsonPropertyName("lastName")] string? LastName,
    [property: JsonPropertyName("company")] string? Company,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("phone")] string? Phone);

/// <summary>
/// Kind is "communicationContactCreateReceipt" at SchemaVersion 1 and Result is "created".
/// </summary>
public sealed record CommunicationContactCreateReceipt(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("communicationId")] string CommunicationId,
    [property: JsonPropertyName("contactId")] string ContactId,
    [property: JsonPropertyName("associationRevision")] long AssociationRevision,
    [property: JsonPropertyName("result")] string Result);
