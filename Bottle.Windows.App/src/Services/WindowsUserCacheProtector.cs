/*
 * Encrypts and decrypts cache blobs with the Windows DataProtectionProvider. Protection uses the
 * "LOCAL=user" descriptor, tying the data to the current user on this machine. Cancellation is
 * checked once at the start of each call, and the input memory is copied into a fresh buffer
 * first.
 */
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage.Streams;
using Bottle.Windows.Core.State;
namespace Bottle.Windows.App.Services;
public sealed class WindowsUserCacheProtector:ICacheBlobProtector
{
    private readonly DataProtectionProvider _protector=new("LOCAL=user");
    /// <summary>
    /// Unprotect needs the parameterless provider because the descriptor is read back from the
    /// protected blob itself.
    /// </summary>
    private readonly DataProtectionProvider _unprotector=new();
    public async ValueTask<byte[]> ProtectAsync(ReadOnlyMemory<byte> plaintext,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var buffer=CryptographicBuffer.CreateFromByteArray(plaintext.ToArray());
        var protectedBuffer=await _protector.ProtectAsync(buffer);
        CryptographicBuffer.CopyToByteArray(protectedBuffer,out var output);
        return output;
    }
    public async ValueTask<byte[]> UnprotectAsync(ReadOnlyMemory<byte> ciphertext,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var buffer=CryptographicBuffer.CreateFromByteArray(ciphertext.ToArray());
        var plain=await _unprotector.UnprotectAsync(buffer);
        CryptographicBuffer.CopyToByteArray(plain,out var output);
        return output;
    }
}
