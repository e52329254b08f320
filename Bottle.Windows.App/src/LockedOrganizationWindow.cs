/*
 * A WinUI window lets the user pick one organization for a locked session whose credentials demand
 * a selection. On its first activation it pages through organizations from the bootstrap and fills
 * a single-selection list. Continue asks the bootstrap to select the chosen organization, checks
 * that the returned session is really scoped to it, then passes the new credentials to the
 * selected callback. Some HTTP failures go to the revoked callback instead of showing a retry
 * message. Closing the window cancels one shared token, which quietly ends any pending request.
 */
using Bottle.Windows.App.Services;
using Bottle.Windows.Core.Api;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Bottle.Windows.App;

/// Isolated selection-only window for opaque locked-session credentials.
public sealed class LockedOrganizationWindow : Window
{
    readonly WindowsLockedSessionBootstrap _bootstrap;
    readonly LockedNativeSessionCredentials _credentials;
    readonly Func<LockedNativeSessionCredentials, Task> _selected;
    readonly Func<Task> _revoked;
    /// <summary>
    /// Every bootstrap call takes this token, and Closed cancels it, so requests still running
    /// after the window closes end as OperationCanceledException and are ignored.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    readonly ListView _organizations = new() { SelectionMode = ListViewSelectionMode.Single };
    readonly Button _continue = new() { Content = "Continue", IsEnabled = false };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Activated fires again on every focus change, so this flag makes the organization load run at
    /// most once.
    /// </summary>
    bool _loaded;

    /// Creates a window backed only by an API-delivered required-selection response.
    public LockedOrganizationWindow(
        WindowsLockedSessionBootstrap bootstrap,
        LockedNativeSessionCredentials credentials,
        Func<LockedNativeSessionCredentials, Task> selected,
        Func<Task> revoked
    )
    {
        // The window accepts only credentials that still need a selection; any others are rejected
        // before the window is built.
        if (!credentials.RequiresOrganizationSelection)
            throw new InvalidOperationException("Organization selection is not required.");
        _bootstrap = bootstrap;
        _credentials = credentials;
        _selected = selected;
        _revoked = revoked;
        Title = "Choose a Bottle Organization";
        _organizations.DisplayMemberPath = nameof(LockedSessionOrganization.DisplayName);
        // Continue stays enabled only while the selected item is a LockedSessionOrganization, so
        // clearing the selection disables it again.
        _organizations.SelectionChanged += (_, _) =>
            _continue.IsEnabled = _organizations.SelectedItem is LockedSessionOrganization;
        _continue.Click += OnContinue;
        var layout = new Grid { Padding = new Thickness(32) };
        // There are three rows: the auto-sized header, the list filling the remaining height, and
        // the auto-sized status and button footer.
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.Children.Add(
            At(
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = "Choose your Organization", FontSize = 28 },
                        new TextBlock
                        {
                            Text =
                                "Bottle will scope this session before loading any mail, contacts, or settings.",
                            TextWrapping = TextWrapping.Wrap,
                        }
                    }
                },
                0
            )
        );
        layout.Children.Add(At(_organizations, 1));
        layout.Children.Add(
            At(
                new StackPanel
                {
                    Spacing = 8,
                    Children = { _status, _continue }
                },
                2
            )
        );
        Content = layout;
        Activated += OnActivated;
        Closed += (_, _) => _lifetime.Cancel();
    }

    async void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        if (_loaded || args.WindowActivationState == WindowActivationState.Deactivated)
            return;
        // The flag is set before the first await, so an activation that arrives while loading is
        // under way cannot start a second load.
        _loaded = true;
        _status.Text = "Loading Organizations…";
        try
        {
            string? cursor = null;
            // The first request sends a null cursor. A page with a NextCursor triggers another
            // request using that cursor, and a null one ends the loop.
            do
            {
                var page = await _bootstrap.ListOrganizationsAsync(
                    _credentials,
                    cursor,
                    _lifetime.Token
                );
                foreach (var organization in page.Organizations)
                    _organizations.Items.Add(organization);
                cursor = page.NextCursor;
            } while (cursor is not null);
            _status.Text =
                _organizations.Items.Count == 0
                    ? "No Organizations are available for this account."
                    : "Select one Organization to continue.";
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // On revocation the handler has already set the status text, so this method returns
            // without overwriting it.
            if (await HandleRevocationAsync(exception))
                return;
            _status.Text = "Organizations could not be loaded. No scoped data was opened.";
        }
    }

    async void OnContinue(object sender, RoutedEventArgs args)
    {
        if (
            _organizations.SelectedItem is not LockedSessionOrganization organization
        )
            return;
        // Disabling the button blocks a double submission while awaiting. It is re-enabled only on
        // a failure that is not a revocation; after a cancellation it stays disabled.
        _continue.IsEnabled = false;
        _status.Text = $"Selecting {organization.DisplayName}…";
        try
        {
            var selection = await _bootstrap.SelectOrganizationAsync(
                _credentials,
                organization.OrganizationId,
                _lifetime.Token
            );
            // If the response still asks for a selection, or names a different or missing active
            // organization, the throw below treats it as a failure and the retry message is shown.
            var activeId = selection.Session.ActiveOrganization?.OrganizationId;
            if (
                selection.RequiresOrganizationSelection
                || activeId != organization.OrganizationId
            )
                throw new InvalidOperationException(
                    "The selected Organization was not authorized."
                );
            // Any exception from the callback falls into the same catch blocks as a failed
            // request.
            await _selected(selection);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (await HandleRevocationAsync(exception))
                return;
            _status.Text = "That Organization could not be selected. Retry uses a new bounded request.";
            _continue.IsEnabled = true;
        }
    }

    async Task<bool> HandleRevocationAsync(Exception error)
    {
        // Returns true only for a LockedOperationException whose status is 401, 403, 410 or 412.
        // Any other error returns false, and the caller shows its own message.
        if (
            error is not LockedOperationException operation
            || operation.Status
                is not System.Net.HttpStatusCode.Unauthorized
                    and not System.Net.HttpStatusCode.Forbidden
                    and not System.Net.HttpStatusCode.Gone
                    and not System.Net.HttpStatusCode.PreconditionFailed
        )
            return false;
        _status.Text = "This locked session is no longer authorized.";
        await _revoked();
        return true;
    }

    /// <summary>
    /// Sets the attached Grid row and returns the same element, so it can be added to Children
    /// inline.
    /// </summary>
    static T At<T>(T element, int row) where T : FrameworkElement
    {
        Grid.SetRow(element, row);
        return element;
    }
}
