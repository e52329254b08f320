/*
 * Keeps one byte blob per account key as a file in a fixed subfolder of the app's local folder.
 * Each method validates the key and checks cancellation before touching storage. Each method also
 * opens the subfolder itself, creating it if it is absent, so callers need no setup step or call
 * order.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.Core.State;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Bottle.Windows.App.Services;

/// <summary>
/// Packaged WinUI storage adapter over ApplicationData.LocalFolder. Writes go
/// through a temporary file that replaces or is renamed to the destination;
/// deletion removes every account-named variant and a missing file is clean absence.
/// </summary>
public sealed class WindowsLocalProtectedCacheStore : global::Bottle.Windows.Core.State.IProtectedCacheBlobStore
{
    private const string FolderName = "BottleCommunicationsCache.v1";
    /// <summary>
    /// Each file name is the account key plus one of these suffixes, so "active-account" gives
    /// "active-account.protected" for stored data and "active-account.tmp" for a pending write.
    /// </summary>
    private const string Marker = ".protected";
    private const string Temporary = ".tmp";

    public async ValueTask<byte[]?> ReadAsync(string accountKey, CancellationToken cancellationToken)
    {
        ValidateKey(accountKey);
        cancellationToken.ThrowIfCancellationRequested();
        var folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(FolderName, CreationCollisionOption.OpenIfExists);
        try
        {
            // A missing data file surfaces as FileNotFoundException, and that is returned as null
            // rather than raised as an error.
            var file = await folder.GetFileAsync(accountKey + Marker);
            var buffer = await FileIO.ReadBufferAsync(file);
            // Cancellation is checked again after the read, so a call cancelled during the read
            // throws instead of returning bytes.
            cancellationToken.ThrowIfCancellationRequested();
            CryptographicBuffer.CopyToByteArray(buffer, out var bytes);
            return bytes;
        }
        catch (System.IO.FileNotFoundException)
        {
            return null;
        }
    }

    public async ValueTask WriteAtomicAsync(string accountKey, ReadOnlyMemory<byte> protectedBytes, CancellationToken cancellationToken)
    {
        ValidateKey(accountKey);
        cancellationToken.ThrowIfCancellationRequested();
        var folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(FolderName, CreationCollisionOption.OpenIfExists);
        // ReplaceExisting overwrites any side file left behind by an earlier write that did not
        // finish.
        var temp = await folder.CreateFileAsync(accountKey + Temporary, CreationCollisionOption.ReplaceExisting);
        await FileIO.WriteBytesAsync(temp, protectedBytes.ToArray());
        // If the call is cancelled here, the side file stays and the data file is unchanged; the
        // next write overwrites the side file, and DeleteAsync removes it.
        cancellationToken.ThrowIfCancellationRequested();
        bool replaced;
        try
        {
            var destination = await folder.GetFileAsync(accountKey + Marker);
            await temp.MoveAndReplaceAsync(destination);
            replaced = true;
        }
        catch (System.IO.FileNotFoundException)
        {
            replaced = false;
        }
        // When no data file exists yet, the side file is renamed into place instead of being moved
        // over an existing destination.
        if (!replaced)
        {
            await temp.RenameAsync(accountKey + Marker, NameCollisionOption.ReplaceExisting);
        }
    }

    public async ValueTask DeleteAsync(string accountKey, CancellationToken cancellationToken)
    {
        ValidateKey(accountKey);
        cancellationToken.ThrowIfCancellationRequested();
        var folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(FolderName, CreationCollisionOption.OpenIfExists);
        // Both suffixes are tried so that a leftover side file is removed too, and each missing
        // file is skipped on its own.
        foreach (var suffix in new[] { Marker, Temporary })
        {
            try
            {
                var file = await folder.GetFileAsync(accountKey + suffix);
                await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (System.IO.FileNotFoundException)
            {
                // Clean absence is idempotent delete success.
            }
        }
    }

    private static void ValidateKey(string? value)
    {
        // Only the exact string "active-account" passes, and null or any other value throws
        // ArgumentException, so every file name here is built from that one key.
        if (value is not "active-account") throw new ArgumentException("Protected cache account key is invalid.");
    }
}
