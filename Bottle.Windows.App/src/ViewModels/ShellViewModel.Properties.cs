/*
 * Holds the shell's bindable state: computed gates that decide which actions the UI may offer,
 * change-notifying text and selection properties, and async loaders for conversations, texting
 * numbers and contacts, and notifications. The gates combine the session's capabilities, feature
 * flags and permissions with draft, collision and per-item busy state. Setters raise
 * PropertyChanged only when the value actually changes, except the disclosure and action text
 * setters, which notify on every assignment, and they also notify the computed gates that depend
 * on them. The loaders replace their observable collections from service results. When a call
 * throws SessionGateException or an invalidation no longer matches the workspace, the loaders
 * purge protected content instead of showing stale data.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.Windows.AppLifecycle;

namespace Bottle.Windows.App.ViewModels;

public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Attaching needs both the "mail-draft-attachments.v1" capability and the
    /// "mailDraftAttachments" feature flag, plus an existing draft with no attachment removal
    /// pending or waiting on a refresh.
    /// </summary>
    public bool CanAttach => CanCompose
        && _draft is not null
        && !_draftAttachmentRemovalPending
        && !_draftAttachmentRemovalRequiresRefresh
        && _organizationContext.Session.Capabilities.Contains("mail-draft-attachments.v1")
        && _organizationContext.Session.FeatureSet.Contains("mailDraftAttachments");
    public bool CanWorkflow => IsLive && _organizationContext.Session.PermissionSet.Contains("communication:workflow");
    /// <summary>
    /// _workStateBusy is keyed by email thread Id, so a thread with a work-state change in flight
    /// cannot start a second one, while other threads stay available.
    /// </summary>
    public bool CanChangeSelectedWorkState => CanWorkflow
        && _selectedEmailThread is not null && !_workStateBusy.Contains(_selectedEmailThread.Id);
    public bool CanChangeSelectedInboxWorkState => CanChangeSelectedWorkState
        && _selectedInboxThread is not null;
    /// <summary>
    /// Folder-placement busy state is keyed by the inbox row's Source.Id, not by the email thread
    /// Id used for work-state changes.
    /// </summary>
    public bool CanMoveSelectedInboxThread => CanWorkflow
        && _selectedInboxThread is not null && !_folderPlacementBusy.Contains(_selectedInboxThread.Source.Id);
    /// <summary>
    /// Only an exact "complete" state turns the action into Reopen; any other state, or no
    /// selection at all, shows Complete.
    /// </summary>
    public string WorkStateActionLabel => _selectedEmailThread?.WorkState.State == "complete" ? "Reopen" : "Complete";
    public string WorkStateActionHelpText => _selectedEmailThread?.WorkState.State == "complete"
        ? "Reopens this email thread for the team"
        : "Completes this email thread for the team";
    public bool CanInternalNote => IsLive && _organizationContext.Session.PermissionSet.Contains("communication:internal-note:write");
    /// <summary>
    /// Pinning is offered only when the selected activity row is on the "email" channel; a voice or
    /// SMS activity disables it even with a thread selected.
    /// </summary>
    public bool CanChangeSelectedPin => CanInternalNote
        && _selectedEmailThread is not null
        && SelectedActivity?.Source.Channel == "email";
    /// <summary>
    /// All() returns true on an empty sequence, so a draft with no attachments, or no draft, counts
    /// as ready. Otherwise every attachment must be finalized, scanned clean and released.
    /// </summary>
    private bool AttachmentsReady => (_draft?.Draft.Attachments ?? Array.Empty<OutboundDraftAttachment>())
        .All(value => value.UploadState == "finalized" && value.ScanState == "clean" && value.ReleaseState == "released");
    /// <summary>
    /// Direct send is blocked whenever a collision exists. The case where that collision carries a
    /// review communication Id is covered by CanSendAfterReview instead.
    /// </summary>
    public bool CanSendCurrentDraft => _draft is not null && _collision is null
        && !_draftAttachmentRemovalPending && !_draftAttachmentRemovalRequiresRefresh && AttachmentsReady;
    public bool CanSendAfterReview => _draft is not null
        && !_draftAttachmentRemovalPending && !_draftAttachmentRemovalRequiresRefresh
        && AttachmentsReady
        && _collision?.ReviewCommunicationId is not null;
    public bool CanMutateSelectedEmail => _selectedEmailThread is not null;
    public bool CanDiscloseTranscript => _voiceService is not null
        && _organizationContext is not null
        && SelectedActivity?.Source.Channel == "voice_history"
        && _organizationContext.Session.FeatureSet.Contains("omnichannelTimeline")
        && _organizationContext.Session.PermissionSet.Contains("voice:transcript:read");
    public bool CanReadThreadDigest => _threadDigestService is not null
        && _organizationContext is not null
        && _selectedEmailThread is not null
        && _organizationContext.Session.Capabilities.Contains("communications.v1")
        && _organizationContext.Session.Capabilities.Contains("ai-artifacts.v1")
        && _organizationContext.Session.FeatureSet.Contains("aiSummaries")
        && _organizationContext.Session.PermissionSet.Contains("mail:read")
        && _organizationContext.Session.PermissionSet.Contains("communication:summary:read");
    /// <summary>
    /// Besides a "ready" state, the digest's source Id must equal the selected thread's Id, so a
    /// digest produced for a previous selection is not offered for review.
    /// </summary>
    public bool CanReviewThreadDigestSource =>
        _threadDigest?.State == "ready" && _threadDigest.Source?.Id == _selectedEmailThread?.Id;
    public bool CanReadNotifications => _notificationCenter is not null && _organizationContext is not null
        && _organizationContext.Session.Capabilities.Contains("notifications.v1")
        && _organizationContext.Session.Capabilities.Contains("omnichannel_notifications")
        && _organizationContext.Session.FeatureSet.Contains("omnichannelNotifications")
        && _organizationContext.Session.PermissionSet.Contains("notification:read");
    /// <summary>
    /// The null-forgiving operator relies on CanReadNotifications having already required
    /// _notificationCenter to be non-null.
    /// </summary>
    public bool CanManageNotificationPreferences => CanReadNotifications
        && _notificationCenter!.SupportsPreferences && _organizationContext.Session.PermissionSet.Contains("notification:preferences:write");
    /// <summary>
    /// Saving is blocked while a save is in flight, after a save whose outcome is unknown (see
    /// SaveNotificationPreferencesAsync), and when there are no preference rows to send.
    /// </summary>
    public bool CanSaveNotificationPreferences => CanManageNotificationPreferences
        && !_notificationPreferenceBusy && !_notificationPreferencesRequireReload
        && NotificationPreferences.Count > 0;
    /// <summary>
    /// A count of zero or less shows the bare label; an unread count of 3 gives "Notifications
    /// (3)".
    /// </summary>
    public string NotificationLabel => _notificationUnreadCount <= 0
        ? "Notifications"
        : $"Notifications ({_notificationUnreadCount})";
    public string NotificationStatus
    {
        get => _notificationStatus;
        private set
        {
            if (_notificationStatus == value) return;
            _notificationStatus = value;
            OnPropertyChanged();
        }
    }
    public string NotificationPreferenceStatus
    {
        get => _notificationPreferenceStatus;
        private set
        {
            if (_notificationPreferenceStatus == value) return;
            _notificationPreferenceStatus = value;
            OnPropertyChanged();
        }
    }
    public bool CanEditDraftEnvelope => _draft is null;
    public bool CanSaveDraft => CanCompose && !_draftAttachmentRemovalPending
        && !_draftAttachmentRemovalRequiresRefresh;
    public bool HasDraft => _draft is not null;
    public bool CanDiscardDraft => HasDraft && !_draftDiscardRequiresRefresh
        && !_draftAttachmentRemovalPending && !_draftAttachmentRemovalRequiresRefresh;
    /// <summary>
    /// Contacts are searched per texting number, so switching the number drops the chosen contact
    /// and the contact list before any new search runs.
    /// </summary>
    public SmsNumberRowViewModel? SelectedSmsNumber
    {
        get => _selectedSmsNumber;
        set
        {
            // Reference comparison means a new row instance with identical data still counts as a
            // change and resets the contacts.
            if (ReferenceEquals(_selectedSmsNumber, value)) return;
            _selectedSmsNumber = value;
            _selectedSmsContact = null;
            SmsContacts.Clear();
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedSmsContact));
            OnPropertyChanged(nameof(CanStartSmsConversation));
            // A silenced number is still selectable but gets a status saying it cannot start
            // conversations; SearchSmsContactsAsync also refuses to search for it.
            SmsStatus = value is null
                ? "Select an authorized texting number."
                : value.Source.Silenced
                    ? "This texting number is silenced and cannot start conversations."
                    : "Search authorized contacts for this texting number.";
        }
    }
    /// <summary>
    /// Called by the view after it tries to put the diagnostics text on the clipboard, with the
    /// outcome of that attempt.
    /// </summary>
    public void ReportDiagnosticsCopy(bool copied)
        => DiagnosticsCopyStatus = copied
            ? "Privacy-safe diagnostics copied."
            : "Diagnostics could not be copied. Select the text and copy it manually.";
    public SmsContactRowViewModel? SelectedSmsContact
    {
        get => _selectedSmsContact;
        set
        {
            if (ReferenceEquals(_selectedSmsContact, value)) return;
            _selectedSmsContact = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanStartSmsConversation));
        }
    }
    public string SmsContactSearch
    {
        get => _smsContactSearch;
        set
        {
            if (_smsContactSearch == value) return;
            _smsContactSearch = value;
            OnPropertyChanged();
        }
    }
    public string SmsStatus
    {
        get => _smsStatus;
        private set
        {
            if (_smsStatus == value) return;
            _smsStatus = value;
            OnPropertyChanged();
        }
    }
    public string SmsMessageStatus
    {
        get => _smsMessageStatus;
        private set
        {
            if (_smsMessageStatus == value) return;
            _smsMessageStatus = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Each change to the reply text also notifies CanSendSmsReply so the send gate is re-read as
    /// the user types.
    /// </summary>
    public string SmsReplyBody
    {
        get => _smsReplyBody;
        set
        {
            if (_smsReplyBody == value) return;
            _smsReplyBody = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSendSmsReply));
        }
    }
    public string ComposeRecipient { get => _composeRecipient; set { if (_composeRecipient != value) { _composeRecipient = value; OnPropertyChanged(); } } }
    public string ComposeSubject { get => _composeSubject; set { if (_composeSubject != value) { _composeSubject = value; OnPropertyChanged(); } } }
    public string ComposeBody { get => _composeBody; set { if (_composeBody != value) { _composeBody = value; OnPropertyChanged(); } } }
    public FromIdentity? SelectedFromIdentity { get => _selectedFromIdentity; set { if (_selectedFromIdentity != value) { _selectedFromIdentity = value; OnPropertyChanged(); } } }
    public string LoadState
    {
        get => _loadState;
        private set
        {
            if (_loadState == value) return;
            _loadState = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Changing the conversation notifies the SMS-dependent gates and recomputes compose presence.
    /// It then starts loading the new selection's activity.
    /// </summary>
    public ConversationRowViewModel? Selected
    {
        get => _selected;
        set
        {
            if (ReferenceEquals(_selected, value)) return;
            _selected = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsSmsSelected));
            OnPropertyChanged(nameof(SmsConversationVisibility));
            OnPropertyChanged(nameof(CanSendSmsReply));
            RefreshComposePresence();
            // The load is not awaited here. Its task is kept in _selectionTask so callers such as
            // StartSmsConversationAsync can await it. The pre-increment gives each selection a new
            // generation number, for example 4 then 5.
            _selectionTask = LoadSelectedActivityAsync(value, ++_selectionGeneration);
        }
    }
    /// <summary>
    /// Builds the "who else is composing" line for the selected conversation from the
    /// compose-presence service. Missing services, no selection or no "compose-presence.v1"
    /// capability all blank the line.
    /// </summary>
    public void RefreshComposePresence()
    {
        if (_composePresence is null || _organizationContext is null || Selected is null || !_organizationContext.Session.Capabilities.Contains("compose-presence.v1"))
        {
            ComposePresenceStatus = string.Empty;
            return;
        }
        // Email and SMS map to a (kind, thread id) pair. Any other channel yields the default
        // tuple with both items null, which the next check treats as no target.
        var target = Selected.Source.Target.Channel switch
        {
            "email" => ("emailThread", Selected.Source.Target.ThreadId),
            "sms" => ("smsConversation", Selected.Source.Target.ThreadId),
            _ => default
        };
        if (target.Item1 is null || target.ThreadId is null || !_composePresence.TryRead(_organizationContext, target.Item1, target.ThreadId, out var presence) || presence is null)
        {
            ComposePresenceStatus = string.Empty;
            return;
        }
        // Drops the current user and any entry whose ExpiresAt is not later than the current UTC
        // time, keeping display names in service order.
        var others = presence.Composers.Where(value => value.UserId != _organizationContext.Session.UserId && value.ExpiresAt > DateTimeOffset.UtcNow).Select(value => value.DisplayName).ToArray();
        // For four others A, B, C, D the default arm yields "A, B, and 2 others are composing…",
        // naming the first two and counting the rest.
        ComposePresenceStatus = others.Length switch
        {
            0 => string.Empty,
            1 => $"{others[0]} is composing…",
            2 => $"{others[0]} and {others[1]} are composing…",
            _ => $"{others[0]}, {others[1]}, and {others.Length - 2} others are composing…"
        };
    }
    /// <summary>
    /// Any new activity selection wipes the disclosed HTML, attachments and transcript text, so
    /// content fetched for one message or call never stays visible under another.
    /// </summary>
    public ActivityRowViewModel? SelectedActivity
    {
        get => _selectedActivity;
        set
        {
            if (ReferenceEquals(_selectedActivity, value)) return;
            _selectedActivity = value;
            DisclosureHtml = null;
            DisclosurePlainText = value?.Source.Channel == "email"
                ? "Choose Disclose full email to fetch this exact message."
                : "Select an email, then disclose its full content.";
            Attachments.Clear();
            TranscriptText = value?.Source.Channel == "voice_history"
                ? "Choose Disclose transcript to fetch the current authorized source."
                : "Select a call, then disclose its transcript.";
            TranscriptStatus = "No transcript has been disclosed for this selection.";
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanDiscloseTranscript));
            OnPropertyChanged(nameof(CanChangeSelectedPin));
        }
    }
    /// <summary>
    /// Unlike most setters here, the disclosure, action and transcript text setters have no
    /// equality check and raise PropertyChanged on every assignment.
    /// </summary>
    public string DisclosurePlainText
    {
        get => _disclosurePlainText;
        private set { _disclosurePlainText = value; OnPropertyChanged(); }
    }
    public string? DisclosureHtml
    {
        get => _disclosureHtml;
        private set { _disclosureHtml = value; OnPropertyChanged(); }
    }
    public string ActionStatus
    {
        get => _actionStatus;
        private set { _actionStatus = value; OnPropertyChanged(); }
    }
    public string TranscriptText
    {
        get => _transcriptText;
        private set { _transcriptText = value; OnPropertyChanged(); }
    }
    public string ThreadDigestText
    {
        get => _threadDigestText;
        private set
        {
            if (_threadDigestText != value)
            {
                _threadDigestText = value;
                OnPropertyChanged();
            }
        }
    }
    public string ThreadDigestStatus
    {
        get => _threadDigestStatus;
        private set
        {
            if (_threadDigestStatus != value)
            {
                _threadDigestStatus = value;
                OnPropertyChanged();
            }
        }
    }
    public string ThreadDigestDisclosure
    {
        get => _threadDigestDisclosure;
        private set
        {
            if (_threadDigestDisclosure != value)
            {
                _threadDigestDisclosure = value;
                OnPropertyChanged();
            }
        }
    }
    public string TranscriptStatus
    {
        get => _transcriptStatus;
        private set
        {
            if (_transcriptStatus == value) return;
            _transcriptStatus = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Initial load uses no cancellation. It replaces the conversation list, selects the first row
    /// (null when empty) and then refreshes notifications. "Current" is set only after both steps
    /// finish. RefreshNotificationsAsync handles its own failures, so the catch mostly covers the
    /// data source.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            var value = await _dataSource.LoadAsync(CancellationToken.None);
            Conversations.Clear();
            foreach (var conversation in value) Conversations.Add(new ConversationRowViewModel(conversation));
            Selected = Conversations.FirstOrDefault();
            await RefreshNotificationsAsync(CancellationToken.None);
            LoadState = "Current";
        }
        catch (Exception)
        {
            LoadState = "Unavailable — retry required";
        }
    }
    /// <summary>
    /// Applies a realtime invalidation. A different organization, authorization revision or cache
    /// generation, or an explicit purge flag, removes protected content. Otherwise the list is
    /// reloaded in place.
    /// </summary>
    public async Task ApplyCommunicationsInvalidationAsync(CommunicationsInvalidation invalidation, CancellationToken cancellationToken)
    {
        if (!IsLive || _organizationContext is not { } workspace) return;
        if (invalidation.OrganizationId != workspace.OrganizationId || invalidation.AuthorizationRevision != workspace.AuthorizationRevision
            || invalidation.CacheGeneration != workspace.CacheGeneration || invalidation.Purge)
        {
            PurgeVisibleCommunications();
            return;
        }

        // The Id is captured because the reload replaces every row instance, so the old selection
        // can only be matched again by Id.
        var selectedId = Selected?.Id;
        try
        {
            var value = await _dataSource.LoadCurrentAsync(cancellationToken);
            Conversations.Clear();
            foreach (var conversation in value) Conversations.Add(new ConversationRowViewModel(conversation));
            // The previous selection is restored by Id, falling back to the first row. Because it
            // is a new instance, the Selected setter runs and reloads its activity.
            Selected = Conversations.FirstOrDefault(value => value.Id == selectedId) ?? Conversations.FirstOrDefault();
            LoadState = "Current · realtime";
        }
        catch (SessionGateException)
        {
            PurgeVisibleCommunications();
        }
        catch (Exception)
        {
            LoadState = "Realtime update unavailable — retry required";
        }
    }
    /// <summary>
    /// Clears selections, lists, draft, digest and SMS state and blanks compose presence. It then
    /// sets status text telling the user to sign in again. Selection is cleared before the
    /// collections are emptied.
    /// </summary>
    private void PurgeVisibleCommunications()
    {
        Selected = null;
        SelectedActivity = null;
        Conversations.Clear();
        Activity.Clear();
        _timelineActivities.Clear();
        Attachments.Clear();
        ClearDraftWorkspace();
        ClearThreadDigest("Authorization changed. Sign in again.");
        ClearSmsInitiation("Text conversation authorization changed. Sign in again.");
        ClearSmsMessages("Text disclosure authorization changed. Sign in again.");
        ComposePresenceStatus = string.Empty;
        LoadState = "Authorization changed — sign in again";
        ActionStatus = "Bottle authorization changed. Protected content was removed.";
    }

    /// <summary>
    /// Loads only the first page of up to 100 numbers and preselects the first non-silenced one,
    /// falling back to the first number when all are silenced.
    /// </summary>
    public async Task LoadSmsNumbersAsync(CancellationToken cancellationToken)
    {
        if (!CanUseSmsInitiation || _smsInitiation is null || _organizationContext is null) return;
        SmsStatus = "Loading authorized texting numbers…";
        try
        {
            var page = await _smsInitiation.ListNumbersAsync(_organizationContext, 1, 100, cancellationToken);
            SmsNumbers.Clear();
            foreach (var number in page.Data) SmsNumbers.Add(new SmsNumberRowViewModel(number));
            SelectedSmsNumber = SmsNumbers.FirstOrDefault(value => !value.Source.Silenced) ?? SmsNumbers.FirstOrDefault();
            // Status precedence: no numbers, then all silenced, then a truncated page. For
            // example, 100 numbers with a next page and at least one unsilenced number gives
            // "Showing the first 100 authorized texting numbers."
            SmsStatus = SmsNumbers.Count == 0
                ? "No texting numbers are authorized for this Organization."
                : SmsNumbers.All(value => value.Source.Silenced)
                    ? "All authorized texting numbers are currently silenced."
                    : page.Pagination.HasNextPage ? "Showing the first 100 authorized texting numbers." : "Authorized texting numbers loaded.";
        }
        catch (SessionGateException)
        {
            ClearSmsInitiation("Text conversation authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            ClearSmsInitiation("Texting numbers are unavailable. Retry after reconnecting.");
        }
    }

    public async Task SearchSmsContactsAsync(CancellationToken cancellationToken)
    {
        // Searching is skipped with no number selected or when the selected number is silenced;
        // the search text is sent as typed.
        if (!CanUseSmsInitiation || _smsInitiation is null || _organizationContext is null || _selectedSmsNumber is null || _selectedSmsNumber.Source.Silenced)
            return;
        var number = _selectedSmsNumber.Source;
        SmsStatus = "Searching authorized text contacts…";
        try
        {
            var page = await _smsInitiation.ListContactsAsync(_organizationContext, number.Id, SmsContactSearch, 1, 100, cancellationToken);
            // If the user picked another number while the search was running, the results belong
            // to the old number and are discarded.
            if (_selectedSmsNumber?.Source.Id != number.Id) return;
            SmsContacts.Clear();
            foreach (var contact in page.Data) SmsContacts.Add(new SmsContactRowViewModel(contact));
            // Preselects the first eligible contact; when none is eligible the selection stays
            // null and starting a conversation stays disabled.
            SelectedSmsContact = SmsContacts.FirstOrDefault(value => value.IsEligible);
            SmsStatus = SmsContacts.Count == 0
                ? "No authorized contacts match this search."
                : page.Pagination.HasNextPage ? "Showing the first 100 authorized contacts." : "Authorized text contacts loaded.";
        }
        catch (SessionGateException)
        {
            ClearSmsInitiation("Text conversation authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            // An ordinary failure clears only the contact results and keeps the loaded numbers,
            // unlike a session-gate failure, which clears everything.
            SmsContacts.Clear();
            SelectedSmsContact = null;
            SmsStatus = "Text contacts are unavailable. Check the search and retry.";
        }
    }

    public async Task StartSmsConversationAsync(CancellationToken cancellationToken)
    {
        if (!CanStartSmsConversation || _smsInitiation is null || _organizationContext is null
            || _selectedSmsNumber is null || _selectedSmsContact is null) return;
        var number = _selectedSmsNumber.Source;
        var contact = _selectedSmsContact.Source;
        // The busy flag is raised and CanStartSmsConversation re-notified before the first await,
        // so the UI re-reads the gate while the request is outstanding.
        _smsInitiationBusy = true;
        OnPropertyChanged(nameof(CanStartSmsConversation));
        SmsStatus = "Starting the authorized text conversation…";
        try
        {
            var conversation = await _smsInitiation.FindOrCreateAsync(_organizationContext, number.Id, contact.Id, Key("sms_conversation"), cancellationToken);
            // The full conversation list is reloaded so the row for the new or existing
            // conversation can be found by SMS channel and thread Id.
            var value = await _dataSource.LoadAsync(cancellationToken);
            Conversations.Clear();
            foreach (var item in value) Conversations.Add(new ConversationRowViewModel(item));
            var row = Conversations.FirstOrDefault(value => value.Source.Target.Channel == "sms" && value.Source.Target.ThreadId == conversation.Id);
            if (row is not null)
            {
                Selected = row;
                // Awaiting the selection load means the success status appears only after the
                // conversation's activity has finished loading.
                await _selectionTask;
                SmsStatus = "Text conversation opened from current Bottle state.";
            }
            else SmsStatus = "Text conversation is ready; refresh Messages to open it.";
        }
        catch (SessionGateException)
        {
            ClearSmsInitiation("Text conversation authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            // After a non-gate failure the create call may or may not have succeeded, so the
            // status warns against retrying before a refresh.
            SmsStatus = "Conversation outcome is unknown. Refresh Messages before retrying.";
        }
        finally { _smsInitiationBusy = false; OnPropertyChanged(nameof(CanStartSmsConversation)); }
    }

    /// <summary>
    /// Backing fields are written directly so the SelectedSmsNumber setter's own status message and
    /// contact clearing do not run. The matching notifications are raised by hand.
    /// </summary>
    private void ClearSmsInitiation(string status)
    {
        SmsNumbers.Clear(); SmsContacts.Clear(); _selectedSmsNumber = null; _selectedSmsContact = null;
        OnPropertyChanged(nameof(SelectedSmsNumber)); OnPropertyChanged(nameof(SelectedSmsContact)); OnPropertyChanged(nameof(CanStartSmsConversation));
        SmsStatus = status;
    }

    /// <summary>
    /// Reuses the current generation number instead of incrementing it, so a refresh counts as part
    /// of the existing selection.
    /// </summary>
    public Task RefreshSelectedSmsAsync(CancellationToken cancellationToken)
        => Selected is { } selection ? LoadDisclosedMessagesAsync(selection.Source, _selectionGeneration, cancellationToken) : Task.CompletedTask;

    /// <summary>
    /// Marks the SMS messages as not current and clears the reply draft along with the messages,
    /// then notifies the send gate.
    /// </summary>
    private void ClearSmsMessages(string status)
    {
        _smsMessagesCurrent = false; SmsMessages.Clear(); SmsReplyBody = string.Empty; SmsMessageStatus = status; OnPropertyChanged(nameof(CanSendSmsReply));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Replaces the notification rows and unread count from a snapshot. A purged scope takes
    /// priority over counts; otherwise 5 items with 2 unread reads "5 recent notifications. 2
    /// unread."
    /// </summary>
    public void ApplyNotificationSnapshot(NotificationCenterSnapshot snapshot)
    {
        Notifications.Clear();
        foreach (var value in snapshot.Items) Notifications.Add(new NotificationRowViewModel(value));
        _notificationUnreadCount = snapshot.UnreadCount;
        OnPropertyChanged(nameof(NotificationLabel));
        NotificationStatus = snapshot.ScopePurged
            ? "Notification access was revoked. Sign in again to refresh authorization."
            : snapshot.Items.Count == 0 ? "No notifications."
            : $"{snapshot.Items.Count} recent notifications. {snapshot.UnreadCount} unread.";
    }

    /// <summary>
    /// Fetches the "all" list with no cursor and wraps it in a snapshot using UnseenCount as the
    /// unread count and ScopePurged false. Any failure empties the list and zeroes the count.
    /// </summary>
    public async Task RefreshNotificationsAsync(CancellationToken cancellationToken)
    {
        if (!CanReadNotifications || _notificationCenter is null || _organizationContext is null) return;
        try
        {
            NotificationStatus = "Refreshing notifications.";
            var page = await _notificationCenter.ListPageAsync(_organizationContext, "all", null, cancellationToken);
            ApplyNotificationSnapshot(new NotificationCenterSnapshot(page.Items, page.UnseenCount, 0, false));
        }
        catch (Exception)
        {
            Notifications.Clear();
            _notificationUnreadCount = 0;
            OnPropertyChanged(nameof(NotificationLabel));
            NotificationStatus = "Notifications are unavailable or no longer authorized. Retry after reconnecting.";
            ActionStatus = "Notifications are unavailable. Retry after reconnecting.";
        }
    }
    /// <summary>
    /// An empty result is a valid load and gets its own status. A session-gate failure and a plain
    /// failure both clear the preferences but with different messages.
    /// </summary>
    public async Task LoadNotificationPreferencesAsync(CancellationToken cancellationToken)
    {
        if (!CanManageNotificationPreferences || _notificationCenter is null || _organizationContext is null) return;
        NotificationPreferenceStatus = "Loading current Bottle notification preferences.";
        try
        {
            var preferences = await _notificationCenter.ListPreferencesAsync(_organizationContext, cancellationToken);
            ApplyNotificationPreferences(preferences);
            NotificationPreferenceStatus = preferences.Count == 0
                ? "Bottle has no editable notification preferences for this account."
                : "Current Bottle notification preferences loaded.";
        }
        catch (SessionGateException)
        {
            ClearNotificationPreferences("Notification preference authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            ClearNotificationPreferences("Notification preferences are unavailable. Retry after reconnecting.");
        }
    }
    /// <summary>
    /// Sends every preference row, including each SuppressUntil value, as one replacement request,
    /// then applies the server's returned set so the rows reflect what was saved.
    /// </summary>
    public async Task SaveNotificationPreferencesAsync(CancellationToken cancellationToken)
    {
        if (!CanSaveNotificationPreferences || _notificationCenter is null || _organizationContext is null) return;
        _notificationPreferenceBusy = true;
        OnPropertyChanged(nameof(CanSaveNotificationPreferences));
        NotificationPreferenceStatus = "Saving the complete preference set to Bottle.";
        try
        {
            var request = new ReplaceNotificationPreferencesRequest(NotificationPreferences.Select(value => new ReplaceNotificationPreference(
                value.Source.Channel, value.Source.AccountId, value.Enabled, value.Source.SuppressUntil)).ToArray(), Key("notification_preferences"));
            ApplyNotificationPreferences(await _notificationCenter.ReplacePreferencesAsync(_organizationContext, request, DateTimeOffset.UtcNow, cancellationToken));
            NotificationPreferenceStatus = "Bottle notification preferences saved.";
        }
        catch (SessionGateException)
        {
            ClearNotificationPreferences("Notification preference authorization changed. Sign in again.");
        }
        catch (Exception)
        {
            // A failed save may still have been applied. This flag makes
            // CanSaveNotificationPreferences false, so no further save is offered on possibly
            // stale rows.
            _notificationPreferencesRequireReload = true;
            NotificationPreferenceStatus = "Save outcome is unknown. Reload current Bottle preferences before saving again.";
        }
        finally
        {
            _notificationPreferenceBusy = false;
            OnPropertyChanged(nameof(CanSaveNotificationPreferences));
        }
    }

}
