/*
 * Drives the Inbox screen through a chain of selections: mailboxes, then folders, then queue
 * filter and thread pages, then a thread's messages, then one message's disclosed content, with
 * search alongside as a separate pane. Each open method clears everything below its level, resets
 * the page cursor and snapshot, raises change notifications, and then loads the next level. Page
 * loads capture the selection and a generation number before awaiting, and drop results that come
 * back after the selection or generation has moved on. Contact association and contact creation
 * store one idempotency key per communication, so a retry after an uncertain outcome reuses that
 * key. A SessionGateException at any step purges the Inbox UI.
 */
using System.ComponentModel;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.App.ViewModels;

public sealed partial class ShellViewModel : INotifyPropertyChanged
{

    public string InboxStatus
    {
        get => _inboxStatus;
        // Raises PropertyChanged only when the text actually differs, so repeated identical status
        // writes cause no extra binding updates.
        private set { if (_inboxStatus != value) { _inboxStatus = value; OnPropertyChanged(nameof(InboxStatus)); } }
    }

    /// <summary>
    /// Holds the plain-text body of the last disclosed email; set by
    /// DiscloseSelectedInboxEmailAsync and emptied through ClearDisclosure.
    /// </summary>
    public string InboxDisclosurePlainText
    {
        get => _inboxDisclosurePlainText;
        private set { if (_inboxDisclosurePlainText != value) { _inboxDisclosurePlainText = value; OnPropertyChanged(nameof(InboxDisclosurePlainText)); } }
    }

    public string InboxDisclosureHtml
    {
        get => _inboxDisclosureHtml;
        private set { if (_inboxDisclosureHtml != value) { _inboxDisclosureHtml = value; OnPropertyChanged(nameof(InboxDisclosureHtml)); } }
    }

