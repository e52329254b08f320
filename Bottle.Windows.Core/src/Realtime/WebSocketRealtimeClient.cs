/*
 * Adapts a `ClientWebSocket` to the realtime socket contract. It connects, sends each UTF-8
 * payload as one complete text message, and reads back whole text messages that are rebuilt from
 * fragments and capped at 256 KiB. It also closes its own output direction and disposes the
 * socket. A separate delay type forwards waits to `Task.Delay` with cancellation.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Realtime;

public sealed class SystemRealtimeSocket : IRealtimeSocket
{
    private readonly ClientWebSocket _socket = new();

    public Task ConnectAsync(Uri uri, CancellationToken cancellationToken) =>
        _socket.ConnectAsync(uri, cancellationToken);

    public Task SendTextAsync(byte[] utf8, CancellationToken cancellationToken) =>
        _socket.SendAsync(new ArraySegment<byte>(utf8), WebSocketMessageType.Text, endOfMessage: true, cancellationToken);

    /// <summary>
    /// Returns null when a close frame arrives, returns the joined bytes once a fragment marks the
    /// end of the message, and throws on binary frames or oversized messages.
    /// </summary>
    public async Task<byte[]> ReceiveTextAsync(CancellationToken cancellationToken)
    {
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        try
        {
            WebSocketReceiveResult result;
            do
            {
                result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;
                if (result.MessageType != WebSocketMessageType.Text)
                    throw new ContractViolationException("Realtime frame is not text.");
                // The cap is checked before each write. For example, 250 KiB already buffered plus
                // a full 16 KiB fragment is 266 KiB, which is over 256 KiB, so it throws.
                if (output.Length + result.Count > 256 * 1024)
                    throw new ContractViolationException("Realtime frame is too large.");
                output.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return output.ToArray();
        }
        finally
        {
            // Runs on every exit path, including throws and cancellation, so the scratch buffer
            // holds no payload afterwards.
            Array.Clear(buffer);
        }
    }

    public async Task CloseAsync(CancellationToken cancellationToken)
    {
        // Sends the close frame only in states that allow it. `CloseOutputAsync` does not wait for
        // the peer to answer.
        if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "client_closed", cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}

public sealed class SystemRealtimeDelay : IRealtimeDelay
{
    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        Task.Delay(delay, cancellationToken);
}
