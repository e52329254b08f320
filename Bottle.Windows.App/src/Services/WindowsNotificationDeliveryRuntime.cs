/*
 * Keeps one Windows notification receiver in step with the server. It registers toast and push
 * handling, enrolls a push channel as a server-side receiver, and stores that receiver's
 * credential in the password vault as a phase-tagged record that moves from "activation" or
 * "replacement" to "refresh". A push wake or an explicit call runs SynchronizeAsync, which
 * refreshes a near-expiry receiver and then runs NotificationDeliveryWorker; the worker calls back
 * into Authority, ApplyAsync and ApplyBadgeAsync. _receiverGate orders enrollment, synchronization
 * and stop, while _applicationGate orders changes to toasts, the badge, the delivery ledger and
 * their clearing. Progress goes into a single snapshot that SupportText reads, and StopAsync
 * cancels the shared lifetime token, revokes a matching receiver and clears local state.
 */
using Bottle.Windows.Core.Api;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WindowsTask = System.Threading.Tasks.Task;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.Windows.PushNotifications;
using Windows.Security.Credentials;
using Windows.Storage;
using Windows.UI.Notifications;

namespace Bottle.Windows.App.Services;

/// <summary>
/// Callers run Register first, because EnrollAsync depends on push registration, and end with
/// StopAsync.
/// </summary>
public sealed class WindowsNotificationDeliveryRuntime
{
    // Stable storage contracts: existing Windows machines retain receiver state.
    // Release must use a migration or versioned resource/value, never an in-place
    // format change or wholesale local deletion.
    private const string Resource = "Bottle.NotificationDelivery.v2";
    /// <summary>
    /// Holds at most one credential, under Resource and the user name "receiver". Its password is
    /// the JSON of a Stored record.
    /// </summary>
    private readonly PasswordVault _vault = new();
    /// <summary>
    /// Shared by the worker and every receiver lifecycle call. Redirects and cookies are off, and
    /// each request is limited to 15 seconds.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        BaseAddress = WindowsLockedApiConfiguration.ApiBaseUri,
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// Not readonly: StopAsync cancels it, and EnrollAsync swaps in a new source once it has been
    /// cancelled. Authority returns null while it is cancelled.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    private readonly NotificationDeliveryWorker _worker;
    /// <summary>
    /// Serializes receiver lifecycle work: enrollment, refresh-and-sync and stop never overlap.
    /// </summary>
    private readonly SemaphoreSlim _receiverGate = new(1, 1);
    /// <summary>
    /// Serializes local display state (toasts, badge settings, ledger file) so that applying and
    /// clearing never interleave.
    /// </summary>
    private readonly SemaphoreSlim _applicationGate = new(1, 1);
    private readonly AppNotificationManager _notifications = AppNotificationManager.Default;
    /// <summary>
    /// The ledger maps "receiver:notificationId" to the last applied revision, the withdrawn flag
    /// and the toast tag. It is how ApplyAsync skips replays.
    /// </summary>
    private readonly string _ledgerPath = Path.Combine(ApplicationData.Current.LocalFolder.Path, "notification-ledger.v2.json");
    private bool _registered;
    private bool _pushRegistered;
    /// <summary>
    /// -1 means unobserved, 1 supported and 0 unsupported. It is written through Volatile, so
    /// SupportText can read it from another thread.
    /// </summary>
    private int _support = -1;
    /// <summary>
    /// Current-owner predicate from the latest enrollment. Worker and display progress is reported
    /// only while this is set.
    /// </summary>
    private Func<bool>? _supportOwner;
    private enum SupportStage
    {
        Unobserved,
        Support,
        ToastRegister,
        PushRegister,
        Channel,
        Enrollment,
        EnrollmentStoredAuthority,
        EnrollmentPendingAuthority,
        EnrollmentReusedAuthority,
        ReceiverReplacement,
        Activation,
        Exchange,
        Badge,
        Changes,
        LocalApply,
        Display,
        Withdrawal,
        Acknowledge
    }
    /// <summary>
    /// ChannelCreated, Enrolled, DisplayAccepted and Acknowledged are sticky: Report only ever
    /// turns them on. EnrollAsync resets them by writing a fresh entry.
    /// </summary>
    private sealed record SupportEntry(SupportStage Stage, NotificationProgressOutcome Outcome, int? Code, int? ChannelStatus, bool ChannelCreated, bool Enrolled, bool DisplayAccepted, bool Acknowledged, Func<bool>? Current);
    private SupportEntry _supportEntry = new(SupportStage.Unobserved, NotificationProgressOutcome.Unavailable, null, null, false, false, false, false, null);
    /// <summary>
    /// Skips the update when the token is cancelled or the owner predicate returns false, so a
    /// superseded owner cannot overwrite the snapshot. ChannelStatus carries over when not
    /// supplied. For example, Channel/Succeeded followed by Enrollment/Started keeps ChannelCreated
    /// true. Exceptions, including ones from the predicate, are swallowed.
    /// </summary>
    private void Report(SupportStage stage, NotificationProgressOutcome outcome, Func<bool>? current, CancellationToken token = default, int? code = null, int? channelStatus = null)
    {
        try
        {
            if (token.IsCancellationRequested || current?.Invoke() == false) return;
            var previous = Volatile.Read(ref _supportEntry);
            Volatile.Write(ref _supportEntry, new SupportEntry(stage, outcome, code, channelStatus ?? previous.ChannelStatus,
                previous.ChannelCreated || (stage == SupportStage.Channel && outcome == NotificationProgressOutcome.Succeeded),
                previous.Enrolled || (stage == SupportStage.Enrollment && outcome == NotificationProgressOutcome.Succeeded),
                previous.DisplayAccepted || (stage == SupportStage.Display && outcome == NotificationProgressOutcome.Succeeded),
                previous.Acknowledged || (stage == SupportStage.Acknowledge && outcome == NotificationProgressOutcome.Succeeded),
                current));
        }
        catch { }
    }
    /// <summary>
    /// Records the failure against whatever stage was reported last, using the exception's HResult
    /// as the code.
    /// </summary>
    private void Failure(Exception error, Func<bool>? current, CancellationToken token = default) =>
        Report(Volatile.Read(ref _supportEntry).Stage, NotificationProgressOutcome.Failed, current, token, code: error.HResult);
    /// <summary>
    /// Builds a one-line diagnostic string. Any exception collapses it to a fixed "unobserved"
    /// line.
    /// </summary>
    internal string SupportText()
    {
        SupportEntry last;
        int support;
        string flags;
        try
        {
            last = Volatile.Read(ref _supportEntry); support = Volatile.Read(ref _support);
            flags = $"Push support: {(support < 0 ? "unobserved" : support == 1 ? "supported" : "unsupported")}; toast registered: {_registered}; push registered: {_pushRegistered}.";
            // Stage details are hidden once the lifetime is cancelled or the recorded owner is no
            // longer current, leaving only the registration flags.
            if (_lifetime.IsCancellationRequested || last.Current?.Invoke() == false) return flags + " Current-owner operation: unobserved.";
            // The code is printed as eight unsigned hex digits; for example, an HResult of -1
            // prints as FFFFFFFF.
            return flags + $" Stage: {last.Stage}/{last.Outcome}; code: {(last.Code is int code ? ((uint)code).ToString("X8") : "none")}; channel status: {last.ChannelStatus?.ToString(CultureInfo.InvariantCulture) ?? "unobserved"}." + $" Observed this enrollment: channel={last.ChannelCreated}, enrolled={last.Enrolled}, nativeShowAccepted={last.DisplayAccepted}, ack={last.Acknowledged}.";
        }
        catch { return "Push support: unobserved."; }
    }
    public event Action<string>? ActivationRequested;

