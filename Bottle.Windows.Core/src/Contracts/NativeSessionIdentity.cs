using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// The signed-in user named by a native session grant.
/// </summary>
public sealed record NativeSessionUser(
    [property: JsonPropertyName("id")] string Id);

/// <summary>
/// One organization the grant admits; the active organization must be among them.
/// </summary>
public sealed record NativeSessionOrganization(
    [property: JsonPropertyName("id")] string Id);

/// <summary>
/// The communication account a grant starts on, when the server names one.
/// </summary>
public sealed record NativeCommunicationAccount(
    [property: JsonPropertyName("id")] string Id);
