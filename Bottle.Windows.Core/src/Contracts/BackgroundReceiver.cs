/*
 * Defines the JSON contracts for enrolling and activating a background receiver: an enrollment
 * request and its response carrying an activation token, and an activation request and its
 * response carrying access and refresh tokens. System.Text.Json maps each positional record
 * parameter to the camelCase name in its JsonPropertyName attribute. The two token-bearing
 * responses override ToString so that tokens never appear in their printed form.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// The wire names come from the attributes, so renaming a C# parameter leaves the JSON unchanged.
/// Channels and StartPolicy are free strings with no checks here.
/// </summary>
public sealed record BackgroundReceiverEnrollmentRequest(
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("clientDeviceId")] string ClientDeviceId,
    [property: JsonPropertyName("activeOrganizationId")] string ActiveOrganizationId,
    [property: JsonPropertyName("agentInstallationId")] string AgentInstallationId,
    [property: JsonPropertyName("appVersion")] string AppVersion,
    [property: JsonPropertyName("channels")] IReadOnlyList<string> Channels,
    [property: JsonPropertyName("startPolicy")] string StartPolicy);

public sealed record BackgroundReceiverEnrollment(
    [property: JsonPropertyName("backgroundReceiverId")] string BackgroundReceiverId,
    [property: JsonPropertyName("activationToken")] string ActivationToken,
    [property: JsonPropertyName("activationExpiresAt")] DateTimeOffset ActivationExpiresAt,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("grantedChannels")] IReadOnlyList<string> GrantedChannels,
    [property: JsonPropertyName("initialSequence")] long InitialSequence,
    [property: JsonPropertyName("authorizationRevision")] long AuthorizationRevision)
{
    /// <summary>
    /// This replaces the record's generated ToString, which would print every property, including
    /// ActivationToken. Only the id and organization are shown; channels, sequence and expiry are
    /// left out too.
    /// </summary>
    public override string ToString() => $"BackgroundReceiverEnrollment {{ BackgroundReceiverId = {BackgroundReceiverId}, ActivationToken = [redacted], OrganizationId = {OrganizationId} }}";
}

/// <summary>
/// This request has no token field.
/// </summary>
public sealed record BackgroundReceiverActivationRequest(
    [property: JsonPropertyName("agentInstallationId")] string AgentInstallationId,
    [property: JsonPropertyName("clientDeviceId")] string ClientDeviceId,
    [property: JsonPropertyName("appVersion")] string AppVersion);

public sealed record BackgroundReceiverActivation(
    [property: JsonPropertyName("backgroundReceiverId")] string BackgroundReceiverId,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("accessExpiresAt")] DateTimeOffset AccessExpiresAt,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("refreshExpiresAt")] DateTimeOffset RefreshExpiresAt,
    [property: JsonPropertyName("grantedChannels")] IReadOnlyList<string> GrantedChannels,
    [property: JsonPropertyName("capabilities")] IReadOnlyList<string> Capabilities,
    [property: JsonPropertyName("initialSequence")] long InitialSequence,
    [property: JsonPropertyName("authorizationRevision")] long AuthorizationRevision)
{
    /// <summary>
    /// Both tokens are masked here. Expiry times, channels, capabilities, sequence and revision are
    /// omitted from this output.
    /// </summary>
    public override string ToString() => $"BackgroundReceiverActivation {{ BackgroundReceiverId = {BackgroundReceiverId}, AccessToken = [redacted], RefreshToken = [redacted], OrganizationId = {OrganizationId} }}";
}
