/*
 * Handles the chat and contacts side of the locked directory pane. It pages recipient and thread
 * lists through the shared directory loader, opens and saves contacts, opens threads, pages and
 * renders their messages, sends messages and marks threads read. A write is held in _pending and
 * stored with WritePendingAsync before its server call, and it is cleared only after success.
 * While it is set, later saves or sends resume it with the same key instead of building a new one.
 * Generation counters and command epochs are captured before each read, and a result is dropped
 * once a newer selection or command has started. Messages live in _messageRows, each stamped with
 * a paint epoch, and RenderCurrentChatMessages rebuilds the list control from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.App.Services;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Bottle.Windows.App.Views;

public sealed partial class LockedDirectoryPane : UserControl
{
    /// <summary>
    /// Reloads recipients from the first page and keeps the prior selection if it can be found. The
    /// selection is matched by both Id and Kind, because either alone may repeat across kinds.
    /// </summary>
    private async Task LoadRecipientsAsync()
    {
        var selected = _recipients.SelectedItem as LockedChatRecipient;
        _recipientsQuery = _recipientQuery.Text.Trim();
        await LoadRecipientPageAsync(true);
        // Captured after the refreshing load. If Generation or the admission epoch changes while
        // later pages load, both the loop and the reselection stop, so a newer listing is not
        // disturbed.
        int generation = _recipientPages.Generation;
        while (selected is not null
            && !_recipients.Items.OfType<LockedChatRecipient>().Any(x => x.Id == selected.Id && x.Kind == selected.Kind)
            && _recipientPages.Cursor is not null
            && generation == _recipientPages.Generation
            && _runtime.IsCurrentCommandEpoch(_recipientPages.Admission))
            await LoadRecipientPageAsync(false);
        // If the recipient never reappeared, SingleOrDefault yields null and the selection is
        // cleared. It throws if two rows share the same Id and Kind.
        if (selected is not null && generation == _recipientPages.Generation
            && _runtime.IsCurrentCommandEpoch(_recipientPages.Admission))
            _recipients.SelectedItem = _recipients.Items.OfType<LockedChatRecipient>().SingleOrDefault(x =>
                x.Id == selected.Id && x.Kind == selected.Kind);
    }

    /// <summary>
    /// The key "Kind:Id" keeps two recipients with equal Id but different Kind apart. For example,
    /// Kind "a" and Kind "b" with Id "7" give "a:7" and "b:7".
    /// </summary>
    private Task LoadRecipientPageAsync(bool refresh)
        => LoadDirectoryPageAsync(_recipientPages, _recipients, refresh,
            async cursor => {
                // Uses the query fixed in LoadRecipientsAsync, not the live text box, so
                // continuation pages of one listing share a single query.
                var page = await _runtime.InternalChat.ListRecipientsAsync(
                    _runtime.Context, _recipientsQuery, cursor, _ct);
                return (page.Items, page.SnapshotRevision, page.NextCursor);
            },
            x => x.Kind + ":" + x.Id);

    /// <summary>
    /// Threads always reload from the first page and are keyed by ThreadId alone.
    /// </summary>
    private Task LoadThreadsAsync() => LoadThreadPageAsync(refresh: true);

    private Task LoadThreadPageAsync(bool refresh)
        => LoadDirectoryPageAsync(_threadPages, _threads, refresh,
            async cursor => {
                var page = await _runtime.InternalChat.ListThreadsAsync(_runtime.Context, cursor, _ct);
                return (page.Items, page.SnapshotRevision, page.NextCursor);
            },
            x => x.ThreadId);

    /// <summary>
    /// Routes a conversation to its editor. A company conversation opens tab 2 and its company.
    /// Otherwise tab 0 opens the chosen contact, or the conversation's own contact when no choice
    /// is given. A choice without a contact id opens a blank new contact prefilled from the choice.
    /// </summary>
    public Task EditConversationContactAsync(LockedActivityConversation conversation,
        LockedConversationContactChoice? choice)
    {
        return RunAsync(async () =>
        {
            Ready();
            // An unfinished write is shown again instead of switching editors, so its data stays
            // in view for retry.
            if (_pending is not null)
            {
                PresentPending();
                return;
            }
            if (conversation.Company is LockedContactCompany company)
            {
                _tabs.SelectedIndex = 2;
                await SelectCompanyAsync(company.ContactCompanyId);
            }
            else
            {
                _tabs.SelectedIndex = 0;
                if ((choice is null ? conversation.ContactId : choice.ContactId) is string contactId)
                    await SelectContactAsync(contactId);
                else if (choice is null)
                    _status.Text = "No editable correspondent was returned. Refresh and retry.";
                else
                {
                    // ShowContact clears _conversationHandle, so the choice has to be stored after
                    // it. SaveContactAsync then picks it up to link the address once the new
                    // contact exists.
                    ShowContact(null);
                    _conversationHandle = choice;
                    _name.Text = choice.DisplayName;
                    _endpoints.Text = choice.Address;
                }
            }
        }, null);
    }

    /// <summary>
    /// Each call bumps the counter, so when clicks overlap only the newest read is shown, whichever
    /// order the reads finish in.
    /// </summary>
    private async Task SelectContactAsync(string id)
    {
        int generation = ++_contactGeneration;
        var current = await _runtime.Contacts.ReadAsync(_runtime.Context, id, _ct);
        Ready();
        if (generation != _contactGeneration || _ct.IsCancellationRequested) return;
        ShowContact(current);
    }

    /// <summary>
    /// A null argument switches to new-contact mode with empty fields. It also drops any
    /// conversation handle left over from an earlier edit.
    /// </summary>
    private void ShowContact(LockedContactRead? current)
    {
        _conversationHandle = null;
        _contact = current;
        _creatingContact = current is null;
        SetContactFields(current is null ? new("", null, null, null) : LockedContactMutation.From(current.Contact));
        _contactStatus.Text = current is null ? "New contact" : current.Contact.Archived ? "Archived contact" : "Contact details";
        // Each endpoint line uses its label, or its kind when the label is null. For example,
        // Label null, Kind "phone", Value "555" and IsPrimary true give "phone: 555 (primary)".
        _endpoints.Text = current is null ? "" : string.Join("\n", current.Contact.Endpoints.Select(
            x => (x.Label ?? x.Kind) + ": " + x.Value + (x.IsPrimary ? " (primary)" : "")));
        UpdateEnabled();
    }
    private void SetContactFields(LockedContactMutation value)
    {
        _name.Text = value.DisplayName;
        _given.Text = value.GivenName ?? "";
        _family.Text = value.FamilyName ?? "";
        _business.Text = value.BusinessName ?? "";
        _department.Text = value.Department ?? "";
        _website.Text = value.Website ?? "";
        _notes.Text = value.Notes ?? "";
    }

    /// <summary>
    /// Builds a contact write from the form only when nothing is pending. Otherwise it re-runs the
    /// stored write with its original key and ETag.
    /// </summary>
    private async Task SaveContactAsync()
    {
        if (!CanEditContacts) return;
        if (_pending is null)
        {
            if (string.IsNullOrWhiteSpace(_name.Text))
            {
                _status.Text = "Enter a display name."; return;
            }
            // Starts from the loaded contact's mutation and overrides only the form fields, so
            // values the form does not show pass through unchanged.
            var mutation = (_contact is null ? new LockedContactMutation("", null, null, null) :
                LockedContactMutation.From(_contact.Contact)) with
            {
                DisplayName = _name.Text.Trim().Normalize(), GivenName = Empty(_given.Text),
                FamilyName = Empty(_family.Text), BusinessName = Empty(_business.Text),
                Department = Empty(_department.Text), Website = Empty(_website.Text), Notes = Empty(_notes.Text)
            };
            // The fresh key stays with this write through every retry. The loaded ETag goes along
            // with an update, and the conversation handle rides along to be linked after the
            // contact exists.
            _pending = new(_creatingContact ? "contact_create" : "contact_update", _contact?.Contact.ContactId,
                "windows_contact_" + Guid.NewGuid().ToString("N"), null, null, mutation, _contact?.ETag, null,
                _conversationHandle);
        }
        var saved = _pending.Contact;
        // A pending chat write cannot be resumed from the contact editor. Only SendAsync runs it.
        if (saved is null || !_pending.Kind.StartsWith("contact_", StringComparison.Ordinal)) return;
        var pending = _pending;
        // The write is stored before the server call, so a failure or restart leaves the same key
        // ready for the retry.
        await WritePendingAsync(_runtime.Context, _cacheGeneration, pending, _ct); Ready(); UpdateEnabled();
        LockedContactRead result;
        // A stored link step resumes directly, without creating or updating the contact again.
        if (pending.Kind == "contact_link")
        {
            var handle = pending.Handle ?? throw new InvalidDataException("Missing contact handle.");
            result = await _companyService.CreateEndpointAsync(_runtime.Context, pending.Target, new(
                handle.Kind, handle.Address, "main", true), pending.ETag, pending.Key, _ct);
        }
        else
        {
            result = pending.Kind == "contact_create"
                ? await _runtime.Contacts.CreateAsync(_runtime.Context, saved, pending.Key, _ct)
                : await _runtime.Contacts.UpdateAsync(
                    _runtime.Context, pending.Target, saved, pending.ETag, _ct);
            Ready();
            // Linking is a second step. The pending write is rewritten to target the saved contact
            // with its new ETag and a "_handle" key, so the endpoint call has its own key. It is
            // stored before the call, so a retry resumes at linking and does not repeat the
            // create.
            if (pending.Handle is { } handle)
            {
                pending = pending with {
                    Kind = "contact_link", Target = result.Contact.ContactId,
                    ETag = result.ETag, Key = pending.Key + "_handle" };
                _pending = pending;
                await WritePendingAsync(_runtime.Context, _cacheGeneration, pending, _ct);
                result = await _companyService.CreateEndpointAsync(_runtime.Context, pending.Target, new(
                    handle.Kind, handle.Address, "main", true), pending.ETag, pending.Key, _ct);
            }
        }
        // Cleared only after every step has succeeded. Any exception above leaves the write
        // pending.
        Ready(); await ClearPendingAsync();
        ShowContact(result); _status.Text = "Contact saved."; await LoadContactsAsync();
    }

    /// <summary>
    /// Opens a thread and loads its messages. It returns false whenever the result was superseded.
    /// The optional caller predicate is checked before the read, after it and after Ready, so the
    /// caller can withdraw at each stage.
    /// </summary>
    private async Task<bool> SelectThreadAsync(string id, Func<bool>? admittedCurrent = null,
        string? messageId = null)
    {
        if (admittedCurrent?.Invoke() == false) return false;
        int generation = ++_chatGeneration;
        long readEpoch = _runtime.CaptureCurrentCommandEpoch();
        var page = await _runtime.InternalChat.ReadThreadAsync(_runtime.Context, id, _ct);
        if (!_runtime.IsCurrentCommandEpoch(readEpoch)) return false;
        if (admittedCurrent?.Invoke() == false) return false;
        Ready();
        if (generation != _chatGeneration || _ct.IsCancellationRequested
            || admittedCurrent?.Invoke() == false)
            return false;
        // All message state is reset before the first page loads, so no rows, cursors, snapshot or
        // paint epochs carry over from the previous thread.
        _thread = page; _creatingChat = false; _body.Text = "";
        _chatTitle.Text = page.Thread.Title; _messageRows.Clear();
        _messagePaintAdmissions.Clear();
        _currentMessageAnchor = null;
        _messages.Items.Clear(); _messageCursor = null; _messageSnapshot = null;
        _messageCursors.Clear();
        if (!await LoadMessagesAsync(true, admittedCurrent, messageId)
            || (admittedCurrent?.Invoke() == false || generation != _chatGeneration))
            return false;
        UpdateEnabled();
        return true;
    }

    /// <summary>
    /// Loads the first page on refresh and otherwise the next older page from _messageCursor. An
    /// expired cursor (410, resource_expired) is recovered by RecoverOlderChatPageAsync. A
    /// messageId asks for that message to be loaded and scrolled to. With allowMissingAnchor, a 404
    /// for it removes the row instead of failing.
    /// </summary>
    private async Task<bool> LoadMessagesAsync(bool refresh, Func<bool>? admittedCurrent = null,
        string? messageId = null, bool allowMissingAnchor = false)
    {
        if (admittedCurrent?.Invoke() == false) return false;
        if (_thread is null) return false;
        string id = _thread.Thread.ThreadId; int generation = _chatGeneration;
        long readEpoch = _runtime.CaptureCurrentCommandEpoch();
        string? requestedCursor = refresh ? null : _messageCursor;
        // Taken before any rows are added. It decides both whether the snapshot is adopted and
        // whether a refresh may move the cursor.
        bool hadHistory = _messageRows.Count > 0;
        bool recovered = false;
        LockedCursorPage<LockedChatMessage> page;
        try
        {
            page = await _runtime.InternalChat.ListMessagesAsync(
                _runtime.Context, id, requestedCursor, _ct);
        }
        catch (LockedOperationException e)
            when (!refresh && requestedCursor is not null
                && e.Status == System.Net.HttpStatusCode.Gone && e.Error.Code == "resource_expired")
        {
            page = await RecoverOlderChatPageAsync(id, generation, readEpoch,
                admittedCurrent);
            recovered = true;
        }
        if (admittedCurrent?.Invoke() == false) return false;
        if (!_runtime.IsCurrentCommandEpoch(readEpoch)) return false;
        LockedChatMessage? exact = null;
        bool missingAnchor = false;
        // The anchor is read on its own when it is not on the page, or when its row awaits
        // re-admission. A listing copy of such a row cannot make it visible again.
        if (messageId is not null
            && (PendingChatAdmission(messageId) || page.Items.All(x => x.MessageId != messageId)))
        {
            try { exact = await _runtime.InternalChat.ReadMessageAsync(_runtime.Context, id, messageId, _ct); }
            catch (LockedOperationException e)
                when (allowMissingAnchor
                    && e.Status == System.Net.HttpStatusCode.NotFound
                    && e.Error.Code == "resource_not_found")
            {
                if (!_runtime.IsCurrentCommandEpoch(readEpoch)
                    || generation != _chatGeneration || _thread?.Thread.ThreadId != id
                    || admittedCurrent?.Invoke() == false)
                    return false;
                missingAnchor = true;
                if (_currentMessageAnchor == messageId) _currentMessageAnchor = null;
            }
            if (!_runtime.IsCurrentCommandEpoch(readEpoch)
                || generation != _chatGeneration || _thread?.Thread.ThreadId != id || _ct.IsCancellationRequested
                || admittedCurrent?.Invoke() == false)
                return false;
        }
        if (admittedCurrent?.Invoke() == false) return false;
        Ready();
        if (!_runtime.IsCurrentCommandEpoch(readEpoch)
            || generation != _chatGeneration || _thread?.Thread.ThreadId != id || _ct.IsCancellationRequested
            || admittedCurrent?.Invoke() == false)
            return false;
        // A first load or a recovered page adopts the server snapshot and forgets the cursors
        // already used. A plain continuation must match the held snapshot through RequireSnapshot,
        // while a refresh over existing history skips the check.
        if (recovered || !hadHistory)
        {
            _messageSnapshot = page.SnapshotRevision;
            _messageCursors.Clear();
        } else if (!refresh) RequireSnapshot(ref _messageSnapshot, page.SnapshotRevision);
        // Stops paging that would loop. For example, requesting cursor c1 and getting c1 back, or
        // getting back any cursor already followed, throws instead of loading again.
        if (!refresh && !recovered && page.NextCursor is { } continuation
            && (continuation == requestedCursor || _messageCursors.Contains(continuation)))
            throw new ContractViolationException("Internal-chat continuation repeated.");
        foreach (var row in page.Items)
            AddChatMessage(row, allowDuplicatePage: false);
        // The exact read replaces any held copy and admits it again, even if a listing had hidden
        // it.
        if (exact is not null) AddChatMessage(exact, allowDuplicatePage: true);
        // The anchor no longer exists on the server, so any held copy and its paint epoch are
        // dropped.
        if (missingAnchor && messageId is not null)
        {
            _messageRows.RemoveAll(row => row.MessageId == messageId);
            _messagePaintAdmissions.Remove(messageId);
        }
        // A refresh over existing history keeps the current older-page cursor. Only a first load
        // or a continuation takes the page's next cursor.
        if (!refresh || !hadHistory) _messageCursor = page.NextCursor;
        // Recorded only after a successful, unrecovered continuation, so the repeat check above
        // covers every cursor followed since the snapshot was adopted.
        if (!refresh && !recovered && requestedCursor is not null) _messageCursors.Add(requestedCursor);
        var wasEmpty = _messages.Items.Count == 0;
        RenderCurrentChatMessages();
        // A first paint without an anchor scrolls to the newest message, then forces the scroller
        // to its full height without animation.
        if (wasEmpty && messageId is null && _messages.Items.LastOrDefault() is { } last)
        {
            _messages.ScrollIntoView(last); _messages.UpdateLayout();
            if (ScrollPageView.FindScroll(_messages) is { } scroll)
                scroll.ChangeView(null, scroll.ScrollableHeight, null, disableAnimation: true);
        }
        // On refresh the anchor is remembered only if its row is held. A messageId that was not
        // loaded clears the anchor.
        if (refresh)
            _currentMessageAnchor = messageId is not null
                && _messageRows.Any(row => row.MessageId == messageId) ? messageId : null;
        if (messageId is not null)
        {
            // The anchor can be held yet not painted while it awaits re-admission. In that case
            // the call reports false.
            if (_messages.Items.OfType<StackPanel>().FirstOrDefault(
                    x => x.Tag is string tag && tag == messageId) is not { } target)
                return false;
            _messages.ScrollIntoView(target);
        }
        return (admittedCurrent?.Invoke() ?? true)
            && generation == _chatGeneration && _thread?.Thread.ThreadId == id;
    }

    /// <summary>
    /// Rebuilds the message list from _messageRows, skipping rows that await re-admission. The
    /// scroll position is captured and restored by each panel's message-id Tag.
    /// </summary>
    private void RenderCurrentChatMessages()
    {
        var positions = ScrollPageView.Capture(_messages, item => item switch {
            StackPanel panel when panel.Tag is string id => id,
            _ => "" });
        _messages.Items.Clear();
        // Ordered by SentAt, with ties broken by ordinal MessageId, so rows sent at the same
        // moment keep a stable order across repaints. MarkReadAsync uses the same ordering.
        var visibleRows = _messageRows.Where(row => !PendingChatAdmission(row.MessageId)).OrderBy(x =>
            x.SentAt).ThenBy(x => x.MessageId, StringComparer.Ordinal).ToArray();
        // The time markers come back as an array parallel to visibleRows, indexed the same way in
        // the loop below.
        var markers = ConversationTimePresentation.Project(
            visibleRows.Select(x => (DateTimeOffset?)x.SentAt).ToArray(),
            DateTimeOffset.UtcNow, TimeZoneInfo.Local);
        for (int index = 0; index < visibleRows.Length; index++)
        {
            var row = visibleRows[index];
            var marker = markers[index];
            // A marker that reports a pause widens the top margin from 6 to 14.
            var stack = new StackPanel { Tag = row.MessageId, Spacing = 4, Margin = new(0, marker.HasPause ? 14 : 6, 0, 6) };
            if (marker.Label is { } markerLabel)
                stack.Children.Add(new TextBlock { Text = markerLabel,
                    HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12 });
            stack.Children.Add(new TextBlock { Text = row.Sender.DisplayName, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            stack.Children.Add(new TextBlock { Text = row.Text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
            stack.Children.Add(new TextBlock { Text = row.SentAt.ToLocalTime().ToString("g"), FontSize = 12 });
            string fullTimestamp = ConversationTimePresentation.FullTimestamp(
                row.SentAt, TimeZoneInfo.Local);
            ToolTipService.SetToolTip(stack, fullTimestamp);
            // Screen readers get sender, text and the full timestamp as one name, because the
            // visible time uses only the short "g" format.
            AutomationProperties.SetName(stack, $"{row.Sender.DisplayName}. {row.Text}. {fullTimestamp}");
            _messages.Items.Add(stack);
        }
        _messages.Visibility = Visibility.Visible;
        ScrollPageView.Restore(_messages, positions, panel => panel switch {
            StackPanel stack when stack.Tag is string id => id,
            _ => "" });
    }
    /// <summary>
    /// Adds a row of the open thread, or replaces the held copy of the same message with the one
    /// just read. The row is admitted for painting at the current command epoch, so a later
    /// withdrawal notice can tell whether it predates the paint. A row hidden while it awaits
    /// re-admission stays hidden when a listing page repeats it; only an exact read of that message
    /// (allowDuplicatePage) admits it again.
    /// </summary>
    private void AddChatMessage(LockedChatMessage row, bool allowDuplicatePage)
    {
        if (_thread is null || row.ThreadId != _thread.Thread.ThreadId)
            throw new ContractViolationException("Internal-chat message crossed thread scope.");
        int index = _messageRows.FindIndex(x => x.MessageId == row.MessageId);
        if (index >= 0)
        {
            if (!allowDuplicatePage && PendingChatAdmission(row.MessageId)) return;
            _messageRows[index] = row;
        }
        else _messageRows.Add(row);
        _messagePaintAdmissions[row.MessageId] = _runtime.CaptureCurrentCommandEpoch();
    }
    /// <summary>
    /// Builds a chat write only when nothing is pending. A new chat needs a selected recipient, and
    /// a reply needs an open thread. Otherwise the stored write is retried with its original key.
    /// </summary>
    private async Task SendAsync()
    {
        if (!CanSend) return;
        if (_pending is null)
        {
            if (string.IsNullOrWhiteSpace(_body.Text))
            {
                _status.Text = "Enter an internal message."; return;
            }
            if (_creatingChat)
            {
                if (_recipients.SelectedItem is not LockedChatRecipient recipient)
                {
                    _status.Text = "Choose a person or Crew."; return;
                }
                // The body is normalized but not trimmed, so leading or trailing whitespace is
                // sent as typed.
                _pending = new("chat_create", recipient.Id, "windows_chat_" +
                    Guid.NewGuid().ToString("N"), recipient.Kind, _body.Text.Normalize(), null, null,
                    null, null);
            }
            else if (_thread is not null)
                _pending = new("chat_send", _thread.Thread.ThreadId, "windows_chat_" +
                    Guid.NewGuid().ToString("N"), null, _body.Text.Normalize(), null, null, null, null);
            else return;
        }
        // A pending contact write blocks sending until SaveContactAsync completes it.
        if (!_pending.Kind.StartsWith("chat_", StringComparison.Ordinal))
            return;
        var pending = _pending;
        // Stored before the server call, so the idempotency key survives a failed send.
        await WritePendingAsync(_runtime.Context, _cacheGeneration, pending, _ct); Ready(); UpdateEnabled();
        string threadId;
        if (pending.Kind == "chat_create")
            threadId = (await _runtime.InternalChat.CreateThreadAsync(_runtime.Context,
                pending.RecipientKind, pending.Target, pending.Text, [], pending.Key, _ct)).Thread.ThreadId;
        else
            threadId = (await _runtime.InternalChat.SendAsync(_runtime.Context,
                pending.Target, pending.Text, [], pending.Key, _ct)).ThreadId;
        // After success, the thread the server returned is opened and the thread list is reloaded.
        Ready(); await ClearPendingAsync(); _body.Text = ""; _status.Text = "Internal message sent.";
        await SelectThreadAsync(threadId); await LoadThreadsAsync();
    }
    /// <summary>
    /// Marks the newest held message read. It is skipped while the list is hidden, the thread is
    /// empty or any row awaits re-admission.
    /// </summary>
    private async Task MarkReadAsync()
    {
        if (_messages.Visibility != Visibility.Visible || _thread is null || _messageRows.Count == 0
            || HasPendingChatAdmission()) return;
        string threadId = _thread.Thread.ThreadId; int generation = _chatGeneration;
        long epoch = _runtime.CaptureCurrentCommandEpoch();
        // The target is the latest row by the same SentAt-then-MessageId order used for painting.
        // For example, two rows at the same time resolve to the one with the greater MessageId.
        var target = _messageRows.OrderBy(x =>
            x.SentAt).ThenBy(x => x.MessageId, StringComparer.Ordinal).Last();
        if (!IsCurrentChatAdmission(generation, threadId, epoch)) return;
        // The thread is read again to get a current ReadStateETag for the mark-read call.
        var page = await _runtime.InternalChat.ReadThreadAsync(_runtime.Context, threadId, _ct);
        if (!IsCurrentChatAdmission(generation, threadId, epoch)) return;
        Ready();
        await _runtime.InternalChat.MarkReadAsync(_runtime.Context, page.Thread.ThreadId,
            target.MessageId, page.ReadStateETag, _ct);
        if (!IsCurrentChatAdmission(generation, threadId, epoch)) return;
        Ready(); _status.Text = "Conversation marked read."; await LoadThreadsAsync();
    }
    /// <summary>
    /// Purges first and clears the field afterwards. If the purge throws, _pending remains set and
    /// the write can still be resumed.
    /// </summary>
    private async Task ClearPendingAsync()
    {
        await PurgePendingAsync();
        _pending = null; UpdateEnabled();
    }
}
