/*
 * Keeps one product bearer per account id in the Windows PasswordVault under a single versioned
 * resource name. Store purges any existing entry for the account before adding, and Restore, Purge
 * and PurgeAll swallow every exception, so a missing entry gives null or a no-op.
 */
using System.Linq;
using Windows.Security.Credentials;

namespace Bottle.Windows.App.Services;

public sealed class WindowsProductBearerStore
{
    private const string Resource = "Bottle.ProductSession.v1";
    private readonly PasswordVault _vault = new();
    public void Store(string accountId, string bottleProductBearer)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(bottleProductBearer);
        Purge(accountId);
        _vault.Add(new PasswordCredential(Resource, accountId, bottleProductBearer));
    }
    public PasswordCredential? Restore(string accountId)
    {
        try
        {
            var credential = _vault.Retrieve(Resource, accountId);
            // Retrieve returns the credential without its password loaded; this call fills in
            // Password for the caller.
            credential.RetrievePassword();
            return credential;
        }
        catch (Exception)
        {
            return null;
        }
    }
    public void Purge(string accountId)
    {
        try { _vault.Remove(_vault.Retrieve(Resource, accountId)); }
        catch (Exception) { }
    }
    public void PurgeAll()
    {
        try
        {
            // The list is copied first so removing entries does not change the sequence being
            // walked.
            foreach (var credential in _vault.FindAllByResource(Resource).ToArray())
                _vault.Remove(credential);
        }
        catch (Exception) { }
    }
}
