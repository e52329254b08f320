/*
 * Drives the shell's thread-level actions: opening a notification at its conversation or crew
 * thread, loading and filtering the selected conversation's activity timeline, disclosing call
 * transcripts and AI thread digests, and changing an email thread's work state, folder, notes,
 * read state, pin and draft. Loads tied to a selection compare a generation number with
 * _selectionGeneration after each await and drop results from superseded selections. Shared state
 * such as _selectedEmailThread, _selectedInboxThread and the Activity collection is replaced
 * wholesale and followed by property-change notifications, with NotifySelectedWorkState raising
 * the derived action flags. Work-state and folder changes keep a per-thread intent holding the
 * expected revision and idempotency key, plus a busy set, so a retry after an uncertain outcome
 * resends the same request.
 */
using System.ComponentModel;
using System.Threading;
using Bottle.Windows.App.Services;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using Microsoft.UI.Xaml;
using WinRT;

namespace Bottle.Windows.App.ViewModels;

public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Replaces the whole preference list with one row per supplied value and clears the reload
    /// flag, then raises CanSaveNotificationPreferences so it is re-read against the new rows; an
    /// empty list leaves no rows.
    /// </summary>
    private void ApplyNotificationPreferences(
        IReadOnlyList<NotificationPreference> values)
    {
        _notificationPreferencesRequireReload = false;
        NotificationPreferences.Clear();
        foreach (var preference in values)
        {
            NotificationPreferences.Add(
                new NotificationPreferenceRowViewModel(preference));
        }
        OnPropertyChanged(nameof(CanSaveNotificationPreferences));
    }

    /// <summary>
    /// Empties the rows and raises the save flag before setting the status; unlike
    /// ApplyNotificationPreferences it leaves _notificationPreferencesRequireReload unchanged.
    /// </summary>
    private void ClearNotificationPreferences(string status)
    {
        NotificationPreferences.Clear();
        OnPropertyChanged(nameof(CanSaveNotificationPreferences));
        NotificationPreferenceStatus = status;
    }

    /// <summary>
    /// Navigates from a notification row to its target. It returns silently when reading is not
    /// allowed or the notification center or organization context is absent. Otherwise the launch
    /// gate must accept the source and then yield a retained route; any exception inside the try,
    /// including the contract violations thrown here, purges the launch state and reports the
    /// target as unavailable.
    /// </summary>
    public async Task OpenNotificationAsync(
        NotificationRowViewModel selected,
        CancellationToken cancellationToken)
    {
        if (
            !CanReadNotifications ||
            _notificationCenter is null ||
            _organizationContext is null)
        {
            return;
        }
        NativeNotificationRoute route;
        try
        {
            // A rejected source ends the call without a status change and without a purge.
            if (!_notificationLaunch.Accept(selected.Source, _organizationContext))
            {
                return;
            }
            // Accept and Consume use the same organization context; a null route after acceptance
            // is treated as a broken contract and sent to the catch.
            route = _notificationLaunch.Consume(_organizationContext)
                ?? throw new ContractViolationException(
                    "Notification route was not retained.");
            // Only notifications still in the "unread" state are marked read, so reopening one
            // that is already read sends no read request.
            if (selected.Source.State == "unread")
            {
                await _notificationCenter.MarkReadAsync(
                    _organizationContext,
                    selected.Source.Id,
                    Key("notification_read"),
                    cancellationToken);
            }
            // An internal-chat notification targets a crew chat thread, not a customer
            // conversation: its thread opens in the crew chat.
            if (selected.Source.Target.Kind == "internal_thread")
            {
                // The crew path returns early, so the conversation lookup and activity selection
                // below apply only to other target kinds.
                await OpenThreadAsync(selected.Source.Target.Id, "Crew conversation", cancellationToken);
                await RefreshNotificationsAsync(cancellationToken);
                NotificationStatus = "Notification opened at its authorized Bottle message.";
                ActionStatus = "Notification opened at its authorized Bottle message.";
                return;
            }
            // The route is first matched against the loaded Conversations; on a miss the list is
            // reloaded once from the data source and searched again before giving up.
            var target = FindNotificationConversation(route);
            if (target is null)
            {
                var current = await _dataSource.LoadAsync(cancellationToken);
                // Clearing and refilling creates new row objects for every conversation.
                Conversations.Clear();
                foreach (var conversation in current)
                {
                    Conversations.Add(new ConversationRowViewModel(conversation));
                }
                target = FindNotificationConversation(route);
            }
            if (target is null)
            {
                // Reaching here means the route matched nothing even after the reload; the throw
                // sends control to the catch, which purges the launch state.
                throw new ContractViolationException(
                    "Authorized notification target is not in All.");
            }
            // Selected is assigned and _selectionTask awaited before Activity is searched, so the
            // search runs only after that task has finished.
            Selected = target;
            await _selectionTask;
            // An activity matches by its activity id or by its communication id; when neither
            // matches, SelectedActivity becomes null.
            SelectedActivity = Activity.FirstOrDefault(item =>
                item.Source.Id == route.ActivityId ||
                item.Source.CommunicationId == route.CommunicationId);
            // Notifications are refreshed only after navigation succeeded, so the list is reloaded
            // after the mark-read above.
            await RefreshNotificationsAsync(cancellationToken);
            NotificationStatus =
                "Notification opened at its authorized Bottle message.";
            ActionStatus =
                "Notification opened at its authorized Bottle message.";
        }
        catch (Exception)
        {
            // Every failure path, including the contract violations above, purges the launch state
            // before both status fields get the same message.
            _notificationLaunch.Purge();
            NotificationStatus =
                "Notification target is unavailable or no longer authorized.";
            ActionStatus =
                "Notification target is unavailable or no longer authorized.";
        }
    }

    /// <summary>
    /// Opens a notification known only by id: it is looked up in the current authorized snapshot
    /// and, if found, wrapped in a row and passed to OpenNotificationAsync, which has its own
    /// guards and catch. An id absent from the snapshot takes the same purge-and-report path as a
    /// failed open.
    /// </summary>
    public async Task OpenNotificationIdAsync(
        string notificationId,
        CancellationToken cancellationToken)
    {
        if (
            !CanReadNotifications ||
            _notificationCenter is null ||
            _organizationContext is null)
        {
            return;
        }
        try
        {
            var current = await _notificationCenter.FindAsync(
                _organizationContext,
                notificationId,
                cancellationToken);
            if (current is null)
            {
                throw new ContractViolationException(
                    "Notification is absent from the current authorized snapshot.");
            }
            await OpenNotificationAsync(
                new NotificationRowViewModel(current),
                cancellationToken);
        }
        catch (Exception)
        {
            _notificationLaunch.Purge();
            NotificationStatus =
                "Notification target is unavailable or no longer authorized.";
            ActionStatus =
                "Notification target is unavailable or no longer authorized.";
        }
    }

    /// <summary>
    /// Returns the first conversation matching any route key that is not null: contact id, thread
    /// id and communication id are OR-ed per row, so the earliest row in list order wins. For
    /// example, a route with only ThreadId set matches on thread id alone, and a route with all
    /// three keys null returns null.
    /// </summary>
    private ConversationRowViewModel? FindNotificationConversation(
        NativeNotificationRoute route) =>
        Conversations.FirstOrDefault(item =>
            (route.ContactId is not null &&
             item.Source.Subject.ContactId == route.ContactId) ||
            (route.ThreadId is not null &&
             item.Source.Target.ThreadId == route.ThreadId) ||
            (route.CommunicationId is not null &&
             item.Source.Target.CommunicationId == route.CommunicationId));

    /// <summary>
    /// Loads everything shown for one selected conversation. It first clears all per-selection
    /// state, even when selected is null, then loads activity, email thread, identities, disclosed
    /// messages and an optional draft in that order. After each awaited step, if
    /// _selectionGeneration has moved or Selected now has another id, it returns and leaves later
    /// state to the newer load.
    /// </summary>
    private async Task LoadSelectedActivityAsync(
        ConversationRowViewModel? selected,
        int generation)
    {
        Activity.Clear();
        _timelineActivities.Clear();
        ClearDraftWorkspace();
        _selectedEmailThread = null;
        NotifySelectedWorkState();
        OnPropertyChanged(nameof(CanChangeSelectedPin));
        ClearThreadDigest("Select an authorized email thread, then refresh its existing AI digest.");
        ClearSmsMessages("Select a text conversation to disclose its messages.");
        OnPropertyChanged(nameof(CanReadThreadDigest));
        // A null selection stops after the clearing, leaving an empty workspace.
        if (selected is null) return;

        try
        {
            var claimedSource = selected.Source;
            // The loads use CancellationToken.None; staleness is handled by the generation and id
            // checks rather than by cancellation.
            var activity = await _dataSource.LoadActivityAsync(
                claimedSource,
                CancellationToken.None);
            // Checked before writing, so a slow response for an earlier selection never lands in
            // _timelineActivities.
            if (generation != _selectionGeneration ||
                Selected?.Id != selected.Id) return;
            // _timelineActivities keeps the unfiltered list; ApplyTimelineFilter derives Activity
            // from it.
            _timelineActivities.AddRange(activity);
            ApplyTimelineFilter();
            var emailThread = await _dataSource.LoadEmailThreadAsync(
                claimedSource,
                CancellationToken.None);
            if (generation != _selectionGeneration ||
                Selected?.Id != selected.Id) return;
            _selectedEmailThread = emailThread;
            NotifySelectedWorkState();
            OnPropertyChanged(nameof(CanChangeSelectedPin));
            OnPropertyChanged(nameof(CanMutateSelectedEmail));
            // With a thread now loaded, the digest is cleared again with a thread-specific prompt;
            // no digest is fetched here.
            ClearThreadDigest("Refresh the existing AI digest for this authorized email thread.");
            OnPropertyChanged(nameof(CanReadThreadDigest));
            await LoadFromIdentitiesAsync(claimedSource);
            await LoadDisclosedMessagesAsync(claimedSource, generation, CancellationToken.None);
            // This check after the identity and message loads guards the draft load and the final
            // Current state.
            if (generation != _selectionGeneration ||
                Selected?.Id != selected.Id) return;
            var draftId = _selectedEmailThread?.DraftId;
            // A draft is loaded only when the thread reports a draft id and the mail service and
            // organization context exist; without one the load still ends as Current.
            if (draftId is not null && _mailService is not null && _organizationContext is not null)
            {
                await LoadDraftAsync(draftId, CancellationToken.None);
            }
            LoadState = "Current";
        }
        catch (Exception)
        {
            // A failure from a superseded load is ignored, so it cannot mark the newer selection
            // Unavailable.
            if (generation == _selectionGeneration)
            {
                LoadState = "Unavailable — retry required";
            }
        }
    }

    /// <summary>
    /// Ignores filters not in TimelineFilters and re-selection of the current filter (compared by
    /// reference), so the timeline is rebuilt only on a real change.
    /// </summary>
    public void SelectTimelineFilter(TimelineFilterRowViewModel filter)
    {
        if (!TimelineFilters.Contains(filter) || ReferenceEquals(_selectedTimelineFilter, filter))
        {
            return;
        }
        _selectedTimelineFilter = filter;
        OnPropertyChanged(nameof(SelectedTimelineFilter));
        ApplyTimelineFilter();
    }

    /// <summary>
    /// Rebuilds Activity from _timelineActivities through the selected filter, carrying each item's
    /// unread-boundary flag into its row. The prior selection is kept by id when it survives the
    /// filter; otherwise the last email activity is chosen, then the first activity, then null when
    /// Activity is empty.
    /// </summary>
    private void ApplyTimelineFilter()
    {
        // The id is captured before the rows are replaced, so the old selection can be found among
        // the new row objects.
        var selectedId = SelectedActivity?.Source.Id;
        var filtered = ActivityTimelineProjection.Apply(
            _timelineActivities,
            _selectedTimelineFilter.Filter);
        Activity.Clear();
        foreach (var item in filtered)
        {
            Activity.Add(new ActivityRowViewModel(
                item.Activity,
                item.StartsUnreadBoundary));
        }
        SelectedActivity = Activity.FirstOrDefault(value => value.Source.Id == selectedId) ??
            Activity.LastOrDefault(value => value.Source.Channel == "email") ??
            Activity.FirstOrDefault();
    }

    /// <summary>
    /// Fetches the call for the selected activity's communication id and discloses its transcript
    /// only when the call reports it "available"; any other state is mapped by
    /// ApplyTranscriptState. Requires CanDiscloseTranscript, a voice service, an organization
    /// context and a selected activity.
    /// </summary>
    public async Task DiscloseSelectedTranscriptAsync(CancellationToken cancellationToken)
    {
        if (
            !CanDiscloseTranscript ||
            _voiceService is null ||
            _organizationContext is null ||
            SelectedActivity is null)
        {
            return;
        }
        // The id is captured before the first await, so the request stays tied to the activity
        // selected when the call began.
        var communicationId = SelectedActivity.Source.CommunicationId;
        try
        {
            TranscriptStatus = "Authorizing the current transcript source.";
            var detail = await _voiceService.GetCallAsync(
                _organizationContext,
                communicationId,
                cancellationToken);
            if (detail.Transcript.State == "available")
            {
                TranscriptText = await _voiceService.GetTranscriptAsync(
                    _organizationContext,
                    detail,
                    cancellationToken);
                TranscriptStatus = "Transcript disclosed from its current authorized source.";
                ActionStatus = "Call transcript disclosed from its exact authorized source.";
            }
            else
            {
                // A state outside ApplyTranscriptState's five known values throws a contract
                // violation, which the general catch turns into the failed-closed message.
                ApplyTranscriptState(detail.Transcript.State);
            }
        }
        catch (BottleHttpException exception) when (
            exception.Code is "transcript_absent" or
                "transcript_pending" or
                "transcript_failed" or
                "transcript_withheld" or
                "transcript_deleted")
        {
            // Known error codes become states by stripping the prefix, e.g. "transcript_pending"
            // becomes "pending", which ApplyTranscriptState maps to its pending text.
            ApplyTranscriptState(exception.Code["transcript_".Length..]);
        }
        catch (Exception)
        {
            // Any other failure also replaces TranscriptText, so the earlier transcript text is
            // not left displayed.
            TranscriptText = "Transcript is unavailable. Retry after reconnecting.";
            TranscriptStatus = "Transcript disclosure failed closed.";
            ActionStatus = "Transcript disclosure failed closed.";
        }
    }

    /// <summary>
    /// Asks the digest service for the selected email thread's digest, passing the source of the
    /// digest currently held (null if none) as the expected source. If the selected thread changed
    /// during the await, the result is dropped and the digest cleared. A ready result with content
    /// shows headline and current state; each other known state shows a fixed message, and an
    /// unknown state throws into the general catch.
    /// </summary>
    public async Task RefreshSelectedThreadDigestAsync(
        CancellationToken cancellationToken)
    {
        if (
            !CanReadThreadDigest ||
            _threadDigestService is null ||
            _organizationContext is null ||
            _selectedEmailThread is null)
        {
            return;
        }
        // The thread id is captured before the await for comparison afterwards.
        var threadId = _selectedEmailThread.Id;
        var expectedSource = _threadDigest?.Source;
        ThreadDigestStatus =
            "Authorizing the current thread digest source.";
        try
        {
            var result = await _threadDigestService.GetAsync(
                _organizationContext,
                threadId,
                expectedSource,
                cancellationToken);
            if (_selectedEmailThread?.Id != threadId)
            {
                ClearThreadDigest(
                    "The selected email thread changed; refresh its digest.");
                return;
            }
            _threadDigest = result;
            // A missing disclosure from the service falls back to the default disclosure text.
            ThreadDigestDisclosure = result.Disclosure ??
                "AI-generated digest; review the authorized thread source.";
            if (result.State == "ready" && result.Digest is not null)
            {
                ThreadDigestText =
                    result.Digest.Headline + Environment.NewLine +
                    result.Digest.CurrentState;
                // Only Window.Complete equal to true counts as complete; a null window or null
                // Complete gives the bounded-tail message.
                ThreadDigestStatus = result.Window?.Complete == true
                    ? "AI digest loaded from the complete current thread source."
                    : "AI digest loaded from the disclosed bounded tail of the current thread.";
            }
            else
            {
                // _threadDigest is already assigned before this switch; if the switch throws,
                // ClearThreadDigest in the catch sets it back to null.
                ThreadDigestText = result.State switch
                {
                    "notGenerated" =>
                        "No AI digest has been generated for this thread.",
                    "generating" => "The AI digest is being prepared.",
                    "stale" =>
                        "The prior AI digest is stale and is not displayed.",
                    "failed" =>
                        "AI digest generation failed. No generated content is displayed.",
                    "unavailable" =>
                        "The AI digest is unavailable. Protected state was removed.",
                    _ => throw new ContractViolationException(
                        "Thread digest state is unsupported."),
                };
                ThreadDigestStatus =
                    $"Bottle reports thread digest state {result.State}.";
            }
            OnPropertyChanged(nameof(CanReviewThreadDigestSource));
            ActionStatus = "Thread digest state refreshed from Bottle.";
        }
        catch (SessionGateException)
        {
            // Revoked authorization and any other failure both go through ClearThreadDigest, which
            // nulls _threadDigest and resets text, status and disclosure.
            ClearThreadDigest(
                "Thread digest authorization was revoked; protected state was removed.");
            ActionStatus = "Thread digest authorization was revoked.";
        }
        catch (Exception)
        {
            ClearThreadDigest(
                "Thread digest refresh failed closed. Retry after reconnecting.");
            ActionStatus = "Thread digest refresh failed closed.";
        }
    }

    /// <summary>
    /// Returns the first email row in the current Activity; when the active filter hides all email
    /// rows, it switches to the EmailAndText filter and searches again, returning null if there is
    /// still none. Single throws unless TimelineFilters holds exactly one EmailAndText entry.
    /// </summary>
    public ActivityRowViewModel? SelectThreadDigestSource()
    {
        if (!CanReviewThreadDigestSource)
        {
            return null;
        }
        var current = Activity.FirstOrDefault(
            item => item.Source.Channel == "email");
        if (current is not null)
        {
            return current;
        }
        SelectTimelineFilter(TimelineFilters.Single(item =>
            item.Filter == ActivityTimelineFilter.EmailAndText));
        return Activity.FirstOrDefault(item => item.Source.Channel == "email");
    }

    /// <summary>
    /// Resets every digest field to its neutral value and raises CanReviewThreadDigestSource after
    /// _threadDigest has been nulled.
    /// </summary>
    private void ClearThreadDigest(
        string status)
    {
        _threadDigest = null;
        ThreadDigestText = "No current AI digest content is displayed.";
        ThreadDigestStatus = status;
        ThreadDigestDisclosure =
            "AI-generated digest; review the authorized thread source.";
        OnPropertyChanged(nameof(CanReviewThreadDigestSource));
    }

    /// <summary>
    /// Maps exactly five transcript states to a text and status pair assigned together; any other
    /// value throws before either field or ActionStatus changes.
    /// </summary>
    private void ApplyTranscriptState(string state)
    {
        (TranscriptText, TranscriptStatus) = state switch
        {
            "absent" => (
                "No transcript is available for this call.",
                "Bottle reports that this call has no transcript."),
            "pending" => (
                "Transcript is still being prepared.",
                "Bottle reports that transcript processing is pending."),
            "failed" => (
                "Transcript processing failed.",
                "Bottle reports that transcript processing failed."),
            "withheld" => (
                "Transcript is withheld by policy.",
                "Bottle policy currently prevents transcript disclosure."),
            "deleted" => (
                "Transcript was deleted.",
                "Bottle reports that the transcript has been deleted."),
            _ => throw new ContractViolationException(
                "Transcript state is unsupported."),
        };
        ActionStatus = "Transcript state refreshed from Bottle.";
    }
    /// <summary>
    /// True only while the generation is current and the selected activity is an email whose
    /// communication id equals the given one; a null SelectedActivity fails the property pattern.
    /// </summary>
    private bool IsCurrentEmailDisclosure(int generation, string communicationId)
    {
        var activity = SelectedActivity;
        return generation == _selectionGeneration &&
            activity is { Source.Channel: "email" } &&
            activity.Source.CommunicationId == communicationId;
    }

    /// <summary>
    /// Only sets ActionStatus; no other state changes.
    /// </summary>
    public void ReportAttachmentSelectionFailure()
    {
        ActionStatus = "The selected file is unavailable, changed, or exceeds the 20 MiB limit.";
    }

    /// <summary>
    /// Sets the selected email thread's shared work state to "complete" or "open" against an
    /// expected revision with an idempotency key. A stored intent per thread id is reused only
    /// while its expected revision and target state still match; otherwise a new intent with a new
    /// Key("work") replaces it, so a retry after an unknown transport outcome resends the same key
    /// and revision.
    /// </summary>
    public async Task SetCompleteAsync(
        bool complete,
        CancellationToken cancellationToken)
    {
        if (
            !CanWorkflow ||
            _mailService is null ||
            _organizationContext is null ||
            _selectedEmailThread is null)
        {
            return;
        }
        var thread = _selectedEmailThread;
        // Computed before the request because ApplySelectedWorkState can remove the inbox row and
        // null _selectedInboxThread.
        var wasInboxThread = _selectedInboxThread?.Source.Id == thread.Id;
        var state = complete ? "complete" : "open";
        var actionLabel = complete ? "Complete" : "Reopen";
        // Example: a first Complete at revision 7 stores (7, complete, k1); after an unknown
        // outcome the intent stays, so Complete again at revision 7 resends k1. Switching to
        // Reopen, or a refreshed revision 8, replaces it with a new key.
        if (
            !_workStateIntents.TryGetValue(
                thread.Id,
                out var intent) ||
            intent.ExpectedRevision != thread.WorkState.Revision ||
            intent.State != state)
        {
            intent = new WorkStateMutationIntent(
                thread.WorkState.Revision,
                state,
                Key("work"));
            _workStateIntents[thread.Id] = intent;
        }
        // _workStateBusy holds thread ids with a request in flight; a second call for the same
        // thread returns here without sending, though the intent above has already been stored or
        // replaced.
        if (!_workStateBusy.Add(thread.Id))
        {
            return;
        }
        NotifySelectedWorkState();
        try
        {
            var result = await _mailService.SetWorkStateAsync(
                _organizationContext,
                thread.Id,
                new SetEmailWorkStateRequest(
                    intent.State,
                    intent.ExpectedRevision,
                    intent.IdempotencyKey),
                cancellationToken);
            // The intent is dropped whenever Bottle answers, with success, stale_revision or
            // another HTTP rejection; transport and unexpected failures keep it so the retry
            // reuses its key.
            _workStateIntents.Remove(thread.Id);
            ApplySelectedWorkState(result);
            ActionStatus = complete
                ? "Thread completed for the team."
                : "Thread reopened for the team.";
            if (wasInboxThread)
            {
                InboxStatus = ActionStatus;
            }
        }
        catch (BottleHttpException exception)
            when (exception.Code == "stale_revision")
        {
            _workStateIntents.Remove(thread.Id);
            ActionStatus = "Thread state changed elsewhere. Refresh before trying again.";
        }
        catch (BottleHttpException)
        {
            _workStateIntents.Remove(thread.Id);
            ActionStatus = "Thread state change was rejected by Bottle.";
        }
        catch (BottleTransportException exception)
        {
            ActionStatus = exception.OutcomeUnknown
                ? $"{actionLabel} outcome is unknown. Retry the same action to recover safely."
                : $"Bottle is offline. Retry {actionLabel.ToLowerInvariant()} after reconnecting.";
        }
        catch (Exception)
        {
            ActionStatus = "Thread state did not complete locally. Retry the same action safely.";
        }
        finally
        {
            // The busy slot is freed and the derived flags raised on every outcome.
            _workStateBusy.Remove(thread.Id);
            NotifySelectedWorkState();
        }
    }

    /// <summary>
    /// Completes unless the thread is already "complete"; with no selected thread the argument is
    /// true but SetCompleteAsync returns at its guard.
    /// </summary>
    public Task ToggleSelectedWorkStateAsync(
        CancellationToken cancellationToken) =>
        SetCompleteAsync(
            _selectedEmailThread?.WorkState.State != "complete",
            cancellationToken);

    /// <summary>
    /// Moves the selected inbox thread to one of four folders in the same way as SetCompleteAsync:
    /// a per-thread intent keyed by base revision and folder is reused across retries, a busy set
    /// blocks concurrent moves of one thread, and Bottle's answer decides whether the intent is
    /// dropped. The folder is checked before the permission guard, so an unknown folder sets
    /// InboxStatus even when moving is not allowed.
    /// </summary>
    public async Task MoveSelectedInboxThreadAsync(
        string folder,
        CancellationToken cancellationToken)
    {
        if (
            folder is not ("inbox" or "archive" or "spam" or "trash")
        )
        {
            InboxStatus = "That folder destination is not available.";
            return;
        }
        if (
            !CanMoveSelectedInboxThread ||
            _mailService is null ||
            _organizationContext is null ||
            _selectedInboxThread is null
        )
        {
            return;
        }
        var row = _selectedInboxThread;
        var thread = row.Source;
        if (
            !_folderPlacementIntents.TryGetValue(
                thread.Id,
                out var intent) ||
            intent.ExpectedRevision != thread.BaseRevision ||
            intent.Folder != folder)
        {
            intent = new FolderPlacementMutationIntent(
                thread.BaseRevision,
                folder,
                Key("folder"));
            _folderPlacementIntents[thread.Id] = intent;
        }
        if (!_folderPlacementBusy.Add(thread.Id))
        {
            return;
        }
        NotifySelectedWorkState();
        // FolderDisplayName does not throw here because the folder was already restricted to the
        // four names it maps.
        var destination = FolderDisplayName(folder);
        try
        {
            var result = await _mailService.SetFolderAsync(
                _organizationContext,
                thread.Id,
                new SetEmailFolderRequest(
                    intent.Folder,
                    intent.ExpectedRevision,
                    $"Moved to {destination} from Bottle Windows",
                    intent.IdempotencyKey),
                cancellationToken);
            _folderPlacementIntents.Remove(thread.Id);
            ApplyInboxFolderPlacement(row, result);
            ActionStatus = $"Moved this thread to {destination} for you.";
            InboxStatus =
                $"{ActionStatus} Shared read and work state were unchanged.";
            // The inbox route is remembered only after the placement has been applied.
            await RememberInboxRouteAsync(cancellationToken);
        }
        catch (BottleHttpException exception)
            when (exception.Code == "stale_revision")
        {
            _folderPlacementIntents.Remove(thread.Id);
            InboxStatus =
                "Folder placement changed elsewhere. Refresh before trying again.";
        }
        catch (BottleHttpException)
        {
            _folderPlacementIntents.Remove(thread.Id);
            InboxStatus = "Folder placement was rejected by Bottle.";
        }
        catch (BottleTransportException exception)
        {
            InboxStatus = exception.OutcomeUnknown
                ? $"Move to {destination} has an unknown outcome. Retry the same action safely."
                : $"Bottle is offline. Retry moving to {destination} after reconnecting.";
        }
        catch (SessionGateException)
        {
            // A session gate failure drops the intent and purges the inbox UI instead of offering
            // a retry.
            _folderPlacementIntents.Remove(thread.Id);
            PurgeInboxUi("Inbox authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            InboxStatus =
                "Folder placement did not complete locally. Retry the same action safely.";
        }
        finally
        {
            _folderPlacementBusy.Remove(thread.Id);
            NotifySelectedWorkState();
        }
    }

    /// <summary>
    /// Applies a move result only while the same thread is still selected. When the result folder
    /// differs from the folder being viewed, the row leaves the list and both selections and the
    /// message history are cleared; otherwise the row is rebuilt with the new folder, revision and
    /// update time and replaces the old row in place. Cached counts are cleared in both cases.
    /// </summary>
    private void ApplyInboxFolderPlacement(
        InboxThreadRowViewModel prior,
        EmailFolderResult result)
    {
        if (_selectedInboxThread?.Source.Id != result.ThreadId)
        {
            return;
        }
        _inboxCounts = null;
        if (_selectedInboxFolder?.Key != result.Folder)
        {
            InboxThreads.Remove(prior);
            _selectedInboxThread = null;
            _selectedEmailThread = null;
            ClearInboxMessageHistory();
        }
        else
        {
            var updated = prior.Source with
            {
                Folder = result.Folder,
                BaseRevision = result.Revision,
                UpdatedAt = result.UpdatedAt
            };
            var updatedRow = new InboxThreadRowViewModel(updated);
            // IndexOf looks for the prior row object; if it is no longer in the list, the updated
            // row is still selected but not inserted.
            var index = InboxThreads.IndexOf(prior);
            if (index >= 0)
            {
                InboxThreads[index] = updatedRow;
            }
            _selectedInboxThread = updatedRow;
            _selectedEmailThread = updated;
        }
        OnPropertyChanged(nameof(SelectedInboxThread));
        OnPropertyChanged(nameof(HasSelectedInboxThread));
        OnPropertyChanged(nameof(InboxCounts));
        OnPropertyChanged(nameof(CanMutateSelectedEmail));
        NotifySelectedWorkState();
    }

    /// <summary>
    /// Maps the four allowed folder keys to display names; any other key throws.
    /// </summary>
    private static string FolderDisplayName(string folder) => folder switch
    {
        "inbox" => "Inbox",
        "archive" => "Archive",
        "spam" => "Spam",
        "trash" => "Trash",
        _ => throw new ContractViolationException("Folder destination is unsupported."),
    };

    /// <summary>
    /// Copies a work-state result into the selected email thread when ids match, then syncs the
    /// selected inbox row. Under the NeedsReply queue filter, a result with NeedsReply false
    /// removes the row and clears selection, history and counts; otherwise the row is rebuilt from
    /// the updated thread and swapped in at its index.
    /// </summary>
    private void ApplySelectedWorkState(EmailWorkStateResult result)
    {
        var thread = _selectedEmailThread;
        if (thread is null || thread.Id != result.ThreadId)
        {
            return;
        }
        var state = new ThreadWorkState(
            result.State,
            result.NeedsReply,
            result.NeedsReplyBasisCommunicationId,
            result.UpdatedByUserId,
            result.UpdatedBy,
            result.UpdatedAt,
            result.Revision);
        thread = thread with
        {
            WorkState = state,
            UpdatedAt = result.UpdatedAt,
        };
        _selectedEmailThread = thread;
        if (_selectedInboxThread?.Source.Id == result.ThreadId)
        {
            if (
                _selectedInboxQueueFilter.Filter ==
                    EmailThreadQueueFilter.NeedsReply &&
                !result.NeedsReply
            )
            {
                InboxThreads.Remove(_selectedInboxThread);
                _selectedInboxThread = null;
                _selectedEmailThread = null;
                _inboxCounts = null;
                ClearInboxMessageHistory();
                OnPropertyChanged(nameof(SelectedInboxThread));
                OnPropertyChanged(nameof(HasSelectedInboxThread));
                OnPropertyChanged(nameof(InboxCounts));
                OnPropertyChanged(nameof(CanMutateSelectedEmail));
                NotifySelectedWorkState();
                return;
            }
            var updated = new InboxThreadRowViewModel(thread);
            var index = InboxThreads.IndexOf(_selectedInboxThread);
            if (index >= 0)
            {
                InboxThreads[index] = updated;
            }
            _selectedInboxThread = updated;
            OnPropertyChanged(nameof(SelectedInboxThread));
        }
        NotifySelectedWorkState();
    }

    /// <summary>
    /// Raises every property derived from the selected thread's work state and the busy sets;
    /// called after each change to selection, busy state or results.
    /// </summary>
    private void NotifySelectedWorkState()
    {
        OnPropertyChanged(nameof(CanChangeSelectedWorkState));
        OnPropertyChanged(nameof(CanChangeSelectedInboxWorkState));
        OnPropertyChanged(nameof(CanMoveSelectedInboxThread));
        OnPropertyChanged(nameof(WorkStateActionLabel));
        OnPropertyChanged(nameof(WorkStateActionHelpText));
    }

    /// <summary>
    /// Creates a private note on the selected email thread. Unlike work state and folder moves, no
    /// intent is kept, so each call evaluates Key("note") again; failures only set ActionStatus.
    /// </summary>
    public async Task AddInternalNoteAsync(
        string plainText,
        CancellationToken cancellationToken)
    {
        if (!CanInternalNote || _mailService == null || _organizationContext == null ||
            _selectedEmailThread == null)
        {
            return;
        }
        try
        {
            var result = await _mailService.CreateInternalNoteAsync(
                _organizationContext,
                _selectedEmailThread.Id,
                new CreateInternalNoteRequest(plainText, Key("note")),
                cancellationToken);
            ActionStatus = $"Internal note saved privately ({result.Id}).";
        }
        catch (Exception)
        {
            ActionStatus = "Internal note was not saved.";
        }
    }

    /// <summary>
    /// Marks the selected conversation's email thread read up to its latest known sequence, using
    /// the conversation's target ids rather than _selectedEmailThread; only email-channel
    /// selections proceed.
    /// </summary>
    public async Task MarkReadAsync(CancellationToken cancellationToken)
    {
        if (_mailService == null || _organizationContext == null || Selected == null ||
            Selected.Source.Target.Channel != "email")
        {
            return;
        }
        try
        {
            await _mailService.MarkReadAsync(
                _organizationContext,
                Selected.Source.Target.ThreadId,
                new MarkEmailThreadReadRequest(
                    Selected.Source.Target.CommunicationId,
                    Selected.Source.ReadState.LatestSequence,
                    Key("read")),
                cancellationToken);
            ActionStatus = "Marked read for the team.";
        }
        catch (Exception)
        {
            ActionStatus = "Read state was not changed.";
        }
    }

    /// <summary>
    /// Pins or unpins the selected activity's message within the selected email thread, with the
    /// key prefix following the direction; only ActionStatus is updated here.
    /// </summary>
    public async Task SetPinAsync(bool pinned, CancellationToken cancellationToken)
    {
        if (!CanChangeSelectedPin || _mailService == null || _organizationContext == null ||
            _selectedEmailThread == null || SelectedActivity == null)
        { return; }
        try
        {
            await _mailService.SetPinAsync(
                _organizationContext,
                _selectedEmailThread.Id,
                SelectedActivity.Source.CommunicationId,
                pinned,
                Key(pinned ? "pin" : "unpin"),
                cancellationToken);
            ActionStatus = pinned ? "Message pinned for the mailbox." : "Message unpinned.";
        }
        catch (Exception)
        {
            ActionStatus = "Pin state was not changed.";
        }
    }

    /// <summary>
    /// Reloads the open draft by its id; does nothing when no draft is open.
    /// </summary>
    public async Task RefreshDraftAsync(CancellationToken cancellationToken)
    {
        if (_draft == null) { return; }
        await LoadDraftAsync(_draft.Draft.Id, cancellationToken);
    }
    /// <summary>
    /// Retained parameters of a pending work-state change, reused across retries so the same
    /// revision and idempotency key are resent.
    /// </summary>
    private sealed record WorkStateMutationIntent(
        long ExpectedRevision,
        string State,
        string IdempotencyKey);
    /// <summary>
    /// Same role for folder moves, stored per thread id in _folderPlacementIntents.
    /// </summary>
    private sealed record FolderPlacementMutationIntent(
        long ExpectedRevision,
        string Folder,
        string IdempotencyKey);
}
