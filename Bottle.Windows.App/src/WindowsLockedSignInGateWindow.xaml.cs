/*
 * Shows a locked sign-in gate whose buttons and wording depend on three constructor flags. A
 * recoverable session shows Retry, a verified package identity without a recoverable session shows
 * Sign in, and a pending browser attempt shows the cancel button. Each button awaits a
 * caller-supplied delegate with its controls disabled, then re-enables or swaps buttons by
 * outcome. Failures put a support code in the diagnostics view and a status message picked by
 * error kind. ShowCallbackFailure lets outside code report a failed callback the same way.
 */
using System;
using System.Threading.Tasks;
using Bottle.Windows.App.Services;
using Bottle.Windows.App.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Bottle.Windows.App;

public sealed class WindowsLockedSignInGateWindow : Window
{
    /// <summary>
    /// The window never inspects these delegates; it only awaits them and reacts to success, an
    /// exception, or the returned flag.
    /// </summary>
    private readonly Func<Task> _retry;
    private readonly Func<Task> _begin;
    private readonly Func<Task<bool>> _cancelBrowserAttempt;
    private readonly Button _retryButton = new() { Content = "Retry" };
    private readonly Button _signInButton = new() { Content = "Sign in" };
    private readonly Button _cancelBrowserButton = new() { Content = "Cancel browser sign-in" };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly WindowsBuildDiagnosticsView _diagnostics = new();

    public WindowsLockedSignInGateWindow(
        bool hasRecoverableSession,
        bool hasVerifiedPackageIdentity,
        Func<Task> retry,
        Func<Task> begin,
        Func<Task<bool>> cancelBrowserAttempt,
        bool hasPendingBrowserAttempt)
    {
        _retry = retry;
        _begin = begin;
        _cancelBrowserAttempt = cancelBrowserAttempt;
        _cancelBrowserButton.Visibility = hasPendingBrowserAttempt ? Visibility.Visible : Visibility.Collapsed;
        _cancelBrowserButton.Click += OnCancelBrowserSignIn;
        Title = "Bottle";
        _retryButton.Visibility = hasRecoverableSession ? Visibility.Visible : Visibility.Collapsed;
        _retryButton.Click += OnRetry;
        // Sign in is visible only with no recoverable session and a verified identity: false/true
        // shows it, while true/anything or false/false hides it.
        _signInButton.Visibility = hasRecoverableSession || !hasVerifiedPackageIdentity ? Visibility.Collapsed : Visibility.Visible;
        _signInButton.Click += OnSignIn;

        // The heading and explanation follow the same flags, giving one of three messages.
        Content = new ScrollViewer { Content = new StackPanel {
            Padding = new Thickness(32), MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 16,
            Children =
            {
                new Image { Source = (ImageSource)Application.Current.Resources["BottleLogoImageSource"], Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left },
                new TextBlock { Text = hasRecoverableSession ? "Open Bottle" : "Sign in to Bottle", FontSize = 30 },
                new TextBlock { Text = hasRecoverableSession ? "Choose Retry to continue your saved sign-in."
                    : hasVerifiedPackageIdentity ? "Continue in your browser to sign in, then return to Bottle." : "Install the Bottle app to sign in.", TextWrapping = TextWrapping.Wrap }, _signInButton, _retryButton, _cancelBrowserButton, _status, _diagnostics
            } } };
    }

    /// <summary>
    /// Re-enables Sign in and Retry but leaves their visibility alone, so a collapsed button stays
    /// hidden.
    /// </summary>
    internal void ShowCallbackFailure(Exception error)
    {
        _diagnostics.SetSignInSupportCode(WindowsSignInFailure.SupportCode(error));
        _status.Text = WindowsSignInFailure.IsWorkspaceFailure(error)
            ? "Your sign-in is saved. Bottle couldn’t open the workspace. Choose Retry; the support code is in Diagnostics."
            : "Sign-in could not finish. Choose Retry if your sign-in is saved, or try Sign in again. The support code is in Diagnostics.";
        _signInButton.IsEnabled = true;
        _retryButton.IsEnabled = true;
    }

    private async void OnSignIn(object sender, RoutedEventArgs args)
    {
        // Both buttons stay disabled while _begin runs, so no second attempt or cancel can start
        // mid-launch.
        _signInButton.IsEnabled = false;
        _cancelBrowserButton.IsEnabled = false;
        _status.Text = "Opening sign-in…";
        try
        {
            await _begin();
            _status.Text = "Continue in your browser. If it closed, cancel this sign-in and try again.";
            // On success Sign in stays disabled, and the cancel button is the way to abandon the
            // browser attempt.
            _cancelBrowserButton.Visibility = Visibility.Visible;
        }
        catch (Exception error)
        {
            _diagnostics.SetSignInSupportCode(WindowsSignInFailure.SupportCode(error));
            _status.Text = error is WindowsNativeTransactionExpiredException
                ? "Your sign-in link has expired, or your computer’s clock is incorrect. Check Windows date, time and time zone, then try again."
                : "Sign-in couldn’t start. Try again, or share the support code in Diagnostics.";
            _signInButton.IsEnabled = true;
            _cancelBrowserButton.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on both paths, so cancel becomes usable again whether or not the start
            // succeeded.
            _cancelBrowserButton.IsEnabled = true;
        }
    }

    private async void OnCancelBrowserSignIn(object sender, RoutedEventArgs args)
    {
        // All three buttons stay locked until the cancel delegate settles.
        _cancelBrowserButton.IsEnabled = false;
        _signInButton.IsEnabled = false;
        _retryButton.IsEnabled = false;
        try
        {
            // A true result returns with the status unchanged; the finally block still re-enables
            // cancel and Retry, but Sign in stays disabled.
            if (await _cancelBrowserAttempt())
            {
                return;
            }

            // A false result makes Retry the only visible action.
            _status.Text = "A sign-in result is waiting. Choose Retry to finish it.";
            _signInButton.Visibility = Visibility.Collapsed;
            _cancelBrowserButton.Visibility = Visibility.Collapsed;
            _retryButton.Visibility = Visibility.Visible;
        }
        catch
        {
            _status.Text = "Couldn’t cancel sign-in. Your saved sign-in is unchanged. Try again.";
            // Only Sign in is restored here; cancel and Retry are re-enabled by the finally block.
            _signInButton.IsEnabled = true;
        }
        finally
        {
            _cancelBrowserButton.IsEnabled = true;
            _retryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Retry stays disabled after a successful _retry, and only a failure re-enables it; the catch
    /// keeps exceptions out of this async void handler.
    /// </summary>
    private async void OnRetry(object sender, RoutedEventArgs args)
    {
        _retryButton.IsEnabled = false;
        _status.Text = "Checking your sign-in…";
        try { await _retry(); }
        catch (Exception error)
        {
            _diagnostics.SetSignInSupportCode(WindowsSignInFailure.SupportCode(error));
            _status.Text = WindowsSignInFailure.IsWorkspaceFailure(error)
                ? "Your sign-in is saved. Bottle couldn’t open the workspace. The support code is in Diagnostics."
                : "Couldn’t reconnect. Your saved sign-in is retained. The support code is in Diagnostics.";
            _retryButton.IsEnabled = true;
        }
    }
}
