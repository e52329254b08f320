using Bottle.Windows.App.Services;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;
using System.Net;
using System.Text.Json;
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow
{
    private async void OnActivityConversationSelected(
        object sender, SelectionChangedEventArgs args)
    {
        _activitySelection = _activityConversations.SelectedItem as LockedActivityConversation;
        // The selection field is updated even during programmatic selection; only the load is
        // suppressed.
        if (_selectingNotification || _activitySelection is not { } conversation) return;
        await LoadConversationAsync(conversation);
    }

    private async Task AdmitDisplayedConversationAsync(
        LockedActivityConversation conversation, int epoch, bool fromCache = false,
        string? savedAnchor = null, Func<bool>? admittedCurrent = null)
    {
        if (!_currentWindowHistory) return;
        var admission = _runtime.CaptureCurrentCommandEpoch();
        var navigation = _activityNavigationToken;
        // The visit is admitted only while the command epoch, navigation token, displayed
        // conversation and activity epoch all still match.
        bool Current() => _runtime.IsCurrentCommandEpoch(admission)
            && navigation == _activityNavigationToken
            && _displayedActivityConversation?.ContactConversationId
                == conversation.ContactConversationId
            && WindowsCommandAdmission.Matches(
                _activityEpoch, epoch, admittedCurrent);
        if (!Current()) return;
        var current = await _runtime.Activity.ReadAsync(_runtime.Context,
            conversation.ContactConversationId, _lifetime.Token,
            conversation.ScopeAccountId);
        // A read that returns a different projection than the one selected means the conversation
        // was re-projected, so no visit is begun.
        if (!Current() || current.Value.ActivityConversationProjectionId
            != conversation.ActivityConversationProjectionId) return;
        var visitIdentity = _runtime.Context;
        var visit = await _runtime.Activity.BeginVisitAsync(visitIdentity, current.Value,
            $"windows_visit_{Guid.NewGuid():N}", _lifetime.Token);
        if (!Current()) return;
        _selectedActivityConversation = current;
        _conversationVisit = visit;
        _visitContext = visitIdentity;
        try { await ReplyToActivityAsync(); }
        catch (Exception exception) { await HandleWorkspaceErrorAsync(exception,
            WorkspaceFailureStage.Composer); }
    }

    private async Task PutActivityDispositionAsync(string disposition)
    {
        var current = _selectedActivityConversation;
        if (current is null) return;
        _activityStatus.Text = "Updating the current activity disposition…";
        try
        {
            await _runtime.Activity.PutDispositionAsync(
                _runtime.Context, current.Value, disposition, current.ETag, _lifetime.Token);
            await LoadActivityAsync();
            await RefreshVisitHistoryAsync();
            _activityStatus.Text = "The shared message flag was applied.";
        }
        catch (LockedOperationException exception) when (
            exception.Status == HttpStatusCode.PreconditionFailed)
        {
            // On a 412 the current state is reloaded rather than retried, leaving the user to
            // choose again.
            await RefreshSelectedActivityAsync(
                current.Value.ContactConversationId,
                "The activity changed; its current state was reloaded.");
        }
        catch (Exception exception)
        {
            await HandleAsync(exception, _activityStatus,
                "Activity disposition was not changed.");
        }
    }

    /// <summary>
    /// Shows one conversation: its saved window from the protected cache at once, then its current
    /// window from the service, at the latest message or centred on communicationId. A plain
    /// selection also admits the visit (read tracking and the reply composer); callers that name a
    /// message position the row first and admit the visit themselves. Returns true when the
    /// requested window is on screen and still current.
    /// </summary>
    private async Task<bool> LoadConversationAsync(LockedActivityConversation conversation,
        string? communicationId = null, Func<bool>? admittedCurrent = null)
    {
        if (admittedCurrent?.Invoke() == false) return false;
        var epoch = ++_activityEpoch;
        _activityNavigationToken = Guid.NewGuid();
        ResetConversationVisit();
        ResetMessageObservation();
        _displayedActivityConversation = conversation;
        _selectedActivityConversation = null;
        _activityItems.Items.Clear();
        _currentWindowBodies.Clear();
        _activityHistory = new ConversationHistoryWindow();
        _currentWindowHistory = false;
        _activityOlderCursor = _activityNewerCursor = null;
        _activityHistoryLoading = false;
        _followActivityLatest = communicationId is null;
        _messagesShowList = false;
        UpdateMessageLayout();
        var displayed = new DisplayedConversationAdmission
        {
            epoch = epoch,
            product = this,
            conversation = conversation,
            admittedCurrent = admittedCurrent,
        };
        try
        {
            if (communicationId is null && _runtime.CanReadPresentationWindows)
            {
                try
                {
                    var restored = await _runtime.RestoreCurrentMessagesAsync(conversation, displayed.Current);
                    if (!displayed.Current()) return false;
                    if (restored is { } cached) ApplyCurrentCachedPage(cached.Page, cached.Window);
                }
                catch (ConversationCacheScopeException) when (displayed.Current())
                {
                    // A saved window of another owner or epoch is not shown; the current window
                    // below replaces it.
                }
            }
            if (!displayed.Current()) return false;
            if (!_runtime.CanReadCurrentWindows)
            {
                _activityStatus.Text = _activityHistory.Items.Count > 0
                    ? "Showing saved messages. Current messages load once the secure connection is ready."
                    : "This conversation loads once the secure connection is ready.";
                return communicationId is null && _activityHistory.Items.Count > 0;
            }
            var loaded = await LoadCurrentMessageWindowAsync(conversation, epoch, null,
                communicationId is null ? "latest" : "refresh", communicationId,
                admittedCurrent is null ? null : displayed.Current);
            if (!loaded || !displayed.Current()) return false;
            if (communicationId is null)
                await AdmitDisplayedConversationAsync(conversation, epoch, false, null, admittedCurrent);
            return displayed.Current();
        }
        catch (Exception error) when (admittedCurrent is null && error is not OperationCanceledException)
        {
            // A plain selection reports its own failure; an admitted caller (a notification or a
            // search result) receives the exception and decides.
            if (displayed.Current()) await HandleWorkspaceErrorAsync(error, WorkspaceFailureStage.ConversationOpen);
            return false;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Pins or unpins a conversation (through its channel threads), or applies the archived or spam
    /// disposition to its current version; the list is then reloaded to show the result.
    /// </summary>
    private async Task SetConversationFlagAsync(LockedActivityConversation conversation, string flag,
        bool value, int pinnedThreadCount = 0)
    {
        if (_conversationActionBusy || !_runtime.IsReady) return;
        _conversationActionBusy = true;
        try
        {
            if (flag == "pinned")
            {
                await _runtime.Activity.SetPinnedAsync(_runtime.Context, conversation, value, _lifetime.Token);
                _activityStatus.Text = value ? "Conversation pinned."
                    : pinnedThreadCount > 1 ? $"{pinnedThreadCount} pinned threads were unpinned." : "Conversation unpinned.";
            }
            else
            {
                // The disposition is conditional on the version read here, so a change made
                // elsewhere meanwhile is refused rather than overwritten.
                var current = await _runtime.Activity.ReadAsync(_runtime.Context,
                    conversation.ContactConversationId, _lifetime.Token, conversation.ScopeAccountId);
                if (current.Value.ActivityConversationProjectionId != conversation.ActivityConversationProjectionId)
                    throw new InvalidDataException("The conversation changed. Refresh and choose again.");
                await _runtime.Activity.PutDispositionAsync(_runtime.Context, current.Value,
                    value ? flag : "active", current.ETag, _lifetime.Token);
                _activityStatus.Text = !value ? "Conversation restored."
                    : flag == "spam" ? "Conversation marked as spam." : "Conversation archived.";
            }
            await LoadActivityAsync();
        }
        catch (Exception error) { await HandleWorkspaceErrorAsync(error, WorkspaceFailureStage.Action); }
        finally { _conversationActionBusy = false; }
    }

    /// <summary>
    /// Opens the contact (or company) behind the conversation in Contacts for editing; with
    /// several parties, choice names the one picked, and without it the sole party is edited.
    /// </summary>
    private async Task EditConversationPartyAsync(LockedActivityConversation conversation,
        LockedConversationContactChoice? choice = null)
    {
        try
        {
            SelectPage("people");
            await _directory.EditConversationContactAsync(conversation, choice ?? (conversation.EditableParties is [var sole] ? sole : null));
        }
        catch (Exception error) { await HandleWorkspaceErrorAsync(error, WorkspaceFailureStage.Directory); }
    }

    /// <summary>
    /// Exports the conversation's history to a file the user picks. The export is written as the
    /// service prepares it; a failed export leaves an empty file rather than partial content.
    /// </summary>
    private async Task ExportConversationAsync(LockedActivityConversation conversation)
    {
        if (_conversationActionBusy || !_runtime.IsReady) return;
        _conversationActionBusy = true;
        try
        {
            var picker = new global::Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = SafeFileName(conversation.DisplayName + " conversation") };
            picker.FileTypeChoices.Add("Bottle conversation export", [".json"]);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            var file = await picker.PickSaveFileAsync();
            if (file is null || _lifetime.IsCancellationRequested) return;
            _activityStatus.Text = "Preparing the export…";
            await using (var target = await file.OpenStreamForWriteAsync())
            {
                target.SetLength(0);
                try
                {
                    await _runtime.Activity.ExportAsync(_runtime.Context, conversation, target, _lifetime.Token);
                    await target.FlushAsync(_lifetime.Token);
                }
                catch
                {
                    target.SetLength(0);
                    throw;
                }
            }
            _activityStatus.Text = "Conversation exported.";
        }
        catch (Exception error) { await HandleWorkspaceErrorAsync(error, WorkspaceFailureStage.Action); }
        finally { _conversationActionBusy = false; }
    }
}
