using System.Buffers;
using System.Security.Cryptography;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.State;

/// <summary>
/// Converts cache bytes to and from their protected form; the store below only ever receives the
/// protected output.
/// </summary>
public interface ICacheBlobProtector
{
    ValueTask<byte[]> ProtectAsync(ReadOnlyMemory<byte> plaintext, CancellationToken cancellationToken);

    ValueTask<byte[]> UnprotectAsync(ReadOnlyMemory<byte> ciphertext, CancellationToken cancellationToken);
}

/// <summary>
/// Holds the sync state as a single plaintext blob, replaced as a whole through WriteAtomicAsync
/// rather than patched in place.
/// </summary>
public interface ILockedSyncPersistence
{
    Task<byte[]> ReadAsync(CancellationToken cancellationToken);

    Task WriteAtomicAsync(byte[] plaintext, CancellationToken cancellationToken);

    Task PurgeAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Keeps one protected blob per account key, so deleting one account leaves the others intact.
/// </summary>
public interface IProtectedCacheBlobStore
{
    ValueTask<byte[]> ReadAsync(string accountKey, CancellationToken cancellationToken);

    ValueTask WriteAtomicAsync(string accountKey, ReadOnlyMemory<byte> protectedBytes, CancellationToken cancellationToken);

    ValueTask DeleteAsync(string accountKey, CancellationToken cancellationToken);
}

/// <summary>
/// Numeric values are set explicitly; keep them when adding members. Refresh, Remove and
/// CacheOnly are the names the delivery path uses for Show, Withdraw and Ignore.
/// </summary>
public enum SemanticPushActionKind
{
    Show = 0,
    Withdraw = 1,
    Ignore = 2,
    Refresh = Show,
    Remove = Withdraw,
    CacheOnly = Ignore
}
