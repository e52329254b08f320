/*
 * Provides a composer pane for email, SMS and internal notes. The unsent work is kept in one
 * ComposeState object and saved, encrypted, to a local journal file. User actions run through
 * RunAsync, which copies the fields into the state, runs one action at a time on a one-slot
 * semaphore that FlushPendingAsync also uses, and turns failures into status text. Before each
 * server mutation the state records a Pending marker and its idempotency keys and is saved, so a
 * retry after an unknown outcome repeats the same request. CompleteAsync replaces the state and
 * purges the journal once the server confirms. Apply writes the state back into the controls,
 * while Ready stops steps when the session, token or work owner has changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using global::Windows.Storage.AccessCache;
using global::Windows.Storage.Pickers;
using Bottle.Windows.App.Services;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Session;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace Bottle.Windows.App.Views;

public sealed partial class LockedComposePane : UserControl {
    /// <summary>
    /// Set true only when OpenCompanyAsync or RefreshCompanyIdentityCoreAsync finds the stored
    /// handle unchanged on the server, and cleared by HideProtectedFields. While it is false, Apply
    /// hides the Company line and SendAsync refuses a new send to a Company recipient.
    /// </summary>
    private bool _companyIdentityVerified;
    private readonly TextBlock _companyIdentity = new() { TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
    /// <summary>
    /// One-slot gate held by RunAsync and FlushPendingAsync, so a debounced local save never runs
    /// in the middle of a user action and two actions never interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The token cancels every server call and local write. Its registration in the constructor
    /// wipes the pane when it fires.
    /// </summary>
    private readonly WindowsLockedProductApiRuntime _runtime; private readonly Microsoft.UI.Xaml.Window _window; private readonly Func<Exception, Task> _error; private readonly Action _requestSmsSessionConfirmation; private readonly CancellationToken _token;
    private readonly ComboBox _from = new() { Header = "From", HorizontalAlignment=Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
    private readonly TextBox _to = new() { Header="To", PlaceholderText="Phone number or email addresses separated by semicolons" }, _cc = new() { Header="Cc" }, _bcc = new() { Header="Bcc" }, _subject = new() { Header="Subject" }, _body = new() { PlaceholderText="Message", AcceptsReturn=true, TextWrapping=Microsoft.UI.Xaml.TextWrapping.Wrap, MinHeight=48, MaxHeight=150, CornerRadius=new Microsoft.UI.Xaml.CornerRadius(20) };
    private readonly ListView _attachments = new() { Header="Attachments", DisplayMemberPath="FileName", MaxHeight=140 };
    private readonly ComboBox _drafts = new() { Header="Saved email drafts", DisplayMemberPath="Subject" };
    private readonly TextBlock _status = new() { TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap };
    /// <summary>
    /// The whole composition, including unresolved requests. It is replaced by a new instance when
    /// a message completes or another one starts. PersistAsync, RunAsync and
    /// CaptureNotificationNavigation compare references to notice that replacement.
    /// </summary>
    private ComposeState _state = new();
    private readonly Microsoft.UI.Xaml.Controls.Primitives.ToggleButton _replyMode = new() { Content="Reply", IsChecked=true }, _noteMode = new() { Content="Internal note" };
    /// <summary>
    /// Together these make HasCurrentDestination. _destinationCurrent is the owner check passed to
    /// OpenAsync, and null counts as still current.
    /// </summary>
    private bool _conversationReady;
    private Func<bool>? _destinationCurrent;
    /// <summary>
    /// _applying is true while code writes to the controls, so the TextChanged and SelectionChanged
    /// handlers do not schedule saves. _smsSending keeps the SMS body editable during a send.
    /// _editRevision counts scheduled saves, and _savedEditRevision is the count last written to
    /// the journal.
    /// </summary>
    private bool _restored, _applying, _busy, _smsSending; private long _editRevision, _savedEditRevision;
    private readonly List<Button> _actionButtons = new();
    private ContentDialog? _composeDialog;
    private CancellationTokenSource? _saveDelay;
    /// <summary>
    /// Paging state for the sending-account and draft pickers: the next cursor, the snapshot
    /// revision of the first page, and every cursor already used. A reload bumps the generation so
    /// an older load stops. The admission epoch is captured at reload and checked against the
    /// runtime's current epoch.
    /// </summary>
    private string? _fromCursor, _fromSnapshot, _fromPageThread, _draftCursor, _draftSnapshot;
    private string _fromPageChannel = "";
    private int _fromPageGeneration, _draftPageGeneration;
    private long _fromPageAdmission, _draftPageAdmission;
    private readonly HashSet<string> _fromCursors = new(StringComparer.Ordinal), _draftCursors = new(StringComparer.Ordinal);

    public async Task<bool> OpenCompanyAsync(LockedCompanyRecipient recipient) {
        var opened = false;
        await RunAsync(async () => {
            // restoring:true lets this run before the journal is loaded. Ready is checked again
            // after RestoreAsync because the await may have outlasted the session.
            Ready(restoring: true);
            if (!_restored) { await RestoreAsync(); Ready(restoring: true); _restored = true; }
            else Capture();
            // Any unsent content, pending command, upload or server draft keeps the current
            // composition. The Company identity is only rechecked, and the method returns false.
            if (_state.Pending is not null || _state.Upload is not null || _state.Draft is not null || _state.Text.Length > 0 || _state.Subject.Length > 0 || _state.To.Length > 0 || _state.Cc.Length > 0 || _state.Bcc.Length > 0 || _state.Attachments.Count > 0) { await RefreshCompanyIdentityCoreAsync(); _status.Text = "Your unsent message is retained. Finish it or choose New message before selecting a Company handle."; return; }
            // The handle is read fresh from the Company's endpoints rather than trusted from the
            // caller's copy.
            var current = await new LockedContactCatalogMutationService(_runtime.Executor).ReadCompanyEndpointsAsync(_runtime.Context, recipient.CompanyId, _token); Ready(); var selected = LockedCompanyRecipient.Select(current, recipient.EndpointId);
            // The endpoint id still exists but now holds another kind or value. The error is
            // raised so RunAsync shows it instead of sending to an address the user did not pick.
            if (selected.Kind != recipient.Kind || selected.Value != recipient.Value) throw new InvalidDataException("The selected handle changed. Select it again in Companies.");
            // The initializer is evaluated before the assignment, so _state here is still the
            // previous composition. Its sender is kept only when the channel matches. For an email
            // handle, OriginalRecipients holds the structured recipient with OriginalTo equal to
            // its value, so BuildUpdate reuses it while To is unedited.
            _state = new ComposeState { Channel = selected.Channel, To = selected.Value, CompanyRecipient = selected, OriginalRecipients = selected.Kind == "email" ? [selected.EmailRecipient()] : null, OriginalTo = selected.Value, OriginalCc = "", OriginalBcc = "", FromId = _state.Channel == selected.Channel ? _state.FromId : "" };
            // The senders are loaded before the state is shown. A null _destinationCurrent makes
            // the destination count as current without a conversation owner.
            await LoadFromAsync(); Ready(); _companyIdentityVerified = true; _conversationReady = true; _destinationCurrent = null; await PersistAsync(); Apply(); _status.Text = "Review the selected Company handle and sending account before sending."; opened = true;
        }, waitForTurn: true);
        return opened;
    }

    /// <summary>
    /// The condition is tested before and inside RunAsync because the state may change before the
    /// action runs. Without waitForTurn, RunAsync skips the refresh when the gate is taken.
    /// </summary>
    public Task RefreshCompanyIdentityAsync() => _restored && _state.CompanyRecipient is not null ? RunAsync(async () => { if (!_restored || _state.CompanyRecipient is null) return; Ready(); Capture(); await RefreshCompanyIdentityCoreAsync(); }) : Task.CompletedTask;

    private async Task RefreshCompanyIdentityCoreAsync() {
        Ready();
        var selected = _state.CompanyRecipient;
        if (selected is null) return;
        // The flag is cleared and the line hidden before the network read, so a failed read leaves
        // the handle unverified.
        _companyIdentityVerified = false;
        _companyIdentity.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        LockedCompanyEndpoints current;
        try { current = await new LockedContactCatalogMutationService(_runtime.Executor).ReadCompanyEndpointsAsync(_runtime.Context, selected.CompanyId, _token); }
        catch (LockedOperationException error) when (error.Status == HttpStatusCode.NotFound) { Ready(); _state.CompanyRecipient = null; await PersistAsync(); return; }
        Ready();
        // A match needs the same endpoint id, kind and value. SingleOrDefault throws if the list
        // holds two such entries.
        var matching = current.Endpoints.SingleOrDefault(x => x.ContactEndpointId == selected.EndpointId && x.Kind == selected.Kind && x.Value == selected.Value);
        // The recipient is rebuilt from the current endpoints so details such as the Company name
        // stay current.
        _state.CompanyRecipient = matching is null ? null : LockedCompanyRecipient.Select(current, matching.ContactEndpointId);
        _companyIdentityVerified = matching is not null;
        await PersistAsync();
    }

    /// <summary>
    /// Plain-text SMS with no attachment anywhere: none uploading, none selected, and none frozen
    /// in the send snapshot.
    /// </summary>
    private bool IsTextSms => _state.Channel == "sms" && _state.Upload is null && _state.Attachments.Count == 0 && (_state.SmsSend is null || _state.SmsSend.AttachmentIds.Count == 0);
    /// <summary>
    /// Used where only the read windows are open: a text SMS to a typed number may still be sent,
    /// but not one to a Company handle.
    /// </summary>
    private bool IsCurrentTextSmsCommand => IsTextSms && _state.CompanyRecipient is null;
    /// <summary>
    /// Either the full session with a work scope, or the mode that only retains authored work,
    /// which is limited to text SMS.
    /// </summary>
    private bool CanUseComposer => (_runtime.IsReady && _runtime.CurrentWorkScope is not null) || (_runtime.CanRetainAuthoredWork && IsTextSms);
    private bool HasCurrentDestination => _conversationReady && (_destinationCurrent?.Invoke() ?? true);
    private static string JournalPath => Path.Combine(global::Windows.Storage.ApplicationData.Current.LocalFolder.Path, "locked-compose.v1.protected");

    public LockedComposePane(WindowsLockedProductApiRuntime runtime, Microsoft.UI.Xaml.Window window, Func<Exception, Task> error, CancellationToken token, Action requestSmsSessionConfirmation, Func<Task> reply, Func<Task> note) {
        _runtime = runtime; _window = window; _error = error; _token = token; _requestSmsSessionConfirmation = requestSmsSessionConfirmation;
        // Each label goes through Button, which also adds it to _actionButtons for Apply to
        // enable. Apply turns "Reload drafts" into "Refresh sending accounts" on SMS.
        var actions = new StackPanel { Spacing = 4 }; foreach (var button in new[] { Button("Save draft",SaveDraftAsync),Button("New message",StartNewAsync),Button("Retry upload",UploadAsync),Button("Cancel upload",CancelUploadAsync),Button("Review draft",ReviewDraftAsync),Button("Remove attachment",RemoveAttachmentAsync),Button("Reload drafts",LoadDraftsAsync),Button("Open draft",OpenDraftAsync) }) actions.Children.Add(button);
        var more = new Button { Content = "More" }; var flyout = new Flyout { Content = new ScrollViewer { Content = actions, MaxHeight = 320 } }; more.Flyout = flyout; Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(more, "More composer actions");
        var send = Button("Send", SendAsync); send.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(22); send.MinHeight = 44; send.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Bottom;
        var composer = new Grid { ColumnSpacing = 12 }; composer.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) }); composer.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto }); composer.Children.Add(_body); Grid.SetColumn(send, 1); composer.Children.Add(send);
        var modeAndExtras = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 }; modeAndExtras.Children.Add(_replyMode); modeAndExtras.Children.Add(_noteMode); modeAndExtras.Children.Add(Button("Attach file", AttachAsync)); modeAndExtras.Children.Add(more);
        var layout = new StackPanel { Spacing = 8 }; foreach (UIElement item in new UIElement[] { _companyIdentity, _from,_to,_cc,_bcc,_subject,_attachments,composer,modeAndExtras,_drafts,_status }) layout.Children.Add(item);
        // The toggles only run the supplied callbacks. Apply then sets both check states from the
        // channel, so a toggle shows the mode in effect rather than the click.
        _replyMode.Click += async (_,_) => await ChangeModeAsync(reply); _noteMode.Click += async (_,_) => await ChangeModeAsync(note);
        // Actions and the body stay disabled until a conversation is opened and Apply runs.
        foreach (Button action in _actionButtons) action.IsEnabled = false;
        _body.IsEnabled = false;
        _drafts.Visibility = _companyIdentity.Visibility = _attachments.Visibility = _subject.Visibility = _bcc.Visibility = _cc.Visibility = _to.Visibility = _from.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; _status.Text = "Select a conversation to write a message."; Content = layout;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetLiveSetting(_status, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        // Every edit schedules a debounced local save. The handler itself returns early while
        // _applying is set.
        foreach (var box in new[] { _to, _cc, _bcc, _subject, _body }) box.TextChanged += (_,_) => ScheduleSave();
        _from.SelectionChanged += (_,_) => { if (!_applying && !_busy) { ScheduleSave(); Apply(); } };
        // The predicate lets another sending-account page load only when no action runs, a cursor
        // remains and the epoch captured at reload is still current. The generation lets a stale
        // scroll request be told apart.
        ScrollPageView.Attach(_from, false, () => !_busy && _fromCursor is not null && _runtime.IsCurrentCommandEpoch(_fromPageAdmission) && _runtime.CanReadCurrentWindows, () => ReadPickerPageAsync(LoadFromPageAsync), () => _fromPageGeneration);
        // Same guard for drafts, limited to the email channel.
        ScrollPageView.Attach(_drafts, false, () => !_busy && _draftCursor is not null && _runtime.IsCurrentCommandEpoch(_draftPageAdmission) && _state.Channel == "email" && _runtime.CanReadCurrentWindows, () => ReadPickerPageAsync(LoadDraftPageAsync), () => _draftPageGeneration);
        _runtime.ReadinessChanged += OnReadinessChanged;
        // Runs on the UI thread when the token is cancelled. It unsubscribes, closes any dialog
        // and wipes the state and fields. _applying stays true, so later text changes schedule no
        // saves. The journal file is not touched here.
        token.Register(() => DispatcherQueue.TryEnqueue(() => { _runtime.ReadinessChanged -= OnReadinessChanged; _composeDialog?.Hide(); _applying = true; _state = new ComposeState(); _body.Text = ""; _subject.Text = ""; _to.Text = ""; _cc.Text = ""; _bcc.Text = ""; _companyIdentity.Text = ""; _attachments.ItemsSource = null; _drafts.Items.Clear(); IsEnabled = false; }));
    }

    /// <summary>
    /// Errors from the mode callback go to the shared handler. Apply always runs afterwards so the
    /// toggles match the channel again.
    /// </summary>
    private async Task ChangeModeAsync(Func<Task> change) {
        try { await change(); }
        catch (Exception error) { await _error(error); }
        finally { Apply(); }
    }

    /// <summary>
    /// Takes a snapshot now and returns a check that stays true only while the same state object,
    /// edit revision, dialog, channel, thread, intent and source remain. Any keystroke bumps the
    /// revision through ScheduleSave, so typing invalidates the check.
    /// </summary>
    public Func<bool> CaptureNotificationNavigation() {
        var revision = _editRevision;
        var state = _state;
        var dialog = _composeDialog;
        var channel = state.Channel;
        var thread = state.ThreadId;
        var intent = state.Intent;
        var source = state.SourceId;
        return () => !_token.IsCancellationRequested && revision == _editRevision && ReferenceEquals(state, _state) && ReferenceEquals(dialog, _composeDialog) && channel == _state.Channel && thread == _state.ThreadId && intent == _state.Intent && source == _state.SourceId;
    }

    /// <summary>
    /// Without currentOwner this is the debounced autosave: it does nothing before restore, when
    /// the composer is unusable, or when nothing changed since the last write. With currentOwner it
    /// always writes, and throws if that owner or retention right is gone.
    /// </summary>
    public async Task FlushPendingAsync(Func<bool>? currentOwner = null) {
        _saveDelay?.Cancel();
        await _gate.WaitAsync(_token);
        var interactionEnabled = IsEnabled;
        try {
            if (!_restored) return;
            if (currentOwner is null && !CanUseComposer) return;
            if (currentOwner is not null && (!_runtime.CanRetainAuthoredWork || !currentOwner())) throw new SessionGateException("Authored-work owner changed before local flush.");
            // Input is blocked during the write. The finally block re-enables it only if it was
            // enabled before and the composer is still usable.
            IsEnabled = false;
            if (_savedEditRevision == _editRevision && currentOwner is null) return;
            Capture(); await PersistAsync(currentOwner);
        } finally {
            IsEnabled = interactionEnabled && !_token.IsCancellationRequested && CanUseComposer && _restored;
            _gate.Release();
        }
    }

    /// <summary>
    /// async void, because it is a fire-and-forget event handler. A non-SMS composition with a
    /// pending command is not resaved, so its journaled request stays as it was. SMS is allowed
    /// because text typed during a send is kept.
    /// </summary>
    private async void ScheduleSave() {
        if (_applying || !_restored || !CanUseComposer || (_state.Channel != "sms" && _state.Pending is not null)) return;
        // Each call cancels the previous delay, so typing "abc" quickly starts three 300 ms waits
        // and only the last one flushes. The delay is linked to _token so cancelling the pane also
        // stops it.
        Capture(); _editRevision++; _saveDelay?.Cancel(); _saveDelay = CancellationTokenSource.CreateLinkedTokenSource(_token); var token = _saveDelay.Token;
        try { await Task.Delay(300, token); await FlushPendingAsync(); }
        catch (OperationCanceledException) { }
        catch (Exception) { _status.Text = "Local draft could not be saved. Keep this window open and retry Save draft."; }
    }

    /// <summary>
    /// Captures before disabling so text typed up to this point is kept in the state.
    /// </summary>
    public void SetConversationStatus(string message) { if(_restored && CanUseComposer)Capture(); _conversationReady=false; _body.IsEnabled=false; foreach(var button in _actionButtons)button.IsEnabled=false; _status.Text=message; }

    public async Task OpenAsync(string channel, string? threadId=null, string intent="new", string? sourceId=null, Func<bool>? currentOwner=null, bool switchMode=false) {
        // The owner check repeats after every await because a newer navigation may have replaced
        // this one in the meantime.
        if (currentOwner?.Invoke() == false) return;
        // Waits for any running action to end and releases at once. RunAsync drops calls while
        // _busy is set, so this keeps the open from being discarded.
        await _gate.WaitAsync(_token); _gate.Release();
        if (currentOwner?.Invoke() == false) return;
        await RunAsync(async () => {
            if (currentOwner?.Invoke() == false) return;
            // Only SMS may open without a full synchronized session.
            if (channel != "sms" && (!_runtime.IsReady || _runtime.CurrentWorkScope is null)) throw new InvalidOperationException("Waiting for secure synchronization.");
            Ready(restoring: true, localOnly: channel == "sms");
            if (!_restored) { await RestoreAsync(); if (currentOwner?.Invoke() == false) return; Ready(restoring: true, localOnly: channel == "sms"); _restored = true; }
            else Capture();
            // Read windows and session both unavailable: the text is kept and the destination is
            // left unchanged.
            if (!_runtime.CanReadCurrentWindows && !_runtime.IsReady) { _conversationReady=true; Apply(); _status.Text="Your text is retained. Connect before sending or choosing another destination."; return; }
            await RefreshCompanyIdentityCoreAsync(); if (currentOwner?.Invoke()==false) return;
            // A restored pending command or upload pins the composition. The composer counts as
            // ready only if the request names the same channel and thread, so the retry goes to
            // the original destination.
            if (_state.Pending is not null || _state.Upload is not null) { await LoadFromAsync(); if (currentOwner?.Invoke()==false) return; _conversationReady = _state.Channel==channel && _state.ThreadId==threadId; if(_conversationReady)_destinationCurrent=currentOwner; Apply(); _status.Text = "A pending command was restored. Retry the same action to resolve its outcome before starting another message."; return; }
            // Switching between reply and internal note is allowed on the same thread when there
            // are no attachments, no server draft and no Company recipient. This case moves the
            // text over instead of refusing.
            var canSwitch=switchMode && threadId is not null && _state.ThreadId==threadId && _state.Channel is "sms" or "note" && channel is "sms" or "note" && _state.Attachments.Count == 0 && _state.Draft is null && _state.CompanyRecipient is null;
            // Content for another channel, thread or source is never silently re-targeted. The
            // user must send or save it first.
            if (_state.Text.Length > 0 || _state.Subject.Length > 0 || _state.To.Length > 0 || _state.Cc.Length > 0 || _state.Bcc.Length > 0 || _state.Attachments.Count > 0 || _state.Draft is not null)
                if (channel != _state.Channel || threadId != _state.ThreadId || sourceId != _state.SourceId) { if(!canSwitch){_conversationReady=false; _status.Text = "Your current unsent message is retained. Send or save it before starting another conversation."; Apply(); return;} }
            // _conversationReady stays false while the senders load, so actions stay disabled
            // during the await.
            _state.Channel = channel; _state.ThreadId = threadId; _state.Intent = intent; _state.SourceId = sourceId; _destinationCurrent=currentOwner; _conversationReady = false; await LoadFromAsync(); if(currentOwner?.Invoke()==false) return;
            // An email reply or forward gets a server draft at once and takes its subject,
            // recipients and body from the server.
            if (channel == "email" && intent != "new" && _state.Draft is null) { Capture(); await EnsureDraftAsync(); if(currentOwner?.Invoke()==false) return; await SeedDraftAsync(); if(currentOwner?.Invoke()==false) return; }
            _conversationReady = true; _status.Text = ""; Apply();
        }, waitForTurn: true);
    }

    private async Task LoadFromAsync(bool preserveSmsSelection = false) {
        // The epoch is captured only where a sender list is paged, that is email or SMS without a
        // thread. Other cases store 0.
        var generation=++_fromPageGeneration; _fromPageAdmission=_state.Channel=="email"||(_state.Channel=="sms"&&_state.ThreadId is null)?_runtime.CaptureCurrentCommandEpoch():0;
        _from.Items.Clear();_fromCursor=_fromSnapshot=null;_fromCursors.Clear();_fromPageChannel=_state.Channel;_fromPageThread=_state.ThreadId;
        await LoadFromPageAsync();
        // Keeps fetching pages while the list is empty, or while a retained sender id is not yet
        // present and another cursor exists. For example, a sender on page three loads pages one
        // to three.
        while(generation==_fromPageGeneration && _runtime.IsCurrentCommandEpoch(_fromPageAdmission) && (_destinationCurrent?.Invoke()??true) && _fromCursor is not null
            && (_from.Items.Count==0 || (_state.FromId.Length>0 && !_from.Items.Cast<ComboBoxItem>().Any(item => item.Tag as string==_state.FromId)))) await LoadFromPageAsync();
        // Nothing is applied if a newer load started, the owner changed or the epoch moved on.
        if(generation!=_fromPageGeneration||_destinationCurrent?.Invoke()==false||((_state.Channel=="email"||(_state.Channel=="sms"&&_state.ThreadId is null))&&!_runtime.IsCurrentCommandEpoch(_fromPageAdmission))) return;
        var previousApplying=_applying;_applying=true;try{
            // A retained sender is chosen only if found. For SMS that already has a sender, text,
            // recipient or pending command, a missing sender leaves no selection instead of
            // defaulting to another account. Otherwise the first item is chosen.
            _from.SelectedItem = _from.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (string?)x.Tag == _state.FromId) ?? (_state.Channel=="sms" && (preserveSmsSelection || _state.FromId.Length>0 || _state.Text.Length>0 || _state.To.Length>0 || _state.Pending is not null) ? null : _from.Items.FirstOrDefault());
            // The default is adopted only when no sender was set and nothing is pending, so a
            // journaled request keeps its own sender.
            if (_state.FromId.Length == 0 && _state.Pending is null && _state.Upload is null) _state.FromId = (_from.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        } finally{_applying=previousApplying;}
    }

    private void Apply() {
        // The Company line is shown only after verification. From and To are hidden for notes and
        // for SMS inside an existing thread, where the thread fixes both.
        _applying = true; var email = _state.Channel == "email"; _companyIdentity.Text = _state.CompanyRecipient is { } selected ? $"{selected.CompanyName} · Company · {selected.Value}" : ""; _companyIdentity.Visibility = _state.CompanyRecipient is not null && _companyIdentityVerified ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed; _replyMode.IsChecked=_state.Channel!="note"; _noteMode.IsChecked=_state.Channel=="note"; _replyMode.IsEnabled=_noteMode.IsEnabled=!_busy && _runtime.IsReady; _body.PlaceholderText=_state.Channel=="note" ? "Internal note" : "Message"; _from.Visibility = _to.Visibility = _state.Channel=="note" || (!email && _state.ThreadId is not null) ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        foreach (var item in new FrameworkElement[] { _cc,_bcc,_subject,_drafts }) item.Visibility = email ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // SMS body editing follows its own rule: it stays open during an SMS send so typing
        // continues, but never during an upload. controlsAllowed requires a thread or a sender
        // whose selection matches the stored id.
        _to.Text=_state.To;_cc.Text=_state.Cc;_bcc.Text=_state.Bcc;_subject.Text=_state.Subject;_body.Text=_state.Text;_attachments.ItemsSource=_state.Attachments.ToArray(); var editable=HasCurrentDestination&&!_busy&&_state.Pending is null&&_state.Upload is null; foreach(var c in new Control[]{_from,_to,_cc,_bcc,_subject,_body})c.IsEnabled=editable;_body.IsEnabled=_state.Channel=="sms" ? HasCurrentDestination && _state.Upload is null && (!_busy || _smsSending) : editable; var controlsAllowed=_state.ThreadId is not null||(_state.FromId.Length>0&&(_from.SelectedItem as ComboBoxItem)?.Tag as string==_state.FromId);
        // A button is enabled when no action runs, the destination is current (Save draft is
        // exempt), and the connection allows it. Without the full session, text SMS may still
        // save, and a current text SMS may still send, start new or refresh senders. SMS Send also
        // needs controlsAllowed.
        foreach(var b in _actionButtons){var label=(b.Content as string); if(label=="Reload drafts" || label=="Refresh sending accounts") { label=_state.Channel=="sms"?"Refresh sending accounts":"Reload drafts"; b.Content=label; } var connected=_runtime.IsReady && _runtime.CurrentWorkScope is not null; b.IsEnabled=!_busy && (HasCurrentDestination || label=="Save draft") && (connected || (IsTextSms && label=="Save draft") || (IsCurrentTextSmsCommand && _runtime.CanReadCurrentWindows && label is "Send" or "New message" or "Refresh sending accounts")) && ((label!="Send"||_state.Channel!="sms") || controlsAllowed);}
        // The reconnecting message is cleared only when it is the text HideProtectedFields set.
        _applying=false; if(CanUseComposer && _restored) { _body.Visibility=Microsoft.UI.Xaml.Visibility.Visible; _attachments.Visibility=_state.Attachments.Count>0||_state.Upload is not null?Microsoft.UI.Xaml.Visibility.Visible:Microsoft.UI.Xaml.Visibility.Collapsed; if(_status.Text=="Reconnecting and verifying your Organization before restoring this composer…") _status.Text=""; }
        else { var authenticationStatus=_status.Text; HideProtectedFields(); if(CanUseComposer && !_restored && !string.IsNullOrWhiteSpace(authenticationStatus)) _status.Text=authenticationStatus; }
    }
    /// <summary>
    /// SMS body text is always taken, even while busy or pending, which keeps text typed during a
    /// send. Other fields are not copied while a command is pending or an action runs, so a
    /// journaled request is not altered. Editing To away from the Company value drops the Company
    /// recipient.
    /// </summary>
    private void Capture() { if (_state.Channel=="sms") _state.Text=_body.Text; if (_state.Pending is not null || _busy) return; _state.FromId=(_from.SelectedItem as ComboBoxItem)?.Tag as string ?? _state.FromId; if(_state.CompanyRecipient is not null && _to.Text!=_state.CompanyRecipient.Value)_state.CompanyRecipient=null; _state.To=_to.Text; _state.Cc=_cc.Text; _state.Bcc=_bcc.Text; _state.Subject=_subject.Text; _state.Text=_body.Text; }

    private async Task StartNewAsync() {
        Ready(); Capture();
        if (_state.Pending is not null || _state.Upload is not null) { _status.Text="Resolve the pending operation before starting another message."; return; }
        // Email content goes to the server draft instead of being discarded. Other channels ask
        // before discarding.
        if (_state.Channel=="email" && (_state.Draft is not null || _state.Text.Length>0 || _state.Subject.Length>0 || _state.To.Length>0)) await SaveDraftAsync();
        else if (_state.Text.Length>0 || _state.To.Length>0 || _state.Attachments.Count>0) {
            var discard=new ContentDialog{XamlRoot=XamlRoot,Title="Start another message?",Content="The current unsent text and selected attachments will be discarded from this composer.",PrimaryButtonText="Discard unsent message",CloseButtonText="Keep editing",DefaultButton=ContentDialogButton.Close}; if(await ShowDialogAsync(discard)!=ContentDialogResult.Primary)return;Ready();
        }
        // The new state brings fresh idempotency keys. A note composer falls back to SMS.
        _state=new ComposeState{Channel=_state.Channel=="email"?"email":"sms"}; await PersistAsync(); await LoadFromAsync();
        Apply();_status.Text="";
    }

    /// <summary>
    /// Pending "create" is journaled with CreateKey before the call, so a retry after an unknown
    /// outcome reuses the key instead of making a second draft.
    /// </summary>
    private async Task EnsureDraftAsync() { if (_state.Draft is not null) return; _state.Pending="create"; await PersistAsync(); _state.Draft=await _runtime.EmailCompose.CreateAsync(_runtime.Context, new LockedEmailDraftCreate(new LockedEmailDraftIntent(_state.Intent,_state.SourceId),_state.FromId),_state.CreateKey,_token); _state.Pending=null; await PersistAsync(); }
    private async Task SaveDraftAsync() {
        Ready(localOnly:_state.Channel=="sms"); Capture(); if(_state.Upload is not null) { _status.Text="Finish the pending upload before saving."; return; }
        // SMS and notes are only saved locally.
        if(_state.Channel!="email") { await PersistAsync(); _status.Text="Unsent message saved securely on this device."; return; }
        if (_state.Pending=="send") { _status.Text="Retry Send to resolve the pending send first."; return; }
        // ??= resends an earlier unresolved update instead of rebuilding it, so a retry carries
        // the same body as the first attempt.
        await EnsureDraftAsync(); _state.PendingUpdate ??= BuildUpdate(); _state.Pending="update"; await PersistAsync();
        // The update is sent with the current draft ETag. The returned draft, with its new ETag,
        // replaces the stored one before Pending is cleared.
        _state.Draft=await _runtime.EmailCompose.UpdateAsync(_runtime.Context,_state.Draft!.Draft.EmailDraftId,_state.PendingUpdate,_state.Draft.ETag,_token); _state.PendingUpdate=null; _state.Pending=null; await PersistAsync(); Apply(); _status.Text="Email draft saved.";
    }

    private LockedEmailDraftUpdate BuildUpdate() {
        // Line endings become "\n" and the text is NFC-normalized. For example "a\r\nb" becomes
        // "a\nb", and the HTML below becomes "<p>a<br>b</p>".
        var plain=_state.Text.Replace("\r\n","\n").Replace('\r','\n').Normalize(NormalizationForm.FormC);
        // When the plain text is unchanged from the seeded draft, the draft's original HTML is
        // kept instead of a rebuilt one.
        var html=plain==_state.OriginalText&&_state.OriginalHtml is not null?_state.OriginalHtml:"<p>"+WebUtility.HtmlEncode(plain).Replace("\n","<br>")+"</p>";
        // The structured original recipients, including contact recipients shown only as
        // placeholders, are reused while To, Cc and Bcc match what was seeded. After any edit the
        // list is rebuilt from the text fields, and an email Company recipient replaces the To
        // list.
        var recipients=_state.OriginalRecipients is null || _state.To!=_state.OriginalTo || _state.Cc!=_state.OriginalCc || _state.Bcc!=_state.OriginalBcc ? ((_state.CompanyRecipient is { Kind: "email" } company ? new[] { company.EmailRecipient() } : Recipients(_state.To,"to"))).Concat(Recipients(_state.Cc,"cc")).Concat(Recipients(_state.Bcc,"bcc")).ToList() : _state.OriginalRecipients;
        return new(_state.FromId, _state.Subject.Normalize(NormalizationForm.FormC), new LockedEmailComposeBody("bottle_email_compose_html.v1",html,plain),recipients,_state.Attachments.Select(x=>x.AttachmentId).ToArray(),_state.TemplateSelection,_state.SignatureSelection);
    }
    /// <summary>
    /// Splits on ';', trimming and dropping empty entries: " a@x ; ;b@y" gives two addresses. Each
    /// one becomes an email_address recipient.
    /// </summary>
    private static IEnumerable<LockedEmailDraftRecipient> Recipients(string value,string role)=>value.Split(';',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries).Select(address=>new LockedEmailDraftRecipient("email_address",role,null,null,address,null));

    /// <summary>
    /// Pending, keys and snapshot are left in place, so the next Send repeats the same request.
    /// </summary>
    private void Unknown(){_status.Text="Send is not confirmed. Retry Send to check the previous message; your current text is retained.";Apply();}
    /// <summary>
    /// The new state keeps channel, thread and sender and gets fresh keys. The journal is deleted,
    /// and the new state is written on the next save.
    /// </summary>
    private async Task CompleteAsync(string status){_state=new ComposeState{Channel=_state.Channel,ThreadId=_state.ThreadId,FromId=_state.FromId};await PurgePendingAsync();Apply();_status.Text=status;}

    /// <summary>
    /// Sends on the composition's channel. The exact request (its idempotency key, the email ETag
    /// and collision choice, the frozen SMS snapshot) is written to the protected journal with
    /// Pending set before each network call, and the journal is purged only once the server
    /// confirms. An unknown outcome keeps everything, so Send retries the same request.
    /// </summary>
    private async Task SendAsync() {
        Ready();
        if (_state.Upload is not null) { _status.Text = "Finish the pending upload before sending."; return; }
        // A Company handle is sent to only while its identity is verified for the current owner.
        if (_state.Pending is null && _state.CompanyRecipient is not null && !_companyIdentityVerified) { _state.SmsSend = null; _status.Text = "The selected Company handle is not verified. Select it again in Companies."; return; }
        // The channel picks the path, and each path sets its own Pending value before calling the
        // server.
        switch (_state.Channel) {
            case "email": await SendEmailAsync(); break;
            case "sms": await SendSmsAsync(); break;
            case "note": await SendNoteAsync(); break;
            default: throw new InvalidDataException("The composer channel is unknown.");
        }
    }

    /// <summary>
    /// The edits are saved to the server draft first (an earlier unresolved create or update is
    /// finished with its own key), then email.draft.send is issued with If-Match on the saved ETag
    /// and the composition's SendKey as Idempotency-Key.
    /// </summary>
    private async Task SendEmailAsync() {
        // Set by RunAsync after a precondition failure. Only ReviewDraftAsync clears it.
        if (_state.ConflictKnown) { _status.Text = "The draft changed. Use Review draft before sending again."; return; }
        // When Pending is "send", validation and saving are skipped. The stored ETag, send write
        // and SendKey go out unchanged.
        if (_state.Pending != "send") {
            if (_state.FromId.Length == 0) { _status.Text = "Choose a sending account before sending."; return; }
            if (_state.CompanyRecipient is null && _state.To.Trim().Length == 0 && _state.Cc.Trim().Length == 0 && _state.Bcc.Trim().Length == 0) { _status.Text = "Add at least one recipient."; return; }
            await SaveDraftAsync(); Ready();
            // SaveDraftAsync may stop early with a status or leave an update unresolved. Sending
            // waits until the draft is saved.
            if (_state.Pending is not null || _state.Draft is null) return;
            // A collision reviewed with "Allow send after review" keeps its send_anyway choice.
            _state.SendWrite ??= new LockedEmailDraftSend("none", null);
            // Freezing the ETag here means a retry sends the same If-Match even if the draft
            // object changes.
            _state.SendETag = _state.Draft.ETag;
            _state.Pending = "send"; await PersistAsync();
        }
        LockedEmailSendAcceptance accepted;
        try { accepted = await _runtime.EmailCompose.SendAsync(_runtime.Context, _state.Draft!.Draft.EmailDraftId, _state.SendWrite!, _state.SendETag!, _state.SendKey, _token); }
        catch (LockedOutcomeUnknownException) { Unknown(); return; }
        await CompleteAsync(accepted.Replayed ? "Email send confirmed." : "Email accepted for delivery.");
    }

    /// <summary>
    /// Sends the snapshot RunAsync froze for this Send. Without a thread, the thread is first
    /// created from the sending account and the recipient under CreateKey; the journal then holds
    /// the new thread with Pending "send", so a retry never creates a second thread. Text typed
    /// during the send is kept as the next message.
    /// </summary>
    private async Task SendSmsAsync() {
        // Frozen by RunAsync before the action, so text typed during the send is not part of it.
        var snapshot = _state.SmsSend;
        if (_state.Pending is null) {
            // Clearing the snapshot on refusal makes the next Send freeze the text again.
            void Refuse(string message) { _state.SmsSend = null; _status.Text = message; }
            if (snapshot is null || (snapshot.Text is null && snapshot.AttachmentIds.Count == 0)) { Refuse("Enter a message."); return; }
            if (_state.ThreadId is null) {
                if (_state.FromId.Length == 0) { Refuse("Choose a sending account before sending."); return; }
                _state.To = _state.To.Trim();
                if (_state.To.Length == 0) { Refuse("Enter a phone number or SMS short code."); return; }
                // The result is discarded. The recipient is parsed again when the thread is
                // created.
                _ = _state.CompanyRecipient?.SmsRecipient() ?? LockedSmsRecipient.ParseDirect(_state.To);
            }
            (await SmsConstraintsAsync()).Validate(snapshot.Text ?? "", _state.Attachments);
            _state.Pending = _state.ThreadId is null ? "create" : "send"; await PersistAsync();
        }
        if (snapshot is null) throw new InvalidDataException("Unconfirmed SMS is preserved but lacks its original immutable send snapshot.");
        try {
            if (_state.Pending == "create") {
                var recipient = _state.CompanyRecipient?.SmsRecipient() ?? LockedSmsRecipient.ParseDirect(_state.To);
                var created = await _runtime.Sms.CreateThreadAsync(_runtime.Context, _state.FromId, recipient, _state.CreateKey, _token);
                // Any outcome other than Confirmed counts as unknown. Pending "create" stays, so
                // the retry reuses CreateKey.
                if (created is not LockedMutationOutcome<LockedSmsThreadResult>.Confirmed { Value: var thread }) { Unknown(); return; }
                // The new thread id is journaled with Pending "send" before the message is sent.
                Ready(); _state.ThreadId = thread.Thread.ChannelThreadId; _state.Pending = "send"; await PersistAsync();
            }
            var sent = await _runtime.Sms.SendAsync(_runtime.Context, _state.ThreadId!, snapshot.Text, snapshot.AttachmentIds, snapshot.IdempotencyKey, _token);
            // A non-confirmed send keeps the snapshot and its key for the retry.
            if (sent is not LockedMutationOutcome<LockedSmsAcceptance>.Confirmed) { Unknown(); return; }
        } catch (Exception error) when (error is SessionGateException or LockedOperationException { Status: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }) {
            // The SMS session is asked to confirm itself; the unresolved request stays journaled.
            _requestSmsSessionConfirmation();
            throw;
        }
        // Taken before CompleteAsync replaces the state. The snapshot computes what the body holds
        // beyond the text it froze.
        var remaining = snapshot.RemainingText(_body.Text);
        await CompleteAsync("Message sent.");
        // The leftover text becomes the next message and is saved at once.
        if (remaining.Length > 0) { _state.Text = remaining; Apply(); await PersistAsync(); }
    }

    /// <summary>
    /// The note text is frozen with Pending "send" and created on the channel thread under
    /// SendKey.
    /// </summary>
    private async Task SendNoteAsync() {
        if (_state.ThreadId is null) { _status.Text = "Select a conversation to add an internal note."; return; }
        if (_state.Pending is null) {
            if (string.IsNullOrWhiteSpace(_state.Text)) { _status.Text = "Enter an internal note."; return; }
            // The text is normalized before being frozen, so a retry sends the same bytes.
            _state.Text = _state.Text.Normalize(NormalizationForm.FormC);
            _state.Pending = "send"; await PersistAsync();
        }
        // Notes carry no attachments, and SendKey makes a retry idempotent.
        var outcome = await _runtime.ChannelThreads.CreateInternalNoteAsync(_runtime.Context, _state.ThreadId, _state.Text, [], _state.SendKey, _token);
        if (outcome is not LockedMutationOutcome<LockedInternalNote>.Confirmed) { Unknown(); return; }
        await CompleteAsync("Internal note added.");
    }

    private async Task LoadDraftsAsync() {
        Ready();
        // On SMS this button reads "Refresh sending accounts" and reloads senders without choosing
        // a default. On email it resets the draft paging state and loads the first page.
        if(_state.Channel=="sms"){await LoadFromAsync(preserveSmsSelection:true);Ready();Apply();_status.Text=_from.SelectedItem is null?(_state.FromId.Length==0?"Choose a sending account before sending.":"The retained sending account is unavailable. Your text is retained."):"Sending account revalidated.";return;} _draftPageGeneration++; _draftPageAdmission=_runtime.CaptureCurrentCommandEpoch(); _draftCursor=_draftSnapshot=null;_draftCursors.Clear();_drafts.Items.Clear(); await LoadDraftPageAsync(); _status.Text=_drafts.Items.Count==0?"No saved email drafts.":"Choose a draft, then Open draft.";
    }

    private async Task OpenDraftAsync() {
        Ready(); if(_state.Pending is not null || _state.Upload is not null){_status.Text="Resolve the pending operation first.";return;}
        // Unsent content is only replaced when it belongs to the draft being opened.
        if(_drafts.SelectedItem is not LockedEmailDraftSummary selected)return; Capture(); if((_state.Text.Length>0||_state.Subject.Length>0||_state.To.Length>0||_state.Cc.Length>0||_state.Bcc.Length>0||_state.Attachments.Count>0)&&_state.Draft?.Draft.EmailDraftId!=selected.EmailDraftId){_status.Text="Save or send the current message before opening a different draft.";return;}
        // The senders load after seeding so the draft's sender id can be found in the list. The
        // state is saved before Apply shows it.
        var opened=new ComposeState{Channel="email"};opened.Draft=await _runtime.EmailCompose.ReadAsync(_runtime.Context,selected.EmailDraftId,_token);_state=opened;_conversationReady=true;_destinationCurrent=null;await SeedDraftAsync();await LoadFromAsync();await PersistAsync();Apply();
    }

    private async Task SeedDraftAsync() {
        var draft=_state.Draft!.Draft; var value=draft.Value;
        // Reads a provenance object as id plus revision. A missing or non-object value means no
        // selection.
        LockedEmailDraftSelection? Selection(string property,string id){if(!value.TryGetProperty(property,out var v)||v.ValueKind!=JsonValueKind.Object)return null;return new(v.GetProperty(id).GetString()!,v.GetProperty("revision").GetString()!);}
        // Recipients without an address appear as "Contact recipient". Because the Original fields
        // hold the same text, BuildUpdate keeps the structured recipients unless the user edits
        // them.
        string Addresses(string role)=>string.Join("; ",value.GetProperty("recipients").EnumerateArray().Where(x=>x.GetProperty("role").GetString()==role).Select(x=>x.TryGetProperty("address",out var e)?e.GetString():"Contact recipient"));
        // Attachments are read one by one from the server.
        _state.TemplateSelection=Selection("templateProvenance","resourceId");_state.SignatureSelection=Selection("signatureProvenance","resourceId");_state.Attachments.Clear();foreach(var id in value.GetProperty("attachmentIds").EnumerateArray())_state.Attachments.Add((await _runtime.Attachments.ReadAsync(_runtime.Context,id.GetString()!,_token)).Attachment);
        // GetProperty and the null-forgiving reads throw if the draft JSON lacks a field. Opening
        // then fails through RunAsync.
        _state.Intent=draft.Intent.Kind;_state.SourceId=draft.Intent.SourceCommunicationId;_state.FromId=value.GetProperty("sendingIdentity").GetProperty("sendingIdentityId").GetString()!;_state.Subject=value.GetProperty("subject").GetString()!;_state.Text=_state.OriginalText=value.GetProperty("body").GetProperty("plainText").GetString()!;_state.OriginalHtml=value.GetProperty("body").GetProperty("html").GetString()!;
        _state.OriginalRecipients=value.GetProperty("recipients").EnumerateArray().Select(x=>{var kind=x.GetProperty("kind").GetString()!;string? S(string key)=>x.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;return new LockedEmailDraftRecipient(kind,S("role")!,S("contactId"),S("contactEndpointId"),kind=="email_address"?S("address"):null,kind=="email_address"?S("displayName"):null);}).ToList();
        _state.To=_state.OriginalTo=Addresses("to");_state.Cc=_state.OriginalCc=Addresses("cc");_state.Bcc=_state.OriginalBcc=Addresses("bcc");
    }

    private async Task AttachAsync() {
        Ready(); Capture(); if (!_runtime.IsReady || _runtime.CurrentWorkScope is null){_status.Text="Attachments are still connecting. Your text is retained.";return;} if(_state.Channel=="note"){_status.Text="Internal notes support text.";return;}
        // Email allows 25 attachments and the other channels 10. Reaching the limit throws, so
        // RunAsync reports it.
        if(_state.Attachments.Count>=(_state.Channel=="email"?25:10))throw new InvalidDataException("This message has reached its attachment limit."); if(_state.Pending is not null || _state.Upload is not null){_status.Text="Retry the pending action before selecting another file.";return;}
        // An email upload needs a server draft, so one is created first. The picker must be bound
        // to the window handle before it can open in a desktop app.
        if(_state.Channel=="email")await EnsureDraftAsync();var picker=new FileOpenPicker{FileTypeFilter={"*"}};InitializeWithWindow.Initialize(picker,WindowNative.GetWindowHandle(_window));var file=await picker.PickSingleFileAsync();if(file is null)return;var properties=await file.GetBasicPropertiesAsync();Ready();
        // MaximumAttachmentBytes is 25 MiB. Both the single file and the running total of attachments
        // are held to it, and empty files are rejected.
        if(properties.Size==0||properties.Size>LockedAttachmentService.MaximumAttachmentBytes)throw new InvalidDataException("Attachment exceeds the allowed size.");if(_state.Attachments.Sum(x=>x.SizeBytes)+(long)properties.Size>LockedAttachmentService.MaximumAttachmentBytes)throw new InvalidDataException("Combined attachments exceed the allowed size.");var type=string.IsNullOrWhiteSpace(file.ContentType)?"application/octet-stream":file.ContentType;
        // Validates the SMS constraints as if the file were already attached, using a placeholder
        // entry with its name, type and size.
        if(_state.Channel=="sms")(await SmsConstraintsAsync()).Validate(_state.Text,[.._state.Attachments,new LockedAttachment("pending_local_selection",file.Name,type,(long)properties.Size,"","scanning")]);
        // The lowercase hex SHA-256 of the content is recorded so a later retry can tell whether
        // the file changed.
        await using var stream=await file.OpenStreamForReadAsync();var hash=Convert.ToHexString(await SHA256.HashDataAsync(stream,_token)).ToLowerInvariant();
        // The FutureAccessList token keeps access to the file across restarts. The upload request
        // is journaled before any server call.
        var token=StorageApplicationPermissions.FutureAccessList.Add(file);_state.Upload=new UploadState{Token=token,Request=new(new(_state.Channel,_state.Draft?.Draft.EmailDraftId),file.Name,type,(long)properties.Size,hash)};await PersistAsync();await UploadAsync();
    }
    private async Task<LockedSmsSendConstraints> SmsConstraintsAsync() {
        // For a thread, the account comes from the thread, checked against the current window and
        // epoch. Accounts are then paged 100 at a time for at most 200 pages, requiring a stable
        // snapshot and no repeated cursor. The first match must be active, SMS-enabled and carry
        // constraints.
        Ready(); string? accountId=_state.FromId; if(_state.ThreadId is not null){var targetAdmission=_runtime.CaptureCurrentCommandEpoch();var thread=await _runtime.ChannelThreads.ReadAsync(_runtime.Context,_state.ThreadId,_token);Ready();if(!_runtime.IsCurrentCommandEpoch(targetAdmission))throw new SessionGateException("Target changed during current revalidation.");if(thread.Thread.Channel!="sms")throw new InvalidDataException("The selected thread is not SMS.");_runtime.CheckCurrentWindow("channel_thread",[(thread.Thread.ChannelThreadId,thread.Thread.Revision.ToString(CultureInfo.InvariantCulture),thread.Thread.CommunicationAccountId)]);accountId=thread.Thread.CommunicationAccountId;} string? cursor=null,snapshot=null;var visited=new HashSet<string>();for(var pages=0;pages<200;pages++){var page=await _runtime.EmailRead.ListAccountsAsync(_runtime.Context,cursor,100,_token);Ready();snapshot??=page.Page.SnapshotRevision;if(page.Page.SnapshotRevision!=snapshot)throw new InvalidDataException("The account catalog changed. Retry the operation.");var account=page.Accounts.FirstOrDefault(x=>x.CommunicationAccountId==accountId);if(account is not null){if(account.State!="active"||!account.CanSendSms||!account.EnabledChannels.Contains("sms")||account.SmsSendConstraints is null)throw new InvalidDataException("The selected SMS account is not authorized for sending.");return account.SmsSendConstraints;}cursor=page.Page.NextCursor;if(cursor is null)break;if(!visited.Add(cursor))throw new InvalidDataException("Account pagination repeated.");}throw new InvalidDataException("The authorized SMS account is unavailable.");
    }
    private async Task UploadAsync() {
        // The SMS constraints are checked again on every retry, and the file is reopened from its
        // access token.
        Ready(); var pending=_state.Upload;if(pending is null)return;if(_state.Channel=="sms")(await SmsConstraintsAsync()).Validate(_state.Text,[.._state.Attachments,new LockedAttachment("pending_local_selection",pending.Request.FileName,pending.Request.MediaType,pending.Request.SizeBytes,pending.Request.Sha256,"scanning")]);var file=await StorageApplicationPermissions.FutureAccessList.GetFileAsync(pending.Token);await using var stream=await file.OpenStreamForReadAsync();
        // A changed size or hash blocks the upload. Each chunk starts at the server's
        // NextByteOffset and uses the smaller of the two caps and the bytes left. With a 4 MiB
        // cap, a 10 MiB file goes as 4, 4 and 2 MiB. ChunkKey rotates only after a confirmed
        // chunk, so a retried chunk reuses its key.
        if(stream.Length!=pending.Request.SizeBytes||Convert.ToHexString(await SHA256.HashDataAsync(stream,_token)).ToLowerInvariant()!=pending.Request.Sha256)throw new InvalidDataException("The selected attachment changed. Sending remains blocked.");if(pending.Current is null)pending.Current=await _runtime.Attachments.CreateUploadAsync(_runtime.Context,pending.Request,pending.CreateKey,_token);await PersistAsync();while(pending.Current.Upload.NextByteOffset<pending.Current.Upload.SizeBytes){var current=pending.Current;stream.Position=current.Upload.NextByteOffset;var count=(int)Math.Min(Math.Min(current.Upload.MaxChunkBytes,LockedAttachmentService.MaximumChunkBytes),stream.Length-stream.Position);var chunk=new byte[count];await stream.ReadExactlyAsync(chunk,_token);pending.Current=await _runtime.Attachments.PutContentAsync(_runtime.Context,current.Upload,current.ETag,chunk,pending.ChunkKey,_token);pending.ChunkKey=Key();await PersistAsync();}
        // Completion adds the server attachment, clears the upload and releases the file access
        // token.
        var completed=await _runtime.Attachments.CompleteUploadAsync(_runtime.Context,pending.Current.Upload,pending.Current.ETag,pending.CompleteKey,_token);_state.Attachments.Add(completed.Attachment);_state.Upload=null;await PersistAsync();StorageApplicationPermissions.FutureAccessList.Remove(pending.Token);Apply();_status.Text="Attachment uploaded. It must be available before Send is accepted.";
    }
    /// <summary>
    /// When the server upload was never created, it is created under CreateKey first, so
    /// DeleteUploadAsync always has a document and ETag to target.
    /// </summary>
    private async Task CancelUploadAsync(){Ready();var pending=_state.Upload;if(pending is null)return;pending.Current??=await _runtime.Attachments.CreateUploadAsync(_runtime.Context,pending.Request,pending.CreateKey,_token);await PersistAsync();await _runtime.Attachments.DeleteUploadAsync(_runtime.Context,pending.Current.Upload,pending.Current.ETag,pending.CancelKey,_token);_state.Upload=null;await PersistAsync();if(StorageApplicationPermissions.FutureAccessList.ContainsItem(pending.Token))StorageApplicationPermissions.FutureAccessList.Remove(pending.Token);_status.Text="Attachment upload canceled.";}

    private async Task ReviewDraftAsync() {
        // While a send is unresolved and no conflict is known, review is refused so the retry
        // still matches the sent request.
        Ready(); if(_state.Channel!="email"||_state.Draft is null)return; if(_state.Pending=="send"&&!_state.ConflictKnown){_status.Text="The send outcome is unknown. Retry Send before changing this message.";return;} Capture();
        var current=await _runtime.EmailCompose.ReadAsync(_runtime.Context,_state.Draft.Draft.EmailDraftId,_token);var comparison="Current server draft:\n"+current.Draft.Value.GetProperty("body").GetProperty("plainText").GetString()+"\n\nYour retained edits:\n"+_state.Text;
        // With a collision that needs review, the later message is read and shown. Its id must
        // match the one named by the draft.
        var collision=current.Draft.Collision;string? later=collision is{}c&&c.GetProperty("state").GetString()=="review_required"?c.GetProperty("laterCommunicationId").GetString():null;if(later is not null){using var response=await _runtime.Executor.ExecuteAsync("communication.read",new LockedOperationRequest(new Dictionary<string,string>{["communicationId"]=later},null,null,null),_runtime.Context,_token);if(response.Bytes is null)throw new InvalidDataException("Collision review is unavailable.");using var doc=JsonDocument.Parse(response.Bytes);var data=doc.RootElement.GetProperty("data").GetProperty("communication");if(data.GetProperty("communicationId").GetString()!=later)throw new InvalidDataException("Collision review changed identity.");comparison+="\n\nA later message arrived:\n"+data.GetProperty("preview").GetString();}
        // Cancel changes nothing. Any other choice adopts the server draft, clears pending state
        // and the conflict flag, and issues a new SendKey so the next send is a fresh request.
        var dialog=new ContentDialog{XamlRoot=XamlRoot,Title=later is null?"Review draft changes":"Review later message",Content=new ScrollViewer{Content=new TextBlock{Text=comparison,TextWrapping=Microsoft.UI.Xaml.TextWrapping.Wrap},MaxHeight=450},PrimaryButtonText=later is null?"Keep my edits":"Allow send after review",SecondaryButtonText="Use server draft",CloseButtonText="Cancel",DefaultButton=ContentDialogButton.Close};var result=await ShowDialogAsync(dialog);if(result==ContentDialogResult.None)return;Ready();_state.Draft=current;_state.PendingUpdate=null;_state.Pending=null;_state.SendETag=null;_state.SendKey=Key();_state.ConflictKnown=false;_state.SendWrite=null;
        // "Use server draft" reseeds the fields. "Allow send after review" saves the edits, then
        // records send_anyway for that later message with the newly saved ETag. "Keep my edits"
        // without a later message leaves the edits to be saved on the next Send.
        if(result==ContentDialogResult.Secondary){await SeedDraftAsync();}else if(later is not null){await SaveDraftAsync();_state.SendWrite=new LockedEmailDraftSend("send_anyway",later);_state.SendETag=_state.Draft.ETag;}
        await PersistAsync();Apply();_status.Text="Review saved. Choose Send when you are ready.";
    }

    /// <summary>
    /// Removal is local. The server draft loses the attachment on its next update.
    /// </summary>
    private async Task RemoveAttachmentAsync(){if(_state.Pending is not null||_state.Upload is not null)return;if(_attachments.SelectedItem is LockedAttachment selected)_state.Attachments.Remove(selected);Capture();await PersistAsync();Apply();}

    private string Scope()=>LockedNativeSessionService.OwnedWorkScope(_runtime.Context); private bool SameWorkOwner(string scope)=>LockedNativeSessionService.MatchesOwnedWorkScope(_runtime.Context,scope);
    /// <summary>
    /// Four checks: the journal is restored, the right connection exists (localOnly accepts
    /// composer use), the token is live, and a stamped scope still belongs to the current owner.
    /// </summary>
    private void Ready(bool restoring=false, bool localOnly=false){if(!restoring&&!_restored)throw new InvalidOperationException("Saved authored work must be restored before this action."); if(!(localOnly ? CanUseComposer : (_runtime.IsReady && _runtime.CurrentWorkScope is not null) || (_runtime.CanReadCurrentWindows && IsCurrentTextSmsCommand)))throw new InvalidOperationException("Current compose authority is unavailable."); _token.ThrowIfCancellationRequested(); if(_state.Scope.Length>0&&!SameWorkOwner(_state.Scope))throw new SessionGateException("Compose authority changed. Reopen the workspace.");}
    private async Task PersistAsync(Func<bool>? currentOwner=null){
        // Run after every await in the write, so a session change midway stops the save before it
        // replaces the journal.
        void Admit(){
            if(!_restored)throw new InvalidOperationException("Refused saved work cannot be overwritten.");
            if(currentOwner is null){Ready(localOnly:true);return;}
            _token.ThrowIfCancellationRequested();if(!_runtime.CanRetainAuthoredWork||!currentOwner()||(_state.Scope.Length>0&&!SameWorkOwner(_state.Scope)))throw new SessionGateException("Authored-work owner changed during local flush.");
        }
        Admit();
        // The scope is restamped only when nothing is unresolved, so a journaled command stays
        // tied to the owner that issued it.
        if(_state.Scope.Length==0||(_state.Pending is null&&_state.Upload is null))_state.Scope=Scope();
        var state=_state;var scope=Scope();var editRevision=_editRevision;var bytes=JsonSerializer.SerializeToUtf8Bytes(state);
        try{
            var protectedBytes=await new WindowsUserCacheProtector().ProtectAsync(bytes,_token);
            Admit();
            // A state replaced or a scope changed during encryption means the bytes are stale. An
            // autosave quietly drops them; an explicit flush throws.
            if(!ReferenceEquals(state,_state)||scope!=Scope()){if(currentOwner is not null)throw new IOException("Captured authored work changed during local flush.");return;}
            // Written to a side file and then moved over the journal, so a crash never leaves a
            // half-written journal.
            await File.WriteAllBytesAsync(JournalPath+".pending",protectedBytes,_token);
            Admit();
            if(!ReferenceEquals(state,_state)||scope!=Scope()){if(currentOwner is not null)throw new IOException("Captured authored work changed before local commit.");File.Delete(JournalPath+".pending");return;}
            File.Move(JournalPath+".pending",JournalPath,overwrite:true);
            Admit();
            // The revision captured before serializing is recorded, so edits made during the write
            // stay marked unsaved.
            _savedEditRevision=editRevision;
        }finally{CryptographicOperations.ZeroMemory(bytes);}
    }

    /// <summary>
    /// A missing file leaves the empty state. A journal from another owner throws and stays on
    /// disk; _restored then stays false, so PersistAsync refuses to overwrite it. An SMS send or
    /// create without its snapshot is rejected rather than resent with other text.
    /// </summary>
    private async Task RestoreAsync(){if(!File.Exists(JournalPath))return;var bytes=await new WindowsUserCacheProtector().UnprotectAsync(await File.ReadAllBytesAsync(JournalPath,_token),_token);try{using var document=JsonDocument.Parse(bytes);LockedSmsSendSnapshot.ValidateRestore(document.RootElement);var restored=JsonSerializer.Deserialize<ComposeState>(bytes);if(restored is not null&&SameWorkOwner(restored.Scope)){if(restored.Channel=="sms"&&restored.Pending is "send" or "create"&&restored.SmsSend is null)throw new InvalidDataException("Unconfirmed SMS is preserved but lacks its original immutable send snapshot.");_state=restored;return;}throw new SessionGateException("Saved work is preserved but does not belong to this current authorization scope.");}finally{CryptographicOperations.ZeroMemory(bytes);}}
    /// <summary>
    /// Static, so it can clear the journal without a pane. Releasing the upload file token is best
    /// effort and its errors are ignored. Both the journal and its side file are then deleted.
    /// </summary>
    public static async Task PurgePendingAsync()
    {
        if (File.Exists(JournalPath))
        {
            byte[]? clear = null;
            try
            {
                clear = await new WindowsUserCacheProtector().UnprotectAsync(await File.ReadAllBytesAsync(JournalPath), CancellationToken.None);
                var token = JsonSerializer.Deserialize<ComposeState>(clear)?.Upload?.Token;
                if (!string.IsNullOrEmpty(token) && StorageApplicationPermissions.FutureAccessList.ContainsItem(token)) StorageApplicationPermissions.FutureAccessList.Remove(token);
            }
            catch (Exception) { }
            finally
            {
                if (clear is not null)
                    CryptographicOperations.ZeroMemory(clear);
            }
        }
        foreach (var path in new[] { JournalPath, JournalPath + ".pending" })
            if (File.Exists(path)) File.Delete(path);
    }
    private void OnReadinessChanged() => DispatcherQueue.TryEnqueue(() => {
        // When the session can no longer show windows or compose, the typed text is captured
        // before the fields are hidden.
        if (!_runtime.CanReadPresentationWindows) { Capture(); HideProtectedFields(); return; }
        if (!CanUseComposer) { Capture(); HideProtectedFields(); return; }
        else if(!_restored) { HideProtectedFields(); return; }
        else if(_state.Scope.Length>0&&!SameWorkOwner(_state.Scope)) { HideProtectedFields(); _status.Text="Saved work is preserved and cannot be used by this authorization scope."; return; }
        // For a new text SMS with no sender chosen, the user is told to refresh the sender list.
        _body.Visibility=Microsoft.UI.Xaml.Visibility.Visible; _attachments.Visibility=Microsoft.UI.Xaml.Visibility.Visible; Apply(); IsEnabled=_restored; if(IsCurrentTextSmsCommand&&_runtime.CanReadCurrentWindows&&_state.ThreadId is null&&_from.SelectedItem is null)_status.Text="Refresh sending accounts, then choose a sender before sending. Your text is retained.";
    });
    private void HideProtectedFields() {
        // Clearing verification means a Company handle must be checked again before it is shown or
        // sent to.
        _companyIdentityVerified=false;
        _composeDialog?.Hide();
        foreach (var element in new FrameworkElement[] { _companyIdentity,_from,_to,_cc,_bcc,_subject,_body,_attachments,_drafts }) element.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        _status.Text = "Reconnecting and verifying your Organization before restoring this composer…"; IsEnabled = false;
    }

    private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        Ready();
        // Tracking the dialog lets cancellation, hiding and navigation checks see it. It is
        // cleared only if no newer dialog took its place.
        _composeDialog=dialog;
        var registration=_token.Register(() => DispatcherQueue.TryEnqueue(dialog.Hide));
        try { return await dialog.ShowAsync(); }
        finally { registration.Dispose(); if(ReferenceEquals(_composeDialog,dialog))_composeDialog=null; }
    }
    private Button Button(string label, Func<Task> action) {
        // A click needs a current destination, except Save draft. Send is the only action during
        // which SMS typing stays enabled.
        var button = new Button { Content=label, Margin=new Microsoft.UI.Xaml.Thickness(0,0,6,6) };_actionButtons.Add(button); button.Click += async (_,_) => { if(HasCurrentDestination || label=="Save draft") await RunAsync(action, waitForTurn:true, allowSmsTyping:label=="Send"); }; return button;
    }
    private async Task RunAsync(Func<Task> action, bool waitForTurn=false, bool allowSmsTyping=false) {
        // A call arriving while another runs is dropped without notice. Fields are captured first
        // so the action sees the latest text.
        if (_token.IsCancellationRequested || _busy) return; Capture(); _smsSending=allowSmsTyping&&_state.Channel=="sms";
        // The SMS snapshot is frozen once and kept across retries, since it is only created when
        // none exists.
        if(_smsSending&&_state.Upload is null&&_state.Pending is null&&_state.SmsSend is null)_state.SmsSend=LockedSmsSendSnapshot.Capture(_state.Text,_state.Attachments.Select(x=>x.AttachmentId),_state.SendKey);_busy = true; Apply();
        try {
            // waitForTurn queues behind the gate. Otherwise a taken gate drops the call.
            if (waitForTurn) await _gate.WaitAsync(_token);
            else if (!await _gate.WaitAsync(0, _token)) { _busy = false; Apply(); return; }
        } catch (OperationCanceledException) { _busy = false; return; }
        var actionState = _state;
        try { await action(); }
        catch (OperationCanceledException) when (_token.IsCancellationRequested) { }
        catch (Exception error) {
            // An error from an action whose state was replaced, or one arriving after
            // cancellation, is not reported.
            if (!ReferenceEquals(actionState, _state) || _token.IsCancellationRequested)
                return;
            // An SMS refused before anything was journaled drops its snapshot, so the next Send
            // freezes the current text.
            if (_state.Channel=="sms" && _state.Pending is null) _state.SmsSend=null;
            // A state_conflict code or HTTP 412 marks the draft as changed on the server. The flag
            // is saved so it survives a restart.
            if (_state.Channel=="email" && error is LockedOperationException conflict
                && (conflict.Error.Code=="state_conflict" || conflict.Status==HttpStatusCode.PreconditionFailed))
            {
                _state.ConflictKnown=true;
                if (CanUseComposer && !_token.IsCancellationRequested)
                    await PersistAsync();
                _status.Text="The draft changed. Use Review draft before sending again.";
            }
            // HTTP 400 and 422 are definite refusals. Pending state is cleared and both keys are
            // renewed, so the next attempt is a new request rather than a replay.
            if (error is LockedOperationException definitive && definitive.Status is HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity) { _state.Pending=null; _state.SmsSend=null; _state.PendingUpdate=null; _state.SendETag=null; _state.SendKey=Key(); _state.CreateKey=Key(); if(CanUseComposer && !_token.IsCancellationRequested) await PersistAsync(); }
            _status.Text = _state.ConflictKnown ? "The draft changed. Use Review draft before sending again." : (_state.Pending is not null || _state.Upload is not null) ? "The operation is unresolved. Your exact request is saved securely; retry the same action." : "The action could not be completed. Check the fields and try again."; await _error(error);
        }
        finally { _busy=false; _smsSending=false; Apply(); IsEnabled = !_token.IsCancellationRequested && CanUseComposer && _restored; _gate.Release(); }
    }
    private static string Key() => "windows_compose_" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Errors are reported only if no newer command epoch began while the page loaded.
    /// </summary>
    private async Task ReadPickerPageAsync(Func<Task> read){ if(!_restored||!_runtime.CanReadCurrentWindows||_token.IsCancellationRequested)return;var admission=_runtime.CaptureCurrentCommandEpoch();try{Ready();await read();}catch(OperationCanceledException){}catch(Exception error){if(_runtime.IsCurrentCommandEpoch(admission)){await _error(error);_status.Text="More choices could not be loaded. Scroll again to retry.";}} }
    /// <summary>
    /// Only the email and new-SMS cases page a sender list. The other cases return without loading.
    /// </summary>
    private async Task LoadFromPageAsync() {var captureChannel=_fromPageChannel;var captureThread=_fromPageThread;var generation=_fromPageGeneration;if(captureChannel!="email"&&!(captureChannel=="sms"&&captureThread is null))return;Ready();var epoch=_fromPageAdmission;if(!_runtime.IsCurrentCommandEpoch(epoch))return;
        // A page is applied only if the load, channel, thread, epoch, token and owner are all
        // unchanged since it was requested.
        bool CanApplyFromPage()=>generation==_fromPageGeneration&&captureChannel==_state.Channel&&captureThread==_state.ThreadId&&_runtime.IsCurrentCommandEpoch(epoch)&&!_token.IsCancellationRequested&&(_destinationCurrent?.Invoke()??true);
        // SMS rows keep only active accounts that can send SMS and have the SMS channel enabled,
        // so a page may add fewer than 20 rows.
        var cursor=_fromCursor;var rows=new List<ComboBoxItem>();string snapshot;string? page;if(captureChannel=="email"){var result=await _runtime.EmailCompose.ListSendingIdentitiesAsync(_runtime.Context,null,cursor,20,_token);snapshot=result.Page.SnapshotRevision;page=result.Page.NextCursor;foreach(var i in result.Identities)rows.Add(new ComboBoxItem{Content=string.IsNullOrEmpty(i.DisplayName)?i.Address:$"{i.DisplayName} <{i.Address}>",Tag=i.SendingIdentityId});}else{var result=await _runtime.EmailRead.ListAccountsAsync(_runtime.Context,cursor,20,_token);snapshot=result.Page.SnapshotRevision;page=result.Page.NextCursor;foreach(var a in result.Accounts.Where(x=>x.CanSendSms&&x.State=="active"&&x.EnabledChannels.Contains("sms")))rows.Add(new ComboBoxItem{Content=$"{a.DisplayName} · {a.Address}",Tag=a.CommunicationAccountId});}
        // A changed snapshot, or a next cursor already seen, throws instead of looping. Rows are
        // added once per id, and the used cursor is recorded.
        if(!CanApplyFromPage())return;if((_fromSnapshot is not null&&_fromSnapshot!=snapshot)||(page is not null&&(page==cursor||_fromCursors.Contains(page))))throw new InvalidDataException("Sending account continuation changed or repeated.");var previousApplying=_applying;_applying=true;try{var existing=_from.Items.Cast<ComboBoxItem>().Select(x=>x.Tag as string).ToHashSet(StringComparer.Ordinal);foreach(var row in rows)if(existing.Add(row.Tag as string))_from.Items.Add(row);}finally{_applying=previousApplying;}_fromSnapshot=snapshot;_fromCursor=page;if(cursor is not null)_fromCursors.Add(cursor); }
    /// <summary>
    /// Same paging rules for drafts: stale loads are discarded, a changed snapshot or repeated
    /// cursor throws, and drafts are added once per id.
    /// </summary>
    private async Task LoadDraftPageAsync(){Ready();var generation=_draftPageGeneration;var epoch=_draftPageAdmission;if(!_runtime.IsCurrentCommandEpoch(epoch))return;var cursor=_draftCursor;var page=await _runtime.EmailCompose.ListAsync(_runtime.Context,null,cursor,20,_token);if(generation!=_draftPageGeneration||_state.Channel!="email"||!_runtime.IsCurrentCommandEpoch(epoch)||_token.IsCancellationRequested)return;if((_draftSnapshot!=null&&_draftSnapshot!=page.Page.SnapshotRevision)||(page.Page.NextCursor is not null&&(page.Page.NextCursor==cursor||_draftCursors.Contains(page.Page.NextCursor))))throw new InvalidDataException("Draft continuation changed or repeated.");var existing=_drafts.Items.OfType<LockedEmailDraftSummary>().Select(x=>x.EmailDraftId).ToHashSet(StringComparer.Ordinal);foreach(var draft in page.Drafts)if(existing.Add(draft.EmailDraftId))_drafts.Items.Add(draft);_draftSnapshot=page.Page.SnapshotRevision;_draftCursor=page.Page.NextCursor;if(cursor is not null)_draftCursors.Add(cursor);}
    /// <summary>
    /// Serialized as JSON into the protected journal. A new instance starts with fresh CreateKey
    /// and SendKey values, which deserialization replaces with the stored ones. Pending holds
    /// "create", "update" or "send".
    /// </summary>
    private sealed class ComposeState { public string Scope { get; set; } = ""; public string Channel { get; set; } = "sms"; public string Intent { get; set; } = "new"; public string? ThreadId { get; set; } public string? SourceId { get; set; } public string FromId { get; set; } = "";
        public string To { get; set; } = ""; public string Cc { get; set; } = ""; public string Bcc { get; set; } = ""; public string Subject { get; set; } = ""; public string Text { get; set; } = ""; public string? OriginalHtml { get; set; } public string? OriginalText { get; set; } public string CreateKey { get; set; } = Key(); public string SendKey { get; set; } = Key();
        public LockedCompanyRecipient? CompanyRecipient { get; set; }
        public List<LockedEmailDraftRecipient>? OriginalRecipients { get; set; } public string? OriginalTo { get; set; } public string? OriginalCc { get; set; } public string? OriginalBcc { get; set; } public LockedEmailDraftResource? Draft { get; set; } public LockedEmailDraftSelection? TemplateSelection { get; set; } public LockedEmailDraftSelection? SignatureSelection { get; set; } public LockedEmailDraftUpdate? PendingUpdate { get; set; } public bool ConflictKnown { get; set; } public LockedEmailDraftSend? SendWrite { get; set; } public string? SendETag { get; set; }
        public List<LockedAttachment> Attachments { get; set; } = []; public string? Pending { get; set; } public LockedSmsSendSnapshot? SmsSend { get; set; } public UploadState? Upload { get; set; } }
    /// <summary>
    /// Each upload step has its own idempotency key. Token reopens the picked file, and Current
    /// holds the server upload with its ETag and next byte offset.
    /// </summary>
    private sealed class UploadState { public string Token { get; set; } = ""; public string CreateKey { get; set; } = Key(); public string ChunkKey { get; set; } = Key(); public string CompleteKey { get; set; } = Key(); public string CancelKey { get; set; } = Key(); public LockedAttachmentUploadCreate Request { get; set; } = null!; public LockedAttachmentUploadDocument? Current { get; set; } }
}
