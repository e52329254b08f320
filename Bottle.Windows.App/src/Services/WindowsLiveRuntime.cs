/*
 * Collects one instance of each live-session service behind read-only properties, so pages and
 * windows share the same objects. It also runs the realtime client's loop against the shared
 * organization context. StartRealtime launches that loop under a lifetime token held by the
 * runtime. DisposeAsync cancels the token, waits for the loop to end, and only then frees the
 * token source and the HTTP client. StartRealtime has to be called before DisposeAsync, because
 * the token source cannot be used once disposed.
 */
using Bottle.Windows.App.ViewModels;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Realtime;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.App.Services;

/// <summary>
/// Owns the live session services that must survive page/window switches and
/// the canonical realtime loop. Disposing the runtime cancels the loop and
/// releases the HTTP client.
/// </summary>
public sealed class WindowsLiveRuntime : IAsyncDisposable
{
    /// <summary>
    /// Only stores references and starts nothing, so realtime traffic begins only when
    /// StartRealtime is called.
    /// </summary>
    public WindowsLiveRuntime(
        HttpClient http,
        IShellConversationDataSource conversations,
        CommunicationsReadService reads,
        IWindowsComposeCoordinator compose,
        MailProductService mail,
        VoiceProductService voice,
        ThreadDigestService threadDigests,
        INotificationCenterService notificationService,
        NativeDirectoryService directory,
        LockedInternalChatService internalChat,
        LockedContactShellSource contacts,
        LockedCrewShellSource crews,
        NativeSmsInitiationService smsInitiation,
        NativeSmsMessagingService smsMessaging,
        DurableInternalChatWorkspace internalChatWorkspace,
        DurableInboxRouteStore inboxRoutes,
        WindowsInboundAttachmentService inboundAttachments,
        NotificationCenterConvergence notifications,
        CanonicalRealtimeClient realtime,
        ComposePresenceConvergence composePresence,
        WindowsDraftDocumentStore documents,
        ScopedResponseCache cache,
        AuthorizedOrganizationContext context)
    {
        // The HTTP client stays private and is disposed in DisposeAsync, so it must not be used
        // after the runtime is disposed.
        _http = http;
        Conversations = conversations;
        Reads = reads;
        Compose = compose;
        Mail = mail;
        Voice = voice;
        ThreadDigests = threadDigests;
        NotificationService = notificationService;
        Directory = directory;
        InternalChat = internalChat;
        Contacts = contacts;
        Crews = crews;
        SmsInitiation = smsInitiation;
        SmsMessaging = smsMessaging;
        InternalChatWorkspace = internalChatWorkspace;
        InboxRoutes = inboxRoutes;
        InboundAttachments = inboundAttachments;
        Notifications = notifications;
        Realtime = realtime;
        ComposePresence = composePresence;
        Documents = documents;
        Cache = cache;
        Context = context;
    }

    private readonly HttpClient _http;
    /// <summary>
    /// Created together with the runtime and cancelled only by DisposeAsync. Its token is the sole
    /// stop signal passed to the loop.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Null until StartRealtime runs. A non-null value is how repeated calls detect that the loop
    /// already exists.
    /// </summary>
    private Task? _realtimeTask;

    public IShellConversationDataSource Conversations { get; }
    public CommunicationsReadService Reads { get; }
    public IWindowsComposeCoordinator Compose { get; }
    public MailProductService Mail { get; }
    public VoiceProductService Voice { get; }
    public ThreadDigestService ThreadDigests { get; }
    public INotificationCenterService NotificationService { get; }
    public NativeDirectoryService Directory { get; }
    public LockedInternalChatService InternalChat { get; }
    public LockedContactShellSource Contacts { get; }
    public LockedCrewShellSource Crews { get; }
    public NativeSmsInitiationService SmsInitiation { get; }
    public NativeSmsMessagingService SmsMessaging { get; }
    public DurableInternalChatWorkspace InternalChatWorkspace { get; }
    public DurableInboxRouteStore InboxRoutes { get; }
    public WindowsInboundAttachmentService InboundAttachments { get; }
    public NotificationCenterConvergence Notifications { get; }
    public CanonicalRealtimeClient Realtime { get; }
    public ComposePresenceConvergence ComposePresence { get; }
    public WindowsDraftDocumentStore Documents { get; }
    public ScopedResponseCache Cache { get; }
    public AuthorizedOrganizationContext Context { get; }

    /// <summary>
    /// Starts the single canonical realtime loop for the live session.
    /// Idempotent: the loop is started once and continues until disposed.
    /// </summary>
    public void StartRealtime(string appVersion)
    {
        if (_realtimeTask is not null)
        {
            return;
        }

        // The task is stored, not awaited, so the loop runs in the background and its outcome is
        // observed only in DisposeAsync.
        _realtimeTask = Realtime.RunAsync(Context, appVersion, _lifetime.Token);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling before the await gives the loop its signal to stop.
        _lifetime.Cancel();
        if (_realtimeTask is not null)
        {
            try
            {
                // Both cancellation and any other loop failure are swallowed, so disposal always
                // goes on to release the token source and the client.
                await _realtimeTask;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        // Disposed only after the loop has completed, because the loop holds its token until then.
        _lifetime.Dispose();
        _http.Dispose();
    }
}