    /// <summary>
    /// Rebuilds the mailbox list, then checks the selected mailbox against the fresh list. If
    /// nothing is selected yet, it restores a saved route, but only the first time.
    /// </summary>
    public async Task LoadInboxMailboxesAsync(CancellationToken cancellationToken)
    {
        // Without a read client or organization context nothing can be authorized, so the UI is
        // purged rather than left showing earlier rows.
        if (_reads is null || _organizationContext is null)
        {
            PurgeInboxUi("Inbox requires an authorized Bottle product session.");
            return;
        }
        // This counter is also incremented by LoadInboxPageAsync, so the two loads supersede each
        // other. If this load takes generation 5 and a folder page load starts and takes 6, this
        // mailbox result is dropped when it arrives.
        var generation = ++_inboxLoadGeneration;
        InboxStatus = "Loading authorized mailboxes…";
        try
        {
            var result = await _reads.ListMailboxesAsync(_organizationContext, ReadConnectivity.NetworkPreferred, cancellationToken: cancellationToken);
            // Stale response: a newer load owns the list and status, so nothing is touched.
            if (generation != _inboxLoadGeneration) return;
            InboxMailboxes.Clear();
            foreach (var mailbox in result.Value.Data) InboxMailboxes.Add(new MailboxRowViewModel(mailbox));
            // The offline-cache message takes precedence over the empty and ready messages, even
            // when the cached list is empty.
            InboxStatus = result.FromProtectedCache
                ? "Offline protected mailbox snapshot."
                : InboxMailboxes.Count == 0 ? "No mailboxes are currently authorized." : "Select a mailbox to open its Inbox.";
            if (_selectedInboxMailbox is not null)
            {
                // SingleOrDefault throws if two mailboxes share the Id. That lands in the general
                // catch and shows the unavailable status.
                var current = result.Value.Data.SingleOrDefault(value => value.Id == _selectedInboxMailbox.Id);
                // A mailbox that is no longer authorized clears the selection. Otherwise the
                // record is swapped for the fresh one, so later page loads send current mailbox
                // data.
                if (current is null) ClearInboxSelection();
                else _selectedInboxMailbox = current;
            }
            else if (!_inboxRouteRestoreAttempted && _inboxRoutes is not null)
            {
                // The flag is set before awaiting, so the restore is attempted at most once even
                // if RestoreAsync fails or returns no route.
                _inboxRouteRestoreAttempted = true;
                var route = await _inboxRoutes.RestoreAsync(_organizationContext, cancellationToken);
                if (route is not null) await RestoreInboxRouteAsync(route, cancellationToken);
            }
        }
        catch (SessionGateException)
        {
            // Authorization loss purges regardless of generation, because it invalidates every
            // load, not just this one.
            PurgeInboxUi("Mailbox authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            // General failures only update the status if this load is still the newest. The
            // previous mailbox rows stay in place.
            if (generation == _inboxLoadGeneration)
                InboxStatus = "Mailboxes are unavailable. Retry after reconnecting.";
        }
    }

    /// <summary>
    /// Reopening, even of the same mailbox, resets the queue filter to All and clears folders,
    /// threads and message history. Threads are not loaded here, because no folder is selected
    /// until OpenInboxFolderAsync runs.
    /// </summary>
    public async Task OpenInboxMailboxAsync(MailboxRowViewModel mailbox, CancellationToken cancellationToken)
    {
        _selectedInboxMailbox = mailbox.Source;
        _selectedInboxFolder = null;
        _selectedInboxQueueFilter = InboxQueueFilterRowViewModel.All;
        InboxFolders.Clear();
        // The snapshot and cursor are cleared together, so the next page load starts from the
        // first page without a pinned snapshot.
        _inboxSnapshotAt = null;
        _inboxCursor = null;
        _selectedInboxThread = null;
        _selectedEmailThread = null;
        InboxThreads.Clear();
        ClearInboxMessageHistory();
        OnPropertyChanged(nameof(InboxTitle));
        OnPropertyChanged(nameof(SelectedInboxFolder));
        OnPropertyChanged(nameof(SelectedInboxQueueFilter));
        OnPropertyChanged(nameof(HasSelectedInboxThread));
        NotifySelectedWorkState();
        // Only folders are loaded; LoadInboxPageAsync would return early because
        // _selectedInboxFolder is null.
        await LoadInboxFoldersAsync(cancellationToken);
    }

    public async Task OpenInboxFolderAsync(MailboxFolderRowViewModel folder, CancellationToken cancellationToken)
    {
        // Ignores folders that are not in the current list (matched by Source) and reselection of
        // the same folder Key. Both cases leave the loaded threads intact.
        if (_selectedInboxMailbox is null || !InboxFolders.Any(value => value.Source == folder.Source) || _selectedInboxFolder?.Key == folder.Key) return;
        _selectedInboxFolder = folder;
        _inboxSnapshotAt = null;
        _inboxCursor = null;
        _selectedInboxThread = null;
        _selectedEmailThread = null;
        InboxThreads.Clear();
        ClearInboxMessageHistory();
        OnPropertyChanged(nameof(InboxTitle));
        OnPropertyChanged(nameof(SelectedInboxFolder));
        OnPropertyChanged(nameof(HasSelectedInboxThread));
        OnPropertyChanged(nameof(SelectedInboxThread));
        OnPropertyChanged(nameof(CanMutateSelectedEmail));
        NotifySelectedWorkState();
        // The route is remembered only after the page load, so the saved route matches what was
        // just requested.
        await LoadInboxPageAsync(append: false, cancellationToken);
        await RememberInboxRouteAsync(cancellationToken);
    }

    /// <summary>
    /// Continues from the stored cursor and snapshot. Once NextCursor has come back null, the call
    /// does nothing.
    /// </summary>
    public Task LoadMoreInboxAsync(CancellationToken cancellationToken) => LoadInboxPageAsync(append: true, cancellationToken);

    public async Task OpenInboxQueueFilterAsync(InboxQueueFilterRowViewModel filter, CancellationToken cancellationToken)
    {
        // Filters are matched by their Filter value, so choosing a row for the current filter does
        // not reload.
        if (!InboxQueueFilters.Contains(filter) || _selectedInboxQueueFilter.Filter == filter.Filter) return;
        _selectedInboxQueueFilter = filter;
        _inboxSnapshotAt = null;
        _inboxCursor = null;
        _selectedInboxThread = null;
        _selectedEmailThread = null;
        InboxThreads.Clear();
        ClearInboxMessageHistory();
        OnPropertyChanged(nameof(SelectedInboxQueueFilter));
        OnPropertyChanged(nameof(HasSelectedInboxThread));
        OnPropertyChanged(nameof(SelectedInboxThread));
        OnPropertyChanged(nameof(CanMutateSelectedEmail));
        NotifySelectedWorkState();
        await LoadInboxPageAsync(append: false, cancellationToken);
        await RememberInboxRouteAsync(cancellationToken);
    }

    /// <summary>
    /// There is no same-row guard, so reopening a thread reloads its message history from the first
    /// page. The read mark is sent only after the messages load and the route is saved.
    /// </summary>
    public async Task OpenInboxThreadAsync(InboxThreadRowViewModel row, CancellationToken cancellationToken)
    {
        _selectedInboxThread = row;
        _selectedEmailThread = row.Source;
        ClearInboxMessageHistory();
        OnPropertyChanged(nameof(SelectedInboxThread));
        OnPropertyChanged(nameof(HasSelectedInboxThread));
        OnPropertyChanged(nameof(CanMutateSelectedEmail));
        NotifySelectedWorkState();
        await LoadInboxMessagePageAsync(append: false, cancellationToken);
        await RememberInboxRouteAsync(cancellationToken);

        // Skips the read mark for threads that show no unread messages, or when the mail service
        // or context is missing.
        if (_mailService is null || _organizationContext is null || row.Source.ReadState.UnreadCount == 0) return;
        try
        {
            // Sends the latest communication id and read-state sequence as they were in the row
            // when it was opened, with a fresh idempotency key each time.
            await _mailService.MarkReadAsync(
                _organizationContext,
                row.Source.Id,
                new MarkEmailThreadReadRequest(
                    row.Source.LatestCommunicationId,
                    row.Source.ReadState.LatestSequence,
                    Key("inbox_read")),
                cancellationToken);
            // Overwrites whatever status the message load left, because the read mark finished
            // last.
            InboxStatus = "Opened and marked read for the team.";
        }
        catch (SessionGateException)
        {
            PurgeInboxUi("Inbox authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            // A failed read mark does not undo opening the thread; only the status reports that
            // the shared read state stayed behind.
            InboxStatus = "Thread opened; shared read state could not be advanced.";
        }
    }

    /// <summary>
    /// Fetches the full content for the current disclosure target, whether that is a selected
    /// message or an email search result, and only when CanDisclose allows it.
    /// </summary>
    public async Task DiscloseSelectedInboxEmailAsync(CancellationToken cancellationToken)
    {
        // Captured before the await, so the response can be compared against whatever is selected
        // when it arrives.
        var communicationId = InboxDisclosureTarget;
        if (_mailService is null || _organizationContext is null || communicationId is null || !CanDisclose) return;
        try
        {
            var content = await _mailService.GetContentAsync(_organizationContext, communicationId, cancellationToken);
            // A response for a target that is no longer selected is dropped.
            if (InboxDisclosureTarget != communicationId) return;
            // SanitizedHtml may be null. The status below uses that to report a plain-text-only
            // disclosure.
            InboxDisclosurePlainText = content.PlainText;
            InboxDisclosureHtml = content.SanitizedHtml;
            // Attachments are replaced rather than merged, so they always belong to the last
            // disclosed communication.
            InboxAttachments.Clear();
            foreach (var attachment in content.Attachments)
                InboxAttachments.Add(new MailAttachmentRowViewModel(attachment));
            // Sender ContentIds are non-authoritative; local WinUI deliberately does not fetch or display them.
            InboxStatus = content.SanitizedHtml is null
                ? "Full email disclosed as plain text."
                : "Server-sanitized email disclosed; remote content remains blocked.";
        }
        catch (SessionGateException)
        {
            PurgeInboxUi("Inbox authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            // A failure for a target that is no longer selected must not clear the newer
            // selection's disclosure.
            if (InboxDisclosureTarget != communicationId) return;
            ClearDisclosure();
            InboxStatus = "Email disclosure is unavailable. Retry after reconnecting.";
        }
    }

    /// <summary>
    /// The selected message takes precedence. A search result counts only when its Channel is
    /// "email", so an activity result gives null and disclosure does nothing.
    /// </summary>
    private string? InboxDisclosureTarget => _selectedInboxMessage?.Source.Id
        ?? (_selectedInboxSearchResult?.Source.Channel == "email" ? _selectedInboxSearchResult.Source.CommunicationId : null);

    /// <summary>
    /// Ignores rows that are not in the current message list and reselection of the same instance.
    /// Selecting a message drops any selected search result, so the disclosure target is never
    /// ambiguous.
    /// </summary>
    public async Task SelectInboxMessageAsync(InboxMessageRowViewModel row, CancellationToken cancellationToken)
    {
        if (!InboxMessages.Contains(row) || ReferenceEquals(_selectedInboxMessage, row)) return;
        _selectedInboxMessage = row;
        _selectedInboxSearchResult = null;
        ClearDisclosure();
        OnPropertyChanged(nameof(SelectedInboxMessage));
        OnPropertyChanged(nameof(HasSelectedInboxMessage));
        OnPropertyChanged(nameof(SelectedInboxSearchResult));
        OnPropertyChanged(nameof(HasInboxDisclosureTarget));
        NotifyContactAssociationState();
        // For example, a DirectionLabel of "Inbound" produces "Selected inbound email."
        InboxStatus = $"Selected {row.DirectionLabel.ToLowerInvariant()} email.";
        await RememberInboxRouteAsync(cancellationToken);
    }

    /// <summary>
    /// Requires an association target and the "communication:reassign" permission. Otherwise the
    /// picker is cleared and the user is told what to select.
    /// </summary>
    public async Task SearchAssociationContactsAsync(CancellationToken cancellationToken)
    {
        if (_directory is null || _organizationContext is null || AssociationTarget() is null
            || !_organizationContext.Session.PermissionSet.Contains("communication:reassign"))
        {
            ClearAssociationPicker("Select a server-authored unmatched inbound email before searching Contacts.");
            return;
        }
        AssociationStatus = "Searching existing active Contacts…";
        try
        {
            // Asks for contacts in the "active" state and then filters archived and spam contacts
            // again locally, so neither can be offered for association.
            var result = await _directory.ListContactsAsync(_organizationContext, AssociationContactQuery, "active", null, ReadConnectivity.NetworkPreferred, cancellationToken: cancellationToken);
            AssociationContacts.Clear();
            // The selection is cleared before repopulating, so a contact from an earlier search
            // cannot be associated by mistake.
            SelectedAssociationContact = null;
            foreach (var contact in result.Value.Data.Where(value => !value.States.Archived && !value.States.Spam))
                AssociationContacts.Add(new AssociationContactRowViewModel(contact));
            // The empty check comes first, so an empty offline result reports no match instead of
            // the offline message.
            AssociationStatus = AssociationContacts.Count == 0
                ? "No existing active Contacts match this explicit search."
                : result.FromProtectedCache
                ? "Offline protected Contact results; association requires Bottle connectivity."
                : "Choose one existing Contact. Bottle Windows never infers from an email domain.";
        }
        catch (SessionGateException)
        {
            // Both intent maps are emptied on authorization loss, so no idempotency key carries
            // over into another session.
            _contactAssociationIntents.Clear();
            _contactCreateIntents.Clear();
            PurgeInboxUi("Contact association authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            // On a general failure the previous contact list and selection stay as they were.
            AssociationStatus = "Existing Contacts are unavailable. Retry after reconnecting.";
        }
    }

    /// <summary>
    /// Links the selected inbound email to the chosen contact. Each communication keeps one stored
    /// intent, so a retry after an unknown outcome sends the same key.
    /// </summary>
    public async Task AssociateSelectedInboundAsync(CancellationToken cancellationToken)
    {
        var target = AssociationTarget();
        var selected = SelectedAssociationContact;
        if (!CanAssociateSelectedInboxEmail || _mailService is null || _organizationContext is null || target is null || selected is null) return;
        // A new endpoint opens a new association operation. Reusing the previous key with its new expected revision
        // would rightly conflict and leave a successful rapid sequence stranded at the start step.
        if (!_contactAssociationIntents.TryGetValue(target.CommunicationId, out var intent)
            || intent.ExpectedAssociationRevision != target.ExpectedAssociationRevision
            || intent.ContactId != selected.Source.Id)
        {
            intent = new ContactAssociationMutationIntent(
                target.ExpectedAssociationRevision,
                selected.Source.Id,
                Key("association"));
            _contactAssociationIntents[target.CommunicationId] = intent;
        }
        // The busy set is shared with contact creation and allows one operation per communication
        // at a time. The intent is stored before this check, so a rejected concurrent click still
        // leaves it in place.
        if (!_contactAssociationBusy.Add(target.CommunicationId)) return;
        NotifyContactAssociationState();
        AssociationStatus = $"Associating this inbound email with {selected.DisplayName}…";
        try
        {
            // MoveHistoricalThread is always false here, so only this communication's association
            // is requested, never the earlier thread history.
            var outcome = await _mailService.AssociateContactAsync(
                _organizationContext,
                target.CommunicationId,
                new AssociateCommunicationContactRequest(
                    intent.ContactId,
                    intent.ExpectedAssociationRevision,
                    MoveHistoricalThread: false,
                    "Confirmed by a Bottle Windows user",
                    intent.IdempotencyKey),
                cancellationToken);
            // Defense-in-depth: a successful Core result cannot smuggle a changed endpoint into unrelated UI state.
            if (outcome.EndpointId != target.EndpointId)
                throw new ContractViolationException("Association receipt changed the selected inbound endpoint.");
            // Remote effects end with an authenticated receipt: retire the key before async list refresh or UI work.
            _contactAssociationIntents.Remove(target.CommunicationId);
            // Refresh the committed message list and the reopened unread thread. Never move prior thread history.
            _inboxSnapshotAt = null;
            _inboxCursor = null;
            // The snapshot and cursor were just cleared, so this reloads the first page of the
            // current folder and drops appended pages.
            await LoadInboxPageAsync(append: false, cancellationToken);
            AssociationStatus = $"Associated with {selected.DisplayName}. Historical thread movement stayed off.";
            ActionStatus = AssociationStatus;
        }
        catch (BottleHttpException conflict) when (conflict.Code == "association_conflict")
        {
            // A conflict retires the key, so the next attempt after a refresh starts a new
            // operation with the server's new revision.
            _contactAssociationIntents.Remove(target.CommunicationId);
            AssociationStatus = conflict.Details?.CurrentRevision is { } revision
                ? $"Association changed elsewhere at revision {revision}. Refresh before retrying."
                : "Association changed elsewhere. Refresh before retrying.";
        }
        catch (BottleHttpException) { _contactAssociationIntents.Remove(target.CommunicationId); AssociationStatus = "Contact association was rejected by Bottle."; }
        catch (BottleTransportException transport)
        {
            // Transport failures keep the intent either way, so retrying with the same contact
            // resends the same key whether the outcome was unknown or the service was offline.
            AssociationStatus = transport.OutcomeUnknown
                ? "Association outcome is unknown. Retry the same Contact to recover with the same key."
                : "Bottle is offline. Retry the same Contact after reconnecting.";
        }
        catch (SessionGateException)
        {
            _contactAssociationIntents.Remove(target.CommunicationId);
            PurgeInboxUi("Contact association authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            // Any other exception also keeps the intent. This includes the endpoint-mismatch
            // ContractViolationException, since its catch does not remove the key.
            AssociationStatus = "Contact association did not complete locally. Retry the same Contact safely.";
        }
        finally
        {
            // The finally block always releases the busy mark and refreshes the command states,
            // whether the call succeeded or failed.
            _contactAssociationBusy.Remove(target.CommunicationId);
            NotifyContactAssociationState();
        }
    }

    /// <summary>
    /// Creates a new contact from the manually entered values and associates it with the selected
    /// sender. Unlike association, a stored intent is never replaced here; a mismatch blocks the
    /// call instead.
    /// </summary>
    public async Task CreateContactForSelectedInboundAsync(CancellationToken cancellationToken)
    {
        var target = AssociationTarget();
        if (!CanCreateContactForSelectedInboxEmail || _mailService is null
            || _organizationContext is null || target is null) return;
        // A null input means the entered values are incomplete, so nothing is stored or sent.
        var contact = CurrentContactCreateInput(target);
        if (contact is null) return;
        if (!_contactCreateIntents.TryGetValue(target.CommunicationId, out var intent))
        {
            // Retirement is deliberately minimal. An uncertain or ambiguous create keeps this exact local intent so a
            // user retry recovers the Directory receipt with the same key instead of creating a duplicate person.
            intent = new ContactCreateMutationIntent(
                target.ExpectedAssociationRevision,
                contact,
                Key("contact_create"));
            _contactCreateIntents[target.CommunicationId] = intent;
        }
        // One operation per endpoint revision/entered receipt. A new revision means the server changed;
        // reusing the old intent is prevented here before any remote effect.
        if (intent.ExpectedAssociationRevision != target.ExpectedAssociationRevision || intent.Contact != contact)
        {
            AssociationStatus = "A prior create outcome is unresolved. Restore the exact manual values before retrying.";
            return;
        }
        // Shares the busy set with association, so creating and associating cannot run at the same
        // time for one communication.
        if (!_contactAssociationBusy.Add(target.CommunicationId)) return;
        NotifyContactAssociationState();
        AssociationStatus = "Creating the email-only Contact and confirming this exact sender association…";
        try
        {
            var result = await _mailService.CreateContactForCommunicationAsync(
                _organizationContext,
                target.CommunicationId,
                target.EndpointId,
                target.NormalizedEmail,
                new CreateContactForCommunicationRequest(
                    intent.ExpectedAssociationRevision,
                    MoveHistoricalThread: false,
                    intent.Contact,
                    "Created by a Bottle Windows user from the selected unknown inbound sender",
                    intent.IdempotencyKey),
                cancellationToken);
            // All remote effects complete only after this returned receipt. The intent is no longer required.
            _contactCreateIntents.Remove(target.CommunicationId);
            // The snapshot and cursor are reset so the reload reflects the new association from
            // the first page.
            _inboxSnapshotAt = null;
            _inboxCursor = null;
            await LoadInboxPageAsync(append: false, cancellationToken);
            AssociationStatus = $"Created {result.Contact.Name} and confirmed the association. Historical movement stayed off.";
            ActionStatus = AssociationStatus;
        }
        catch (BottleHttpException conflict) when (conflict.Code == "association_conflict")
        {
            // Conflicts and outright rejections retire the intent, because the server has settled
            // the outcome and a new key is needed.
            _contactCreateIntents.Remove(target.CommunicationId);
            AssociationStatus = conflict.Details?.CurrentRevision is { } revision
                ? $"Association changed elsewhere at revision {revision}. Refresh before creating."
                : "Association changed elsewhere. Refresh before creating.";
        }
        catch (BottleHttpException) { _contactCreateIntents.Remove(target.CommunicationId); AssociationStatus = "Contact creation was rejected by Bottle."; }
        catch (BottleTransportException transport)
        {
            // Transport failures keep the intent, so retrying with identical values resends the
            // same key.
            AssociationStatus = transport.OutcomeUnknown
                ? "Create outcome is unknown. Retry the exact same manual values to recover with the same key."
                : "Bottle is offline. Retry the exact same manual values after reconnecting.";
        }
        catch (SessionGateException)
        {
            _contactCreateIntents.Remove(target.CommunicationId);
            PurgeInboxUi("Contact creation authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            // Unknown local failures also keep the intent, because the create may already have
            // taken effect on the server.
            AssociationStatus = "Contact creation may have completed remotely. Retry the exact same manual values safely.";
        }
        finally
        {
            _contactAssociationBusy.Remove(target.CommunicationId);
            NotifyContactAssociationState();
        }
    }

    /// <summary>
    /// The query is trimmed and stored before loading. A blank query makes the load return early,
    /// leaving the existing results and cursor state as they are.
    /// </summary>
    public Task SearchInboxAsync(string query, CancellationToken cancellationToken)
    {
        _inboxSearchQuery = query.Trim();
        _inboxSearchSnapshotAt = null;
        _inboxSearchCursor = null;
        return LoadInboxSearchPageAsync(append: false, cancellationToken);
    }

    public Task LoadMoreInboxSearchAsync(CancellationToken cancellationToken) => LoadInboxSearchPageAsync(append: true, cancellationToken);

    /// <summary>
    /// Selecting a search result drops the selected message, so InboxDisclosureTarget follows the
    /// search result.
    /// </summary>
    public void SelectInboxSearchResult(InboxSearchResultRowViewModel row)
    {
        if (!InboxSearchResults.Contains(row) || ReferenceEquals(_selectedInboxSearchResult, row)) return;
        _selectedInboxSearchResult = row;
        _selectedInboxMessage = null;
        ClearDisclosure();
        OnPropertyChanged(nameof(SelectedInboxSearchResult));
        OnPropertyChanged(nameof(SelectedInboxMessage));
        OnPropertyChanged(nameof(HasSelectedInboxMessage));
        OnPropertyChanged(nameof(HasInboxDisclosureTarget));
        // Non-email results can be selected but cannot be disclosed, which the status wording
        // reflects.
        InboxStatus = row.Source.Channel == "email"
            ? "Selected the exact authorized email result."
            : "Selected an exact authorized activity result.";
    }

    /// <summary>
    /// Appends older messages of the selected thread using that loader's own cursor.
    /// </summary>
    public Task LoadMoreInboxMessagesAsync(CancellationToken cancellationToken) => LoadInboxMessagePageAsync(append: true, cancellationToken);

    /// <summary>
    /// Purge handling is exclusive and returns at once. Otherwise several branches can run for one
    /// resource: "communicationMetadata" clears the digest and then reloads the thread page.
    /// </summary>
    public async Task ApplyInboxInvalidationAsync(CommunicationsInvalidation invalidation, CancellationToken cancellationToken)
    {
        if (invalidation.Purge)
        {
            ClearThreadDigest("Thread digest authorization changed; protected content was removed.");
            PurgeInboxUi("Authorization changed. Sign in again.");
            return;
        }
        if (invalidation.Resource == "communicationMetadata")
            ClearThreadDigest("Thread source changed; refresh its current authorized AI digest.");
        if (invalidation.Resource == "mailboxes")
            await LoadInboxMailboxesAsync(cancellationToken);
        // The "is ... or ..." pattern binds before &&, so all four resource names require a
        // selected mailbox.
        if (invalidation.Resource is "emailThreads" or "emailThreadWorkStates" or "communicationMetadata"
            or "communicationReadStates" && _selectedInboxMailbox is not null)
        {
            // Appended pages are dropped: the reload starts from the first page with a new
            // snapshot.
            _inboxSnapshotAt = null;
            _inboxCursor = null;
            await LoadInboxPageAsync(append: false, cancellationToken);
        }
    }

    public void ReportInboundAttachmentResult(string message) => InboxStatus = message;

    public void ReportInboxAuthorizationLoss() => PurgeInboxUi("Inbox authorization changed. Sign in again.");

    /// <summary>
    /// Captures the mailbox, folder, queue filter, cursor and snapshot before awaiting. A result is
    /// applied only if all of them, and the shared generation, are unchanged when it returns.
    /// </summary>
    private async Task LoadInboxPageAsync(bool append, CancellationToken cancellationToken)
    {
        // Appending with a null cursor means the last page was already reached, so the call does
        // nothing.
        if (_reads is null || _organizationContext is null || _selectedInboxMailbox is null || _selectedInboxFolder is null
            || (append && _inboxCursor is null)) return;
        var generation = ++_inboxLoadGeneration;
        var mailbox = _selectedInboxMailbox;
        var folder = _selectedInboxFolder;
        var queue = _selectedInboxQueueFilter;
        // A fresh load sends no cursor and no snapshot. An append sends both, so later pages are
        // read against the snapshot of the first page.
        var cursor = append ? _inboxCursor : null;
        var snapshot = append ? _inboxSnapshotAt : null;
        InboxStatus = append ? $"Loading more {queue.DisplayName} threads…" : $"Loading {folder.DisplayName} · {queue.DisplayName}…";
        try
        {
            var result = await _reads.ListMailboxFolderAsync(_organizationContext, mailbox, folder.Source, queue.Filter,
                cursor, snapshot, ReadConnectivity.NetworkPreferred, cancellationToken: cancellationToken);
            if (generation != _inboxLoadGeneration || _selectedInboxMailbox?.Id != mailbox.Id
                || _selectedInboxFolder?.Key != folder.Key || _selectedInboxQueueFilter.Filter != queue.Filter) return;
            // The list is cleared only after a successful response, so a failed refresh leaves the
            // earlier rows visible.
            if (!append) InboxThreads.Clear();
            // Defend called Core against a server protocol regression rather than masking duplicates in WinUI rendering.
            var seenThreadIds = InboxThreads
                .Select(value => value.Source.Id)
                .ToHashSet(StringComparer.Ordinal);
            // When appending, the seen set already holds the existing rows. For example, with T1
            // and T2 shown, a page of T3 and T2 adds T3 and then throws. The general catch then
            // reports the failure with T3 kept.
            foreach (var row in result.Value.Data)
            {
                if (!seenThreadIds.Add(row.Id))
                    throw new ContractViolationException("Inbox continuation duplicated a thread.");
                InboxThreads.Add(new InboxThreadRowViewModel(row));
            }
            // Preserve selected bodies across background metadata refreshes. A new committed latest message is already
            // authorized, but its holder may have loaded history before that invalidation; discard only that selected
            // latest page rather than continuing a pre-update session.
            if (!append && _selectedInboxThread is not null)
            {
                // Captured before the selection is remapped, to detect whether the thread received
                // a new latest message.
                var previousLatest = _selectedInboxThread.Source.LatestCommunicationId;
                // The thread is looked up only among the rows now loaded. A selected thread that
                // is not on the first page is therefore cleared.
                var row = InboxThreads.SingleOrDefault(value => value.Source.Id == _selectedInboxThread.Source.Id);
                if (row is null)
                {
                    _selectedInboxThread = null;
                    _selectedEmailThread = null;
                    ClearInboxMessageHistory();
                }
                else
                {
                    _selectedInboxThread = row;
                    _selectedEmailThread = row.Source;
                    // When the latest message is unchanged, the loaded history and selected
                    // message are kept across the refresh.
                    if (row.Source.LatestCommunicationId != previousLatest)
                    {
                        ClearInboxMessageHistory();
                        // This nested message load runs before the cursor and counts below are
                        // updated.
                        await LoadInboxMessagePageAsync(false, cancellationToken);
                    }
                }
                OnPropertyChanged(nameof(SelectedInboxThread));
                OnPropertyChanged(nameof(HasSelectedInboxThread));
                OnPropertyChanged(nameof(CanMutateSelectedEmail));
                NotifySelectedWorkState();
            }
            // The first page's snapshot is kept; only the reset paths clear it, so appended pages
            // stay on one snapshot.
            _inboxSnapshotAt ??= result.Value.Pagination.SnapshotAt;
            // A null NextCursor disables CanLoadMoreInbox and makes later append calls do nothing.
            _inboxCursor = result.Value.Pagination.NextCursor;
            // The counts come from the most recent page, including an appended one.
            _inboxCounts = result.Value.FilterCounts;
            InboxStatus = result.FromProtectedCache
                ? $"Offline protected {folder.DisplayName} page."
                : InboxThreads.Count == 0 ? $"No {queue.DisplayName.ToLowerInvariant()} threads in {folder.DisplayName}." : $"Current server {folder.DisplayName} · {queue.DisplayName} order.";
            OnPropertyChanged(nameof(CanLoadMoreInbox));
            OnPropertyChanged(nameof(InboxCounts));
        }
        catch (SessionGateException)
        {
            PurgeInboxUi("Inbox authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            if (generation == _inboxLoadGeneration)
                InboxStatus = "Inbox refresh failed; current authorized rows were preserved.";
        }
    }

    /// <summary>
    /// Has its own generation counter, so a search and an inbox page load never discard each other.
    /// It also checks that the query is unchanged.
    /// </summary>
    private async Task LoadInboxSearchPageAsync(bool append, CancellationToken cancellationToken)
    {
        if (_reads is null || _organizationContext is null || string.IsNullOrWhiteSpace(_inboxSearchQuery)
            || (append && _inboxSearchCursor is null)) return;
        var generation = ++_inboxSearchLoadGeneration;
        var query = _inboxSearchQuery;
        var cursor = append ? _inboxSearchCursor : null;
        var snapshot = append ? _inboxSearchSnapshotAt : null;
        InboxStatus = append ? "Loading more authorized search results…" : "Searching…";
        try
        {
            var result = await _reads.SearchAsync(_organizationContext, query, cursor, snapshot, ReadConnectivity.NetworkPreferred, cancellationToken: cancellationToken);
            // The result is dropped if a newer search started, or if the stored query changed
            // while this one was in flight.
            if (generation != _inboxSearchLoadGeneration || _inboxSearchQuery != query) return;
            if (!append)
            {
                InboxSearchResults.Clear();
                // A fresh search clears the selected result. A selected message stays selected and
                // remains the disclosure target.
                _selectedInboxSearchResult = null;
                OnPropertyChanged(nameof(SelectedInboxSearchResult));
                OnPropertyChanged(nameof(HasInboxDisclosureTarget));
            }
            var seenIds = InboxSearchResults
                .Select(value => value.Source.Id)
                .ToHashSet(StringComparer.Ordinal);
            foreach (var row in result.Value.Data)
            {
                // Rows before the duplicate stay added. The throw is turned into the unavailable
                // status by the general catch below.
                if (!seenIds.Add(row.Id)) throw new ContractViolationException("Search continuation duplicated a communication.");
                InboxSearchResults.Add(new InboxSearchResultRowViewModel(row));
            }
            // As with the inbox pages, the first page's snapshot is kept for every later search
            // page until SearchInboxAsync resets it.
            _inboxSearchSnapshotAt ??= result.Value.Pagination.SnapshotAt;
            _inboxSearchCursor = result.Value.Pagination.NextCursor;
            InboxStatus = result.FromProtectedCache
                ? "Offline protected search page."
                : InboxSearchResults.Count == 0 ? "No authorized communications match this search." : "Current authorized search results.";
            OnPropertyChanged(nameof(CanLoadMoreInboxSearch));
        }
        catch (SessionGateException)
        {
            PurgeInboxUi("Search authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            // Only the newest search reports failure. Earlier results stay on screen.
            if (generation == _inboxSearchLoadGeneration)
                InboxStatus = "Search is unavailable. Check the query and retry.";
        }
    }
}
