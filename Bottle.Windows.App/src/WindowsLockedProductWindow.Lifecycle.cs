/*
 * Creates the workspace window and connects it to the runtime. The constructor stores the runtime
 * and the session callbacks, and links a cancellation source to the runtime's lifetime. It also
 * attaches the selection handlers. InitializeWorkspace resolves the workspace resources, builds
 * the UI, wires message history and observation, and subscribes to the runtime events. The Closed
 * handler unsubscribes those runtime events. PrepareForegroundAsync prepares the runtime and loads
 * the first conversation list, and OnActivated tracks the foreground state.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Bottle.Windows.App.Services;
using WinUIApplication = Microsoft.UI.Xaml.Application;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Numerics;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window
{
    private bool _activitySelectedPage, _accountSelectionEnabled, _folderSelectionEnabled, _messagesSelectable;
    private bool _observationPointer, _visitBaselineEstablished;
    private long _openingAttemptSequence, _openingPassSequence;
    private bool _refreshRunning, _responsePublished;
    private bool _responseRestoring, _catalogAwaitFirstView;
    private ScrollViewer? _responseScroll;
    private ConversationActivityPage? _currentCatalogPage;
    private ConversationResponsePage? _currentResponse;
    private string? _renderedResponseCursor, _visibleResponseCursor, _nextResponseCursor;
    private long _responseRequest, _attachmentRequest;
    private string? _historyMessageId;
    private string? _mailVisibleMessageId;
    private int _visitOpenAttempt;
    private string _searchScope, _searchScopeId, _searchResultSortMode;
    private string? _searchScopeAccount, _searchResultSortCursor;
    private bool _searchResultSortLast;
    private MenuFlyout? _searchFilterMenu;
    private SemaphoreSlim? _savedSearchGate;
    private string _workspacaSearch;
    private bool _workspaceStatusView;

    public WindowsLockedProductWindow(
        WindowsLockedProductApiRuntime runtime,
        Func<CancellationToken, Task> logout,
        Func<Task> revoked,
        Func<Task> refreshSession)
    {
        _runtime = runtime;
        // Because the source is linked, runtime cancellation also cancels the window's work;
        // cancelling it on close stops only this window's operations.
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(runtime.LifetimeToken);
        _logout = logout;
        _revoked = revoked;
        _refreshSession = refreshSession;
        Title = "Bottle";
        _accounts.SelectionChanged += OnAccountSelected;
        _folders.SelectionChanged += OnFolderSelected;
        _threads.SelectionChanged += OnThreadSelected;
        _activityConversations.SelectionChanged += OnActivityConversationSelected;
        _templates.SelectionChanged += OnTemplateSelected;
        _signatures.SelectionChanged += OnSignatureSelected;
        // Closing removes the runtime handlers added in InitializeWorkspace, so runtime events no
        // longer reach a closed window. It also stops the observation timer and cancels _lifetime.
        Closed += (_, _) =>
        {
            runtime.ConversationCache.PageCommitted -= OnCachePageCommitted;
            runtime.AuthoritativeRefreshRequested -= OnAuthoritativeRefresh;
            runtime.ReadinessChanged -= OnReadinessChanged;
            runtime.ConfirmedWithdrawal -= OnConfirmedWithdrawal;
            _observationTimer?.Stop();
            _lifetime.Cancel();
        };
    }

    internal void InitializeWorkspace()
    {
        // Single requires exactly one merged dictionary of this type; the lookup runs through
        // WindowsSignInFailure.At with the WorkspaceResources stage.
        _workspaceResources = WindowsSignInFailure.At(WindowsSignInFailureStage.WorkspaceResources,
            () => WinUIApplication.Current.Resources.MergedDictionaries
                .OfType<WindowsWorkspaceResources>().Single());
        BuildWorkspace();
        // History wiring and message observation run as one step under the WorkspaceHistory stage;
        // the lambda returns true only to give At a value.
        WindowsSignInFailure.At(WindowsSignInFailureStage.WorkspaceHistory, () =>
        {
            WireActivityHistory();
            StartMessageObservation();
            return true;
        });
        // Runtime events are subscribed only after the workspace is built and wired.
        Activated += OnActivated;
        _runtime.AuthoritativeRefreshRequested += OnAuthoritativeRefresh;
        _runtime.ReadinessChanged += OnReadinessChanged;
        _runtime.ConfirmedWithdrawal += OnConfirmedWithdrawal;
        _runtime.ConversationCache.PageCommitted += OnCachePageCommitted;
    }

    public async Task PrepareForegroundAsync()
    {
        // If the window closed while the runtime was being prepared, no list is loaded.
        await _runtime.PrepareForegroundAsync();
        if (_lifetime.IsCancellationRequested) return;
        // _loaded is set before the load, so even a failed first load stops OnActivated from
        // showing the verifying message.
        _loaded = true;
        try
        {
            await LoadActivityAsync();
        }
        catch (Exception exception)
        {
            // A failed first load leaves a status that points to Refresh instead of throwing to
            // the caller.
            await HandleAsync(exception, _activityStatus,
                "Current conversations could not be loaded. Retry Refresh.");
        }
    }

    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // Any activation state other than Deactivated counts as foreground for message
        // observation.
        _observationForeground = args.WindowActivationState != WindowActivationState.Deactivated;
        UpdateObservationVisibility();
        // The verifying message appears only before the first load, and only while the runtime
        // cannot yet present conversations.
        if (_loaded || args.WindowActivationState == WindowActivationState.Deactivated) return;
        if (!_runtime.CanPresentConversations)
            _activityStatus.Text = "Verifying your Organization…";
    }
}
