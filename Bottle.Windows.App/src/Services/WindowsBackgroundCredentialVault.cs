using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.State;
using Windows.Security.Credentials;
using Windows.Storage;

namespace Bottle.Windows.App.Services;

// Background-capable device storage for a durable
// refresh token uses Windows Credential Locker. A non-roaming local
// setting records only a rotation pointer, and the vault credential
// account name encodes both the receiver id and that pointer so a stale
// rotation can never overwrite the current token.
public sealed class WindowsBackgroundCredentialVault : IBackgroundReceiverCredentialVault
{
    /// <summary>
    /// Every receiver shares one resource name; the account name tells receivers and rotations
    /// apart.
    /// </summary>
    private const string TokenResource = "Bottle.BackgroundReceiver.Refresh.Token.v1";
    private const string PointerPrefix = "Bottle.BackgroundReceiver.Refresh.Pointer.v1.";

    private readonly PasswordVault _vault = new();

    public ValueTask StoreRefreshAsync(string backgroundReceiverId, BackgroundRefreshToken token, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var settingKey = PointerPrefix + backgroundReceiverId;
        var values = ApplicationData.Current.LocalSettings.Values;
        // Absent on the first store, which skips the old-rotation cleanup.
        var previousRotation = values[settingKey] as string;
        // A fresh rotation id each time, so the add never collides with the entry the pointer
        // names now.
        var newRotation = Guid.NewGuid().ToString("N");
        var newAccount = Account(backgroundReceiverId, newRotation);
        // The new credential is written before the pointer moves; if the add throws, the old
        // pointer and token stay in use.
        token.UseSecret(value => _vault.Add(new PasswordCredential(TokenResource, newAccount, value)));
        values[settingKey] = newRotation;
        // Best-effort cleanup of an older rotation; a failure here leaves
        // only an inert already-rotated-away credential entry that
        // PurgeAsync removes wholesale and that nothing can read through
        // the new pointer.
        if (previousRotation is not null)
        {
            RemoveCredential(Account(backgroundReceiverId, previousRotation));
        }
        return ValueTask.CompletedTask;
    }

    public ValueTask<BackgroundRefreshToken?> RestoreRefreshAsync(string backgroundReceiverId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // A missing or non-string pointer means no token was stored for this receiver.
            if (ApplicationData.Current.LocalSettings.Values[PointerPrefix + backgroundReceiverId] is not string rotation)
            {
                return ValueTask.FromResult<BackgroundRefreshToken?>(null);
            }
            var credential = _vault.Retrieve(TokenResource, Account(backgroundReceiverId, rotation));
            // The password is only filled in after RetrievePassword.
            credential.RetrievePassword();
            return ValueTask.FromResult<BackgroundRefreshToken?>(new BackgroundRefreshToken(credential.Password));
        }
        catch (Exception)
        {
            return ValueTask.FromResult<BackgroundRefreshToken?>(null);
        }
    }

    public ValueTask PurgeAsync(string backgroundReceiverId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PurgeCore(backgroundReceiverId);
        return ValueTask.CompletedTask;
    }

    private void PurgeCore(string backgroundReceiverId)
    {
        // The pointer is removed first, so restore reports no token even if the vault cleanup
        // below fails partway.
        ApplicationData.Current.LocalSettings.Values.Remove(PointerPrefix + backgroundReceiverId);
        try
        {
            // The trailing colon keeps a receiver id from also matching longer ids that begin with
            // it.
            var prefix = backgroundReceiverId + ":";
            foreach (var credential in _vault.FindAllByResource(TokenResource))
            {
                if (credential.UserName.StartsWith(prefix, StringComparison.Ordinal))
                {
                    _vault.Remove(credential);
                }
            }
        }
        catch (Exception)
        {
            // Nothing stored by this vault to find.
        }
    }

    private void RemoveCredential(string account)
    {
        try
        {
            _vault.Remove(_vault.Retrieve(TokenResource, account));
        }
        catch (Exception)
        {
            // Already absent.
        }
    }

    /// <summary>
    /// Example: receiver "r1" with slot "abc" gives account "r1:abc".
    /// </summary>
    private static string Account(string receiverId, string slot) => receiverId + ":" + slot;
}
