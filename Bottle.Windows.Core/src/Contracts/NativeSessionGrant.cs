/*
 * Validates a JSON-deserialized native session grant against the current time and turns it into a
 * ProductSession. ToBootstrapSession builds a session with an empty cache generation. The two Bind
 * overloads also require a realtime catch-up frame or a sync manifest to match the grant's active
 * organization and authorization revision, and they take the cache generation from that source.
 * Every failed check throws SessionGateException. Capabilities, permissions and features are
 * copied into hash sets with ordinal comparison, so later lookups are case-sensitive.
 */
using System.Text.Json.Serialization;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// The JsonPropertyName attributes fix the camelCase wire names, so renaming a parameter does not
/// change the JSON contract; ActiveCommunicationAccount defaults to null when the field is absent.
/// </summary>
public sealed record NativeSessionGrant(
    [property: JsonPropertyName("clientDeviceId")] string ClientDeviceId,
    [property: JsonPropertyName("sessionToken")] string SessionToken,
    [property: JsonPropertyName("user")] NativeSessionUser User,
    [property: JsonPropertyName("organizations")] IReadOnlyList<NativeSessionOrganization> Organizations,
    [property: JsonPropertyName("activeOrganizationId")] string ActiveOrganizationId,
    [property: JsonPropertyName("permissions")] IReadOnlyList<string> Permissions,
    [property: JsonPropertyName("features")] IReadOnlyList<string> Features,
    [property: JsonPropertyName("effectiveCapabilities")] IReadOnlyList<string> EffectiveCapabilities,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("authorizationRevision")] long AuthorizationRevision,
    [property: JsonPropertyName("activeCommunicationAccount")] NativeCommunicationAccount? ActiveCommunicationAccount = null
)
{
    /// <summary>
    /// Callers pass the current time, so the expiry check depends only on that argument.
    /// </summary>
    public ProductSession ToBootstrapSession(DateTimeOffset now)
    {
        // A grant that expires exactly at now is rejected. The revision must be at least 1, the
        // active organization must appear in Organizations, and the exact string
        // "communications.v1" must be among the effective capabilities.
        if (ExpiresAt <= now ||
            AuthorizationRevision < 1 ||
            string.IsNullOrWhiteSpace(SessionToken) ||
            string.IsNullOrWhiteSpace(User?.Id) ||
            string.IsNullOrWhiteSpace(ClientDeviceId) ||
            Organizations is null ||
            EffectiveCapabilities is null ||
            Permissions is null ||
            Features is null ||
            !Organizations.Any(value => value.Id == ActiveOrganizationId) ||
            !EffectiveCapabilities.Contains("communications.v1"))
        {
            throw new SessionGateException("Native session is not eligible for communications bootstrap.");
        }
        // The cache generation is empty here; only the Bind overloads supply a real value.
        return new ProductSession(
            new ProductBearer(SessionToken),
            User!.Id,
            ActiveOrganizationId,
            new HashSet<string>(EffectiveCapabilities, StringComparer.Ordinal),
            AuthorizationRevision,
            string.Empty,
            ExpiresAt,
            new HashSet<string>(Permissions, StringComparer.Ordinal),
            new HashSet<string>(Features, StringComparer.Ordinal),
            ClientDeviceId);
    }

    public ProductSession Bind(CatchupRequiredFrame control, DateTimeOffset now)
    {
        // The grant-level checks run first, so an ineligible grant fails with the bootstrap
        // message before the frame is examined.
        var session = ToBootstrapSession(now);
        // For example, a grant at revision 7 paired with a frame at revision 8 fails here, as does
        // a frame whose scopes name a different organization.
        if (control.Type != "receiver.catchup_required" ||
            !control.Enforced ||
            control.ExpiresAt <= now ||
            control.AuthorizationRevision != AuthorizationRevision ||
            string.IsNullOrWhiteSpace(control.CacheGeneration) ||
            !control.Domains.Contains("communications") ||
            !control.Scopes.Any(value => value.Type == "organization" && value.Id == ActiveOrganizationId))
        {
            throw new SessionGateException("Native session and realtime authority do not bind.");
        }
        // The with expression copies the bootstrap session and replaces only CacheGeneration.
        return session with { CacheGeneration = control.CacheGeneration };
    }

    public ProductSession Bind(SyncManifest manifest, DateTimeOffset now)
    {
        // This path checks its own conditions inline instead of calling ToBootstrapSession. The
        // manifest must name the same organization and revision as the grant, list
        // "communications", and carry a non-empty cache generation.
        if (ExpiresAt <= now ||
            AuthorizationRevision < 1 ||
            User.Id.Length == 0 ||
            ClientDeviceId.Length == 0 ||
            Organizations is null ||
            EffectiveCapabilities is null ||
            Permissions is null ||
            Features is null ||
            manifest.Domains is null ||
            !Organizations.Any(value => value.Id == ActiveOrganizationId) ||
            manifest.OrganizationId != ActiveOrganizationId ||
            manifest.AuthorizationRevision != AuthorizationRevision ||
            !manifest.Domains.Contains("communications") ||
            manifest.CacheGeneration.Length == 0)
        {
            throw new SessionGateException("Native session and sync authority do not bind.");
        }
        return new ProductSession(
            new ProductBearer(SessionToken),
            User.Id,
            ActiveOrganizationId,
            new HashSet<string>(EffectiveCapabilities, StringComparer.Ordinal),
            AuthorizationRevision,
            manifest.CacheGeneration,
            ExpiresAt,
            new HashSet<string>(Permissions, StringComparer.Ordinal),
            new HashSet<string>(Features, StringComparer.Ordinal),
            ClientDeviceId);
    }

    /// <summary>
    /// Only identifiers are printed, and the token is shown as [redacted].
    /// </summary>
    public override string ToString() =>
        $"NativeSessionGrant {{ ClientDeviceId = {ClientDeviceId}, SessionToken = [redacted], UserId = {User.Id}, ActiveOrganizationId = {ActiveOrganizationId} }}";
}
