/*
 * Keeps the pane's locally saved pending work and reacts to chat withdrawal notices. PendingGate
 * serializes purging and loading of the saved files. Loading decrypts the saved file, deserializes
 * it and rejects it unless it matches the current authorization scope. Withdrawal handling removes
 * affected message rows right away, then refreshes the thread only while the same owner, tab, chat
 * generation and thread still hold.
 */
using Bottle.Windows.App.Services;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using ApiContext = Bottle.Windows.Core.Api.LockedOrganizationContext;
using System.Text.Json;
using System.Security.Cryptography;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Linq;
using System.Net;

namespace Bottle.Windows.App.Views;

public sealed partial class LockedDirectoryPane : UserControl
{
    public static async Task PurgePendingAsync()
    {
        await PendingGate.WaitAsync();
        try
        {
            var root = ApplicationData.Current.LocalFolder;
            // Deletes the saved file and its temporary sibling; a name that is missing is skipped.
            foreach (var name in new[] { PendingFile, "locked-directory-pending.protected.tmp" })
                if (await root.TryGetItemAsync(name) is StorageFile artifact)
                    await artifact.DeleteAsync(StorageDeleteOption.PermanentDelete);
        }
        finally { PendingGate.Release(); }
    }

    private async Task<PendingEnvelope> LoadPendingEnvelopeAsync(ApiContext scope, CancellationToken ct)
    {
        await PendingGate.WaitAsync(ct);
        try
        {
            if (await ApplicationData.Current.LocalFolder.TryGetItemAsync(PendingFile) is not StorageFile pending)
                return null;
            CryptographicBuffer.CopyToByteArray(await FileIO.ReadBufferAsync(pending), out var protectedBytes);
            var bytes = await new WindowsUserCacheProtector().UnprotectAsync(protectedBytes, ct);
            PendingEnvelope envelope;
            // The decrypted plaintext is cleared even when deserialization throws.
            try { envelope = JsonSerializer.Deserialize<PendingEnvelope>(bytes); }
            finally { Array.Clear(bytes); }
            // Permissions and capabilities are compared with the scope's values sorted ordinally,
            // so the saved lists must be in that order. A mismatch throws and leaves the file
            // where it is.
            if (envelope == null || envelope.User != scope.UserId || envelope.Session != scope.SessionId
                || envelope.Organization != scope.OrganizationId || envelope.AuthorizationRevision != scope.AuthorizationRevision
                || !envelope.Permissions.SequenceEqual(scope.Permissions.Order(StringComparer.Ordinal)) || !envelope.Capabilities.SequenceEqual(scope.Capabilities.Order(StringComparer.Ordinal)))
                throw new SessionGateException("The exact pending request is preserved but belongs to another authorization scope.");
            // Rejects an envelope that has both a draft and a mutation, or neither.
            if ((envelope.Mutation == null) == (envelope.UserDraft == null) || (envelope.Mutation != null && envelope.UserDraft != null))
                throw new InvalidDataException("Saved work must be exactly one draft or frozen request.");
            // Only the listed mutation kinds are accepted; a draft-only envelope passes this
            // check.
            if (envelope.Mutation is { Kind: not ("chat_send" or "chat_create" or "contact_create" or "contact_update" or "contact_link" or "company_endpoint_create" or "company_endpoint_update" or "company_endpoint_delete") })
                throw new InvalidDataException("Stored pending mutation is unsupported.");
            return envelope;
        }
        finally { PendingGate.Release(); }
    }

    private async Task RetryCurrentCompanyAsync()
    {
        // An unconfirmed company creation blocks retry, so a second creation is not started.
        if (_pending?.Company is { Action: "create" })
        { _status.Text = "Retry the unconfirmed creation with its original request before making another change."; return; }
        // Pending work that is not about a company makes this a no-op.
        if (_pending is not null && _pending.Company is null)
            return;
        // The id comes from the pending company first, then the loaded company, then the list
        // selection.
        var id = _pending?.Company?.CompanyId ?? _company?.Company.ContactCompanyId ?? (_companies.SelectedItem as LockedContactCompany)?.ContactCompanyId;
        if (id is null) return;
        await SelectCompanyAsync(id);
        // The pending company is cleared only after the reload returns. If SelectCompanyAsync
        // throws, it stays saved.
        if (_pending?.Company is not null)
            await ClearPendingAsync();
        _status.Text = "Latest Company handles loaded. Review them before making another change.";
    }

    public async Task PendingWithdrawalAsync(SharedSyncWithdrawalNotice notice)
    {
        if (notice.TargetKind == "resource")
        {
            await ProtectAndRevalidateChatHintAsync(notice);
            return;
        }

        // Notices for another owner, of another kind, with a zero or negative epoch, or arriving
        // with no open thread are ignored.
        if (_ct.IsCancellationRequested || !_runtime.IsCurrentSharedOwner(notice.OwnerFingerprint)
            || notice.TargetKind != "message" || notice.ResourceType != "internal_chat_message"
            || notice.LocalInvalidationEpoch <= 0 || _thread is null)
            return;

        var threadId = _thread.Thread.ThreadId;
        // Captured so later checks can tell whether the chat was reloaded or switched during an
        // await.
        var generation = _chatGeneration;
        // A row is removed when the notice withdraws it, unless its recorded paint admission is
        // later than the notice. Rows with no admission are always removed.
        var removed = _messageRows.Where(row =>
                notice.WithdrawsChatMessage(row, threadId)
                && (!_messagePaintAdmissions.TryGetValue(row.MessageId, out var admitted) || !notice.PredatesPaint(admitted)))
            .Select(row => row.MessageId)
            .ToHashSet(StringComparer.Ordinal);
        if (removed.Count == 0)
            return;
        _messageRows.RemoveAll(row => removed.Contains(row.MessageId));
        foreach (var messageId in removed)
            _messagePaintAdmissions.Remove(messageId);
        // Matching rows are copied to an array before removal, because removing items while
        // enumerating them would fail.
        foreach (var row in _messages.Items.OfType<StackPanel>().Where(row => row.Tag is string messageId && removed.Contains(messageId)).ToArray())
            _messages.Items.Remove(row);
        if (_currentMessageAnchor is { } removedAnchor && removed.Contains(removedAnchor))
            _currentMessageAnchor = null;
        UpdateEnabled();

        // Rechecked after each await, because the user may switch tabs or threads, or ownership
        // may change.
        bool PaintCurrent() => !_ct.IsCancellationRequested && _runtime.IsCurrentSharedOwner(notice.OwnerFingerprint)
            && _runtime.CanReadCurrentWindows && _tabs.SelectedIndex == 1 && generation == _chatGeneration
            && _thread?.Thread.ThreadId == threadId;
        // A refresh already in progress is left to finish, so no second load is started.
        if (!PaintCurrent() || _busy || _refreshing || _tabs.SelectedIndex != 1)
            return;
        try { await RunAsync(async () => { if (PaintCurrent()) await LoadMessagesAsync(true, PaintCurrent, _currentMessageAnchor, true); }, PaintCurrent); }
        catch (OperationCanceledException) when (_ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Failures are not shown once the view is stale.
            if (!PaintCurrent()) return;
            _status.Text = "These messages could not be refreshed. Try again.";
            // Authorization failures hide the messages and ask for confirmation tied to the same
            // currency check.
            if (ex is LockedOperationException { Status: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
            { _messages.Visibility = Visibility.Collapsed; UpdateEnabled(); _runtime.RequestCurrentAuthorityConfirmation(PaintCurrent); }
        }
    }
}
