/*
 * Builds and holds the API services, the conversation disk cache and the shared-sync coordinator
 * for one organization session, and decides from moment to moment whether that session may still
 * present, read or write cached conversation windows. Create wires one LockedOperationExecutor
 * into almost every service and closes the callbacks over the finished runtime, so each authority
 * check runs live rather than being captured once. Two owner predicates set up in Create drive the
 * readiness properties. The presentation owner compares the session identity of the current
 * credential family, and the current-window owner also requires the same access token and expiry.
 * Cache methods open a lease, do disk or network I/O, then re-check both the caller's predicate
 * and authority before returning. The background sync and cache loops start only once, after the
 * window reaches the foreground, and DisposeAsync cancels the lifetime and awaits them.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Realtime;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.App.Services;

/// <summary>
/// Several fields initialised with null! and the private owner predicates are assigned only inside
/// Create after construction, so a runtime built directly through this constructor is not ready for
/// use.
/// </summary>
public sealed record WindowsLockedProductApiRuntime(
    LockedOrganizationContext Context,
    LockedActivityService Activity,
    LockedInternalChatService InternalChat,
    LockedEmailReadAdapter EmailRead,
    LockedEmailComposeService EmailCompose,
    LockedContactAdapter Contacts,
    LockedSettingsService Settings,
    LockedDirectoryService Directory,
    LockedPresenceService Presence,
    LockedProfileService Profile,
    LockedChannelThreadWorkflowService ChannelThreads,
    LockedSmsWorkflowService Sms,
    LockedCommunicationDisclosureService Disclosures,
    LockedAttachmentService Attachments) : IAsyncDisposable {
    /// <summary>
    /// Window checks enumerate at most this many plus one rows, so a window of exactly 100 rows
    /// passes and a 101st row rejects it.
    /// </summary>
    const int MaximumCachedReviewItems = 100;
    /// <summary>
    /// Cancelled only by DisposeAsync; every readiness property tests it first, and its token flows
    /// into the loops and all disk calls.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    SharedCacheSyncCoordinator? _realtime;
    /// <summary>
    /// Each task is assigned once through ??=, which keeps the startup and both background loops
    /// from being started twice.
    /// </summary>
    Task? _running, _startup, _cacheRunning;
    Func<bool>? _currentWindowOwner, _presentationWindowOwner;
    Func<CancellationToken, Task<LockedNativeSessionCredentials>>? _acceptSharedSession;
    (string?, Func<bool>)? _sharedSelectedScope;
    ConversationDiskCache _currentDisk;
    ConversationCacheOwner _currentDiskOwner;
    /// <summary>
    /// Lowercase hex SHA-256 of the session identity computed in Create; it keys disk leases and
    /// filters withdrawal notices.
    /// </summary>
    string _currentDiskAuthority;
    LockedNativeSessionCredentials _credentials = null!;
    public ConversationCacheRuntime ConversationCache { get; private set; } = null!;
    public LockedOperationExecutor Executor { get; private init; } = null!;
    public string? BackendVersion { get; private set; }
    /// <summary>
    /// Null values and updates after disposal are ignored, so DisposeAsync's reset to null cannot
    /// be overwritten later.
    /// </summary>
    public void UpdateBackendVersion(string? value) { if (!_lifetime.IsCancellationRequested && value is not null) BackendVersion = value; }
    public CancellationToken LifetimeToken => _lifetime.Token;
    /// <summary>
    /// False when no presentation owner is installed, because the null-conditional invoke yields
    /// null, not true.
    /// </summary>
    public bool CanRetainAuthoredWork => !_lifetime.IsCancellationRequested && _presentationWindowOwner?.Invoke() == true;
    /// <summary>
    /// A missing coordinator counts as allowed, since both realtime comparisons are != true rather
    /// than == false.
    /// </summary>
    public bool CanReadPresentationWindows => CanRetainAuthoredWork && _realtime?.CurrentAuthorityRejected != true && _realtime?.PresentationProtected != true;
    /// <summary>
    /// The current-window owner itself requires CanRetainAuthoredWork, so this property implies
    /// presentation ownership and also needs an unexpired context and the same access token.
    /// </summary>
    public bool CanReadCurrentWindows => !_lifetime.IsCancellationRequested && Context.ExpiresAt > DateTimeOffset.UtcNow && _realtime?.CurrentAuthorityRejected != true && _realtime?.PresentationProtected != true && _currentWindowOwner?.Invoke() == true;
    /// <summary>
    /// Reading all conversations needs both the permission and the capability; either alone is not
    /// enough.
    /// </summary>
    public bool HasAllConversationScope => Context.Permissions.Contains("communications_read") &&
        Context.Capabilities.Contains("all_communications");
    public bool CanPresentConversations => CanReadPresentationWindows || CanReadCurrentWindows;
    public LockedConversationCacheService CurrentWindowReader { get; private set; } = null!;
    public Task PrepareForegroundAsync() => Task.CompletedTask;
    /// <summary>
    /// Only the row count and the type are inspected; ids, revisions and scopes are not. Take stops
    /// enumeration at 101 rows, so an unbounded sequence is never fully materialised. Any type
    /// other than the three listed is rejected.
    /// </summary>
    public void CheckCurrentWindow(string type, IEnumerable<(string id, string revision, string? scope)> rows) {
        if (!CanReadPresentationWindows) {
            throw new IOException("Current presentation authority changed.");
        }
        var window = rows.Take(MaximumCachedReviewItems + 1).ToArray();
        if (window.Length > MaximumCachedReviewItems ||
            (type != "activity_conversation" && type != "communication" && type != "channel_thread")) {
            throw new IOException("An authoritative withdrawal rejected this window.");
        }
    }
    /// <summary>
    /// A null account selects the all-conversations scope, which is refused unless
    /// HasAllConversationScope holds; the predicate must already be true when the selection is
    /// made.
    /// </summary>
    internal void SelectSharedScope(string? account, Func<bool> current) {
        if (!CanReadCurrentWindows || !current() ||
            (account is null && !HasAllConversationScope)) {
            throw new IOException("Current account selection unavailable.");
        }
        _sharedSelectedScope = (account, current);
    }
    /// <summary>
    /// Pairs with IsCurrentCommandEpoch: a command captures the disk invalidation epoch and is
    /// later admitted only if the epoch has not moved and current windows are still readable.
    /// </summary>
    internal long CaptureCurrentCommandEpoch() {
        if (!CanReadCurrentWindows) {
            throw new IOException("Current API authority is unavailable.");
        }
        return _currentDisk.CurrentInvalidationEpoch;
    }
    internal bool IsCurrentCommandEpoch(long epoch) => CanReadCurrentWindows && _currentDisk.CurrentInvalidationEpoch == epoch;
    /// <summary>
    /// Lease-based variant used by navigation reads, which return null instead of throwing when the
    /// epoch has moved.
    /// </summary>
    internal bool CurrentCacheEpoch(ConversationCacheLease lease) => CanReadPresentationWindows && _currentDisk.IsCurrentEpoch(lease);
    /// <summary>
    /// The lease guard is CanReadPresentationWindows, which is weaker than current readability, so
    /// the cache stays openable while only the retained presentation is owned.
    /// </summary>
    internal Task<ConversationCacheLease> OpenCurrentCacheAsync(Func<bool>? currentOperation = null) =>
        _currentDisk.OpenCurrentAsync(_currentDiskOwner, _currentDiskAuthority, () => CanReadPresentationWindows, _lifetime.Token, currentOperation);
    /// <summary>
    /// The selected conversation is validated together with the listed items, so a catalog of 100
    /// items plus a selection fails the 100-row cap.
    /// </summary>
    internal async Task<CurrentConversationCatalog?> RestoreCurrentCatalogAsync(string? account, Func<bool> current) {
        var lease = await OpenCurrentCacheAsync(current);
        var restored = await _currentDisk.ReadCurrentCatalogAsync(lease, account, _lifetime.Token);
        if (!current() || !CanReadPresentationWindows) {
            throw new ConversationCacheScopeException();
        }
        if (restored is not null) {
            CheckCurrentWindow("activity_conversation", restored.Items.Concat(restored.Selected is null ? [] : [restored.Selected]).Select(x => (x.ActivityConversationProjectionId, x.Revision, x.ScopeAccountId)));
        }
        return restored;
    }
    /// <summary>
    /// The window is checked before the save, but scope is re-checked only after it, so a scope
    /// loss during the save throws after the catalog has already been written.
    /// </summary>
    internal async Task PersistCurrentCatalogAsync(string? account, LockedActivityPage<LockedActivityConversation> page, string? cursor, LockedActivityConversation? selected, Func<bool> current) {
        var lease = await OpenCurrentCacheAsync(current);
        CheckCurrentWindow("activity_conversation", page.Items.Select(x => (x.ActivityConversationProjectionId, x.Revision, x.ScopeAccountId)));
        // The all-conversations scope has no account id.
        await _currentDisk.SaveCurrentCatalogAsync(lease, new CurrentConversationCatalog(
            account!, page.Items, page.SnapshotRevision, page.NextCursor, cursor,
            _currentDiskAuthority, selected), _lifetime.Token);
        if (!current() || !CanReadPresentationWindows) {
            throw new ConversationCacheScopeException();
        }
    }
    /// <summary>
    /// The disk page is tried first and the in-memory cache runtime second. A restored window whose
    /// current conversation has another projection id yields null, not an exception.
    /// </summary>
    internal async Task<(LockedCacheMessagePage Page, ConversationCacheWindow Window)?> RestoreCurrentMessagesAsync(LockedActivityConversation conversation, Func<bool> current) {
        var lease = await OpenCurrentCacheAsync(current);
        var stored = await _currentDisk.ReadCurrentPageAsync(lease, conversation.ContactConversationId, conversation.ScopeAccountId, _lifetime.Token)
            ?? await ConversationCache.RestoreAsync(conversation.ContactConversationId, _lifetime.Token, conversation.ScopeAccountId);
        if (stored?.Window.CurrentConversation is not { } restoredConversation ||
            restoredConversation.ActivityConversationProjectionId != conversation.ActivityConversationProjectionId) {
            return null;
        }
        CheckCurrentWindow("communication", stored.Page.Items.Select(x => (x.CommunicationId, x.Revision, (string?)null)));
        // Contents load only with the disclosure permission, and items with no stored content are
        // skipped, so the list can be shorter than the page.
        var contents = new List<JsonElement>();
        if (Context.Permissions.Contains("communications_disclose_content")) {
            foreach (var item in stored.Page.Items) {
                if (await _currentDisk.ContentAsync(lease, item.CommunicationId, item.Revision, _lifetime.Token)
                        is { } content) {
                    contents.Add(content);
                }
            }
        }
        // A selection may arrive in the same replayable native stack that
        // restores this page. Re-check the still-visible selector after disk
        // and content I/O so losing scope cannot dynamically skip materializing
        // a held window that its owner intentionally keeps alive.
        if (!current() || !CanReadPresentationWindows) {
            throw new ConversationCacheScopeException();
        }
        return (new LockedCacheMessagePage(stored.Page, contents), stored.Window);
    }
    /// <summary>
    /// Reads through the cache runtime rather than the disk page store, and it reports staleness as
    /// null, both before and after the content reads.
    /// </summary>
    internal async Task<LockedCacheMessagePage?> ReadCachedCurrentNavigationAsync(LockedActivityConversation conversation, string? cursor, string? anchor, string direction, Func<bool> current) {
        var lease = await OpenCurrentCacheAsync(current);
        var stored = await ConversationCache.TryReadCachedNavigationAsync(
            conversation,
            cursor, anchor, direction, _lifetime.Token);
        if (stored is null || !current() || !CurrentCacheEpoch(lease)) {
            return null;
        }
        var contents = new List<JsonElement>();
        if (Context.Permissions.Contains("communications_disclose_content")) {
            foreach (var item in stored.Page.Items) {
                if (await _currentDisk.ContentAsync(lease, item.CommunicationId, item.Revision, _lifetime.Token)
                        is { } content) {
                    contents.Add(content);
                }
            }
        }
        return current() && CurrentCacheEpoch(lease) ? new LockedCacheMessagePage(stored.Page, contents) : null;
    }
    /// <summary>
    /// Besides saving the page, this raises the conversation's priority in the cache runtime and
    /// records it as Selected in the stored catalog for the same scope, if such a catalog exists.
    /// </summary>
    internal async Task PersistCurrentMessagesAsync(LockedActivityConversation conversation, LockedCacheMessagePage page, string? anchor, string? direction, Func<bool> current) {
        var lease = await OpenCurrentCacheAsync(current);
        CheckCurrentWindow("communication", page.Page.Items.Select(x => (x.CommunicationId, x.Revision, (string?)null)));
        await _currentDisk.SaveCurrentPageAsync(lease, conversation, page, anchor, direction, _lifetime.Token);
        ConversationCache.Prioritize(conversation.ContactConversationId, conversation.ScopeAccountId);
        if (await _currentDisk.ReadCurrentCatalogAsync(lease, conversation.ScopeAccountId, _lifetime.Token)
                is { } catalog) {
            await _currentDisk.SaveCurrentCatalogAsync(
                lease, catalog with { Selected = conversation }, _lifetime.Token);
        }
        if (!current() || !CanReadPresentationWindows) {
            throw new ConversationCacheScopeException();
        }
    }
    /// <summary>
    /// Both ends use the stricter CanReadCurrentWindows, and the row checks run before any lease is
    /// opened.
    /// </summary>
    internal async Task ValidateMemoryOnlyWindowAsync(IReadOnlyList<LockedActivityConversation> conversations, IReadOnlyList<LockedActivityItem> messages, Func<bool> current) {
        if (!current() || !CanReadCurrentWindows) throw new ConversationCacheScopeException();
        CheckCurrentWindow("activity_conversation", conversations.Select(x => (x.ActivityConversationProjectionId, x.Revision, x.ScopeAccountId)));
        CheckCurrentWindow("communication", messages.Select(x => (x.CommunicationId, x.Revision, (string?)null)));
        var lease = await OpenCurrentCacheAsync(current);
        await _currentDisk.ValidateCurrentPresentationAsync(lease, conversations, messages, _lifetime.Token);
        if (!current() || !CanReadCurrentWindows) throw new ConversationCacheScopeException();
    }
    /// <summary>
    /// Each retained message missing from the incoming list is probed with a one-item visit. A
    /// not-found answer with resource_not_found retires it from disk, while any other failure
    /// propagates.
    /// </summary>
    internal async Task RevalidatePresentedMessagesAsync(
        LockedActivityConversation conversation,
        IReadOnlyList<LockedActivityItem> retained,
        IReadOnlyList<LockedActivityItem> incoming,
        Func<bool> current) {
        // More than 60 retained rows rejects the whole pass; the lookup is a linear scan of
        // incoming per retained item.
        if (retained.Count > 60) throw new ConversationCacheScopeException();
        foreach (var item in retained.Where(x => incoming.All(next => next.CommunicationId != x.CommunicationId))) {
            if (!current() || !CanReadCurrentWindows) throw new ConversationCacheScopeException();
            // Bind each 404 conclusion to the present header and native
            // owner, not to the optional network response. A reconnect or
            // selection change before that classification must reject the
            // command before row removal or memory tombstones; the same
            // epoch logic also rejects the header after a ready transition.
            var headerAdmission = CaptureCurrentCommandEpoch();
            // Admission is the caller's predicate plus an unchanged epoch captured before the
            // request for this particular item.
            bool Admitted() => current() && IsCurrentCommandEpoch(headerAdmission);
            try {
                await Activity.VisitActivityAsync(
                    Context, conversation, item.CommunicationId, null, _lifetime.Token, 1);
                if (!Admitted()) throw new ConversationCacheScopeException();
            } catch (LockedOperationException exception) when (
                    exception.Status == System.Net.HttpStatusCode.NotFound &&
                    exception.Error.Code == "resource_not_found") {
                if (!Admitted()) throw new ConversationCacheScopeException();
                // The lease opened here uses Admitted as its operation check, so the retirement is
                // bound to the same header epoch as the 404 classification.
                var lease = await OpenCurrentCacheAsync(Admitted);
                await _currentDisk.RetireCurrentMessageAsync(
                    lease, item.CommunicationId, _lifetime.Token);
            }
        }
    }
    internal async Task SaveCurrentAnchorAsync(LockedActivityConversation conversation, string? id, double offset, Func<bool> current) {
        var lease = await OpenCurrentCacheAsync(current);
        // Scope key example: account a1 gives current:account:a1, and a null account gives
        // current:all.
        var scope = conversation.ScopeAccountId is null ? "current:all" : "current:account:" + conversation.ScopeAccountId;
        await _currentDisk.SaveAnchorAsync(lease, conversation.ContactConversationId, scope, id, offset, _lifetime.Token);
    }
    internal async Task RetireCurrentConversationAsync(LockedActivityConversation conversation,
        Func<bool> current) {
        var lease = await OpenCurrentCacheAsync(current);
        await _currentDisk.RetireCurrentConversationAsync(lease, conversation, _lifetime.Token);
    }
    /// <summary>
    /// The same as current readability minus the realtime rejection and protection checks; the
    /// executor and shared-session acceptance both depend on it.
    /// </summary>
    bool HasCurrentSharedAccess => CanRetainAuthoredWork && Context.ExpiresAt > DateTimeOffset.UtcNow && _currentWindowOwner?.Invoke() == true;
    public bool IsReady => CanReadCurrentWindows;
    public bool SharedTransportConnected => _realtime?.IsConnected == true;
    public string SharedSupportText => _realtime?.SupportText ?? "Shared updates: unobserved.";
    public bool CanReadCachedResources => CanReadPresentationWindows;
    public string? CurrentWorkScope => CanRetainAuthoredWork ? LockedNativeSessionService.OwnedWorkScope(Context) : null;
    /// <summary>
    /// Guarded only by CanRetainAuthoredWork, so the sync coordinator can open the store while
    /// realtime has rejected or protected the presentation.
    /// </summary>
    internal Task<ConversationCacheLease> OpenSyncStoreAsync(CancellationToken token) =>
        _currentDisk.OpenCurrentAsync(_currentDiskOwner, _currentDiskAuthority, () => CanRetainAuthoredWork, token);
    public event Action<SharedSyncWithdrawalNotice>? ConfirmedWithdrawal;
    public event Action? AuthoritativeRefreshRequested, ReadinessChanged;
    public event Action<LockedSessionRecoveryReason>? ReauthorizationRequired;
    /// <summary>
    /// Ordinal comparison against this runtime's fingerprint; a disposed runtime never matches.
    /// </summary>
    internal bool IsCurrentSharedOwner(string fingerprint) =>
        !_lifetime.IsCancellationRequested && StringComparer.Ordinal.Equals(fingerprint, _currentDiskAuthority) && CanRetainAuthoredWork;
    /// <summary>
    /// Raises only while the lifetime is live, the presentation is owned and the caller's predicate
    /// holds.
    /// </summary>
    internal void RequestCurrentAuthorityConfirmation(Func<bool> current) {
        if (!_lifetime.IsCancellationRequested && CanRetainAuthoredWork && current()) {
            ReauthorizationRequired?.Invoke(LockedSessionRecoveryReason.ProtectedResourceUnavailable);
        }
    }
    public event Action? ReceiverRevoked;
    /// <summary>
    /// The state the account controls show. The identity comes from the profile of the current
    /// session and is given only while current windows stay readable across the read; the session's
    /// own display name stands in when the profile carries a blank one.
    /// </summary>
    public async Task<LockedCurrentDisplayState> CurrentDisplayStateAsync(CancellationToken token) {
        LockedCurrentDisplayState Recovering() => new(CanReadPresentationWindows
            ? LockedStartupRecoveryState.ProtectedPresentation : LockedStartupRecoveryState.Unavailable, null);
        // With current windows unreadable, the result falls back to a protected presentation or an
        // unavailable state and carries no identity.
        if (!CanReadCurrentWindows) return Recovering();
        var context = Context;
        var profile = (await Profile.ReadAsync(context, token)).Value;
        // Readability is re-checked after the profile read, so authority lost during the request
        // hides the identity.
        if (!CanReadCurrentWindows || token.IsCancellationRequested) return Recovering();
        // A profile for another user throws rather than being shown.
        if (profile.User.UserId != context.UserId)
            throw new InvalidDataException("Profile crossed the session user.");
        var name = string.IsNullOrWhiteSpace(profile.User.DisplayName)
            ? _credentials.Session.User?.DisplayName ?? "" : profile.User.DisplayName;
        return new(LockedStartupRecoveryState.ValidSession,
            new LockedDisplayIdentity(context.UserId, name, profile.EmailAddress));
    }
    /// <summary>
    /// Settles the deferred start of the shared sync and cache loops once the window is in the
    /// foreground with current authority: it starts them when they have not started (at most once)
    /// and completes with that start. Without current authority nothing is started; the protected
    /// presentation that is already retained stays as it is.
    /// </summary>
    public async Task SettleRetainedProtectedRolloutAsync(CancellationToken token) {
        if (token.IsCancellationRequested || !CanReadCurrentWindows) return;
        // StartAfterForeground creates the startup task at most once; a later call finds it
        // already set and only waits on it.
        StartAfterForeground();
        if (_startup is { } startup) await startup.WaitAsync(token);
    }
    public void StartAfterForeground() {
        if (!CanReadCurrentWindows) return;
        // Cancellation during shutdown is swallowed silently, and any other startup failure is
        // reported only through ReadinessChanged.
        _startup ??= Task.Run(async () => {
            try { await StartAsync(); }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            catch (Exception) { ReadinessChanged?.Invoke(); }
        });
    }
    public Task StartAsync() {
        // Both loops run on the thread pool under the lifetime token, and this method returns
        // without awaiting them.
        _running ??= Task.Run(() => _realtime!.RunAsync(_lifetime.Token));
        _cacheRunning ??= Task.Run(() => ConversationCache.RunAsync(_lifetime.Token));
        return Task.CompletedTask;
    }
    /// <summary>
    /// Cancellation comes first so that the awaited tasks can finish. Only
    /// OperationCanceledException is swallowed, so another loop fault propagates and skips
    /// disposing the cache.
    /// </summary>
    public async ValueTask DisposeAsync() {
        _lifetime.Cancel();
        BackendVersion = null;
        if (_startup is not null) try { await _startup; } catch (OperationCanceledException) { }
        if (_cacheRunning is not null) try { await _cacheRunning; } catch (OperationCanceledException) { }
        if (_running is not null) try { await _running; } catch (OperationCanceledException) { }
        await ConversationCache.DisposeAsync();
    }
    public async Task PurgeAsync() {
        await DisposeAsync();
        // CancellationToken.None is passed because the lifetime token is already cancelled by the
        // dispose above.
        await ConversationCache.PurgeAsync(CancellationToken.None);
    }
    public static WindowsLockedProductApiRuntime Create(HttpClient http, LockedNativeSessionCredentials credentials,
        DateTimeOffset now, Func<LockedNativeSessionCredentials>? currentFamily = null,
        Func<CancellationToken, Task<LockedNativeSessionCredentials>>? acceptSharedSession = null) {
        // The executor's callbacks read the runtime variable after assignment, so before the
        // runtime exists they report false instead of failing.
        var context = credentials.RequireProtectedOrganization(now); WindowsLockedProductApiRuntime? runtime = null;
        var executor = new LockedOperationExecutor(http, () => runtime?.IsReady == true,
            () => runtime?.CanReadCurrentWindows == true,
            () => runtime?.HasCurrentSharedAccess == true);
        runtime = new WindowsLockedProductApiRuntime(context,
            new LockedActivityService(executor), new LockedInternalChatService(executor),
            new LockedEmailReadAdapter(executor), new LockedEmailComposeService(executor),
            new LockedContactAdapter(executor), new LockedSettingsService(executor),
            new LockedDirectoryService(executor), new LockedPresenceService(executor),
            new LockedProfileService(executor), new LockedChannelThreadWorkflowService(executor),
            new LockedSmsWorkflowService(executor), new LockedCommunicationDisclosureService(executor),
            new LockedAttachmentService(http, () => runtime?.IsReady == true)) {
            Executor = executor, _acceptSharedSession = acceptSharedSession, BackendVersion = credentials.BackendVersion,
            _credentials = credentials
        };
        // Matches the current credential family on session, user, organization, authorization
        // revision and exact permission and capability sets. A missing family or any exception
        // means not owned.
        runtime._presentationWindowOwner = () => {
            try {
                var current = currentFamily?.Invoke();
                if (current is null) return false;
                var presented = current.RequireProtectedOrganization(DateTimeOffset.UtcNow);
                return presented.SessionId == context.SessionId && presented.UserId == context.UserId &&
                    presented.OrganizationId == context.OrganizationId &&
                    presented.AuthorizationRevision == context.AuthorizationRevision &&
                    presented.Permissions.SetEquals(context.Permissions) &&
                    presented.Capabilities.SetEquals(context.Capabilities);
            } catch (Exception) { return false; }
        };
        // Requires the identical access token and expiry, so a refreshed token ends current
        // ownership while presentation ownership can remain. Only the session-read exception is
        // turned into false.
        runtime._currentWindowOwner = () => {
            try {
                if (!runtime.CanRetainAuthoredWork) return false;
                var current = currentFamily?.Invoke();
                return current is not null && current.AccessToken == credentials.AccessToken &&
                    current.AccessTokenExpiresAt == credentials.AccessTokenExpiresAt;
            } catch (WindowsLockedSessionReadUnavailableException) { return false; }
        };
        runtime._currentDisk = new ConversationDiskCache(
            Path.Combine(global::Windows.Storage.ApplicationData.Current.LocalFolder.Path, "ConversationCache.v1"),
            new WindowsUserCacheProtector());
        // Withdrawal notices are forwarded only when their owner fingerprint equals this runtime's
        // and the presentation is still owned.
        runtime._currentDisk.SharedWithdrawalCommitted += notice => {
            if (runtime.CanRetainAuthoredWork && notice.OwnerFingerprint == runtime._currentDiskAuthority) {
                runtime.ConfirmedWithdrawal?.Invoke(notice);
            }
        };
        // The owner key combines the authority part of the base address with user, organization
        // and authorization revision, and it has no session id, unlike the fingerprint below.
        runtime._currentDiskOwner = new ConversationCacheOwner(http.BaseAddress!.GetLeftPart(UriPartial.Authority),
            context.UserId, context.OrganizationId, context.AuthorizationRevision.ToString());
        // Permissions and capabilities are sorted ordinally before hashing, so the set order does
        // not change the fingerprint.
        runtime._currentDiskAuthority = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new {
            sessionId = context.SessionId,
            userId = context.UserId, organizationId = context.OrganizationId,
            authorizationRevision = context.AuthorizationRevision,
            permissions = context.Permissions.Order(StringComparer.Ordinal).ToArray(),
            capabilities = context.Capabilities.Order(StringComparer.Ordinal).ToArray()
        }))).ToLowerInvariant();
        runtime._realtime = new SharedCacheSyncCoordinator(
            new LockedSharedCacheService(executor), runtime._currentDisk,
            context, runtime.OpenSyncStoreAsync,
            () => runtime.CanRetainAuthoredWork, () => context.ExpiresAt > DateTimeOffset.UtcNow && runtime._currentWindowOwner?.Invoke() == true,
            new LockedSessionAdmissionService(executor), async ct => {
                if (runtime._acceptSharedSession is null) throw new IOException("Shared session negotiation is not installed.");
                var accepted = await runtime._acceptSharedSession(ct);
                if (!runtime.HasCurrentSharedAccess || accepted.Session.SessionPolicy is null || accepted.AccessToken != credentials.AccessToken) {
                    throw new IOException("Negotiated family requires the ordinary runtime handoff.");
                }
            }, () => runtime._sharedSelectedScope is { Item2: var current } selected && current()
                ? (true, selected.Item1) : (false, null));
        // Coordinator events are re-raised from the runtime, so subscribers attach here instead of
        // to the coordinator.
        runtime._realtime.AuthoritativeRefreshRequested += () => runtime.AuthoritativeRefreshRequested?.Invoke();
        runtime._realtime.ReadinessChanged += () => runtime.ReadinessChanged?.Invoke();
        runtime._realtime.ReauthorizationRequired += reason => runtime.ReauthorizationRequired?.Invoke(reason);
        runtime._realtime.ReceiverRevoked += () => runtime.ReceiverRevoked?.Invoke();
        var reader = new LockedConversationCacheService(executor);
        runtime.CurrentWindowReader = reader;
        // Message pages come from the cache reader when content may be disclosed; otherwise they
        // come from an activity visit with empty contents. Catalog pages list 20 items per scope,
        // and email accounts are listed 100 at a time.
        runtime.ConversationCache = new ConversationCacheRuntime(runtime._currentDisk, runtime._currentDiskOwner,
            () => runtime.CanReadPresentationWindows,
            () => runtime.CanReadCurrentWindows,
            () => runtime._currentDiskAuthority,
            () => runtime._realtime?.CacheWorkScope,
            async (conversation, account, ct) =>
                (await runtime.Activity.ReadAsync(context, conversation, ct, communicationAccountId: account)).Value,
            async (conversation, cursor, anchor, limit, ct) =>
                context.Permissions.Contains(
                    "communications_disclose_content")
                    ? await reader.ReadAsync(context,
                        conversation.ContactConversationId, conversation.ScopeAccountId,
                        cursor, anchor, ct, limit)
                    : new LockedCacheMessagePage(await runtime.Activity.VisitActivityAsync(
                        context,
                        conversation,
                        anchor, cursor, ct, limit), []),
            async (account, cursor, ct) => account is null
                ? await runtime.Activity.ListAllAsync(context, cursor, ct, 20)
                : await runtime.Activity.ListAccountAsync(context, account, cursor, ct, 20),
            () => runtime.HasAllConversationScope,
            (cursor, ct) => runtime.EmailRead.ListAccountsAsync(
                context, cursor, 100, ct),
            async (attachment, ct) => {
                // The attachment metadata is re-read and compared with record equality, so a
                // changed attachment throws before any content is downloaded.
                if ((await runtime.Attachments.ReadAsync(context, attachment.AttachmentId, ct))
                        .Attachment != attachment) {
                    throw new InvalidDataException("Attachment changed.");
                }
                await using var content = await runtime.Attachments.ReadContentAsync(
                    context, attachment, null, ct);
                using MemoryStream bytes = new();
                // The whole attachment is buffered in memory before its bytes are returned.
                await content.Content.CopyToAsync(bytes, ct);
                return bytes.ToArray();
            });
        runtime.ConversationCache.AuthorityFailed += () =>
            runtime.ReauthorizationRequired?.Invoke(LockedSessionRecoveryReason.ProtectedResourceUnavailable);
        // Cancelling the lifetime, which happens in DisposeAsync, raises ReadinessChanged so that
        // listeners re-evaluate the properties that are now false.
        runtime._lifetime.Token.Register(() => runtime.ReadinessChanged?.Invoke());
        return runtime;
    }
}
