/*
 * Decides which window owns the screen and keeps that owner's session current. A push activation
 * is handled and the process exits, and a shell launch opens the live shell. Otherwise the locked
 * flow tries, in order, an app-link callback, a saved session and a pending browser sign-in, and
 * falls back to the sign-in gate. Once credentials exist, ShowLockedAsync builds an organization
 * picker or a runtime with its product window, and a per-window watch loop calls
 * ReauthorizeActiveAsync to renew, rebuild, hide or revoke them. The fields _window,
 * _lockedSession and _lockedRuntime name the current owner, and async callbacks compare captured
 * references against them before acting. _sessionTransition serializes sign-in completion, logout,
 * revocation and reauthorization.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.App.Services;
using Bottle.Windows.App.Views;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Realtime;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.PushNotifications;

namespace Bottle.Windows.App;

public partial class App : Application
{
    /// <summary>
    /// The window on screen. Callbacks compare it by reference to learn whether they still own the
    /// display.
    /// </summary>
    private Window? _window;
    /// <summary>
    /// Holds the saved session family. HasCurrentFamily changes how restore and launch failures are
    /// shown, and logout and revocation purge it.
    /// </summary>
    private readonly WindowsLockedNativeSessionVault _lockedVault = new();
    /// <summary>
    /// Holds the pending browser sign-in attempt that RestorePending reads back and
    /// CancelUnverifiedBrowserAttempt discards.
    /// </summary>
    private readonly WindowsLockedNativeAttemptVault _lockedAttempts = new();
    /// <summary>
    /// Created only on the locked launch path and left null for shell and push launches. Methods
    /// that need it throw InvalidOperationException or skip when it is null.
    /// </summary>
    private WindowsLockedSessionBootstrap? _lockedBootstrap;
    private WindowsLockedNativeAuthAuthority? _lockedAuth;
    /// <summary>
    /// The credentials in force. Logout and revocation clear it first, so a reauthorization that is
    /// still running sees the reference change and stops.
    /// </summary>
    private LockedNativeSessionCredentials? _lockedSession;
    private WindowsNotificationDeliveryRuntime? _notificationDelivery;
    /// <summary>
    /// The runtime behind the product window. It is null while the organization picker or the gate
    /// is shown.
    /// </summary>
    private WindowsLockedProductApiRuntime? _lockedRuntime;
    /// <summary>
    /// Cancels the WatchSessionAsync loop of the window being replaced. ShowLockedAsync gives each
    /// new window its own source.
    /// </summary>
    private CancellationTokenSource? _sessionWatch;
    /// <summary>
    /// Admits one session transition at a time. Unforced reauthorization gives up at once when the
    /// semaphore is taken, while other callers wait for it.
    /// </summary>
    private readonly SemaphoreSlim _sessionTransition = new(1, 1);
    /// <summary>
    /// The time of the last server reauthorization. While the runtime is not ready, checks are
    /// spaced 30 seconds apart from this time. It starts at the minimum value, so the first check
    /// is never held back.
    /// </summary>
    private DateTimeOffset _lastSessionCheck;
    /// <summary>
    /// The notification waiting to be routed. It is cleared once routed, when the server reports it
    /// not found, or on logout and revocation.
    /// </summary>
    private string? _pendingNotificationId;
    /// <summary>
    /// Stops RoutePendingNotificationAsync from running twice at once. The running call reschedules
    /// itself in its finally block if work arrived meanwhile.
    /// </summary>
    private bool _routingNotification;
    /// <summary>
    /// The first launch, kept so later launch callbacks and redirected activations await the same
    /// task.
    /// </summary>
    private Task? _initialLaunchTask;
    /// <summary>
    /// Reported by SessionRecoverySupportText. Each reauthorization outcome overwrites it.
    /// </summary>
    private string _sessionRecoverySupport = "Session recovery: unobserved.";

    public App()
    {
        InitializeComponent();
        try
        {
            // Delivery is wired before any launch, so activation callbacks reach
            // OnNotificationActivation. The registered predicate stays true only while this
            // instance is the current delivery. A failure here is swallowed, and the app launches
            // without it.
            var delivery = EnsureNotificationDelivery();
            delivery.Register(() => ReferenceEquals(_notificationDelivery, delivery));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Because the task is memoized, awaiting it here means a second invocation neither runs the
    /// launch again nor finishes before the first.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // WinUI can invoke the override both for its synthetic Launch and for the Program path.
        await EnsureInitialLaunchAsync();
    }

    /// <summary>
    /// The ??= stores the first task. Each later caller shares it instead of starting another
    /// launch.
    /// </summary>
    private Task EnsureInitialLaunchAsync() => _initialLaunchTask ??= AdmitInitialLaunchAsync();

    private async Task AdmitInitialLaunchAsync()
    {
        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        // When a code comes back, this instance records it as the process exit code and exits
        // without building a window.
        if (Program.RedirectIfSecondary(activation) is { } exitCode)
        {
            Environment.ExitCode = exitCode;
            Exit();
            return;
        }

        try
        {
            await LaunchAsync(activation);
            // Routes any notification id recorded while the launch handled its activation, once a
            // product window may exist.
            await RoutePendingNotificationAsync();
            // A notification click is brought to the foreground after routing, so the user sees
            // the window it opened.
            if (activation.Kind == ExtendedActivationKind.AppNotification && _window is { } window) Program.ActivateForeground(window);
        }
        catch (Exception error) when (activation.Kind != ExtendedActivationKind.Push) { ShowLockedLaunchFailure(error); }
    }

    private async Task LaunchAsync(AppActivationArguments activation)
    {
        // The deferral keeps the push activation alive until HandleAsync finishes. It is completed
        // in finally even when handling throws, and the process then exits because a push shows no
        // window.
        if (activation.Kind == ExtendedActivationKind.Push && activation.Data is PushNotificationReceivedEventArgs push)
        {
            var pushDeferral = push.GetDeferral();
            try { if (_notificationDelivery is not null) await _notificationDelivery.HandleAsync(push); }
            catch { }
            finally { pushDeferral.Complete(); }
            Exit();
            return;
        }
        // When delivery raises ActivationRequested here, OnNotificationActivation can only record
        // the id because no window exists yet. AdmitInitialLaunchAsync routes it after launch.
        if (activation.Kind == ExtendedActivationKind.AppNotification &&
            activation.Data is AppNotificationActivatedEventArgs notification)
        {
            try { _notificationDelivery?.HandleActivation(notification.Argument); }
            catch (InvalidDataException) { /* A malformed OS callback must not kill active session state. */ }
        }
        // Launched with --shell, the live shell (MainWindow) opens instead of the locked gate.
        if (MainWindow.ShellRequested)
        {
            // The shell hands its window back through the callback, so later activations can find
            // and foreground it.
            await MainWindow.OpenShellAsync(window => _window = window, CancellationToken.None);
            // A notification that launched the app opens in the shell's notification center.
            if (_pendingNotificationId is { } launched) { _pendingNotificationId = null; OnNotificationActivation(launched); }
            return;
        }
        // Only protocol activations yield a URI. Any other activation kind continues to session
        // restore.
        var appLink = ReadProtocolActivation(activation);
        // One client serves both bootstrap and auth. Redirects and cookies are off, so each
        // response is handled as returned and no cookie state is kept between requests. Each
        // request is limited to 30 seconds.
        var httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            BaseAddress = WindowsLockedApiConfiguration.ApiBaseUri,
            Timeout = TimeSpan.FromSeconds(30),
        };
        _lockedBootstrap = new WindowsLockedSessionBootstrap(httpClient, _lockedVault);
        _lockedAuth = new WindowsLockedNativeAuthAuthority(httpClient, _lockedAttempts, _lockedVault);
        // A callback link finishes the pending sign-in directly. Saved sessions are not consulted,
        // and any failure lands on a fresh gate showing the error.
        if (appLink is not null)
        {
            try
            {
                _lockedAuth.BindVerifiedAppLink(appLink);
                var completed = await _lockedAuth.CompletePendingAsync(CancellationToken.None);
                _lockedSession = completed;
                await ShowLockedAsync(completed);
            }
            catch (Exception error) { ShowLockedGate(); if (_window is WindowsLockedSignInGateWindow gate) gate.ShowCallbackFailure(error); }
            return;
        }
        LockedNativeSessionCredentials? restored;
        try
        {
            // The cached restore is tried first. The full RestoreAsync runs only when the cache
            // yields null.
            restored = await _lockedBootstrap.RestoreCachedAsync(CancellationToken.None)
                ?? await _lockedBootstrap.RestoreAsync(CancellationToken.None);
        }
        catch (Exception error) when (_lockedVault.HasCurrentFamily)
        {
            WindowsSignInFailure.Mark(error, WindowsSignInFailureStage.SavedSessionRestore);
            ShowLockedLaunchFailure(error);
            return;
        }
        if (restored is not null)
        {
            _lockedSession = restored;
            await ShowLockedAsync(restored);
            return;
        }
        WindowsLockedNativeAttempt? attempt;
        // A stored attempt that cannot be read, is invalid, has expired or fails the session gate
        // still opens the gate with that error. Other exceptions propagate to the launch handler.
        try { attempt = _lockedAuth.RestorePending(); }
        catch (Exception error) when (AttemptRestoreRefused(error)) { ShowLockedGate(error); return; }
        // A handoff proof means the browser side finished, so the attempt completes without
        // waiting for a callback.
        if (attempt?.HandoffProof is not null)
        {
            try
            {
                var completed = await _lockedAuth.CompletePendingAsync(CancellationToken.None);
                _lockedSession = completed;
                await ShowLockedAsync(completed);
            }
            catch (Exception error) { ShowLockedLaunchFailure(error); }
            return;
        }

        // Reached with no saved session and no proofed attempt. ShowLockedGate then checks again
        // for an unproofed pending attempt.
        ShowLockedGate();
    }

    internal async Task HandleRedirectedActivationAsync(AppActivationArguments activation)
    {
        try
        {
            // Waits for the first launch, so the auth objects and window exist before this
            // activation is applied.
            await EnsureInitialLaunchAsync();
            var appLink = ReadProtocolActivation(activation);
            // The live shell completes its own sign-in by polling; its app-link callback only
            // brings the shell forward.
            if (appLink is not null && _window is not MainWindow)
            {
                // The semaphore keeps this completion from interleaving with reauthorization,
                // logout or revocation.
                await _sessionTransition.WaitAsync(CancellationToken.None);
                try { await CompleteLockedAppLinkAsync(appLink, CancellationToken.None); }
                finally { _sessionTransition.Release(); }
            }
            else if (activation.Kind == ExtendedActivationKind.AppNotification &&
                     activation.Data is AppNotificationActivatedEventArgs notification)
            {
                _notificationDelivery?.HandleActivation(notification.Argument);
            }
        }
        catch (Exception error) { ShowLockedLaunchFailure(error); }
        // Restoring and foregrounding run in their own try, so a failure there does not reach the
        // gate as a sign-in failure.
        try
        {
            if (_window is { } window)
            {
                // A minimized window is restored first, because foregrounding alone would leave it
                // minimized.
                if (window.AppWindow.Presenter is OverlappedPresenter presenter &&
                    presenter.State == OverlappedPresenterState.Minimized)
                    presenter.Restore();
                Program.ActivateForeground(window);
            }
        }
        catch (Exception) { }
    }

    private static Uri? ReadProtocolActivation(AppActivationArguments activation) =>
        activation.Kind == ExtendedActivationKind.Protocol &&
        activation.Data is global::Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs protocol
            ? protocol.Uri
            : null;

    /// <summary>
    /// Groups the exception types that mean a stored attempt cannot be used. Callers show the gate
    /// with the error instead of failing the launch.
    /// </summary>
    private static bool AttemptRestoreRefused(Exception error) =>
        error is WindowsLockedAttemptReadUnavailableException
            or WindowsLockedAttemptInvalidException or WindowsNativeTransactionExpiredException or SessionGateException;

    private void ShowLockedLaunchFailure(Exception error)
    {
        // A callback can arrive after a live session owns the window. Never replace the verified
        // owner; a callback failure only updates the sign-in gate it currently presents.
        if (_window is WindowsLockedProductWindow) return;
        // An existing gate is reused only when no saved family exists. Otherwise a new gate is
        // built, so its privacy-barrier flag is recomputed from the vault.
        if (_window is not WindowsLockedSignInGateWindow || _lockedVault.HasCurrentFamily) ShowLockedGate();
        if (_window is WindowsLockedSignInGateWindow gate) gate.ShowCallbackFailure(error);
    }

    private void ShowLockedGate(Exception? attemptFailure = null)
    {
        // The prior window is kept, so it closes only after the new gate is activated and the
        // screen is never left without a window.
        var prior = _window;
        var hasCurrentFamily = _lockedVault.HasCurrentFamily;
        WindowsLockedNativeAttempt? pending = null;
        // The pending attempt is read only when there is no saved family and no failure was passed
        // in. A refused read becomes the failure to display.
        if (!hasCurrentFamily && attemptFailure is null)
        {
            try { pending = _lockedAuth?.RestorePending(); }
            catch (Exception error) when (AttemptRestoreRefused(error)) { attemptFailure = error; }
        }
        // The barrier is kept when there is a saved family, a proofed attempt or a failure. With
        // no saved family, no pending attempt and no failure, it is false.
        bool retainedPrivacyBarrier = hasCurrentFamily ||
            pending?.HandoffProof is not null || attemptFailure is not null;
        // The final flag is true when an attempt still waits for the browser, meaning it is
        // pending without a proof, or when there is a failure to show.
        var gate = new WindowsLockedSignInGateWindow(
            retainedPrivacyBarrier,
            HasPackageIdentity(),
            RetryLockedRestoreAsync,
            StartOrResumeLockedSignInAsync,
            CancelPendingBrowserSignInAsync,
            (pending is not null && pending.HandoffProof is null) || attemptFailure is not null);
        if (attemptFailure is not null) gate.ShowCallbackFailure(attemptFailure);
        _window = gate;
        gate.Activate();
        prior?.Close();
    }

    private async Task<bool> CancelPendingBrowserSignInAsync()
    {
        // Only a gate can cancel. The false result tells the gate nothing was canceled.
        if (_window is not WindowsLockedSignInGateWindow gate) return false;
        await _sessionTransition.WaitAsync(CancellationToken.None);
        try
        {
            // The gate is checked again after the wait, because another transition may have
            // replaced it meanwhile.
            if (!ReferenceEquals(_window, gate)) return false;
            // Local, uncommitted cancellation only; a committed handoff remains recoverable.
            if (!_lockedAttempts.CancelUnverifiedBrowserAttempt()) return false;
            ShowLockedGate();
            return true;
        }
        finally
        {
            _sessionTransition.Release();
        }
    }

    private async Task StartOrResumeLockedSignInAsync()
    {
        // Throws when the process has no package identity.
        if (!HasPackageIdentity())
            throw new InvalidOperationException("Verified App Link sign-in requires the installed Bottle package.");
        var authority = _lockedAuth ?? throw new InvalidOperationException("Locked native auth is unavailable.");
        WindowsLockedNativeAttempt? pending;
        // An expired transaction is discarded and a new one begun. When there was nothing
        // unverified to cancel, the expiry is rethrown to the gate.
        try { pending = authority.RestorePending(); }
        catch (WindowsNativeTransactionExpiredException)
        {
            if (!_lockedAttempts.CancelUnverifiedBrowserAttempt()) throw;
            pending = null;
        }
        if (pending?.HandoffProof is not null)
        {
            var completed = await authority.CompletePendingAsync(CancellationToken.None);
            _lockedSession = completed;
            await ShowLockedAsync(completed);
            return;
        }
        // An unproofed pending transaction is reused, so the browser resumes it. Otherwise a new
        // one begins with a random 32-hex-digit idempotency key.
        var transaction = pending?.Transaction ??
            await authority.BeginAsync("windows_native_auth_" + Guid.NewGuid().ToString("N"), CancellationToken.None);
        try
        {
            // LaunchUriAsync returning false is turned into an exception. Any launch failure is
            // marked with the browser-launch stage and rethrown for the gate to show.
            if (!await global::Windows.System.Launcher.LaunchUriAsync(transaction.BrowserStartUrl))
                throw new InvalidOperationException("Windows did not open the secure Bottle sign-in page.");
        }
        catch (Exception error)
        {
            WindowsSignInFailure.Mark(error, WindowsSignInFailureStage.BrowserLaunch);
            throw;
        }
    }

    private static bool HasPackageIdentity()
    {
        try
        {
            // Package.Current throws InvalidOperationException in an unpackaged process, so that
            // case returns false. Blank name or family also counts as no identity.
            var id = global::Windows.ApplicationModel.Package.Current.Id;
            return !string.IsNullOrWhiteSpace(id.Name) && !string.IsNullOrWhiteSpace(id.FamilyName);
        }
        catch (InvalidOperationException) { return false; }
    }

    private async Task RetryLockedRestoreAsync()
    {
        var bootstrap = _lockedBootstrap ?? throw new InvalidOperationException("Locked session bootstrap is unavailable.");
        LockedNativeSessionCredentials? restored = null;
        // Retry skips the cache and asks the server, and a failure is marked as a saved-session
        // restore failure.
        await WindowsSignInFailure.AtAsync(WindowsSignInFailureStage.SavedSessionRestore,
            async () => restored = await bootstrap.RestoreAsync(CancellationToken.None));
        // With no restorable session, a proofed pending attempt is completed instead. If neither
        // exists, a fresh gate is shown.
        restored ??= _lockedAuth?.RestorePending()?.HandoffProof is not null
            ? await _lockedAuth.CompletePendingAsync(CancellationToken.None)
            : null;
        if (restored is null) { ShowLockedGate(); return; }
        _lockedSession = restored;
        await ShowLockedAsync(restored);
    }

    /// <summary>
    /// Throws when the locked auth authority was never created, as on shell or push launches.
    /// </summary>
    public Task<WindowsLockedNativeTransaction> BeginLockedSignInAsync(string idempotencyKey, CancellationToken cancellationToken) =>
        (_lockedAuth ?? throw new InvalidOperationException("Locked native auth is unavailable."))
            .BeginAsync(idempotencyKey, cancellationToken);

    /// <summary>
    /// Binds the link, then completes the attempt and shows the resulting session. Any failure
    /// propagates to the caller.
    /// </summary>
    public async Task CompleteLockedAppLinkAsync(Uri verifiedAppLink, CancellationToken cancellationToken)
    {
        var authority = _lockedAuth ?? throw new InvalidOperationException("Locked native auth is unavailable.");
        authority.BindVerifiedAppLink(verifiedAppLink);
        var credentials = await authority.CompletePendingAsync(cancellationToken);
        _lockedSession = credentials;
        await ShowLockedAsync(credentials);
    }

    private async Task ShowLockedAsync(LockedNativeSessionCredentials credentials)
    {
        var bootstrap = _lockedBootstrap ?? throw new InvalidOperationException("Locked session bootstrap is unavailable.");
        var prior = _window;
        var priorRuntime = _lockedRuntime;
        // True only while the window and runtime are the ones captured at entry, the runtime can
        // retain authored work, and its authority still matches the new credentials. It guards the
        // flush and the disposal that follows.
        bool OwnsLiveRuntime() => ReferenceEquals(_window, prior) && ReferenceEquals(_lockedRuntime, priorRuntime) &&
            priorRuntime!.CanRetainAuthoredWork && SameAuthority(priorRuntime.Context, credentials);
        if (priorRuntime is not null)
        {
            // A different authority never inherits work: the old runtime and all pending compose,
            // directory and disclosure data are purged.
            if (!SameAuthority(priorRuntime.Context, credentials))
            {
                await priorRuntime.PurgeAsync();
                await PurgePendingWorkAsync();
            }
            else
            {
                // Refresh/reauthorization may replace the workspace only after in-memory authored
                // text is committed to pending storage.
                if (prior is WindowsLockedProductWindow oldProduct)
                {
                    // A flush failure while ownership holds becomes LocalWorkFlushException.
                    // ReauthorizeActiveAsync catches that type and keeps the window with its
                    // unsaved text.
                    try { await oldProduct.FlushPendingAsync(() => OwnsLiveRuntime()); }
                    catch (Exception error) when (OwnsLiveRuntime())
                    {
                        throw new LocalWorkFlushException(error);
                    }
                }
                // Ownership changed during the flush, so the old runtime is left to whichever
                // transition replaced it.
                if (!OwnsLiveRuntime())
                    throw new SessionGateException("Authored-work owner changed before runtime replacement.");
                await priorRuntime.DisposeAsync();
            }
        }
        // Clears the runtime and stops the old watch before building the next window. Old
        // callbacks then see they no longer own the display.
        _lockedRuntime = null;
        _sessionWatch?.Cancel();
        _lockedSession = credentials;
        Action? enrollCurrentNotifications = null;
        Window next;
        // Selection needs no runtime. The picker's callback re-enters ShowLockedAsync with the
        // chosen credentials, which then builds the product window.
        if (credentials.RequiresOrganizationSelection)
        {
            next = new LockedOrganizationWindow(bootstrap,
                credentials,
                async selected =>
                {
                    await ShowLockedAsync(selected);
                },
                RevokeLockedSessionAsync);
        }
        else
        {
            // At marks any thrown error with the creation stage, so support codes show where
            // sign-in stopped.
            var runtime = WindowsSignInFailure.At(WindowsSignInFailureStage.RuntimeCreation, () =>
                bootstrap.CreateRuntime(credentials, DateTimeOffset.UtcNow));
            _lockedRuntime = runtime;
            // Stays null until the workspace has initialized. Before then, the product window's
            // reauthorization callback does nothing.
            Microsoft.UI.Xaml.Window? callbackWindow = null;
            WindowsLockedProductWindow productWindow = WindowsSignInFailure.At(WindowsSignInFailureStage.WorkspaceCreation, () =>
                new WindowsLockedProductWindow(
                    runtime,
                    LockedLogoutAsync,
                    RevokeLockedSessionAsync,
                    () => callbackWindow is not null && ReferenceEquals(_window, callbackWindow) &&
                        ReferenceEquals(_lockedRuntime, runtime) && !runtime.LifetimeToken.IsCancellationRequested
                        ? ReauthorizeActiveAsync(force: true) : Task.CompletedTask));
            try
            {
                _ = WindowsSignInFailure.At(WindowsSignInFailureStage.WorkspaceCreation, () =>
                {
                    productWindow.InitializeWorkspace();
                    return true;
                });
            }
            catch (Exception error)
            {
                // A workspace that fails to initialize is replaced by the gate showing the error.
                // The product window is closed, the runtime is cleared if still current and
                // disposed, and the error is rethrown.
                ShowLockedGate();
                if (_window is WindowsLockedSignInGateWindow failedGate) failedGate.ShowCallbackFailure(error);
                try { productWindow.Close(); } catch (Exception) { }
                if (ReferenceEquals(_lockedRuntime, runtime)) _lockedRuntime = null;
                try { await runtime.DisposeAsync(); } catch (Exception) { }
                throw;
            }
            next = productWindow;
            callbackWindow = productWindow;
            // Scoped to this runtime epoch. It is set before the first await, so readiness and
            // activation callbacks landing together enroll only once.
            bool notificationEnrollmentStarted = false;
            async void EnrollWhenWorkspaceFirstBecomesSafe()
            {
                // One epoch enrolls at most once, synchronously before its first await.
                if (notificationEnrollmentStarted ||
                    !ReferenceEquals(_lockedRuntime, runtime) ||
                    !ReferenceEquals(_window, productWindow) ||
                    !runtime.CanReadCurrentWindows ||
                    !runtime.Context.Capabilities.Contains("native_omnichannel"))
                    return;
                notificationEnrollmentStarted = true;
                // Holds the enrollment result. For example, a false result resets the flag, so the
                // next ReadinessChanged or window activation tries again.
                notificationEnrollmentStarted = await EnrollNotificationsAsync(runtime, productWindow);
            }
            enrollCurrentNotifications = EnrollWhenWorkspaceFirstBecomesSafe;
            // Runtime events are queued onto the window's dispatcher, so their handlers run on its
            // UI thread.
            runtime.ReadinessChanged += () => productWindow.DispatcherQueue.TryEnqueue(EnrollWhenWorkspaceFirstBecomesSafe);
            runtime.ReauthorizationRequired += reason => productWindow.DispatcherQueue.TryEnqueue(async () =>
            {
                if (!ReferenceEquals(_lockedRuntime, runtime)) return;
                // A proactive refresh runs as an unforced check that keeps the runtime. Any other
                // reason forces the check and retires the runtime first.
                await ReauthorizeActiveAsync(force: reason != LockedSessionRecoveryReason.ProactiveRefresh,
                    retireFirst: reason != LockedSessionRecoveryReason.ProactiveRefresh);
            });
            // True while this runtime and window are current, the runtime's lifetime is open, and
            // its authority matches the live session.
            bool OwnsReceiver() => ReferenceEquals(_lockedRuntime, runtime) &&
                ReferenceEquals(_window, productWindow) &&
                !runtime.LifetimeToken.IsCancellationRequested &&
                _lockedSession is { } session &&
                SameAuthority(runtime.Context, session);
            runtime.ReceiverRevoked += () => productWindow.DispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    // Waiting is tied to the runtime's lifetime, so a disposed runtime abandons
                    // the stop. Any exception is swallowed.
                    await _sessionTransition.WaitAsync(runtime.LifetimeToken);
                    try
                    {
                        if (OwnsReceiver() && _notificationDelivery is { } delivery)
                            await delivery.StopAsync(null, default, () => OwnsReceiver() &&
                                ReferenceEquals(_notificationDelivery, delivery));
                    }
                    finally { _sessionTransition.Release(); }
                }
                catch (Exception) { }
            });
            // A refresh request retries a waiting notification only while this runtime is current.
            runtime.AuthoritativeRefreshRequested += () => productWindow.DispatcherQueue.TryEnqueue(async () =>
            {
                if (ReferenceEquals(_lockedRuntime, runtime)) await RoutePendingNotificationAsync();
            });
            // Dispose runs on every close. Fields are cleared only when this runtime is still
            // current, so a window closed after replacement leaves its successor alone.
            next.Closed += async (_, _) =>
            {
                // Idempotent owner cleanup for direct native close while signed in.
                await runtime.DisposeAsync();
                if (ReferenceEquals(_lockedRuntime, runtime))
                {
                    _sessionWatch?.Cancel();
                    _lockedRuntime = null;
                }
            };
            try { await WindowsSignInFailure.AtAsync(WindowsSignInFailureStage.WorkspacePresentation, async () =>
            {
                // First present the admitted product, then start the runtime after that barrier.
                next.Activate();
                await productWindow.PrepareForegroundAsync();
                runtime.StartAfterForeground();
            }); }
            catch (Exception error)
            {
                // Close the painted product and return the user directly to sign-in.
                ShowLockedGate();
                // The gate shows the error, the painted product window closes, and the rethrown
                // error reaches the caller. The runtime field is left as is.
                if (_window is WindowsLockedSignInGateWindow failedGate) failedGate.ShowCallbackFailure(error);
                try { productWindow.Close(); } catch (Exception) { }
                throw;
            }
        }

        // _window becomes the new window only after it is fully built, so the ownership checks
        // above hold from here.
        _window = next;
        // The first enrollment check happens now that _window points at this product window. It is
        // null for the organization picker.
        enrollCurrentNotifications?.Invoke();
        _sessionWatch = new CancellationTokenSource();
        // The loop is not awaited. It stops when its token is cancelled or _window moves on.
        _ = WatchSessionAsync(next, _sessionWatch.Token);
        next.Activated += async (_, activation) =>
        {
            // Deactivations and activations of a replaced window are ignored.
            if (activation.WindowActivationState == WindowActivationState.Deactivated || !ReferenceEquals(_window, next)) return;
            // Each foreground activation runs an unforced check, retries enrollment, routes any
            // waiting notification, and then synchronizes delivery while this window, runtime and
            // authority remain current.
            await ReauthorizeActiveAsync(force: false);
            enrollCurrentNotifications?.Invoke();
            await RoutePendingNotificationAsync();
            var notificationRuntime = _lockedRuntime;
            try { if (_notificationDelivery is { } delivery && notificationRuntime is not null)
                await delivery.SynchronizeAsync(() => ReferenceEquals(_window, next) && ReferenceEquals(_lockedRuntime, notificationRuntime) && ReferenceEquals(_notificationDelivery, delivery) && _lockedSession is { } session && SameAuthority(notificationRuntime.Context, session) && !notificationRuntime.LifetimeToken.IsCancellationRequested); }
            catch (Exception) { }
        };
        // The next window is activated before the prior one closes, so the screen is never left
        // without a window.
        next.Activate();
        prior?.Close();
    }

    private async Task LockedLogoutAsync(CancellationToken cancellationToken)
    {
        // Holds the semaphore for the whole logout. Clearing the session first makes running
        // reauthorizations see a changed reference and stop.
        await _sessionTransition.WaitAsync(CancellationToken.None);
        var session = _lockedSession;
        _lockedSession = null;
        _sessionWatch?.Cancel();
        try
        {
            try
            {
                // A failure stopping notifications is swallowed, so server logout and the purges
                // still run.
                if (_notificationDelivery is not null) await _notificationDelivery.StopAsync(session, cancellationToken);
            }
            catch (Exception)
            {
            }

            try
            {
                if (session is not null && _lockedBootstrap is not null)
                    await _lockedBootstrap.LogoutAsync(session, cancellationToken);
            }
            finally { await PurgeProductStateAsync(); }
        }
        finally
        {
            _lockedBootstrap?.Purge();
            _lockedVault.Purge();
            _pendingNotificationId = null;
            ShowLockedGate();
            _sessionTransition.Release();
        }
    }

    /// <summary>
    /// Same teardown as logout, but without telling the server. It is used when the server already
    /// refused the credentials or the user revokes the session.
    /// </summary>
    private async Task RevokeLockedSessionAsync()
    {
        await _sessionTransition.WaitAsync(CancellationToken.None);
        _lockedSession = null;
        _sessionWatch?.Cancel();
        try
        {
            try
            {
                // A null session stops delivery without any server call tied to the session.
                if (_notificationDelivery is not null) await _notificationDelivery.StopAsync(null, default);
            }
            catch (Exception) { }
            await PurgeProductStateAsync();
        }
        finally
        {
            _lockedBootstrap?.Purge();
            _lockedVault.Purge();
            _pendingNotificationId = null;
            ShowLockedGate();
            _sessionTransition.Release();
        }
    }

    private async Task PurgeProductStateAsync()
    {
        var runtime = _lockedRuntime;
        // Cleared before purging, so callbacks comparing against _lockedRuntime stop acting on the
        // outgoing runtime.
        _lockedRuntime = null;
        try
        {
            if (runtime is not null) await runtime.PurgeAsync();
            else
            {
                // A pre-material failed activation has no runtime/retirement owner, but an
                // earlier owner's body-only disk cache artifact must still be removed on logout.
                const string identity = "ConversationCache.v1";
                var root = Path.Combine(global::Windows.Storage.ApplicationData.Current.LocalFolder.Path, identity);
                // The cache is opened only when its database file exists, so a logout with no
                // cache creates none.
                if (File.Exists(Path.Combine(root, "messages.sqlite")))
                {
                    await using var cache = new ConversationDiskCache(root, new WindowsUserCacheProtector());
                    await cache.PurgeAsync(CancellationToken.None);
                }
                // No logout/failure path may leave a previous owner's independent composition
                // queue for a later account.
                await new WindowsLockedSyncPersistence().PurgeAsync(CancellationToken.None);
            }
        }
        finally
        {
            // Pending compose, directory and disclosure work is purged whether or not the runtime
            // or cache purge threw.
            await PurgePendingWorkAsync();
        }
    }

    private static async Task PurgePendingWorkAsync()
    {
        // Each purge sits in the finally of the one before it, so the later ones still run when an
        // earlier one throws.
        try { await LockedComposePane.PurgePendingAsync(); }
        finally
        {
            try { await LockedDirectoryPane.PurgePendingAsync(); }
            finally { await WindowsDisclosureJournal.PurgeAsync(); }
        }
    }

    private async Task WatchSessionAsync(Microsoft.UI.Xaml.Window window, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested && ReferenceEquals(_window, window))
            {
                var now = DateTimeOffset.UtcNow;
                // The sleep lasts until two minutes before token expiry, clamped to 1 to 60
                // seconds. For example, 10 minutes left gives 480 seconds, clamped to 60. 2.5
                // minutes left gives 30 seconds. Under 2 minutes left, or no session, gives 1
                // second.
                var accessDelay = Math.Clamp((
                    (_lockedSession?.AccessTokenExpiresAt ?? now) - now.AddMinutes(2)).TotalSeconds,
                    1, 60);
                var runtime = _lockedRuntime;
                if (runtime is not null && !runtime.IsReady)
                {
                    // While the runtime is not ready, the sleep lasts at least until 30 seconds
                    // after the last check, at most 30 seconds. For example, a check 10 seconds
                    // ago gives at least 20 seconds.
                    var failureRetry = (_lastSessionCheck.AddSeconds(30) - now).TotalSeconds;
                    accessDelay = Math.Max(accessDelay, Math.Clamp(failureRetry, 0, 30));
                }
                await Task.Delay(TimeSpan.FromSeconds(accessDelay), token);
                // The unforced call decides whether a server check is due. The loop only sets how
                // often to ask.
                if (!token.IsCancellationRequested && ReferenceEquals(_window, window))
                    await ReauthorizeActiveAsync(force: false);
            }
        }
        catch (OperationCanceledException)
        {
            // A replaced session cancels this loop.
        }
    }

    /// <summary>
    /// Re-checks the active session with the server and moves the window onto the result. An
    /// unforced check runs only when the access token is within two minutes of expiry, or when the
    /// runtime is not ready and 30 seconds have passed since the last check, and it gives way to a
    /// session transition already running; a forced check waits for it. The runtime is kept while
    /// the token and authority come back unchanged; retireFirst retires it anyway, because its
    /// authority was refused.
    /// </summary>
    private async Task ReauthorizeActiveAsync(bool force, bool retireFirst = false)
    {
        var bootstrap = _lockedBootstrap;
        var session = _lockedSession;
        var window = _window;
        // The sign-in gate owns no session.
        if (bootstrap is null || session is null || window is null or WindowsLockedSignInGateWindow) return;
        var now = DateTimeOffset.UtcNow;
        var runtime = _lockedRuntime;
        // A workspace hidden for recovery is retried like a runtime that is not ready.
        var hidden = window.Content is FrameworkElement { Visibility: Visibility.Collapsed };
        // An unforced check skips when more than two minutes remain and either the runtime is
        // ready and shown, or the last check was under 30 seconds ago. For example, a not-ready
        // runtime last checked 40 seconds ago proceeds.
        if (!force && !retireFirst && session.AccessTokenExpiresAt - now > TimeSpan.FromMinutes(2) &&
            (runtime?.IsReady != false && !hidden || now < _lastSessionCheck.AddSeconds(30)))
            return;
        // A zero timeout makes unforced checks give way to any running transition. Forced and
        // retiring checks wait indefinitely.
        if (!await _sessionTransition.WaitAsync(force || retireFirst ? Timeout.InfiniteTimeSpan : TimeSpan.Zero)) return;
        var revoke = false;
        try
        {
            // Another transition may have replaced the session or window while this call waited.
            if (!ReferenceEquals(_lockedSession, session) || !ReferenceEquals(_window, window)) return;
            runtime = _lockedRuntime;
            // Recorded before the call, so failed attempts also count toward the 30-second
            // spacing.
            _lastSessionCheck = DateTimeOffset.UtcNow;
            LockedNativeSessionCredentials next;
            // Any failure here ends in one of four ways: revocation, keeping the window, moving to
            // the gate, or hiding the workspace.
            try { next = await bootstrap.ReauthorizeAsync(session, CancellationToken.None); }
            catch (Exception error)
            {
                WindowsSignInFailure.Mark(error, WindowsSignInFailureStage.SavedSessionRestore);
                _sessionRecoverySupport = "Session recovery: " + bootstrap.RecoverySupportStage + " " +
                    WindowsSignInFailure.SupportCode(error);
                // Skips the outcome when another transition replaced the session or window during
                // the call.
                if (!ReferenceEquals(_lockedSession, session) || !ReferenceEquals(_window, window)) return;
                // The server refused the credentials: the session is over on this device.
                if (error is LockedOperationException { Status: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } or
                    HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
                {
                    // Revocation needs the semaphore, so it is only flagged here and runs in
                    // finally after the release.
                    revoke = true;
                    return;
                }
                LockedNativeSessionCredentials? stored = null;
                // A failed vault read counts as having no stored session.
                try { stored = _lockedVault.Restore(DateTimeOffset.UtcNow); }
                catch (Exception) { }
                // A transient failure with the same stored authority leaves the workspace shown;
                // the session watch tries again.
                if (session.CanRetainPresentationAfterRenewalFailure(error, stored, DateTimeOffset.UtcNow)) return;
                // The saved family no longer matches this session: the window leaves, the saved
                // sign-in stays for Retry.
                if (error is SessionGateException)
                {
                    ShowLockedGate();
                    if (_window is WindowsLockedSignInGateWindow gate) gate.ShowCallbackFailure(error);
                    return;
                }
                // Any other failure hides the workspace and retitles the window. The hidden state
                // then makes later checks retry and rebuild.
                ProtectRetainedWorkspaceForRecovery(window, error);
                return;
            }
            // The session or window may have changed during the call. Its result is then dropped.
            if (!ReferenceEquals(_lockedSession, session) || !ReferenceEquals(_window, window)) return;
            _sessionRecoverySupport = "Session recovery: " + bootstrap.RecoverySupportStage + ".";
            // A workspace hidden for recovery is rebuilt, never shown again as it was.
            hidden = window.Content is FrameworkElement { Visibility: Visibility.Collapsed };
            // Unchanged means the same token and expiry, the same organization-selection need, and
            // a matching authority. With no runtime it counts only when selection is still
            // required, which is the organization picker's case.
            var unchanged = !retireFirst && !hidden &&
                next.AccessToken == session.AccessToken && next.AccessTokenExpiresAt == session.AccessTokenExpiresAt &&
                next.RequiresOrganizationSelection == session.RequiresOrganizationSelection &&
                (runtime is null ? next.RequiresOrganizationSelection : SameAuthority(runtime.Context, next));
            if (unchanged)
            {
                // The runtime and window stay. Only the session reference and backend version move
                // forward.
                _lockedSession = next;
                runtime?.UpdateBackendVersion(next.BackendVersion);
                return;
            }
            // Any change, a retire request or a hidden workspace rebuilds the owner through
            // ShowLockedAsync.
            try { await ShowLockedAsync(next); }
            catch (LocalWorkFlushException error)
            {
                // The window keeps its unsaved work; the session watch tries again.
                WindowsSignInFailure.Mark(error, WindowsSignInFailureStage.WorkspaceCreation);
                _sessionRecoverySupport = "Session recovery: workspace.flush " + WindowsSignInFailure.SupportCode(error);
            }
            catch (Exception error)
            {
                // A window whose runtime was already retired cannot stay; otherwise the failure
                // is reported where a gate shows it.
                if (_window is WindowsLockedProductWindow && _lockedRuntime is null)
                {
                    ShowLockedGate();
                    if (_window is WindowsLockedSignInGateWindow gate) gate.ShowCallbackFailure(error);
                }
                else ShowLockedLaunchFailure(error);
            }
        }
        finally
        {
            // Released before revoking, because RevokeLockedSessionAsync waits on the same
            // semaphore.
            _sessionTransition.Release();
            // Revocation takes the transition semaphore itself.
            if (revoke) await RevokeLockedSessionAsync();
        }
    }

    /// <summary>
    /// A null maintenance text adds nothing to the concatenation. A missing runtime reports shared
    /// updates as unobserved.
    /// </summary>
    internal string SessionRecoverySupportText() =>
        _sessionRecoverySupport + _lockedBootstrap?.CredentialMaintenanceSupportText + "\n" +
        (_lockedRuntime?.SharedSupportText ?? "Shared updates: unobserved.");

    private void ProtectRetainedWorkspaceForRecovery(Microsoft.UI.Xaml.Window? window, Exception failure)
    {
        // The failure's support code goes into both the recovery text and the window title.
        var code = WindowsSignInFailure.SupportCode(failure);
        _sessionRecoverySupport = "Session recovery: " +
            (_lockedBootstrap?.RecoverySupportStage ?? "unobserved") + " " + code;
        if (window is not null)
            window.Title = "Bottle " + code + " " +
                (_lockedBootstrap?.RecoverySupportStage ?? "unobserved") + " — Reconnecting…";
        // Hide the previously authenticated workspace immediately.
        if (window?.Content is FrameworkElement protectedWorkspace)
            protectedWorkspace.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// All six values must match. Permissions and capabilities are compared as sets, so their order
    /// does not matter.
    /// </summary>
    private static bool SameAuthority(LockedOrganizationContext context, LockedNativeSessionCredentials credentials) =>
        context.SessionId == credentials.Session.SessionId &&
        context.UserId == credentials.Session.User.UserId &&
        context.OrganizationId == credentials.Session.ActiveOrganization?.OrganizationId &&
        context.AuthorizationRevision == credentials.AuthorizationRevision &&
        context.Permissions.SetEquals(credentials.Session.Permissions) &&
        context.Capabilities.SetEquals(credentials.Session.Capabilities);

    private void OnNotificationActivation(string notificationId)
    {
        // The live shell opens the notification through its own notification center.
        if (_window is MainWindow shell)
        {
            // The shell opens the notification on its dispatcher without going through the pending
            // field.
            shell.DispatcherQueue.TryEnqueue(() => _ = shell.ViewModel.OpenNotificationIdAsync(notificationId, CancellationToken.None));
            return;
        }
        // Recorded first so routing can find it. With no window yet, nothing is queued and the
        // launch path routes it later.
        _pendingNotificationId = notificationId;
        _window?.DispatcherQueue.TryEnqueue(async () =>
        {
            // Forces a session check before routing, so the notification opens under current
            // credentials.
            await ReauthorizeActiveAsync(force: true);
            await RoutePendingNotificationAsync();
        });
    }

    private async Task RoutePendingNotificationAsync()
    {
        if (_routingNotification || _pendingNotificationId is not { } id) return;
        // Routing waits for a product window whose runtime can read current windows. Until then
        // the id stays pending.
        if (_lockedRuntime is not { } runtime || !runtime.CanReadCurrentWindows || _window is not WindowsLockedProductWindow window) return;
        // Both predicates are re-checked after each await. The navigation form also requires that
        // current windows are still readable.
        Func<bool> currentRuntime = () => ReferenceEquals(runtime, _lockedRuntime) &&
            ReferenceEquals(window, _window) && _pendingNotificationId == id &&
            runtime.CanReadPresentationWindows && !runtime.LifetimeToken.IsCancellationRequested;
        Func<bool> currentNavigationRuntime = () => currentRuntime() && runtime.CanReadCurrentWindows;
        // Captured before resolving, so navigation that happened meanwhile cancels this route.
        Func<bool> navigationCurrent = window.CaptureNotificationNavigation();
        _routingNotification = true;
        try
        {
            var resolver = new LockedNotificationRouteService(runtime.Executor);
            var route = await resolver.ResolveAsync(
                runtime.Context, id, runtime.LifetimeToken);
            if (!currentNavigationRuntime() || !navigationCurrent()) return;
            // The id is cleared only when activation succeeded and the owner is still current.
            // Otherwise it stays for a later attempt.
            if (await window.ActivateNotificationAsync(route, currentNavigationRuntime) && currentNavigationRuntime())
                _pendingNotificationId = null;
        }
        catch (OperationCanceledException)
        {
            // Runtime replacement/logout owns the stale token from here.
        }
        catch (SessionGateException)
        {
            // Gate refusals and unauthorized or forbidden responses force a session check, but
            // only while this owner is current.
            if (currentRuntime()) await ReauthorizeActiveAsync(force: true);
        }
        catch (LockedOperationException error) when (
            error.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            if (currentRuntime()) await ReauthorizeActiveAsync(force: true);
        }
        catch (LockedOperationException error) when (error.Status == HttpStatusCode.NotFound)
        {
            // A notification that no longer exists is dropped, so it is not retried forever.
            if (currentNavigationRuntime()) _pendingNotificationId = null;
        }
        catch (Exception)
        {
            // Typed resolution/use failures are deliberately neutral for OS notification activation.
        }
        finally
        {
            _routingNotification = false;
            // Reschedules when a different id arrived or the owner changed during routing. For
            // example, with A routing and B arriving, B's own call returns on the guard, and this
            // block queues B afterwards.
            if (_pendingNotificationId is { } remaining &&
                (remaining != id || !ReferenceEquals(runtime, _lockedRuntime) || !ReferenceEquals(window, _window)))
                _window?.DispatcherQueue.TryEnqueue(() => _ = RoutePendingNotificationAsync());
        }
    }

    internal string NotificationSupportText()
    {
        var result = _notificationDelivery?.SupportText() ?? "Push support: unobserved.";
        // Package.Current throws in an unpackaged process, so the family then reads as
        // unavailable.
        try { return "Package family: " + global::Windows.ApplicationModel.Package.Current.Id.FamilyName + "\n" + result; }
        catch { return "Package family: unavailable.\n" + result; }
    }

    internal async Task RepairNotificationEnrollmentAsync(Microsoft.UI.Xaml.XamlRoot origin)
    {
        var runtime = _lockedRuntime;
        var window = _window;
        var session = _lockedSession;
        // Requires that the request comes from the current window's XamlRoot, with a current
        // runtime, a matching session authority and the omnichannel capability. Otherwise it
        // throws.
        if (runtime is null || session is null || !ReferenceEquals(_lockedRuntime, runtime) || !ReferenceEquals(_window, window) || !ReferenceEquals(window?.Content?.XamlRoot, origin) || !ReferenceEquals(_lockedSession, session) || !SameAuthority(runtime.Context, session) || !runtime.CanReadCurrentWindows || !runtime.Context.Capabilities.Contains("native_omnichannel"))
            throw new InvalidOperationException("Current Bottle workspace is required.");
        // The same conditions as the entry check, re-evaluated by delivery during and after
        // enrollment.
        bool Epoch() => ReferenceEquals(_lockedRuntime, runtime) &&
            ReferenceEquals(_window, window) &&
            ReferenceEquals(window?.Content?.XamlRoot, origin) &&
            ReferenceEquals(_lockedSession, session) &&
            SameAuthority(runtime.Context, session) &&
            runtime.CanReadCurrentWindows &&
            runtime.Context.Capabilities.Contains("native_omnichannel");
        var delivery = EnsureNotificationDelivery();
        delivery.Register(Epoch);
        await delivery.EnrollAsync(runtime.Context, Epoch, runtime.LifetimeToken, Epoch, session);
        // An epoch that ended during enrollment is reported as cancellation, not success.
        if (!Epoch()) throw new OperationCanceledException();
    }

    private WindowsNotificationDeliveryRuntime EnsureNotificationDelivery()
    {
        // Created once per App. The ActivationRequested handler is attached only at creation, so
        // it is never attached twice.
        if (_notificationDelivery is null)
        {
            var delivery = new WindowsNotificationDeliveryRuntime();
            delivery.ActivationRequested += OnNotificationActivation;
            _notificationDelivery = delivery;
        }
        return _notificationDelivery;
    }

    private async Task<bool> EnrollNotificationsAsync(WindowsLockedProductApiRuntime runtime, WindowsLockedProductWindow window)
    {
        // Current requires a matching live session. Usable requires readable current windows and
        // the omnichannel capability.
        bool Current() => ReferenceEquals(_lockedRuntime, runtime) &&
            ReferenceEquals(_window, window) &&
            _lockedSession is { } session &&
            !runtime.LifetimeToken.IsCancellationRequested &&
            SameAuthority(runtime.Context, session);
        bool Usable() => ReferenceEquals(_lockedRuntime, runtime) && ReferenceEquals(_window, window) &&
            runtime.CanReadCurrentWindows && runtime.Context.Capabilities.Contains("native_omnichannel");
        try
        {
            // Usable is checked again after registration, because registering can let the owner
            // change first.
            if (!Usable()) return false;
            var delivery = EnsureNotificationDelivery();
            delivery.Register(Current);
            if (!Usable()) return false;
            await delivery.EnrollAsync(runtime.Context, Usable, runtime.LifetimeToken, Current, null);
            // True only if this epoch is still usable and delivery was not replaced. Exceptions
            // count as false, so the caller may retry.
            return Usable() && ReferenceEquals(_notificationDelivery, delivery);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// A distinct type, so ReauthorizeActiveAsync can keep a window whose authored text failed to
    /// flush, instead of replacing it.
    /// </summary>
    private sealed class LocalWorkFlushException : Exception
    {
        public LocalWorkFlushException(Exception inner)
            : base("The existing owner's local authored-work write did not complete.", inner)
        {
        }
    }
}
