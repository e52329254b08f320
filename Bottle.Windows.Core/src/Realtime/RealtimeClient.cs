/*
 * Seams for the realtime client: a cancellable delay, an event log, and a disposable text socket.
 * Also lists the reasons a locked session may need recovery.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Core.Realtime;

public interface IRealtimeDelay
{
    Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken);
}

public interface IRealtimeLog
{
    void Record(string eventCode, long sequence = 0, int attempt = 0);
}

public interface IRealtimeSocket : IAsyncDisposable
{
    Task ConnectAsync(Uri uri, CancellationToken cancellationToken);
    Task SendTextAsync(byte[] utf8, CancellationToken cancellationToken);
    Task<byte[]> ReceiveTextAsync(CancellationToken cancellationToken);
    Task CloseAsync(CancellationToken cancellationToken);
}

public enum LockedSessionRecoveryReason
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no named reason.
    /// </summary>
    AccessExpired = 1, AuthorityRejected, ProtocolPurgeRequired,
    SyncResyncRequired, AuthorizationRevisionMismatch, ProactiveRefresh, ProtectedResourceUnavailable,
}
