/*
 * Persists a product session in two parts. The bearer token goes to the password vault keyed by
 * user id, and the remaining session fields go as JSON into local app settings under a versioned
 * key. Restore rejoins the two parts, rebuilds the session and runs it through the same
 * communications gate used when storing. Any missing, expired, unreadable or rejected state makes
 * Restore purge both parts and return null. The vault and settings are therefore written and
 * cleared together.
 */
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Windows.Security.Credentials;
using Windows.Storage;
using Windows.Storage.Streams;
namespace Bottle.Windows.App.Services;
public sealed class WindowsProductSessionVault
{
    private const string MetadataKey = "Bottle.ProductSession.Metadata.v1";
    /// <summary>
    /// Holds every session field except the bearer, which stays in the vault and is never written
    /// to settings.
    /// </summary>
    private sealed record SessionMetadata(
        string UserId,string OrganizationId,string ClientDeviceId,
        IReadOnlyList<string> Capabilities,IReadOnlyList<string> Permissions,
        IReadOnlyList<string> Features,long AuthorizationRevision,
        string CacheGeneration,DateTimeOffset ExpiresAt);
    private readonly WindowsProductBearerStore _bearerStore=new();
    public ProductSession Store(NativeSessionGrant grant,SyncManifest manifest)
    {
        var s=grant.Bind(manifest,DateTimeOffset.UtcNow);
        Store(s,grant.SessionToken);
        return s;
    }
    public void Store(ProductSession session,string sessionToken)
    {
        // The gate check comes before Purge, so the previously stored session is removed only
        // after the new session has been checked.
        ProductSessionGate.RequireCommunications(
            session,session.OrganizationId,DateTimeOffset.UtcNow);
        // Purge clears bearers for every account, not only this user, so at most one session stays
        // stored.
        Purge();
        _bearerStore.Store(session.UserId,sessionToken);
        // The sets are copied to arrays so the JSON stores plain lists; Restore turns them back
        // into ordinal sets.
        var m=new SessionMetadata(
            session.UserId,session.OrganizationId,session.ClientDeviceId,
            session.Capabilities.ToArray(),session.PermissionSet.ToArray(),
            session.FeatureSet.ToArray(),session.AuthorizationRevision,
            session.CacheGeneration,session.ExpiresAt);
        ApplicationData.Current.LocalSettings.Values[MetadataKey]=
            JsonSerializer.Serialize(m);
    }
    public ProductSession? Restore(DateTimeOffset now)
    {
        try
        {
            var json=ApplicationData.Current.LocalSettings.Values[MetadataKey] as string;
            var metadata=json is null?null:JsonSerializer.Deserialize<SessionMetadata>(json);
            // An expiry equal to now already counts as expired.
            if(metadata is null||metadata.ExpiresAt<=now)
            {
                Purge();
                return null;
            }
            // Metadata without a matching vault entry cannot form a session and is discarded.
            var credential=_bearerStore.Restore(metadata.UserId);
            if(credential is null)
            {
                Purge();
                return null;
            }
            var session=new ProductSession(
                new ProductBearer(credential.Password),metadata.UserId,
                metadata.OrganizationId,new HashSet<string>(metadata.Capabilities,
                    StringComparer.Ordinal),
                metadata.AuthorizationRevision,metadata.CacheGeneration,
                metadata.ExpiresAt,new HashSet<string>(metadata.Permissions,
                    StringComparer.Ordinal),new HashSet<string>(metadata.Features,
                    StringComparer.Ordinal),metadata.ClientDeviceId);
            // The restored session must pass the same gate as at store time, with the caller's
            // clock.
            ProductSessionGate.RequireCommunications(session,metadata.OrganizationId,now);
            return session;
        }
        catch(Exception)
        {
            Purge();
            return null;
        }
    }
    public void Purge()
    {
        _bearerStore.PurgeAll();
        ApplicationData.Current.LocalSettings.Values.Remove(MetadataKey);
    }
}
