// Repeats the field block of WindowsLockedProductWindow.cs and the profile command PresentProfileAsync of WindowsLockedProductWindow.Dialogs.cs (the built copies); moved here from WindowsLockedProductWindow.MessagesSurface.cs.
    private readonly CancellationTokenSource _lifetime = new();
    // Single selection with item clicks off: choosing a conversation raises SelectionChanged, not
    // ItemClick.
    private readonly ListView _activityConversations = new() { SelectionMode = ListViewSelectionMode.Single, IsItemClickEnabled = false };
    // The reverse of the list above: rows never become selected and respond only through
    // ItemClick.
    private readonly ListView _activityItems = new() {
        SelectionMode = ListViewSelectionMode.None,
        IsItemClickEnabled = true,
        SelectedItem = null,
        HorizontalContentAlignment = HorizontalAlignment.Stretch
    };
    private readonly TextBlock _activityStatus = Text(true);
    private WindowsWorkspaceResources _workspaceResources = null!;
    private readonly DropDownButton _activityScope = new();
    private readonly Flyout _activityScopeChoices = new();
    private readonly StackPanel _activityScopeMenu = new() {
        Spacing = 8,
        Padding = new Thickness(16)
    };
    // Until replaced, loading account choices completes at once and the current check reports
    // false.
    private Func<Task> _accountChoicesLoad = () => Task.CompletedTask;
    private Func<bool> _accountChoicesCurrent = () => false;
    private string? _accountChoicesCursor;
    private long _activityScopeRequest;
    private Button _activityJump = null!;
    private Grid _messageSurface = null!;
    private Grid _messageListPane = null!;
    private Grid _messageDetail = null!;
    private FrameworkElement _messageDivider = null!;
    private Button _messageBack = null!;
    private FrameworkElement _messageEmpty = null!;
    private FrameworkElement _messageHistoryNavigation = null!;
    private ContentControl _workspacePage = null!;
    private Grid _workspaceSurface = null!;
    private Border _inlineCompose = null!;
    private ScrollViewer _inlineComposeScroll = null!;
    private bool _messagesShowList = true;
    private NavigationView _navigation = null!;
    private Views.LockedComposePane _composer = null!;
    private string? _workspacePageKey;

    // Returns at once without a current context or when the dialog yields no input. On success it
    // rebuilds _current from the returned environment, refreshes the header text, reloads for the
    // scope and then closes. Cancellation of the lifetime is swallowed silently; an HTTP failure
    // or any other failure leaves an error text instead.
    private async Task ShowProfileAsync() {
        if (_current is null) return;
        var input = await ProfileDialog.ShowAsync(Content.XamlRoot, _current);
        if (input is null) return;
        Busy = true; ErrorText = null;
        try {
            var environment = await _client.UpdateLockedProfileAsync(input, _lifetime.Token);
            _current = LockedOrganizationContext.Create(environment);
            AccountText.Text = "Unlocked · " + _current.Display;
            await ReloadForScopeAsync(default);
            // Close runs only after the reload has finished; an exception from the reload skips it
            // and lands in the catch clauses below.
            Close();
        } catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) {
        } catch (HttpRequestException) {
            ErrorText = "Could not save your profile. Try again..";
        } catch {
            ErrorText = "Could not save your profile. Try again.";
        } finally {
            // After lifetime cancellation Busy is left as it is, so no UI state is touched once
            // the window is shutting down.
            if (!_lifetime.IsCancellationRequested) Busy = false;
        }
    }