    /// <summary>
    /// The worker receives callbacks, not state. It reads authority through Authority and writes
    /// through ApplyAsync and ApplyBadgeAsync.
    /// </summary>
    public WindowsNotificationDeliveryRuntime()
    {
        _worker = new NotificationDeliveryWorker(_http, Authority, ApplyAsync, ApplyBadgeAsync);
    }

    /// <summary>
    /// Idempotent once toast registration succeeds. The handler is attached before Register and
    /// detached if Register throws, so a failed attempt leaves no handler and can be retried. Push
    /// registration follows.
    /// </summary>
    public void Register(Func<bool>? current = null)
    {
        if (_registered) return;
        _notifications.NotificationInvoked += OnNotificationInvoked;
        Report(SupportStage.ToastRegister, NotificationProgressOutcome.Started, current);
        try { _notifications.Register(); }
        catch (Exception error) { _notifications.NotificationInvoked -= OnNotificationInvoked; Failure(error, current); throw; }
        _registered = true;
        Report(SupportStage.ToastRegister, NotificationProgressOutcome.Succeeded, current);
        TryRegisterPush(current);
    }

    /// <summary>
    /// An exception from IsSupported propagates to the caller. A failure in push Register is
    /// recorded and swallowed, and the handler is removed. _pushRegistered stays false, so a later
    /// call (such as from EnrollAsync) tries again.
    /// </summary>
    private void TryRegisterPush(Func<bool>? current = null)
    {
        if (_pushRegistered) return;
        Report(SupportStage.Support, NotificationProgressOutcome.Started, current);
        bool supported;
        try { supported = PushNotificationManager.IsSupported(); }
        catch (Exception error) { Failure(error, current); throw; }
        Volatile.Write(ref _support, supported ? 1 : 0);
        Report(SupportStage.Support, supported ? NotificationProgressOutcome.Succeeded : NotificationProgressOutcome.Unsupported, current);
        if (!supported) return;
        PushNotificationManager.Default.PushReceived += OnPush;
        Report(SupportStage.PushRegister, NotificationProgressOutcome.Started, current);
        try { PushNotificationManager.Default.Register(); _pushRegistered = true; Report(SupportStage.PushRegister, NotificationProgressOutcome.Succeeded, current); }
        catch (Exception error) { PushNotificationManager.Default.PushReceived -= OnPush; Failure(error, current); }
    }

