/*
 * Builds a diagnostics panel inside an expander: build metadata lines, an optional sign-in support
 * code, session recovery and push support status, plus buttons to copy everything and to reconnect
 * notifications. The push and session texts are read from the running App when the expander opens
 * and after each reconnect attempt, falling back to "unobserved" text otherwise. One polite
 * live-region status block reports the outcome of both buttons. The support code is kept in a
 * field so the copy handler includes it only after SetSignInSupportCode has accepted one.
 */
using System;
using System.Text.RegularExpressions;
using Bottle.Windows.Core.State;
using Bottle.Windows.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace Bottle.Windows.App.Views;

public sealed class WindowsBuildDiagnosticsView : UserControl
{
    private string _signInSupportCode;
    internal void SetSignInSupportCode(string value)
    {
        // Accepts only "S", a two-digit number from 00 to 21, a hyphen and eight uppercase hex
        // digits, for example "S07-0A1B2C3D"; a non-matching value is dropped silently and the
        // earlier code and text stay as they were.
        if (!Regex.IsMatch(value, "^S(?:[01][0-9]|2[01])-[A-F0-9]{8}$"))
            return;
        _signInSupportCode = value;
        _signInSupport.Text = $"Sign-in support code: {value}";
    }

    /// <summary>
    /// Created as a field initializer so it exists before the constructor places it in the panel,
    /// letting SetSignInSupportCode update the visible text whenever it is called.
    /// </summary>
    private readonly global::Microsoft.UI.Xaml.Controls.TextBlock _signInSupport = new()
    {
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true,
    };

    public WindowsBuildDiagnosticsView()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        var metadata = WindowsProductBuildMetadata.Read();
        var panel = new StackPanel { Spacing = 8 };
        foreach (var value in new[]
        {
            metadata.DisplayVersion,
            metadata.DisplayPackageVersion,
            metadata.DisplayEnvironment,
            metadata.DisplayDistributionChannel,
            metadata.DisplayRevision
        })
            panel.Children.Add(new TextBlock
            {
                Text = value,
                IsTextSelectionEnabled = true,
                TextWrapping = TextWrapping.Wrap
            });
        panel.Children.Add(_signInSupport);
        var sessionRecovery = new TextBlock { IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(sessionRecovery);
        var pushSupport = new TextBlock
        {
            Text = "Push support: unobserved.",
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(pushSupport);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetName(status, "Build diagnostics status");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        var copy = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = "Copy diagnostics",
            AccessKey = "I"
        };
        copy.Click += (_, _) =>
        {
            try
            {
                // The copied text is the metadata copy text, then the support code line only when
                // one was accepted, then push and session lines read fresh at click time rather
                // than taken from the on-screen blocks.
                var package = new DataPackage();
                package.SetText(
                    metadata.CopyText +
                    (_signInSupportCode is null ? "" : $"\nSign-in support code: {_signInSupportCode}") +
                    "\n" + PushSupportText() +
                    "\n" + SessionRecoveryText());
                Clipboard.SetContent(package);
                status.Text = "Privacy-safe diagnostics copied.";
            }
            catch (Exception)
            {
                // Accepted: clipboard is a best-effort OS capability; the text stays visible.
                status.Text = "The clipboard is unavailable. Select the diagnostics text to copy it.";
            }
        };
        panel.Children.Add(copy);
        var reconnect = new Microsoft.UI.Xaml.Controls.Button { Content = "Reconnect notifications" };
        reconnect.Click += async (_, _) =>
        {
            // Disabled for the whole await so repeated clicks cannot start overlapping repairs;
            // the finally block re-enables it whether the repair succeeded or threw.
            reconnect.IsEnabled = false;
            try
            {
                // A non-App application or a view not yet in a XamlRoot is routed into the same
                // catch path as a failed repair, so the user sees one failure message.
                if (Application.Current is not App app || XamlRoot is null)
                    throw new InvalidOperationException();
                await app.RepairNotificationEnrollmentAsync(XamlRoot);
                status.Text = "Notification connection restored.";
            }
            catch (Exception)
            {
                // Accepted: reconnect is a best-effort OS capability; diagnostics stay visible.
                status.Text = "Notifications could not reconnect. Your sign-in and messages were preserved.";
            }
            finally
            {
                // Refreshed in finally so the shown push status reflects the attempt on success
                // and on failure alike.
                pushSupport.Text = PushSupportText();
                reconnect.IsEnabled = true;
            }
        };
        panel.Children.Add(reconnect);
        panel.Children.Add(new TextBlock
        {
            Text = "Reconnects notifications on this device. If its saved notification connection cannot be used, pending notification deliveries for that connection may be retired. Messages and sign-in are preserved.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(status);
        var diagnostics = new Microsoft.UI.Xaml.Controls.Expander
        {
            Header = "Diagnostics",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = panel
        };
        // Both texts are re-read on every expand, so they show the App's state at the moment the
        // panel opens rather than at construction.
        diagnostics.Expanding += (_, _) =>
        {
            pushSupport.Text = PushSupportText();
            sessionRecovery.Text = SessionRecoveryText();
        };
        Content = diagnostics;
    }

    /// <summary>
    /// Falls back when the application is not an App or when the App method returns null.
    /// </summary>
    internal static string SessionRecoveryText()
        => (Application.Current as App)?.SessionRecoverySupportText()
           ?? "Session recovery: unobserved.";

    internal static string PushSupportText()
        => (Application.Current as App)?.NotificationSupportText()
           ?? "Push support: unobserved.";
}
