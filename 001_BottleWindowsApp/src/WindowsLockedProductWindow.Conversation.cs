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
        // conversation and agent hub epoch all still match.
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
}
