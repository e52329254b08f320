/*
 * Contracts for native sign-in: launching a browser with a success flag, a cancellable delay,
 * binding a grant and app version into a ProductSession, and storing, restoring or purging that
 * session.
 */
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.Session;

public interface INativeBrowserLauncher
{
    Task<bool> LaunchAsync(Uri uri, CancellationToken cancellationToken);
}

public interface INativeLoginDelay
{
    Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken);
}

public interface INativeSessionAuthorityBinder
{
    Task<ProductSession> BindAsync(
        NativeSessionGrant grant, string appVersion, CancellationToken cancellationToken);
}

public interface IProductSessionVault
{
    ValueTask StoreAsync(ProductSession session, CancellationToken cancellationToken);
    ValueTask<ProductSession> RestoreAsync(CancellationToken cancellationToken);
    ValueTask PurgeAsync(CancellationToken cancellationToken);
}
