/*
 * Persists and restores a pane's unsent work, and queues a company handle unlink. SavePendingAsync
 * serializes the draft and pending mutation with the scope's user, session, organization,
 * authorization revision and sorted permissions and capabilities. It protects those bytes and
 * swaps them into the canonical file through a temporary file, all while holding PendingGate.
 * RestoreDraftAsync rebuilds contact, conversation, recipient, company and body state from a
 * draft, and throws on malformed or no-longer-permitted drafts. UnlinkSelectedEndpointAsync asks
 * for confirmation, then sets _pending and passes it to DispatchCompanyAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.App.Services;
using Bottle.Windows.Core.Api;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;

namespace Bottle.Windows.App.Views;

public sealed partial class LockedDirectoryPane : UserControl
{
    // MARK: - Local unsent draft persistence

    private async Task SavePendingAsync(
        Func<bool>? currentOwner, Bottle.Windows.Core.Api.LockedOrganizationContext scope,
        PendingMutation? mutation, DirectoryUserDraft? draft, CancellationToken ct)
    {
        // The owner check runs before the wait, again inside the gate and after every later await,
        // so a change of owner during any await is caught before the next step runs.
        EnsureFlushOwner(currentOwner, ct);
        await PendingGate.WaitAsync(ct);
        try
        {
            EnsureFlushOwner(currentOwner, ct);
            // Permissions and capabilities are sorted ordinally, so equal sets always serialize
            // identically: {"write","read"} and {"read","write"} both become ["read","write"].
            var envelope = JsonSerializer.SerializeToUtf8Bytes(new PendingEnvelope(
                scope.UserId, scope.SessionId, scope.OrganizationId, scope.AuthorizationRevision,
                CacheGeneration: LockedNativeSessionService.OwnedWorkScope(scope),
                scope.Permissions.Order(StringComparer.Ordinal).ToArray(),
                scope.Capabilities.Order(StringComparer.Ordinal).ToArray(), mutation, draft));
            byte[] protectedEnvelope;
            try
            {
                protectedEnvelope = await new WindowsUserCacheProtector()
                .ProtectAsync(envelope, ct);
            }
            finally
            {
                // The plaintext envelope is zeroed whether protection succeeds or throws, so only
                // the protected bytes are kept.
                Array.Clear(envelope);
            }
            EnsureFlushOwner(currentOwner, ct);
            var folder = ApplicationData.Current.LocalFolder;
            // The record is first written to a temporary file that replaces any leftover one, so
            // the canonical file is swapped only after a full write.
            var temp = await folder.CreateFileAsync(
                "locked-directory-pending.protected.tmp", CreationCollisionOption.ReplaceExisting);
            EnsureFlushOwner(currentOwner, ct);
            await FileIO.WriteBytesAsync(temp, protectedEnvelope);
            ct.ThrowIfCancellationRequested();
            EnsureFlushOwner(currentOwner, ct);
            StorageFile? existing = null;
            try
            {
                existing = await folder.GetFileAsync(PendingFile);
            }
            catch (FileNotFoundException) { /* no prior canonical record: expected */ }
            EnsureFlushOwner(currentOwner, ct);
            // MoveAndReplaceAsync needs an existing target, so a first save renames the temporary
            // file into place instead.
            if (existing is not null) await temp.MoveAndReplaceAsync(existing);
            else await temp.RenameAsync(PendingFile, NameCollisionOption.ReplaceExisting);
            EnsureFlushOwner(currentOwner, ct);
        }
        finally
        {
            PendingGate.Release();
        }
    }

    private async Task RestoreDraftAsync(DirectoryUserDraft draft)
    {
        Ready(false);
        // The shape check allows text of up to 16,000 characters and a tab of 0 to 2, and it
        // requires contact fields whenever a contact id is saved. A failure throws before any pane
        // field is restored.
        if (draft.Text is null || draft.Text.Length > 16_000
            || draft.Tab is < 0 or > 2
            || (draft.ContactId is not null && draft.ContactFields is null))
            throw new InvalidDataException("Saved directory draft is malformed.");
        if (draft.ContactId is { } contactId)
        {
            if (!CanEditContacts || draft.ContactETag is null)
                throw new InvalidOperationException("The saved contact is not currently editable.");
            var current = await _runtime.Contacts.ReadAsync(
                _runtime.Context, contactId, _ct);
            Ready(false);
            // The freshly read contact is shown with the draft's saved ETag, so a later save is
            // matched against the version the draft was edited from.
            ShowContact(current with { ETag = draft.ContactETag });
        }
        else if (draft.CreatingContact) ShowContact(null);
        if (draft.ContactFields is { } fields) SetContactFields(fields);
        _conversationHandle = draft.ContactHandle;
        _creatingContact = draft.CreatingContact;
        _query.Text = draft.Query;
        _recipientQuery.Text = draft.RecipientQuery;
        if (draft.ThreadId is { } threadId)
        {
            if (!CanSend) throw new InvalidOperationException(
                "The saved conversation is not currently writable.");
            await SelectThreadAsync(threadId);
            Ready(false);
        }
        if (draft.CreatingChat && draft.RecipientId is { } recipientId)
        {
            if (!CanSend) throw new InvalidOperationException(
                "The saved recipient is not currently writable.");
            if (_recipients.Items.Count == 0) await LoadRecipientsAsync();
            // Pages keep loading until the recipient appears, the cursor runs out or the command
            // epoch changes. For example, a recipient on page three needs two more loads after the
            // first page.
            while (_recipients.Items.OfType<LockedChatRecipient>()
                .SingleOrDefault(r => r.Id == recipientId) is null
                && _recipientPages.Cursor is not null && _runtime.IsCurrentCommandEpoch(
                    _recipientPages.Admission)) await LoadRecipientPageAsync(false);
            Ready(false);
            // A changed epoch is reported separately from a missing recipient. SingleOrDefault
            // also throws if two loaded recipients share the id.
            if (!_runtime.IsCurrentCommandEpoch(_recipientPages.Admission)) throw new InvalidOperationException(
                "Recipient authorization changed. Refresh before restoring this destination.");
            var recipient = _recipients.Items.OfType<LockedChatRecipient>()
                .SingleOrDefault(r => r.Id == recipientId)
                ?? throw new InvalidOperationException("The saved recipient is no longer available.");
            _recipients.SelectedItem = recipient;
        }
        _creatingChat = draft.CreatingChat;
        _body.Text = draft.Text;
        if (draft.Company is { } company) await RestoreCompanyDraftAsync(company);
        Ready(false);
        _tabs.SelectedIndex = draft.Tab;
        // The restored-work notice appears only when HasAuthoredContent accepts the draft, but the
        // tab is selected either way.
        if (HasAuthoredContent(draft))
            _status.Text = "Your unsent work is restored. Review it before saving or sending.";
    }

    private async Task UnlinkSelectedEndpointAsync()
    {
        if (_pending is not null || _company is null || _selectedEndpoint is null || !CanEditContacts)
            return;
        var company = _company;
        var endpoint = _selectedEndpoint;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Unlink this Company handle?",
            Content = $"Remove {endpoint.Value} from {company.Company.DisplayName}? Existing messages keep their original addresses and contents.",
            PrimaryButtonText = "Unlink handle",
            CloseButtonText = "Keep handle",
            DefaultButton = ContentDialogButton.Close
        };
        // _companyDialog refers to the dialog only while it is open, and finally clears it even if
        // ShowAsync throws.
        _companyDialog = dialog;
        ContentDialogResult result;
        try { result = await dialog.ShowAsync(); }
        finally { _companyDialog = null; }
        Ready(false);
        // Company and endpoint were captured before the dialog opened. Both must still be the
        // selected ones by reference, or the unlink is dropped.
        if (result != ContentDialogResult.Primary
            || _company != company || _selectedEndpoint != endpoint) return;
        // The pending mutation carries the company ETag and a nested delete of the captured
        // endpoint id.
        _pending = new(
            "company_endpoint_delete", company.Company.ContactCompanyId, "", null, null,
            null, company.ETag,
            new("delete", company.Company.ContactCompanyId, endpoint.ContactEndpointId,
                null, null), null);
        await DispatchCompanyAsync();
    }
}
