/*
 * Hosts the main shell window: it builds a ShellViewModel, either empty or wired to each service
 * the runtime exposes, and routes button, list and navigation events to view-model calls. When a
 * runtime is supplied, the window subscribes to its notification, realtime-invalidation and
 * compose-presence events and starts a one-second dispatcher timer. Event callbacks queue their
 * view-model work onto the UI dispatcher. Sign-in and sign-out go through injected callbacks, and
 * whether each callback is present decides which account buttons show. One cancellation source
 * links SMS, contact, crew, inbox and account operations to the window's lifetime. Closing the
 * window cancels that source, detaches the runtime handlers, stops the timer and disposes the
 * runtime.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.App.Services;
using Bottle.Windows.App.ViewModels;
using Bottle.Windows.Core.State;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace Bottle.Windows.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Null when the window runs without a session; then no runtime events are subscribed and
    /// closing disposes nothing.
    /// </summary>
    private readonly WindowsLiveRuntime? _runtime;
    /// <summary>
    /// When null, the sign-in button is collapsed and OnSignIn returns at once.
    /// </summary>
    private readonly Func<CancellationToken, Task>? _signIn;
    private readonly Func<CancellationToken, Task>? _signOut;
    /// <summary>
    /// Awaited only after a realtime invalidation whose Purge flag is set, once the view model has
    /// applied it.
    /// </summary>
    private readonly Func<Task>? _sessionRevoked;
    /// <summary>
    /// OnClosed cancels and then disposes this source, so work given _lifetime.Token stops when the
    /// window closes; handlers that pass CancellationToken.None are not affected by closing.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Created only when a runtime exists; it stays null otherwise, which OnClosed checks.
    /// </summary>
    private readonly DispatcherQueueTimer? _composePresenceTimer;
    public MainWindow(
        WindowsLiveRuntime? runtime = null,
        Func<CancellationToken, Task>? signIn = null,
        Func<CancellationToken, Task>? signOut = null,
        Func<Task>? sessionRevoked = null)
    {
        _runtime = runtime;
        _signIn = signIn;
        _signOut = signOut;
        _sessionRevoked = sessionRevoked;
        // Without a runtime the parameterless view model is used, so the shell renders with no
        // live services behind it.
        ViewModel = runtime is null
            ? new ShellViewModel()
            : new ShellViewModel(
                runtime.Conversations,
                runtime.Compose,
                runtime.Mail,
                runtime.Voice,
                runtime.ThreadDigests,
                runtime.NotificationService,
                runtime.Context,
                runtime.Documents,
                runtime.Reads,
                runtime.Directory,
                runtime.InternalChat,
                runtime.Contacts,
                runtime.Crews,
                runtime.InternalChatWorkspace,
                runtime.InboxRoutes,
                runtime.SmsInitiation,
                runtime.SmsMessaging,
                runtime.ComposePresence);
        // Named controls such as AccountButton and SignInButton are created by this call, so the
        // text and visibility settings below must come after it.
        InitializeComponent();
        AccountButton.Content = runtime is null ? "Sign in" : "Account";
        SignInButton.Visibility = signIn is null ? Visibility.Collapsed : Visibility.Visible;
        SignOutButton.Visibility = signOut is null ? Visibility.Collapsed : Visibility.Visible;
        AccountStatus.Text = runtime is null
            ? "Sign in through Bottle in your system browser. Your SSO password never enters this app."
            : "This Windows app holds only a revocable Bottle product session.";
        // Keep the default system title bar, which already sits above content.
        ExtendsContentIntoTitleBar = false;
        // OnClosed reverses the subscriptions and the timer set up below and disposes the runtime.
        Closed += OnClosed;
        if (runtime is not null)
        {
            runtime.Notifications.Changed += OnNotificationSnapshot;
            runtime.Realtime.MetadataInvalidated += OnCommunicationsMetadataInvalidated;
            runtime.ComposePresence.Changed += OnComposePresenceChanged;
            // A timer from this window's DispatcherQueue ticks on the UI thread, so
            // OnComposePresenceTick calls the view model directly; each one-second tick refreshes
            // presence even when no Changed event arrives.
            _composePresenceTimer = DispatcherQueue.CreateTimer();
            _composePresenceTimer.Interval = TimeSpan.FromSeconds(1);
            _composePresenceTimer.Tick += OnComposePresenceTick;
            _composePresenceTimer.Start();
        }
        // The call is not awaited, so the constructor returns while loading may still be running.
        ViewModel.LoadAsync();
    }
    public ShellViewModel ViewModel { get; }
    /// <summary>
    /// The cast yields null when the selection is cleared or the item has another type, which
    /// clears Selected.
    /// </summary>
    private void OnConversationSelected(object sender, SelectionChangedEventArgs args)
        => ViewModel.Selected = ConversationList.SelectedItem as ConversationRowViewModel;

    private void OnActivitySelected(object sender, SelectionChangedEventArgs args)
        => ViewModel.SelectedActivity = ActivityList.SelectedItem as ActivityRowViewModel;

    private async void OnDiscloseEmail(object sender, RoutedEventArgs args)
    {
        // The fetch is awaited before DisclosureHtml is checked; a null result collapses the web
        // view, so an earlier message is no longer shown.
        await ViewModel.LoadDisclosedBodyAsync(CancellationToken.None);
        if (ViewModel.DisclosureHtml is null)
        {
            RichEmailView.Visibility = Visibility.Collapsed;
            return;
        }
        // The body HTML is concatenated into the document unchanged; with default-src 'none' and
        // no script-src entry, scripts are blocked too, while style-src 'unsafe-inline' still lets
        // the message's inline styles render.
        RichEmailView.Visibility = Visibility.Visible;
        // The persisted/requested document is untrusted input: WebView2 receives a
        // complete HTML document with an explicit CSP that blocks remote content.
        RichEmailView.NavigateToString(
            "<!doctype html><html><head>" +
            "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src 'none'; media-src 'none'; connect-src 'none'; frame-src 'none'; style-src 'unsafe-inline'\">" +
            "<meta name=\"color-scheme\" content=\"light dark\">" +
            "</head><body>" + ViewModel.DisclosureHtml + "</body></html>");
    }

    private async void OnDiscloseTranscript(object sender, RoutedEventArgs args)
    {
        // Awaited first so the expander opens on the newly disclosed text rather than on the
        // earlier content.
        await ViewModel.DiscloseSelectedTranscriptAsync(CancellationToken.None);
        // Explicit disclosure reveals the persisted text. Keep it visible and
        // focused.
        CallTranscriptExpander.IsExpanded = true;
        TranscriptText.Focus(FocusState.Programmatic);
    }

    private async void OnRefreshThreadDigest(object sender, RoutedEventArgs args)
    {
        // The refresh finishes before the expander opens and focus moves, so the user lands on the
        // updated digest.
        await ViewModel.RefreshSelectedThreadDigestAsync(CancellationToken.None);
        ThreadDigestExpander.IsExpanded = true;
        ThreadDigestText.Focus(FocusState.Programmatic);
    }

    private void OnReviewThreadDigestSource(object sender, RoutedEventArgs args)
    {
        // Select the digest's source activity in the activity list.
        var source = ViewModel.SelectThreadDigestSource();
        // A null result leaves the activity list's selection, scroll position and focus unchanged.
        if (source is null)
        {
            return;
        }
        ActivityList.SelectedItem = source;
        // Scrolling brings the source row into view in a long list, and focus then moves to the
        // list for keyboard users.
        ActivityList.ScrollIntoView(source);
        ActivityList.Focus(FocusState.Programmatic);
    }

    private async void OnNotifications(object sender, RoutedEventArgs args)
    {
        // Both requests run at the same time; the handler finishes only after both tasks complete.
        await Task.WhenAll(
            ViewModel.RefreshNotificationsAsync(CancellationToken.None),
            ViewModel.LoadNotificationPreferencesAsync(CancellationToken.None));
    }

    private async void OnSaveNotificationPreferences(object sender, RoutedEventArgs args)
    {
        await ViewModel.SaveNotificationPreferencesAsync(CancellationToken.None);
    }

    private void OnCopyDiagnostics(object sender, RoutedEventArgs args)
    {
        // Copy only local support metadata; transfer is an explicit user paste
        // into a ticket and never occurs automatically.
        try
        {
            var package = new DataPackage();
            package.SetText(ViewModel.BuildDiagnostics.CopyText);
            Clipboard.SetContent(package);
            // Flush keeps the copied text on the clipboard after the app exits.
            Clipboard.Flush();
            // Success is reported only after the clipboard calls succeed; any exception from
            // building, setting or flushing the package is reported as false.
            ViewModel.ReportDiagnosticsCopy(true);
        }
        catch (Exception)
        {
            ViewModel.ReportDiagnosticsCopy(false);
        }
    }

    private async void OnNotificationSelected(object sender, SelectionChangedEventArgs args)
    {
        // The pattern rejects null, so the selection reset below re-enters this handler and
        // returns straight away.
        if (NotificationList.SelectedItem is not NotificationRowViewModel notification)
        {
            return;
        }
        // Clearing the selection lets the same notification be chosen again later, so the list
        // acts as a set of actions.
        NotificationList.SelectedItem = null;
        await ViewModel.OpenNotificationAsync(notification, CancellationToken.None);
        // Focus moves to the conversation list after the notification has been opened.
        ConversationList.Focus(FocusState.Programmatic);
    }

    private void OnNotificationSnapshot(NotificationCenterSnapshot snapshot)
    {
        // Snapshot events can arrive off the UI thread, and the lambda captures this snapshot so
        // the view model applies it on the dispatcher. If TryEnqueue returns false, the snapshot
        // is dropped.
        _ = DispatcherQueue.TryEnqueue(() => ViewModel.ApplyNotificationSnapshot(snapshot));
    }

    private void OnComposePresenceChanged()
    {
        // Same marshalling as for snapshots; the presence roster is refreshed on the UI thread,
        // and a failed enqueue is ignored.
        _ = DispatcherQueue.TryEnqueue(() => ViewModel.RefreshComposePresence());
    }

    private void OnComposePresenceTick(DispatcherQueueTimer sender, object args)
    {
        // The local timer only refreshes the compose presence roster.
        ViewModel.RefreshComposePresence();
    }

    /// <summary>
    /// The returned task lets the realtime client await the UI-side work. It completes after the
    /// three apply calls and any web-view clearing, faults with their exception, or is cancelled if
    /// the dispatcher rejects the work item.
    /// </summary>
    private Task OnCommunicationsMetadataInvalidated(
        CommunicationsInvalidation invalidation,
        CancellationToken cancellationToken)
    {
        // The realtime client callback never mutates UI collections. Queue to
        // the real dispatcher.
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                // Communications, directory and inbox invalidations are applied in that order, and
                // each is awaited before the next starts.
                await ViewModel.ApplyCommunicationsInvalidationAsync(
                    invalidation, cancellationToken);
                await ViewModel.ApplyDirectoryInvalidationAsync(
                    invalidation, cancellationToken);
                await ViewModel.ApplyInboxInvalidationAsync(invalidation, cancellationToken);
                // The web view is cleared on a purge, on any "mailboxes" change, or when the view
                // model holds no inbox HTML. For example, Purge false, Resource "threads" and
                // non-null InboxDisclosureHtml leave it showing.
                if (invalidation.Purge || invalidation.Resource == "mailboxes" ||
                    ViewModel.InboxDisclosureHtml is null)
                {
                    ClearInboxWebDisclosure();
                }
                // Completion is signalled before the session-revoked callback, so the caller's
                // await does not include revocation handling; an exception from that callback
                // reaches the catch, where TrySetException returns false because the task has
                // already completed.
                completion.TrySetResult();
                if (invalidation.Purge && _sessionRevoked is not null)
                {
                    await _sessionRevoked();
                }
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        }))
        {
            // TryEnqueue returns false when the dispatcher queue is shutting down; the task is
            // then cancelled, not left pending.
            completion.SetCanceled(cancellationToken);
        }
        return completion.Task;
    }

    private void OnRichEmailNavigationStarting(
        WebView2 sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs args)
    {
        // Only the local inert document is permitted in this control.
        if (args.Uri != "about:blank")
        {
            // This also cancels navigation started from inside the rendered message, such as a
            // clicked link.
            args.Cancel = true;
        }
    }

    private async void OnCreateDraft(object sender, RoutedEventArgs args)
    {
        // The compose values are read from the view model's bound properties, not from the
        // controls.
        await ViewModel.SaveDraftAsync(
            ViewModel.ComposeBody,
            CancellationToken.None,
            ViewModel.SelectedFromIdentity,
            ViewModel.ComposeRecipient,
            ViewModel.ComposeSubject);
    }

    private async void OnLoadSmsNumbers(object sender, RoutedEventArgs args)
    {
        // The SMS handlers pass _lifetime.Token, so closing the window cancels them; the draft,
        // read and pin handlers pass CancellationToken.None.
        await ViewModel.LoadSmsNumbersAsync(_lifetime.Token);
    }

    private async void OnSearchSmsContacts(object sender, RoutedEventArgs args)
    {
        await ViewModel.SearchSmsContactsAsync(_lifetime.Token);
    }

    private async void OnStartSmsConversation(object sender, RoutedEventArgs args)
    {
        await ViewModel.StartSmsConversationAsync(_lifetime.Token);
    }

    private async void OnRefreshSmsMessages(object sender, RoutedEventArgs args)
    {
        await ViewModel.RefreshSelectedSmsAsync(_lifetime.Token);
    }

    private async void OnSendSmsReply(object sender, RoutedEventArgs args)
    {
        await ViewModel.SendSmsReplyAsync(_lifetime.Token);
    }

    private async void OnRefreshDraft(object sender, RoutedEventArgs args)
    {
        await ViewModel.RefreshDraftAsync(CancellationToken.None);
    }

    private async void OnSendDraft(object sender, RoutedEventArgs args)
    {
        // The boolean is the only difference from OnSendAnyway, which passes true for the same
        // draft.
        await ViewModel.SendDraftAsync(false, CancellationToken.None);
    }

    private async void OnSendAnyway(object sender, RoutedEventArgs args)
    {
        await ViewModel.SendDraftAsync(true, CancellationToken.None);
    }

    private async void OnMarkRead(object sender, RoutedEventArgs args)
    {
        await ViewModel.MarkReadAsync(CancellationToken.None);
    }

    private async void OnPin(object sender, RoutedEventArgs args)
    {
        await ViewModel.SetPinAsync(true, CancellationToken.None);
    }

    private async void OnUnpin(object sender, RoutedEventArgs args)
    {
        await ViewModel.SetPinAsync(false, CancellationToken.None);
    }

    private async void OnToggleWorkState(object sender, RoutedEventArgs args)
    {
        await ViewModel.ToggleSelectedWorkStateAsync(CancellationToken.None);
    }

    private async void OnMoveInboxThread(object sender, RoutedEventArgs args)
    {
        // The operation string comes from the clicked element's Tag; a sender without a string Tag
        // does nothing.
        if (sender is not FrameworkElement { Tag: string operation })
        {
            return;
        }
        await ViewModel.MoveSelectedInboxThreadAsync(operation, CancellationToken.None);
    }

    private async void OnSearchAssociationContacts(object sender, RoutedEventArgs args)
    {
        await ViewModel.SearchAssociationContactsAsync(_lifetime.Token);
    }

    private async void OnAssociateInboundContact(object sender, RoutedEventArgs args)
    {
        await ViewModel.AssociateSelectedInboundAsync(_lifetime.Token);
    }

    private async void OnCreateInboundContact(object sender, RoutedEventArgs args)
    {
        await ViewModel.CreateContactForSelectedInboundAsync(_lifetime.Token);
    }

    private async void OnAddInternalNote(object sender, RoutedEventArgs args)
    {
        await ViewModel.AddInternalNoteAsync(InternalNoteText.Text, CancellationToken.None);
        // The box is cleared only after AddInternalNoteAsync finishes; if that call throws, this
        // line is skipped and the text remains.
        InternalNoteText.Text = string.Empty;
    }

    private async void OnRemoveDraftAttachment(object sender, RoutedEventArgs args)
    {
        // Only buttons whose DataContext is a draft attachment row remove anything; any other
        // sender is ignored.
        if (sender is Button { DataContext: DraftAttachmentRowViewModel attachment })
        {
            await ViewModel.RemoveAttachmentAsync(attachment, _lifetime.Token);
        }
    }

    private async void OnClosed(object sender, WindowEventArgs args)
    {
        // Cancelling first signals pending SMS, contact, crew, inbox and account operations before
        // the runtime they use is disposed.
        _lifetime.Cancel();
        if (_runtime is not null)
        {
            // Detaching before disposal stops runtime events from queuing work for a window that
            // has closed.
            _runtime.Notifications.Changed -= OnNotificationSnapshot;
            _runtime.Realtime.MetadataInvalidated -= OnCommunicationsMetadataInvalidated;
            _runtime.ComposePresence.Changed -= OnComposePresenceChanged;
            if (_composePresenceTimer is not null)
            {
                _composePresenceTimer.Stop();
                _composePresenceTimer.Tick -= OnComposePresenceTick;
            }
            await _runtime.DisposeAsync();
        }
        // This runs after the awaited runtime disposal; the token was cancelled at the start of
        // this handler.
        _lifetime.Dispose();
    }

    private async void OnSignIn(object sender, RoutedEventArgs args)
    {
        if (_signIn is null)
        {
            return;
        }
        // Only a failure that is not a cancellation re-enables the button; success and
        // cancellation leave it disabled.
        SignInButton.IsEnabled = false;
        AccountStatus.Text = "Complete Bottle sign-in in your browser…";
        try
        {
            await _signIn(_lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            AccountStatus.Text = "Sign-in cancelled.";
        }
        catch (Exception)
        {
            // Do not disclose broker, endpoint, callback, token, or network detail.
            AccountStatus.Text = "Bottle sign-in could not be completed. Try again.";
            SignInButton.IsEnabled = true;
        }
    }

    private async void OnSignOut(object sender, RoutedEventArgs args)
    {
        if (_signOut is null)
        {
            return;
        }
        // As with sign-in, only a failure that is not a cancellation re-enables the button.
        SignOutButton.IsEnabled = false;
        AccountStatus.Text = "Signing out…";
        try
        {
            await _signOut(_lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            AccountStatus.Text = "Sign-out cancelled.";
        }
        catch (Exception)
        {
            AccountStatus.Text = "Bottle sign-out could not be completed. Try again.";
            SignOutButton.IsEnabled = true;
        }
    }

    private async void OnNavigationChanged(
        NavigationView sender,
        NavigationViewSelectionChangedEventArgs args)
    {
        // Tag is null when the container is not a NavigationViewItem or its Tag is not a string;
        // then every surface collapses and the title reads "Unavailable".
        string? tag = (args.SelectedItemContainer as NavigationViewItem)?.Tag as string;
        MessagesSurface.Visibility = tag == "messages" ? Visibility.Visible : Visibility.Collapsed;
        InboxSurface.Visibility = tag == "inbox" ? Visibility.Visible : Visibility.Collapsed;
        ContactsSurface.Visibility = tag == "contacts" ? Visibility.Visible : Visibility.Collapsed;
        CrewSurface.Visibility = tag == "crew" ? Visibility.Visible : Visibility.Collapsed;
        StatusBar.Title = tag switch
        {
            "messages" => "Protected foundation",
            "inbox" => "Inbox foundation",
            "contacts" => "Organization Contacts",
            "crew" => "Crew and internal chat",
            _ => "Unavailable"
        };
        // The message is the same for every tag; only the title changes.
        StatusBar.Message = "communications.v1 · Organization-scoped · telephony disabled";
        // Loads start after the visibility switch, so a surface appears before its data arrives,
        // and each selection of the tab calls its loader again.
        if (tag == "contacts")
        {
            await ViewModel.LoadContactsAsync(false, _lifetime.Token);
        }
        if (tag == "crew")
        {
            await ViewModel.LoadCrewsAsync(false, _lifetime.Token);
        }
        if (tag == "inbox")
        {
            await ViewModel.LoadInboxMailboxesAsync(_lifetime.Token);
        }
    }
}
