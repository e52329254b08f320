using Bottle.Windows.App.Services;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Realtime;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using Windows.Storage;

namespace Bottle.Windows.App;

/// <summary>
/// The live shell's start: App opens it instead of the locked sign-in gate when the program is
/// launched with --shell. A session stored in WindowsProductSessionVault opens it live; without
/// one it shows the review fixture, whose Sign in runs the live shell's own browser sign-in.
/// </summary>
public sealed partial class MainWindow
{
    public const string ShellArgument = "--shell";
    private const string ClientDeviceKey = "Bottle.LiveShell.ClientDevice.v1";
    private static readonly Uri ShellReturnUri = new("https://beta.bottlesms.example/native/callback");

    public static bool ShellRequested =>
        Environment.GetCommandLineArgs().Skip(1).Contains(ShellArgument, StringComparer.Ordinal);

    /// <summary>
    /// Opens the shell window and hands it to <paramref name="show"/>, which makes it the app's
    /// current window.
    /// </summary>
    public static async Task<MainWindow> OpenShellAsync(Action<MainWindow> show, CancellationToken cancellationToken)
    {
        var vault = new WindowsProductSessionVault();
        var apiBase = WindowsLockedApiConfiguration.ApiBaseUri;
        var session = vault.Restore(DateTimeOffset.UtcNow);
        WindowsLiveRuntime? runtime = null;
        if (session is not null)
        {
            try
            {
                runtime = await WindowsLiveComposition.CreateAsync(apiBase, session, DateTimeOffset.UtcNow, cancellationToken);
            }
            catch (SessionGateException)
            {
                // A stored session that no longer grants communications is dropped; the fixture
                // window offers Sign in again.
                vault.Purge();
            }
        }
        MainWindow? window = null;
        Func<CancellationToken, Task> signIn = async token =>
        {
            await SignInShellAsync(vault, apiBase, token);
            await ReopenShellAsync(window!, show, token);
        };
        if (runtime is null)
        {
            window = new MainWindow(null, signIn);
        }
        else
        {
            var signedIn = session!;
            runtime.StartRealtime(AppVersion);
            window = new MainWindow(runtime, signIn,
                async token =>
                {
                    using (var http = NewClient(apiBase))
                    {
                        await new NativeSessionApiAdapter(http).LogoutAsync(signedIn, token);
                    }
                    vault.Purge();
                    await ReopenShellAsync(window!, show, token);
                },
                async () =>
                {
                    // Revoked authority: nothing of the session is kept on this device.
                    vault.Purge();
                    await ReopenShellAsync(window!, show, CancellationToken.None);
                });
        }
        show(window);
        window.Activate();
        return window;
    }

    /// <summary>
    /// The new window opens before the old one closes, so the app always has a window.
    /// </summary>
    private static async Task ReopenShellAsync(MainWindow current, Action<MainWindow> show, CancellationToken cancellationToken)
    {
        await OpenShellAsync(show, cancellationToken);
        current.Close();
    }

    /// <summary>
    /// Signs in through the system browser, binds the grant through the first realtime catch-up and
    /// stores the resulting session.
    /// </summary>
    private static async Task SignInShellAsync(WindowsProductSessionVault vault, Uri apiBase, CancellationToken cancellationToken)
    {
        using var http = NewClient(apiBase);
        var transport = new BottleHttpTransport(http);
        var cache = new ScopedResponseCache(
            new DurableCachePersistence(new WindowsUserCacheProtector(), new WindowsLocalProtectedCacheStore()));
        var realtime = new RealtimeApiService(transport);
        var binder = new InitialRealtimeSessionBootstrapper(realtime,
            new CanonicalCatchupCoordinator(realtime, new CommunicationsReadService(transport, cache), cache),
            cache, () => new SystemRealtimeSocket());
        var coordinator = new NativeLoginCoordinator(new NativeSessionApiAdapter(http), new WindowsNativeBrowserLauncher(), binder);
        var (grant, session) = await coordinator.SignInAsync(
            new NativeLoginConfiguration(apiBase, ShellReturnUri, ClientDeviceId(), AppVersion, Environment.MachineName),
            cancellationToken);
        vault.Store(session, grant.SessionToken);
    }

    private static HttpClient NewClient(Uri apiBase) => new()
    {
        BaseAddress = apiBase,
        Timeout = TimeSpan.FromSeconds(30),
    };

    private static string AppVersion => WindowsProductBuildMetadata.Read().ProductVersion;

    /// <summary>
    /// One stable id for this installation, made on first use.
    /// </summary>
    private static string ClientDeviceId()
    {
        var values = ApplicationData.Current.LocalSettings.Values;
        if (values[ClientDeviceKey] is not string id)
        {
            id = "windows-" + Guid.NewGuid().ToString("N");
            values[ClientDeviceKey] = id;
        }
        return id;
    }
}
