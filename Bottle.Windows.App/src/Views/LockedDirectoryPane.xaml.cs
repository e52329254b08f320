/*
 * Handles the directory pane's list selections, button clicks, paging hooks, contact reload,
 * runtime detach and chat admission checks. Selection handlers return early while
 * `_suppressSelection` is set or a `_pending` mutation exists. Otherwise they hand the async work
 * to `RunAsync`. Each paged list exposes three hooks: a can-page test, a loader run through
 * `RunPagingAsync`, and a generation value. `_chatGeneration` is bumped when a new chat starts, so
 * chat results that were started under an older value fail `IsCurrentChatAdmission`.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;
using Bottle.Windows.App.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Bottle.Windows.App.Views;

public sealed partial class LockedDirectoryPane : UserControl
{
    private sealed partial record PendingMutation(string Kind, string? Target, string? Key, string? RecipientKind, string? Text, LockedContactMutation? Contact, string? ETag,
        CompanyEndpointPending? Company = null,
        LockedConversationContactChoice? Handle = null);
    private sealed record CompanyEndpointPending(string Action, string CompanyId, string EndpointId, LockedContactEndpointCreate? Create, LockedContactEndpointUpdate? Update);

    private sealed record CompanyUserDraft(string CompanyId, string? ETag, string EndpointId, string Kind, string Value, string Label, bool Primary, bool Dirty, string Query);

    /// <summary>
    /// `async void` because it is an event handler. It returns when selection is suppressed or a
    /// mutation is pending, so a list click cannot start a load over pending state.
    /// </summary>
    private async void OnCompanySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelection || _pending is not null)
        {
            return;
        }
        if (_companies.SelectedItem is LockedContactCompany company)
        {
            await RunAsync(() => SelectCompanyAsync(company.ContactCompanyId), null);
        }
    }

    /// <summary>
    /// Unlike the other selection handlers, this one also stays idle while `_busy`. A selection
    /// that is not a `ListViewItem`, or whose `Tag` is not an endpoint, passes null to
    /// `ShowEndpoint`, which is the same path the new-endpoint button takes.
    /// </summary>
    private void OnCompanyEndpointSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_suppressSelection && !_busy && _pending is null)
        {
            ShowEndpoint((_companyEndpoints.SelectedItem as ListViewItem)?.Tag as LockedContactEndpoint);
        }
    }

    private void OnNewEndpointClick(object sender, RoutedEventArgs e)
    {
        if (_pending is null && !_busy)
        {
            ShowEndpoint(null);
        }
    }

    /// <summary>
    /// The save, unlink, compose, send and mark-read handlers check no flags of their own before
    /// calling `RunAsync`.
    /// </summary>
    private async void OnSaveEndpointClick(object sender, RoutedEventArgs e)
    {
        await RunAsync(SaveCompanyEndpointAsync, null);
    }

    private async void OnUnlinkEndpointClick(object sender, RoutedEventArgs e)
    {
        await RunAsync(UnlinkSelectedEndpointAsync, null);
    }

    private async void OnComposeEndpointClick(object sender, RoutedEventArgs e)
    {
        await RunAsync(ComposeCompanyEndpointAsync, null);
    }

    private async void OnContactSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelection || _pending is not null)
        {
            return;
        }
        if (_contacts.SelectedItem is LockedContactSummary item)
        {
            await RunAsync(() => SelectContactAsync(item.ContactId), null);
        }
    }

    private async void OnThreadSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelection || _pending is not null)
        {
            return;
        }
        if (_threads.SelectedItem is LockedChatThread item)
        {
            await RunAsync(() => SelectThreadAsync(item.ThreadId, null, null), null);
        }
    }

    /// <summary>
    /// Only a pending mutation blocks this handler; `_busy` does not.
    /// </summary>
    private void OnNewContactClick(object sender, RoutedEventArgs e)
    {
        if (_pending is null)
        {
            ShowContact(null);
        }
    }

    private void OnNewChatClick(object sender, RoutedEventArgs e)
    {
        if (_pending is not null)
        {
            return;
        }
        // Bumping the generation makes every chat admission or message page begun under the
        // previous value fail `IsCurrentChatAdmission` once it returns.
        _chatGeneration++;
        _creatingChat = true;
        _thread = null;
        _messageRows.Clear();
        _messagePaintAdmissions.Clear();
        _currentMessageAnchor = null;
        _messages.Items.Clear();
        _body.Text = "";
        _chatTitle.Text = "New internal conversation";
        // A null cursor makes `CanPageMessages` false, so an unsaved new chat offers no older
        // messages.
        _messageCursor = null;
        UpdateEnabled();
    }

    private async void OnSaveContactClick(object sender, RoutedEventArgs e)
    {
        await RunAsync(SaveContactAsync, null);
    }

    private async void OnSendClick(object sender, RoutedEventArgs e)
    {
        await RunAsync(SendAsync, null);
    }

    private async void OnMarkReadClick(object sender, RoutedEventArgs e)
    {
        await RunAsync(MarkReadAsync, null);
    }

    /// <summary>
    /// Contacts, threads and recipients each pair the shared `CanPage` test with their own page
    /// state's `Generation`.
    /// </summary>
    private bool CanPageContacts() => CanPage(_contactPages);

    private Task LoadMoreContactsAsync() => RunPagingAsync(() => LoadContactPageAsync(false));

    private long ContactPageGeneration() => _contactPages.Generation;

    private bool CanPageThreads() => CanPage(_threadPages);

    private Task LoadMoreThreadsAsync() => RunPagingAsync(() => LoadThreadPageAsync(false));

    private long ThreadPageGeneration() => _threadPages.Generation;

    private bool CanPageRecipients() => CanPage(_recipientPages);

    private Task LoadMoreRecipientsAsync() => RunPagingAsync(() => LoadRecipientPageAsync(false));

    private long RecipientPageGeneration() => _recipientPages.Generation;

    /// <summary>
    /// Message paging does not use `CanPage`. It needs no busy or refresh flag, no pending
    /// mutation, a non-null cursor, and runtime read access.
    /// </summary>
    private bool CanPageMessages() =>
        !_busy && !_refreshing && _pending is null && _messageCursor != null && _runtime.CanReadCurrentWindows;

    private Task LoadOlderMessagesAsync() => RunPagingAsync(async () =>
    {
        await LoadMessagesAsync(false, null, null, false);
    });

    private long MessagePageGeneration() => _chatGeneration;

    private async Task ReloadContactAsync()
    {
        // When a contact update is pending, the current server copy replaces the pending edit and
        // the user is told to review it. Otherwise, with no pending mutation, the selected contact
        // is simply reselected.
        var pending = _pending;
        if (pending is not null && pending.Kind == "contact_update" && pending.Target is { } contactId)
        {
            var current = await _runtime.Contacts.ReadAsync(_runtime.Context, contactId, _ct);
            Ready(false);
            await ClearPendingAsync();
            ShowContact(current);
            _status.Text = "Latest contact loaded. Review it before saving another change.";
            return;
        }
        if (_contact is not null && _pending is null)
        {
            await SelectContactAsync(_contact.Contact.ContactId);
        }
    }

    private void DetachRuntime()
    {
        // Both runtime events are unsubscribed before the view is cleared. The clearing is queued
        // on the control's `DispatcherQueue` rather than run inline.
        _runtime.ReadinessChanged -= OnReadinessChanged;
        _runtime.ConfirmedWithdrawal -= OnSharedChatWithdrawal;
        DispatcherQueue.TryEnqueue(ClearProtectedView);
    }

    /// <summary>
    /// Returns null when the item is not a `StackPanel` or its `Tag` is not a string.
    /// </summary>
    internal static string? ItemTag(object item) => (item as StackPanel)?.Tag as string;

    private bool IsCurrentChatAdmission(int generation, string? threadId, long epoch)
    {
        // Admission fails on cancellation, lost read access, or a changed generation. For example,
        // a load started at generation 3 is rejected after `OnNewChatClick` raises the generation
        // to 4.
        if (_ct.IsCancellationRequested || !_runtime.CanReadCurrentWindows || generation != _chatGeneration)
        {
            return false;
        }
        // The thread id must still match the shown thread and the command epoch must be current.
        // Even then, any other pending chat admission blocks this one.
        if (_thread?.Thread.ThreadId == threadId && _runtime.IsCurrentCommandEpoch(epoch))
        {
            return !HasPendingChatAdmission();
        }
        return false;
    }

    private void EnsureFlushOwner(Func<bool>? currentOwner, CancellationToken ct)
    {
        // With no owner check supplied, the pane is marked not ready and the call returns without
        // throwing.
        if (currentOwner is null)
        {
            Ready(false);
            return;
        }
        // Cancellation is reported first. After that, a pane that is not restored, a runtime that
        // cannot retain authored work, or a failed owner check each abort the flush with an
        // exception.
        ct.ThrowIfCancellationRequested();
        if (!_restored || !_runtime.CanRetainAuthoredWork || !currentOwner())
        {
            throw new InvalidOperationException("Directory draft owner changed during local flush.");
        }
    }
}