    /// <summary>
    /// Malformed activation arguments (InvalidDataException) are dropped. Other exceptions
    /// propagate.
    /// </summary>
    private void OnNotificationInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
    {
        try { HandleActivation(args.Argument); }
        catch (InvalidDataException) { }
    }

    public void HandleActivation(string arguments)
    {
        // Subscribers receive the decoded argument string, not the raw activation text.
        ActivationRequested?.Invoke(LockedNotificationActivation.Decode(arguments));
    }

    /// <summary>
    /// An async void handler has no awaiting caller, so every exception is swallowed here instead
    /// of reaching the push infrastructure.
    /// </summary>
    private async void OnPush(PushNotificationManager sender, PushNotificationReceivedEventArgs args)
    {
        try { await HandleAsync(args); }
        catch (Exception) { }
    }

    public async WindowsTask HandleAsync(PushNotificationReceivedEventArgs args)
    {
        // The wake carries no content, only a version marker. It must be at most 256 characters
        // and parse as an object whose single property is "version" with the expected value.
        // Notifications themselves arrive through SynchronizeAsync. A non-object root makes
        // EnumerateObject throw.
        if (args.Payload.Length > 256) throw new InvalidDataException("Invalid push wake.");
        using var document = JsonDocument.Parse(args.Payload);
        var root = document.RootElement;
        if (root.EnumerateObject().Count() != 1 || root.GetProperty("version").GetString() != "notification-wakeup.v2")
            throw new InvalidDataException("Invalid push wake.");
        await SynchronizeAsync();
    }

    /// <summary>
    /// The token is captured before waiting. If StopAsync cancels it, a waiting call throws
    /// OperationCanceledException and never reaches the worker.
    /// </summary>
    public async WindowsTask SynchronizeAsync(Func<bool>? supportCurrent = null)
    {
        var token = _lifetime.Token;
        await _receiverGate.WaitAsync(token);
        try { await SynchronizeCoreAsync(token, supportCurrent: supportCurrent); }
        finally { _receiverGate.Release(); }
    }

