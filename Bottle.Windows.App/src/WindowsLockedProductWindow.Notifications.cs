/*
 * Handles two user actions on the locked product window: opening the target of a notification and
 * saving the selected attachment to a file. ActivateNotificationAsync sends internal chat routes
 * to the people page through the directory. Other routes read a contact conversation from the
 * activity cache, put it in the conversation list, open it and can focus one communication. After
 * each await it checks the caller's admission delegate and the captured selection, epoch and scope
 * again, and returns false once any of them has changed. SaveSelectedAttachment asks for a
 * destination, reads the attachment again and only writes its content if the metadata still
 * matches.
 */
using Bottle.Windows.Core;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.State;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Channels;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window
{
    public async Task<bool> ActivateNotificationAsync(LockedNotificationRoute route,
        Func<bool>? admittedCurrent = null)
    {
        if (!Admitted()) return false;
        if (route.Kind == "internal_chat" && route.InternalChatThreadId is { } threadId)
        {
            // The selection is captured before the thread opens, so AdmittedThread can tell
            // whether navigation moved during the await.
            var navigation = _navigation.SelectedItem;
            if (!await _directory.OpenThreadAsync(threadId, AdmittedThread, route.InternalChatMessageId) ||
                !AdmittedThread())
                return false;
            // The flag marks the page change as coming from notification activation, and the
            // finally clears it even when SelectPage throws.
            _selectingNotification = true;
            try { SelectPage("people"); } finally { _selectingNotification = false; }
            // The selection is captured again after the page switch, so the final check compares
            // against the people page rather than the item from before the switch.
            navigation = _navigation.SelectedItem;
            return AdmittedThread();

            bool AdmittedThread() => Admitted() && ReferenceEquals(_navigation.SelectedItem, navigation);
        }
        var id = route.ContactConversationId;
        if (id is null) return false;
        var epoch = _activityEpoch;
        var scope = _activityScopeAccount;
        var navigationAtRequest = _navigation.SelectedItem;
        // With all-conversation scope the route's account is ignored and becomes null; otherwise a
        // route that has no account cannot be placed and is refused.
        var routeAccount = _runtime.HasAllConversationScope ? null : route.CommunicationAccountId;
        if (!_runtime.HasAllConversationScope && routeAccount is null) return false;
        var cacheLease = await _runtime.OpenCurrentCacheAsync(Admitted);
        if (!Admitted() || !_runtime.CurrentCacheEpoch(cacheLease)) return false;
        var record = await _runtime.Activity.ReadAsync(_runtime.Context, id, _lifetime.Token, routeAccount);
        // Every value captured before the awaits is compared again, so a change of account scope,
        // activity epoch, cache or navigation during the read drops the route.
        if (!Admitted() || !_runtime.CurrentCacheEpoch(cacheLease) || epoch != _activityEpoch ||
            scope != _activityScopeAccount || !ReferenceEquals(navigationAtRequest, _navigation.SelectedItem))
            return false;
        _runtime.CheckCurrentWindow("activity_conversation", [(
            record.Value.ActivityConversationProjectionId, record.Value.Revision,
            record.Value.ScopeAccountId)]);
        SelectPage("all");
        ++_catalogRequest;
        // A change of account scope clears the cursors, snapshot, paging history, list items and
        // search, so conversations from different accounts are not mixed.
        if (_activityScopeAccount != routeAccount)
        {
            _activityScopeAccount = routeAccount;
            _currentCatalogCursor = _catalogRequestCursor = _catalogSnapshot = null;
            _catalogPrevious.Clear(); _catalogPreviousTrimmed = false; _catalogPageDirection = null;
            _activityConversations.Items.Clear(); CancelWorkspaceSearch(true); UpdateActivityScopeLabel();
        }
        _selectingNotification = true;
        try
        {
            // An entry with the same projection id is replaced rather than added a second time,
            // and then the fresh record is selected.
            var existing = _activityConversations.Items.OfType<LockedActivityConversation>().FirstOrDefault(
                item => item.ActivityConversationProjectionId == record.Value.ActivityConversationProjectionId);
            if (existing is null) _activityConversations.Items.Add(record.Value);
            else _activityConversations.Items[_activityConversations.Items.IndexOf(existing)] = record.Value;
            _activityConversations.SelectedItem = record.Value;
        }
        finally { _selectingNotification = false; }
        if (!AdmittedConversation()) return false;
        var openedWindow = await LoadConversationAsync(record.Value, route.CommunicationId, AdmittedConversation);
        // Only an explicit false from the load counts as failure here. The displayed conversation
        // and the selected conversation must both still be this projection under the route's
        // account.
        if (openedWindow == false || !AdmittedConversation() ||
            _displayedActivityConversation?.ActivityConversationProjectionId != record.Value.ActivityConversationProjectionId ||
            _displayedActivityConversation.ScopeAccountId != routeAccount ||
            _activityConversations.SelectedItem is not LockedActivityConversation selectedConversation ||
            selectedConversation.ActivityConversationProjectionId != record.Value.ActivityConversationProjectionId ||
            selectedConversation.ScopeAccountId != routeAccount)
            return false;
        var communicationId = route.CommunicationId;
        if (communicationId is not null)
        {
            var targetItem = _activityItems.Items.OfType<ListViewItem>().FirstOrDefault(item =>
                (item.Tag as LockedActivityItem)?.CommunicationId == communicationId);
            // If the communication is not among the loaded activity items, the route fails instead
            // of leaving nothing selected.
            if (targetItem is null) return false;
            _activityItems.SelectedItem = targetItem;
            PositionActivity(communicationId);
            targetItem.Focus(FocusState.Programmatic);
        }
        await AdmitDisplayedConversationAsync(record.Value, _activityEpoch, false, null, AdmittedConversation);
        return AdmittedConversation();

        // With no delegate the call gives null, and null != false is true, so activation goes
        // ahead; only an explicit false stops it.
        bool Admitted() => admittedCurrent?.Invoke() != false;

        // Unlike the later checks, this one matches on the contact conversation id and scope
        // account, not on the projection id.
        bool AdmittedConversation() => Admitted() &&
            _activityConversations.SelectedItem is LockedActivityConversation selected &&
            selected.ContactConversationId == id && selected.ScopeAccountId == routeAccount;
    }

    private async void SaveSelectedAttachment()
    {
        // Saving needs a ready runtime and a selected attachment in the "available" state.
        if (!_runtime.IsReady || _attachments.SelectedItem is not LockedAttachment attachment ||
            attachment.State != "available")
            return;
        var fileName = SafeFileName(attachment.FileName);
        var picker = new FileSavePicker { SuggestedFileName = fileName };
        var extension = Path.GetExtension(fileName);
        // A name with no extension, such as "report", is offered as ".bin".
        picker.FileTypeChoices.Add("Attachment",
            new List<string> { string.IsNullOrWhiteSpace(extension) ? ".bin" : extension });
        // A WinUI desktop picker needs the owner window handle before it can be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file is null) return;
        try
        {
            var document = await _runtime.Attachments.ReadAsync(_runtime.Context, attachment.AttachmentId, _lifetime.Token);
            // The attachment is read again, and nothing is written if its metadata differs from
            // the listed item.
            if (document.Attachment != attachment)
                throw new ContractViolationException("Attachment metadata changed after disclosure.");
            await using var content = await _runtime.Attachments.ReadContentAsync(_runtime.Context,
                document.Attachment, null, _lifetime.Token);
            await using var stream = await file.OpenStreamForWriteAsync();
            // The existing file is truncated first, so a shorter attachment leaves no old bytes
            // behind it.
            stream.SetLength(0);
            try
            {
                await content.Content.CopyToAsync(stream, _lifetime.Token);
                await stream.FlushAsync(_lifetime.Token);
            }
            catch
            {
                // After a failed copy the file is emptied and the exception is rethrown to the
                // outer handler.
                stream.SetLength(0);
                throw;
            }
            _mailStatus.Text = "Attachment saved after bounded content and SHA-256 validation.";
        }
        catch (Exception exception)
        {
            // The method is async void, so every failure has to be caught here and reported
            // through the mail status.
            await HandleAsync(exception, _mailStatus, "Attachment save failed closed.");
        }
    }
}
