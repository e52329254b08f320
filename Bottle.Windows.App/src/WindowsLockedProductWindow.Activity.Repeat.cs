// Repeats LoadCurrentAccountChoicesAsync of WindowsLockedProductWindow.Activity.cs, whose built copy runs on AccountChoicesLoader (WindowsLockedProductWindow.Admissions.cs); moved here from WindowsLockedProductWindow.Activity.cs.
    private async Task LoadCurrentAccountChoicesAsync()
    {
        // The request counter and the account are captured here. Current() turns false once the
        // command epoch moves, another load starts or the scope account changes, and it is checked
        // again after each await.
        var request = ++_activityScopeRequest;
        var account = _activityScopeAccount;
        var admission = _runtime.CaptureCurrentCommandEpoch();
        bool Current() => _runtime.IsCurrentCommandEpoch(admission)
            && request == _activityScopeRequest && account == _activityScopeAccount;
        _activityScopeMenu.Children.Clear();
        _activityScopeMenu.Children.Add(new TextBlock
        {
            Text = _runtime.CanReadCurrentWindows ? "Loading accounts…" : "Accounts unavailable",
        });
        if (!Current()) return;
        // seenCursors keeps a cursor from being requested twice in one run. seenAccounts stops
        // rendering when an account id repeats.
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        var seenAccounts = new HashSet<string>(StringComparer.Ordinal);
        CurrentAccounts? snapshot = null;
        var first = true;
        var loading = false;
        _accountChoicesCursor = null;
        // The loader and its currency check are kept in fields so they can be invoked again for
        // later pages of this same run.
        _accountChoicesCurrent = Current;
        _accountChoicesLoad = async () =>
        {
            // The loader skips when the run is stale or a page is already loading. While the
            // lifetime is not cancelled, any page after the first also needs a cursor that this
            // run has not used yet.
            if (!Current() || loading || !_lifetime.IsCancellationRequested && !first &&
                (_accountChoicesCursor is null || !seenCursors.Add(_accountChoicesCursor))) return;
            loading = true;
            var firstPage = first;
            first = false;
            // The first page is requested with a null cursor, and later pages use the stored next
            // cursor.
            var page = await _runtime.CurrentReceipts.ListAccountsAsync(
                _runtime.Context, firstPage ? null : _accountChoicesCursor, _lifetime.Token);
            loading = false;
            if (!Current()) return;
            _accountChoicesCursor = page.NextPageToken;
            // The first page fixes AccountsAsOf. A later page with a different AccountsAsOf
            // throws, so one list never mixes two snapshots, and matching pages are appended to
            // the snapshot.
            if (firstPage)
            {
                snapshot = new CurrentAccounts(page.AccountsAsOf, "", null, page.Accounts);
                _accountsAsOf = page.AccountsAsOf;
            }
            else if (!string.Equals(_accountsAsOf, page.AccountsAsOf, StringComparison.Ordinal) ||
                snapshot is null) throw new InvalidOperationException(
                "The conversation account list changed while loading.");
            else snapshot = snapshot with
            {
                Accounts = [.. snapshot.Accounts, .. page.Accounts],
            };
            foreach (var row in page.Accounts)
            {
                // A repeated account id ends the rendering of this page.
                if (!seenAccounts.Add(row.AccountId)) return;
                var choice = new ConversationAccountChoice(
                    row.AccountId, row.ScopeAccountId, row.Address, row.Provider);
                var check = new CheckBox
                {
                    Content = row.Address,
                    IsChecked = string.Equals(
                        row.ScopeAccountId, account, StringComparison.Ordinal),
                    MinWidth = 280,
                    Tag = choice,
                };
                // Checking one box unchecks every other box in the menu, so the choices stay
                // exclusive.
                check.Checked += (_, _) =>
                {
                    foreach (var child in _activityScopeMenu.Children.OfType<CheckBox>())
                    {
                        var isSelected = ReferenceEquals(child, check);
                        child.IsChecked = isSelected;
                        if (isSelected) ToolTipService.SetToolTip(child, null);
                    }
                };
                // If a box is unchecked while no other box is checked, it is checked again. One
                // account always stays selected, and the tooltip explains how to switch.
                check.Unchecked += (_, _) =>
                {
                    if (_activityScopeMenu.Children.OfType<CheckBox>().Any(child => child.IsChecked == true)) return;
                    check.IsChecked = true;
                    ToolTipService.SetToolTip(check, "Select another account to switch");
                };
                check.Checked += async (_, _) =>
                {
                    if (!Current()) return;
                    try
                    {
                        var scope = choice.ScopeAccountId;
                        // A new epoch is captured for the switch itself. Only a 409 conflict
                        // re-establishes the baseline and retries once with the refreshed
                        // _accountsAsOf, and other failures reach the handler below.
                        var admission = _runtime.CaptureCurrentCommandEpoch();
                        CurrentActivityWindow window;
                        try
                        {
                            window = await _runtime.CurrentReceipts.OpenAccountSummariesAsync(
                                _runtime.Context, row.AccountId, snapshot!.AccountsAsOf,
                                _authoritativeProjectionRevision, _lifetime.Token);
                        }
                        catch (LockedOperationException exception) when (
                            exception.Status == HttpStatusCode.Conflict)
                        {
                            await EstablishCurrentBaselineAsync();
                            window = await _runtime.CurrentReceipts.OpenAccountSummariesAsync(
                                _runtime.Context, row.AccountId, _accountsAsOf,
                                _authoritativeProjectionRevision, _lifetime.Token);
                        }
                        // The window is dropped if the epoch moved during the open or if
                        // OpenCurrentWindow refuses it.
                        if (!_runtime.IsCurrentCommandEpoch(admission)) return;
                        if (!OpenCurrentWindow(window)) return;
                        // The scope switches, and the catalog paging state is reset to the new
                        // window's first page.
                        _activityScopeAccount = scope;
                        DisplayCurrentWindow();
                        UpdateActivityScopeLabel();
                        _currentCatalogCursor = window.NewerCursor;
                        _currentCatalogPage = new(window.Conversations, window.NewerCursor);
                        _catalogPrevious.Clear();
                        _catalogRenderedPages.Clear();
                        _catalogPreviousTrimmed = false;
                        _catalogPageDirection = null;
                        PublishCatalog(window.Conversations);
                        if (_currentWindowBodies.Count > 0)
                            await PublishConversationResponseAsync(_currentWindowBodies.Values.First(), false);
                        // The menu is rebuilt through a fresh call. That call bumps
                        // _activityScopeRequest, and the new scope account also turns this run's
                        // Current() false, so this run's pending page loads stop.
                        _accountChoicesCursor = null;
                        _activityScopeMenu.Children.Clear();
                        _activityScopeMenu.Children.Add(new TextBlock { Text = "Loading accounts…" });
                        _activityScopeAsOf = null;
                        _activityScopeChoices.Hide();
                        await LoadCurrentAccountChoicesAsync();
                    }
                    catch (Exception exception) { await HandleWorkspaceErrorAsync(exception, WorkspaceFailureStage.ActivityLoad); }
                };
                ToolTipService.SetToolTip(
                    check, row.ScopeAccountId == _activityScopeAccount ? "Selected" : "Select to switch");
                _activityScopeMenu.Children.Add(check);
            }
        };
        // More pages are fetched here only while the run is current, the menu has no children and
        // a next cursor exists. Otherwise further pages wait for _accountChoicesLoad to be invoked
        // again.
        do await _accountChoicesLoad();
        while (Current() && _activityScopeMenu.Children.Count == 0 && _accountChoicesCursor is not null);
    }
