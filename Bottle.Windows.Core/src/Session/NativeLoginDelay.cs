/*
 * SystemNativeLoginDelay simply waits. ForegroundAwareNativeLoginDelay waits the same time but
 * wakes early when NotifyForeground signals a semaphore capped at one permit.
 */
namespace Bottle.Windows.Core.Session;

public sealed class SystemNativeLoginDelay : INativeLoginDelay
{
    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
}

public sealed class ForegroundAwareNativeLoginDelay : INativeLoginDelay, IDisposable
{
    private readonly SemaphoreSlim _foreground = new(0, 1);

    public void BeginAttempt()
    {
        // Drains any permit left from an earlier attempt, so that a stale foreground notice cannot
        // cut short the first wait.
        while (_foreground.Wait(0))
        {
        }
    }

    public void NotifyForeground()
    {
        // Release throws on a full semaphore; swallowing it collapses repeated notices into one.
        try { _foreground.Release(); }
        catch (SemaphoreFullException) { }
    }

    public async Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        if (delay <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delay));
        // The timeout result is ignored: a signal and an elapsed delay both just end the wait.
        await _foreground.WaitAsync(delay, cancellationToken);
    }

    public void Dispose() => _foreground.Dispose();
}