    /// <summary>
    /// The caller must hold _receiverGate. admittedCurrent is EnrollAsync's RequireCurrent, which
    /// throws once that owner is no longer current; it is checked before each step that writes
    /// state.
    /// </summary>
    private async WindowsTask SynchronizeCoreAsync(CancellationToken cancellationToken, Action? admittedCurrent = null, Func<bool>? supportCurrent = null)
    {
        admittedCurrent?.Invoke();
        var pending = Load();
        if (pending?.Phase == "refresh")
        {
            var lifecycle = new LockedNotificationReceiverService(new LockedOperationExecutor(_http));
            // Refreshes only when expiry is within a day. A receiver expiring in 20 hours is
            // refreshed; one expiring in 3 days is left alone.
            if (pending.Receiver.ExpiresAt < DateTimeOffset.UtcNow.AddDays(1))
            {
                var refreshed = await lifecycle.RefreshAsync(new LockedActiveReceiver(pending.Receiver, new LockedReceiverRefreshCredential(pending.Proof), pending.Key), pending.Key, cancellationToken);
                string proof = ""; refreshed.RefreshCredential.UseSecret(value => proof = value);
                admittedCurrent?.Invoke();
                // The refreshed record keeps the "refresh" phase with a new proof and a fresh Key
                // value.
                Save(new(refreshed.Receiver, proof, "refresh", Key()));
            }
        }
        admittedCurrent?.Invoke();
        // Captured once so that the reporting callback keeps judging against the owner present
        // when this sync began. No callback is passed unless both predicates exist.
        var enrolledOwner = _supportOwner;
        await _worker.SynchronizeAsync(cancellationToken, supportCurrent == null || enrolledOwner == null ? null : (stage, outcome, code) =>
        {
            var mapped = stage switch
            {
                NotificationWorkerStage.Exchange => SupportStage.Exchange,
                NotificationWorkerStage.Badge => SupportStage.Badge,
                NotificationWorkerStage.Changes => SupportStage.Changes,
                NotificationWorkerStage.LocalApply => SupportStage.LocalApply,
                NotificationWorkerStage.Acknowledge => SupportStage.Acknowledge,
                _ => SupportStage.Unobserved
            };
            // Worker progress stays visible only while both the caller and the enrolled owner
            // remain current.
            Report(mapped, outcome, () => supportCurrent() && enrolledOwner(), cancellationToken, code: code);
        });
    }

