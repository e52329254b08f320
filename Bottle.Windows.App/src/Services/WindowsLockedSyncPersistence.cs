using System.IO;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.App.Services;

/// <summary>
/// Keeps the locked sync state as one file under ApplicationData.LocalFolder, protected for the
/// current Windows user. A write goes to a temporary file that then replaces the state file, so a
/// reader sees the old or the new state, never a part of one.
/// </summary>
public sealed class WindowsLockedSyncPersistence : ILockedSyncPersistence
{
    private const string FolderName = "LockedSyncState.v1";
    private const string StateFile = "state.protected";
    private const string Temporary = "state.tmp";
    private readonly WindowsUserCacheProtector _protector = new();

    private static string Folder => Path.Combine(global::Windows.Storage.ApplicationData.Current.LocalFolder.Path, FolderName);

    /// <summary>
    /// A missing file means no saved state and gives null, which the sync cache reads as a cold
    /// start.
    /// </summary>
    public async Task<byte[]?> ReadAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(Folder, StateFile);
        byte[] protectedBytes;
        try { protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken); }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { return null; }
        return await _protector.UnprotectAsync(protectedBytes, cancellationToken);
    }

    public async Task WriteAtomicAsync(byte[] plaintext, CancellationToken cancellationToken)
    {
        var protectedBytes = await _protector.ProtectAsync(plaintext, cancellationToken);
        var folder = Directory.CreateDirectory(Folder).FullName;
        var temporary = Path.Combine(folder, Temporary);
        // The temporary file is flushed to disk before it replaces the state file.
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            await stream.WriteAsync(protectedBytes, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        cancellationToken.ThrowIfCancellationRequested();
        File.Move(temporary, Path.Combine(folder, StateFile), overwrite: true);
    }

    /// <summary>
    /// Removes the state and any temporary file an interrupted write left; a missing folder is
    /// already clean.
    /// </summary>
    public Task PurgeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        foreach (var name in new[] { StateFile, Temporary })
        {
            var path = Path.Combine(Folder, name);
            if (File.Exists(path)) File.Delete(path);
        }
        return Task.CompletedTask;
    }
}
