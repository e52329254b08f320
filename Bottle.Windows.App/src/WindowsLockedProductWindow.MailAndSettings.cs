/*
 * Drives the mail and settings panes of the locked window. Mail loading cascades: accounts are
 * paged in and filtered, then setting SelectedIndex to 0 lets the folder step and then the thread
 * step continue. Selecting a thread reads it, begins an activity visit and loads its history. The
 * shared `_mailEpoch` counter is incremented by each navigation step, and every await is followed
 * by a check that the epoch, runtime readiness and lifetime token are unchanged, so late results
 * from an abandoned step are dropped. Settings code reads and saves notification preferences under
 * an ETag and pages the template and signature catalogs, and all failures go through HandleAsync,
 * which maps HTTP statuses to user messages.
 */
using System.Text.Json;
using System.Linq;
using Bottle.Windows.App.ViewModels;
using Bottle.Windows.Core.Api;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Net;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window
{
    /// <summary>
    /// Re-reads one contact conversation, stores it as the selected activity and swaps it into the
    /// activity list in place, then shows the caller's status text.
    /// </summary>
    private async Task RefreshSelectedActivityAsync(string? contactConversationId, string status)
    {
        try
        {
            var conversation = await _runtime.Activity.ReadAsync(
                _runtime.Context,
                contactConversationId,
                _lifetime.Token);
            _selectedActivityConversation = conversation;
            ReplaceActivityConversation(conversation.Value);
            _activityStatus.Text = status;
        }
        catch (Exception problem)
        {
            // Clearing the cached selection on failure means later code sees no selected
            // conversation rather than a stale one.
            _selectedActivityConversation = null;
            await HandleAsync(
                problem,
                _activityStatus,
                "The current activity could not be refreshed.");
        }
    }
    /// <summary>
    /// Scans linearly for the first item with the same projection id, replaces it and selects it;
    /// if none matches, the list is left unchanged and nothing is inserted.
    /// </summary>
    private void ReplaceActivityConversation(
        LockedActivityConversation replacement
    )
    {
        for (var index = 0; index < _activityConversations.Items.Count; index += 1)
        {
            if (_activityConversations.Items[index] is
                    LockedActivityConversation current
                && current.ActivityConversationProjectionId ==
                    replacement.ActivityConversationProjectionId)
            {
                // Replacing at the same index keeps the list's order while refreshing the item's
                // data.
                _activityConversations.Items[index] = replacement;
                _activityConversations.SelectedIndex = index;
                return;
            }
        }
    }
    /// <summary>
    /// Loads every mail account page before touching the account list, so a failure part-way leaves
    /// the previously shown accounts in place.
    /// </summary>
    private async Task LoadMailAsync()
    {
        if (!_runtime.IsReady) return;
        ResetMailVisit();
        // Taking a new epoch here makes any in-flight folder, thread or disclosure work discard
        // its result.
        var epoch = ++_mailEpoch;
        _disclosedContent.Text = "";
        _attachments.Items.Clear();
        _mailStatus.Text = "Loading mail accounts…";
        try
        {
            var accounts = new List<LockedCommunicationAccount>();
            // Remembers every cursor seen, compared ordinally, so a server that hands back "a",
            // "b", then "a" again raises an error instead of paging forever.
            var cursors = new HashSet<string>(StringComparer.Ordinal);
            string? cursor = null;
            string? snapshot = null;
            do
            {
                // Requests pages of 100 accounts, starting with a null cursor for the first page.
                var result = await _runtime.EmailRead.ListAccountsAsync(
                    _runtime.Context	, cursor, 100, _lifetime.Token);
                if (epoch != _mailEpoch || !_runtime.IsReady || _lifetime.IsCancellationRequested)
                    return;
                // The first page fixes the snapshot revision; if page one reports R1 and page two
                // R2, the catalog changed mid-listing and the whole load fails.
                snapshot ??= result.Page.SnapshotRevision;
                if (snapshot != result.Page.SnapshotRevision)
                    throw new InvalidDataException("Mail account catalog changed during pagination. Refresh Inbox.");
                accounts.AddRange(result.Accounts);
                cursor = result.Page.NextCursor;
                if (cursor is not null && !cursors.Add(cursor))
                    throw new InvalidDataException("Mail account pagination repeated.");
            } while (cursor is not null);
            if (epoch != _mailEpoch || !_runtime.IsReady || _lifetime.IsCancellationRequested)
                return;
            _accounts.Items.Clear();
            // DistinctBy keeps the first occurrence of each account id, then only readable,
            // "active" accounts with the "email" channel enabled are shown.
            foreach (var account in accounts
                .DistinctBy(account => account.CommunicationAccountId)
                .Where(account => account.CanRead &&
                    account.State == "active" &&
                    account.EnabledChannels.Contains("email")))
            {
                _accounts.Items.Add(account);
            }
            _mailStatus.Text = _accounts.Items.Count == 0
                ? "No readable email accounts are available in this Organization."
                : "Choose a mail account.";
            // Selecting the first account lets the folder step continue the load chain without a
            // click.
            if (_accounts.Items.Count > 0) _accounts.SelectedIndex = 0;
        }
        catch (Exception problem)
        {
            await HandleAsync(problem, _mailStatus, "Mail could not be loaded.");
        }
    }
    /// <summary>
    /// Handles an account choice by clearing all downstream mail state (folders, threads, messages,
    /// cursors, disclosure) before listing that account's folders in a single call.
    /// </summary>
    private async void OnAccountSelected(
        object sender,
        SelectionChangedEventArgs args
    )
    {
        if (_accounts.SelectedItem is not LockedCommunicationAccount account) return;
        // The new epoch invalidates any account, thread or message load still awaiting a response.
        var epoch = ++_mailEpoch;
        ResetMailVisit();
        _disclosedContent.Text = "";
        _attachments.Items.Clear();
        _folders.Items.Clear();
        _threads.Items.Clear();
        _messages.Items.Clear();
        _mailThreadCursor = null;
        _mailOlderCursor = null;
        try
        {
            var folders = await _runtime.EmailRead.ListFoldersAsync(
                _runtime.Context,
                account.CommunicationAccountId,
                _lifetime.Token);
            if (epoch != _mailEpoch || !_runtime.IsReady || _lifetime.IsCancellationRequested)
                return;
            foreach (var folder in folders) _folders.Items.Add(folder);
            _mailStatus.Text = folders.Count == 0 ? "This account has no folders." : "Choose a folder.";
            // Selecting the first folder lets the thread listing continue the chain.
            if (_folders.Items.Count > 0) _folders.SelectedIndex = 0;
        }
        catch (Exception problem)
        {
            await HandleAsync(problem, _mailStatus, "Folders could not be loaded.");
        }
    }
    /// <summary>
    /// Needs both an account and a folder selected; it lists the first page of up to 100 threads
    /// and clears messages and cursors first.
    /// </summary>
    private async void OnFolderSelected(
        object sender,
        SelectionChangedEventArgs args
    )
    {
        if (_accounts.SelectedItem is not LockedCommunicationAccount account ||
            _folders.SelectedItem is not LockedEmailFolder folder) return;
        var epoch = ++_mailEpoch;
        ResetMailVisit();
        _disclosedContent.Text = "";
        _attachments.Items.Clear();
        _threads.Items.Clear();
        _messages.Items.Clear();
        _mailThreadCursor = null;
        _mailOlderCursor = null;
        try
        {
            var page = await _runtime.EmailRead.ListThreadsAsync(
                _runtime.Context,
                account.CommunicationAccountId,
                folder.FolderKey,
                null,
                null,
                100,
                _lifetime.Token);
            if (epoch != _mailEpoch || !_runtime.IsReady || _lifetime.IsCancellationRequested)
                return;
            foreach (var thread in page.Threads) _threads.Items.Add(thread);
            // The next cursor and snapshot revision are kept so later paging of this folder can
            // continue and detect catalog changes.
            _mailThreadCursor = page.Page.NextCursor;
            _mailThreadSnapshot = page.Page.SnapshotRevision;
            _mailStatus.Text = page.Threads.Count == 0 ? "This folder is empty." : "Choose a thread.";
        }
        catch (Exception problem)
        {
            await HandleAsync(problem, _mailStatus, "Threads could not be loaded.");
        }
    }
    /// <summary>
    /// Opens a thread: reads its current state, resolves its activity projection, begins a visit
    /// and loads the message history.
    /// </summary>
    private async void OnThreadSelected(
        object sender,
        SelectionChangedEventArgs args
    )
    {
        // While `_refreshingMailSelection` is set, selection changes are ignored, so updating the
        // thread list from code does not reopen a thread.
        if (_refreshingMailSelection ||
            _threads.SelectedItem is not LockedEmailThreadSummary selected)
            return;
        var epoch = ++_mailEpoch;
        ResetMailVisit();
        _disclosedContent.Text = "";
        _attachments.Items.Clear();
        _messages.Items.Clear();
        _mailOlderCursor = null;
        try
        {
            var current = await _runtime.EmailRead.ReadThreadAsync(
                _runtime.Context,
                selected.ChannelThreadId,
                _lifetime.Token);
            if (epoch != _mailEpoch || !_runtime.IsReady || _lifetime.IsCancellationRequested)
                return;
            // A revision mismatch is not an error; the user is told and the thread's current data
            // is used.
            if (current.Thread.Revision != selected.Revision)
                _mailStatus.Text = "The thread changed; showing its current messages.";
            // One context is captured so the projection read, the visit start and the stored visit
            // all refer to the same context.
            var context = _runtime.Context;
            var projection = await _runtime.Activity.ReadAsync(
                context,
                current.Thread.ContactConversationId,
                _lifetime.Token,
                current.Thread.CommunicationAccountId);
            var visit = await _runtime.Activity.BeginVisitAsync(
                context,
                projection.Value,
                "windows_mail_visit_" + Guid.NewGuid().ToString("N"),
                _lifetime.Token,
                current.Thread.ChannelThreadId);
            // If the user moved on while the visit started, the visit is not stored as the current
            // one.
            if (epoch != _mailEpoch || !_runtime.IsReady || _lifetime.IsCancellationRequested)
                return;
            _mailVisit = visit;
            _mailVisitProjection = projection;
            _mailVisitContext = context;
            _mailVisitThreadId = current.Thread.ChannelThreadId;
            // The epoch is passed along so the history load can test staleness itself; positioning
            // only happens if the epoch still matches afterwards.
            await LoadMailVisitHistoryAsync(epoch, visit.FirstUnreadCommunicationId);
            if (epoch != _mailEpoch || !_runtime.IsReady || _lifetime.IsCancellationRequested)
                return;
            PositionMail(visit.FirstUnreadCommunicationId);
        }
        catch (Exception problem)
        {
            await HandleAsync(problem, _mailStatus, "Messages could not be loaded.");
        }
    }
    /// <summary>
    /// Discloses the full selected message; it does not take a new epoch, so any navigation during
    /// the request makes the result be discarded.
    /// </summary>
    private async void OnDiscloseMessage(object sender, RoutedEventArgs args)
    {
        if (!_runtime.IsReady || SelectedMailMessage is not { } selected) return;
        var epoch = _mailEpoch;
        _disclosedContent.Text = "Loading message…";
        _attachments.Items.Clear();
        try
        {
            var outcome = await RequestDisclosureAsync(
                LockedDisclosureKind.EmailMessage,
                selected.CommunicationId,
                selected.Revision);
            // Besides the epoch, the selected message must still have the same communication id,
            // since choosing another message in the same thread does not change the epoch.
            if (epoch != _mailEpoch || !_runtime.IsReady ||
                SelectedMailMessage?.CommunicationId != selected.CommunicationId ||
                _lifetime.IsCancellationRequested) return;
            // An unknown outcome shows retry guidance instead of content, and no error is raised.
            if (outcome is LockedDisclosureOutcome.OutcomeUnknown)
            {
                _disclosedContent.Text =
                    "Disclosure outcome is unknown. Choose Read full message again to retry the same request.";
                return;
            }
            if (epoch != _mailEpoch || !_runtime.IsReady ||
                SelectedMailMessage?.CommunicationId != selected.CommunicationId ||
                _lifetime.IsCancellationRequested) return;
            // Any outcome other than OutcomeUnknown is cast to Confirmed; an unexpected outcome
            // type throws and ends in the catch block.
            var representation = ((LockedDisclosureOutcome.Confirmed)outcome)
                .Disclosure.Representation;
            // The disclosed payload must name the "email" channel and the same communication id; a
            // missing property makes GetProperty throw, which also ends in the catch.
            if (representation.GetProperty("channel").GetString() != "email" ||
                representation.GetProperty("communicationId").GetString() !=
                    selected.CommunicationId)
                throw new Bottle.Windows.Core.Contracts.ContractViolationException(
                    "Email disclosure identity changed.");
            var content = representation.GetProperty("content");
            // Format, sanitizer version and link policy must match these exact strings, otherwise
            // nothing is shown.
            if (content.GetProperty("format").GetString() != "sanitized_html" ||
                content.GetProperty("sanitizerVersion").GetString() !=
                    "bottle_email_html_sanitizer.v1" ||
                content.GetProperty("linkPolicy").GetString() !=
                    "non_executable_display_text_only")
                throw new Bottle.Windows.Core.Contracts.ContractViolationException(
                    "Email disclosure policy changed.");
            // Only the plain-text form is displayed; missing text becomes an empty string.
            _disclosedContent.Text = content.GetProperty("plainText").GetString() ?? "";
            // Missing string fields become empty strings, while a non-numeric sizeBytes makes
            // GetInt64 throw.
            var attachments = representation.GetProperty("attachments")
                .EnumerateArray().Select(item => new LockedAttachment(
                    item.GetProperty("attachmentId").GetString() ?? "",
                    item.GetProperty("fileName").GetString() ?? "",
                    item.GetProperty("mediaType").GetString() ?? "",
                    item.GetProperty("sizeBytes").GetInt64(),
                    item.GetProperty("sha256").GetString() ?? "",
                    item.GetProperty("state").GetString() ?? "")).ToArray();
            // If the summary said 2 attachments and the disclosure lists 3, this throws;
            // HandleAsync then clears the text already shown, so no partial message stays on
            // screen.
            if (attachments.Length != selected.AttachmentCount)
                throw new Bottle.Windows.Core.Contracts.ContractViolationException(
                    "Email attachment count changed during disclosure.");
            foreach (var attachment in attachments)
                _attachments.Items.Add(attachment);
        }
        catch (Exception problem)
        {
            await HandleAsync(
                problem,
                _mailStatus,
                "Message disclosure failed closed.");
        }
    }
    /// <summary>
    /// Reads notification preferences and stores them, including the ETag later used for saving,
    /// even if the window stops being ready before the checkboxes are updated.
    /// </summary>
    private async Task LoadPreferencesAsync()
    {
        try
        {
            _preferences = LockedNotificationSettingsViewData.From(
                await _runtime.Settings.ReadNotificationPreferencesAsync(
                    _runtime.Context,
                    _lifetime.Token));
            if (!_runtime.IsReady || _lifetime.IsCancellationRequested)
                return;
            ApplyPreferences(_preferences);
            _settingsStatus.Text = "Notification preferences are current.";
        }
        catch (Exception problem)
        {
            await HandleAsync(problem, _settingsStatus, "Preferences could not be loaded.");
        }
    }
    /// <summary>
    /// Rebuilds the compose catalog: email templates, then SMS templates, then signatures, each
    /// paged until the cursor is null.
    /// </summary>
    private async Task LoadComposeCatalogAsync()
    {
        try
        {
            _templates.Items.Clear();
            foreach (var channel in new[] { "email", "sms" })
            {
                string? cursor = null;
                do
                {
                    var page = await _runtime.Settings.ListTemplatesAsync(
                        _runtime.Context,
                        channel,
                        cursor,
                        _lifetime.Token);
                    // Returning here leaves whatever pages were already added in the lists.
                    if (!_runtime.IsReady ||
                        _lifetime.IsCancellationRequested) return;
                    foreach (var item in page.Items)
                        _templates.Items.Add(
                            LockedTemplateCatalogItemViewData.From(item));
                    cursor = page.NextCursor;
                } while (cursor is not null);
            }
            _signatures.Items.Clear();
            string? signatureCursor = null;
            do
            {
                var page = await _runtime.Settings.ListSignaturesAsync(
                    _runtime.Context,
                    signatureCursor,
                    _lifetime.Token);
                if (!_runtime.IsReady ||
                    _lifetime.IsCancellationRequested) return;
                foreach (var item in page.Items)
                    _signatures.Items.Add(
                        LockedSignatureCatalogItemViewData.From(item));
                signatureCursor = page.NextCursor;
            } while (signatureCursor is not null);
        }
        catch (Exception problem)
        {
            await HandleAsync(
                problem,
                _settingsStatus,
                "Compose catalog could not be loaded.");
        }
    }
    /// <summary>
    /// Reads the chosen template's detail and shows its name and plain text in the settings status
    /// line.
    /// </summary>
    private async void OnTemplateSelected(
        object sender,
        SelectionChangedEventArgs args
    )
    {
        if (_templates.SelectedItem is not
            LockedTemplateCatalogItemViewData selected) return;
        try
        {
            var detail = LockedTemplateDetailViewData.From(
                await _runtime.Settings.ReadTemplateAsync(
                    _runtime.Context,
                    selected.Id,
                    _lifetime.Token));
            if (!_runtime.IsReady ||
                _lifetime.IsCancellationRequested) return;
            _settingsStatus.Text = $"Template: {detail.Name} — {detail.PlainText}";
        }
        catch (Exception problem)
        {
            await HandleAsync(
                problem,
                _settingsStatus,
                "Template detail could not be loaded.");
        }
    }
    /// <summary>
    /// Reads the chosen signature's detail and shows its name and plain text in the settings status
    /// line.
    /// </summary>
    private async void OnSignatureSelected(
        object sender,
        SelectionChangedEventArgs args
    )
    {
        if (_signatures.SelectedItem is not
            LockedSignatureCatalogItemViewData selected) return;
        try
        {
            var detail = LockedSignatureDetailViewData.From(
                await _runtime.Settings.ReadSignatureAsync(
                    _runtime.Context,
                    selected.Id,
                    _lifetime.Token));
            if (!_runtime.IsReady ||
                _lifetime.IsCancellationRequested) return;
            _settingsStatus.Text = $"Signature: {detail.Name} — {detail.PlainText}";
        }
        catch (Exception problem)
        {
            await HandleAsync(
                problem,
                _settingsStatus,
                "Signature detail could not be loaded.");
        }
    }
    /// <summary>
    /// Sends all five checkbox values as a full replacement, guarded by the ETag of the preferences
    /// last read, then shows the server's returned state.
    /// </summary>
    private async void OnSavePreferences(object sender, RoutedEventArgs args)
    {
        // The preferences are captured once so the ETag sent matches the preferences the user was
        // editing.
        var current = _preferences;
        if (current is null || !_runtime.IsReady) return;
        try
        {
            var replacement = new LockedNotificationPreferenceReplacement(
                _assignments.IsChecked ?? false,
                _deliveryFailures.IsChecked ?? false,
                _internalChat.IsChecked ?? false,
                _mentions.IsChecked ?? false,
                _newCommunications.IsChecked ?? false);
            _preferences = LockedNotificationSettingsViewData.From(
                await _runtime.Settings.ReplaceNotificationPreferencesAsync(
                    _runtime.Context,
                    replacement,
                    current.ETag,
                    _lifetime.Token));
            if (!_runtime.IsReady || _lifetime.IsCancellationRequested)
                return;
            ApplyPreferences(_preferences);
            _settingsStatus.Text = "Notification preferences saved with the current ETag.";
        }
        catch (Exception problem)
        {
            await HandleAsync(
                problem,
                _settingsStatus,
                "Preferences were not saved.");
        }
    }
    /// <summary>
    /// Hides any open settings dialog and runs logout; cancellation is ignored, while other
    /// exceptions are not caught here.
    /// </summary>
    private async void OnSignOut(object sender, RoutedEventArgs args)
    {
        _settingsDialog?.Hide();
        try { await _logout(_lifetime.Token); }
        catch (OperationCanceledException) { }
    }
    private void ApplyPreferences(LockedNotificationSettingsViewData value)
    {
        _assignments.IsChecked = value.Assignments;
        _deliveryFailures.IsChecked = value.DeliveryFailures;
        _internalChat.IsChecked = value.InternalChat;
        _mentions.IsChecked = value.Mentions;
        _newCommunications.IsChecked = value.NewCommunications;
    }
    /// <summary>
    /// Clears any disclosed content, then queues a session refresh on the UI dispatcher; the
    /// refresh is skipped if the window is closing or presentation windows cannot be read, and its
    /// failures are ignored.
    /// </summary>
    private void RequestSmsSessionConfirmation()
    {
        _disclosedContent.Text = "";
        _attachments.Items.Clear();
        DispatcherQueue.TryEnqueue(async () =>
        {
            if (_lifetime.IsCancellationRequested ||
                !_runtime.CanReadPresentationWindows) return;
            try { await _refreshSession(); }
            catch (Exception) { }
        });
    }
    /// <summary>
    /// Maps a failure to the status line; cancellation returns without clearing anything, while
    /// every other error first clears disclosed content and attachments.
    /// </summary>
    private async Task HandleAsync(
        Exception error,
        TextBlock status,
        string message
    )
    {
        if (error is OperationCanceledException) return;
        _disclosedContent.Text = "";
        _attachments.Items.Clear();
        // A 410 whose error code is "resource_expired" or "resource_consumed" only means the item
        // expired; the session is kept.
        if (error is LockedOperationException { Status: HttpStatusCode.Gone } expired &&
            expired.Error?.Code is "resource_expired" or "resource_consumed")
        {
            status.Text = "This item expired. Refresh it before trying again. Your session and unsent work are retained.";
        }
        else if (error is LockedOperationException
            {
                // Any other 401, 403 or 410 counts as a lost session and triggers the revocation
                // callback; a 410 with a different code lands here.
                Status:
                    HttpStatusCode.Unauthorized or
                    HttpStatusCode.Forbidden or
                    HttpStatusCode.Gone
            })
        {
            status.Text = "This locked session is no longer authorized.";
            await _revoked();
        }
        else status.Text = error is LockedOperationException
            {
                // 409 and 412 mean the item changed underneath, for example a stale ETag on save;
                // all other failures show the caller's message.
                Status:
                    HttpStatusCode.Conflict or
                    HttpStatusCode.PreconditionFailed
            }
                ? "This item changed. Refresh it and review your changes before trying again."
                : message;
    }
    /// <summary>
    /// Sets an element's grid column and returns the element so layout code can place it inline.
    /// </summary>
    private static T At<T>(T element, int column)
        where T : Microsoft.UI.Xaml.FrameworkElement
    {
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(element, column);
        return element;
    }

    /// <summary>
    /// Replaces control characters, '/', ':' and '\' with '_' and trims: "a/b:c.txt" becomes
    /// "a_b_c.txt", "\t" becomes "_", and a blank or whitespace-only name becomes "attachment".
    /// </summary>
    internal static string SafeFileName(string value)
    {
        var safe = new string([.. value.Select(character =>
            char.IsControl(character) || character is '/' or ':' or '\\'
                ? '_'
                : character)]).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "attachment" : safe;
    }
}