    /// <summary>
    /// current decides whether the enrollment may continue. diagnosticsCurrent, defaulting to
    /// current, decides only whether progress is reported. replaceMissingAuthority allows revoking
    /// and re-enrolling when the server returns no activation credential and no matching refresh
    /// record exists locally.
    /// </summary>
    public async WindowsTask EnrollAsync(LockedOrganizationContext context, Func<bool> current, CancellationToken ownerToken, Func<bool>? diagnosticsCurrent = null, LockedNativeSessionCredentials? replaceMissingAuthority = null)
    {
        var ownerCurrent = diagnosticsCurrent ?? current;
        ownerToken.ThrowIfCancellationRequested();
        if (!current()) throw new OperationCanceledException(ownerToken);
        // Every new enrollment owns a fresh logical worker operation. A cooperative
        // StopAsync cancellation must not become the latched token of the next owner.
        if (_lifetime.IsCancellationRequested) _lifetime = new();
        // Either StopAsync (through _lifetime) or the caller's token cancels this enrollment. The
        // linked source is disposed in the outer finally.
        var owner = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, ownerToken);
        try
        {
            var cancellationToken = owner.Token;
            void RequireCurrent()
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!current()) throw new OperationCanceledException(cancellationToken);
            }
            await _receiverGate.WaitAsync(cancellationToken);
            try
            {
                RequireCurrent();
                // A fresh snapshot with all sticky flags cleared, so "Observed this enrollment" in
                // SupportText describes only this attempt.
                _supportOwner = ownerCurrent; Volatile.Write(ref _supportEntry, new SupportEntry(SupportStage.Enrollment, NotificationProgressOutcome.Started, null, null, false, false, false, false, ownerCurrent)); TryRegisterPush(ownerCurrent);
                // Enrollment needs a push channel, so it fails outright when push registration did
                // not succeed.
                if (!_pushRegistered) throw new InvalidOperationException("Windows push is unavailable on this installation.");
                Report(SupportStage.Channel, NotificationProgressOutcome.Started, ownerCurrent, cancellationToken);
                var channel = await PushNotificationManager.Default.CreateChannelAsync(new Guid("00000000-0000-0000-0000-000000000000"));
                RequireCurrent();
                Report(SupportStage.Channel, channel.Status == PushNotificationChannelStatus.CompletedSuccess ? NotificationProgressOutcome.Succeeded : NotificationProgressOutcome.Failed, ownerCurrent, cancellationToken, channelStatus: (int)channel.Status);
                if (channel.Status != PushNotificationChannelStatus.CompletedSuccess) throw new InvalidOperationException("Windows push channel registration failed.");
                var lifecycle = new LockedNotificationReceiverService(new LockedOperationExecutor(_http));
                // The installation id is created once and persisted in LocalSettings. Enrollment
                // responses must echo it.
                var installation = ApplicationData.Current.LocalSettings.Values["Bottle.NotificationInstallation"] as string;
                if (installation is null)
                {
                    installation = "installation_" + Guid.NewGuid().ToString("N");
                    ApplicationData.Current.LocalSettings.Values["Bottle.NotificationInstallation"] = installation;
                }
                Report(SupportStage.EnrollmentStoredAuthority, NotificationProgressOutcome.Started, ownerCurrent, cancellationToken);
                var pending = Load();
                // A stored receiver from another session, organization or user is only cleared
                // locally here, not revoked.
                if (pending is not null && (pending.Receiver.SessionFamilyId != context.SessionId ||
                    pending.Receiver.OrganizationId != context.OrganizationId || pending.Receiver.OwnerUserId != context.UserId))
                {
                    await ClearLocalAsync(current);
                    RequireCurrent();
                    pending = null;
                }
                // Finishes an activation left by an earlier attempt, but only when the
                // authorization revision still matches.
                if (pending?.Phase == "activation" && pending.Receiver.AuthorizationRevision == context.AuthorizationRevision)
                    await ActivateAsync(lifecycle, pending, cancellationToken, RequireCurrent, ownerCurrent);
                RequireCurrent();
                Report(SupportStage.Enrollment, NotificationProgressOutcome.Started, ownerCurrent, cancellationToken);
                var enrolled = await lifecycle.EnrollWindowsAsync(context, installation, channel.Channel.Uri.AbsoluteUri, Key(), cancellationToken);
                RequireCurrent();
                // Rejects a response whose receiver belongs to another session, user or
                // installation.
                if (enrolled.Receiver.SessionFamilyId != context.SessionId || enrolled.Receiver.OwnerUserId != context.UserId ||
                    enrolled.Receiver.AppInstallationId != installation)
                    throw new InvalidDataException("Receiver enrollment crossed installation authority.");
                pending = Load();
                // The server returned no activation credential and there is no local refresh
                // record for this receiver. With caller-supplied session credentials, the receiver
                // is revoked and enrolled again.
                if (enrolled.ActivationCredential is null && (pending?.Phase != "refresh" || pending.Receiver.ReceiverId != enrolled.Receiver.ReceiverId) && replaceMissingAuthority is not null)
                {
                    // The supplied credentials must match the context's session, user,
                    // organization and authorization revision before they are used to revoke.
                    var retained = replaceMissingAuthority; if (retained.Session.SessionId != context.SessionId || retained.Session.User.UserId != context.UserId ||
                        retained.Session.ActiveOrganization?.OrganizationId != context.OrganizationId || retained.AuthorizationRevision != context.AuthorizationRevision)
                        throw new InvalidDataException("Receiver repair crossed session authority.");
                    Report(SupportStage.ReceiverReplacement, NotificationProgressOutcome.Started, ownerCurrent, cancellationToken);
                    // A retry of an interrupted repair for the same receiver reuses the stored
                    // key. Otherwise a new one is made.
                    var key = pending?.Phase == "replacement" && pending.Receiver.ReceiverId == enrolled.Receiver.ReceiverId ? pending.Key : Key();
                    // Saved before revoking, so a later attempt finds the "replacement" record and
                    // its key.
                    Save(new(enrolled.Receiver, "", "replacement", key));
                    await lifecycle.RevokeAsync(retained, enrolled.Receiver.ReceiverId, key, cancellationToken);
                    RequireCurrent();
                    enrolled = await lifecycle.EnrollWindowsAsync(context, installation, channel.Channel.Uri.AbsoluteUri, Key(), cancellationToken);
                    RequireCurrent();
                    if (enrolled.Receiver.SessionFamilyId != context.SessionId || enrolled.Receiver.OwnerUserId != context.UserId ||
                        enrolled.Receiver.AppInstallationId != installation || enrolled.ActivationCredential is null)
                        throw new InvalidDataException("Replacement receiver enrollment was not admitted.");
                }
                // Stores the activation proof first, so an interrupted activation can be finished
                // by the next enrollment, then exchanges it for a refresh credential.
                if (enrolled.ActivationCredential is not null)
                {
                    Report(SupportStage.EnrollmentPendingAuthority, NotificationProgressOutcome.Started, ownerCurrent, cancellationToken);
                    string proof = ""; enrolled.ActivationCredential.UseSecret(value => proof = value);
                    var stored = new Stored(enrolled.Receiver, proof, "activation", Key());
                    Save(stored);
                    await ActivateAsync(lifecycle, stored, cancellationToken, RequireCurrent, ownerCurrent);
                }
                else
                {
                    // Without a new credential, the receiver must already be held locally in
                    // "refresh" phase. Only the receiver metadata is updated; the proof and key
                    // are kept.
                    Report(SupportStage.EnrollmentReusedAuthority, NotificationProgressOutcome.Started, ownerCurrent, cancellationToken);
                    pending = Load();
                    if (pending?.Phase != "refresh" || pending.Receiver.ReceiverId != enrolled.Receiver.ReceiverId) throw new InvalidOperationException("Receiver must be re-enrolled with retained activation authority.");
                    Save(pending with { Receiver = enrolled.Receiver });
                }
                Report(SupportStage.Enrollment, NotificationProgressOutcome.Succeeded, ownerCurrent, cancellationToken);
                // Initial sync while still holding the gate, with RequireCurrent aborting it if
                // this owner is superseded.
                await SynchronizeCoreAsync(cancellationToken, RequireCurrent, ownerCurrent);
                RequireCurrent();
            }
            catch (Exception error) { Failure(error, ownerCurrent, cancellationToken); throw; }
            finally { _receiverGate.Release(); }
        }
        finally { owner.Dispose(); }
    }

    /// <summary>
    /// Exchanges the activation proof for a refresh credential. The owner is checked again after
    /// the network call, so a superseded owner does not save.
    /// </summary>
    private async WindowsTask ActivateAsync(LockedNotificationReceiverService lifecycle, Stored pending, CancellationToken cancellationToken, Action requireCurrent, Func<bool>? current = null)
    {
        requireCurrent();
        Report(SupportStage.Activation, NotificationProgressOutcome.Started, current, cancellationToken);
        var active = await lifecycle.ActivateAsync(new LockedReceiverEnrollment(pending.Receiver, new LockedReceiverActivationCredential(pending.Proof), pending.Key), pending.Key, cancellationToken);
        string proof = ""; active.RefreshCredential.UseSecret(value => proof = value);
        requireCurrent();
        Save(new(active.Receiver, proof, "refresh", Key()));
        Report(SupportStage.Activation, NotificationProgressOutcome.Succeeded, current, cancellationToken);
    }

    /// <summary>
    /// Phase is "activation", "replacement" or "refresh". Key is the value passed with the
    /// lifecycle call made for that record.
    /// </summary>
    private sealed record Stored(LockedNotificationReceiver Receiver, string Proof, string Phase, string Key);

    /// <summary>
    /// That single HResult from the vault means no stored receiver and yields null. Other COM
    /// errors and JSON errors propagate.
    /// </summary>
    private Stored? Load()
    {
        try { var credential = _vault.Retrieve(Resource, "receiver"); credential.RetrievePassword(); return JsonSerializer.Deserialize<Stored>(credential.Password); }
        catch (COMException error) when (error.HResult == unchecked((int)0x80070490)) { return null; }
    }
    private void Save(Stored stored) => _vault.Add(new(Resource, "receiver", JsonSerializer.Serialize(stored)));

    /// <summary>
    /// Only a "refresh" record gives the worker authority. After StopAsync cancels the lifetime,
    /// the worker receives null even if a record is still stored.
    /// </summary>
    private NotificationWorkerAuthority? Authority()
    {
        if (_lifetime.IsCancellationRequested) return null;
        var stored = Load();
        return stored?.Phase == "refresh"
            ? new(stored.Receiver.ReceiverId, stored.Proof, stored.Receiver.AuthorizationRevision.ToString(CultureInfo.InvariantCulture), stored.Receiver.ExpiresAt)
            : null;
    }
    /// <summary>
    /// Skips a badge for the same receiver whose revision is not newer than the last one applied,
    /// so replayed or out-of-order badges are ignored.
    /// </summary>
    private async Task ApplyBadgeAsync(NotificationBadge badge, CancellationToken cancellationToken)
    {
        await _applicationGate.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rejects a badge for a receiver other than the one now holding refresh authority.
            if (Authority()?.ReceiverId != badge.ReceiverId) throw new InvalidDataException("Notification receiver changed.");
            var settings = ApplicationData.Current.LocalSettings.Values;
            var seenReceiver = settings["Bottle.BadgeReceiver"] as string;
            var seenRevision = settings["Bottle.BadgeRevision"] as string;
            if (seenReceiver == badge.ReceiverId && seenRevision is not null
                && !NotificationDeliveryWorker.Newer(badge.Revision, seenRevision)) return;
            var updater = BadgeUpdateManager.CreateBadgeUpdaterForApplication();
            // An unread count of zero clears the badge instead of showing 0.
            if (badge.UnreadCount == 0) updater.Clear();
            else { var document = BadgeUpdateManager.GetTemplateContent(BadgeTemplateType.BadgeNumber); document.DocumentElement!.SetAttribute("value", badge.UnreadCount.ToString(CultureInfo.InvariantCulture)); updater.Update(new BadgeNotification(document)); }
            // The receiver and revision are recorded only after the update has gone through.
            settings["Bottle.BadgeReceiver"] = badge.ReceiverId; settings["Bottle.BadgeRevision"] = badge.Revision;
        }
        finally { _applicationGate.Release(); }
    }
    /// <summary>
    /// Tag is empty once a newer toast in the same group has replaced this one.
    /// </summary>
    private sealed record Applied(string Revision, bool Withdrawn, string Tag);
    /// <summary>
    /// supportOwner is captured before waiting for the gate, so reporting follows the owner present
    /// when the worker called.
    /// </summary>
    private async Task ApplyAsync(string receiver, IReadOnlyList<NotificationDeliveryChange> changes, CancellationToken cancellationToken)
    {
        var supportOwner = _supportOwner;
        await _applicationGate.WaitAsync(cancellationToken);
        try
        {
            Dictionary<string, Applied> applied;
            // A missing ledger starts empty. Deserialization errors propagate and leave the ledger
            // unchanged.
            if (File.Exists(_ledgerPath)) applied = JsonSerializer.Deserialize<Dictionary<string, Applied>>(await File.ReadAllTextAsync(_ledgerPath, cancellationToken))!;
            else applied = new(StringComparer.Ordinal);
            foreach (var change in changes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var identity = receiver + ":" + change.NotificationId;
                applied.TryGetValue(identity, out var previous);
                // Skips a change older than the recorded one, or one at the same revision unless
                // it newly withdraws. For example, r5 shown then r5 withdrawn proceeds, while a
                // repeat of r5 shown is skipped.
                if (previous is not null && (NotificationDeliveryWorker.Newer(previous.Revision, change.Revision)
                    || (previous.Revision == change.Revision && (previous.Withdrawn || !change.Withdrawn)))) continue;
                // Keeps the previous tag unless a display below replaces it with the group hash.
                var tag = previous?.Tag ?? "";
                if (change.Withdrawn)
                {
                    // The toast is removed only if no other non-withdrawn entry still uses the
                    // same tag, since removal by tag would take theirs too.
                    if (previous is not null && tag.Length > 0 && !applied.Any(pair => pair.Key != identity && !pair.Value.Withdrawn && pair.Value.Tag == tag))
                    {
                        if (supportOwner is not null) Report(SupportStage.Withdrawal, NotificationProgressOutcome.Started, supportOwner, cancellationToken);
                        await _notifications.RemoveByTagAsync(tag);
                        if (supportOwner is not null) Report(SupportStage.Withdrawal, NotificationProgressOutcome.Succeeded, supportOwner, cancellationToken);
                    }
                }
                else
                {
                    // Tags are keyed by account+chat, not message; replacement acknowledges older rows.
                    tag = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(receiver + ":" + change.GroupKey))).ToLowerInvariant();
                    // The tag is the lowercase SHA-256 hex of "receiver:groupKey", so each group
                    // shares one replaceable toast.
                    var builder = new AppNotificationBuilder()
                        .AddText(change.Title)
                        .AddText(change.Body)
                        .AddArgument("notificationId", change.NotificationId);
                    if (!change.Audible) builder.MuteAudio();
                    var notification = builder.BuildNotification();
                    notification.Tag = tag;
                    if (supportOwner is not null) Report(SupportStage.Display, NotificationProgressOutcome.Started, supportOwner, cancellationToken);
                    _notifications.Show(notification);
                    // An Id of 0 after Show counts as rejection by Windows and fails the batch.
                    if (notification.Id == 0) throw new InvalidOperationException("Windows did not accept the notification.");
                    if (supportOwner is not null) Report(SupportStage.Display, NotificationProgressOutcome.Succeeded, supportOwner, cancellationToken);
                    // Entries whose toast this one replaced lose their tag, so withdrawing them
                    // later will not remove the new toast.
                    foreach (var key in applied.Where(pair => pair.Value.Tag == tag).Select(pair => pair.Key).ToArray()) applied[key] = applied[key] with { Tag = "" };
                }
                applied[identity] = new(change.Revision, change.Withdrawn, tag);
                // Written to a side file and then moved over the ledger after each change, so
                // earlier changes stay recorded if a later one fails.
                var temporary = _ledgerPath + ".pending";
                await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(applied), cancellationToken);
                File.Move(temporary, _ledgerPath, true);
            }
        }
        catch (Exception error) { if (supportOwner is not null) Failure(error, supportOwner, cancellationToken); throw; }
        finally { _applicationGate.Release(); }
    }

    /// <summary>
    /// The gate is awaited without a token, so stop waits for in-flight enrollment or sync. Those
    /// exit early because their token is cancelled first.
    /// </summary>
    public async WindowsTask StopAsync(LockedNativeSessionCredentials? session = null, CancellationToken cancellationToken = default, Func<bool>? current = null)
    {
        // Storage ownership belongs to the canonical session, not necessarily to
        // the currently visible room. Cancel local work first; only the owner that
        // began cleanup may revoke/clear durable receiver credentials.
        if (current?.Invoke() == false) return;
        _lifetime.Cancel();
        await _receiverGate.WaitAsync();
        try
        {
            if (current?.Invoke() == false) return;
            var stored = Load();
            // Revokes only when the stored receiver matches the given session's session id, user
            // and active organization.
            if (stored is not null && session is not null && stored.Receiver.SessionFamilyId == session.Session.SessionId &&
                stored.Receiver.OwnerUserId == session.Session.User.UserId &&
                stored.Receiver.OrganizationId == session.Session.ActiveOrganization?.OrganizationId)
                await new LockedNotificationReceiverService(new LockedOperationExecutor(_http)).RevokeAsync(session, stored.Receiver.ReceiverId, Key(), cancellationToken);
        }
        finally
        {
            // Local clearing runs even when revoking fails, but only for a still-current owner (or
            // no predicate).
            try { if (current?.Invoke() ?? true) await ClearLocalAsync(current); }
            finally { _receiverGate.Release(); }
        }
    }

    /// <summary>
    /// Runs under _applicationGate so no toast, badge or ledger write interleaves with the wipe.
    /// The ledger files are deleted even if RemoveAllAsync throws, as long as the owner is still
    /// current.
    /// </summary>
    private async WindowsTask ClearLocalAsync(Func<bool>? current = null)
    {
        await _applicationGate.WaitAsync();
        try
        {
            if (current?.Invoke() == false) return;
            try { _vault.Remove(_vault.Retrieve(Resource, "receiver")); } catch (COMException e) when (e.HResult == unchecked((int)0x80070490)) { }
            BadgeUpdateManager.CreateBadgeUpdaterForApplication().Clear();
            ApplicationData.Current.LocalSettings.Values.Remove("Bottle.BadgeReceiver");
            ApplicationData.Current.LocalSettings.Values.Remove("Bottle.BadgeRevision");
            try { await _notifications.RemoveAllAsync(); }
            finally { if (current?.Invoke() ?? true) { if (File.Exists(_ledgerPath)) File.Delete(_ledgerPath); if (File.Exists(_ledgerPath + ".pending")) File.Delete(_ledgerPath + ".pending"); } }
        }
        finally { _applicationGate.Release(); }
    }

    /// <summary>
    /// Each call returns a new value: "notification_" followed by 32 hex digits.
    /// </summary>
    private static string Key() => "notification_" + Guid.NewGuid().ToString("N");
}
