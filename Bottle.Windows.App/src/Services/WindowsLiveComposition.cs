/*
 * Builds the live Windows communications runtime from an HTTPS API base URI and a product session.
 * It also offers two lighter factories, one for a conversation source and one for a compose
 * coordinator. Each factory first checks the base URI, then passes the session through the
 * communications gate, which yields the context the services are scoped to. CreateAsync shares one
 * HttpClient, transport and initialized durable cache across the services it builds, wires
 * realtime catch-up and convergence onto them, and returns them together. Compose is gated
 * separately: a SessionGateException swaps in the disabled coordinator instead of failing.
 */
using Bottle.Windows.App.ViewModels;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Realtime;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using Windows.Storage;
using CoreApi = Bottle.Windows.Core.Api;

namespace Bottle.Windows.App.Services;

public static class WindowsLiveComposition
{
    public static async Task<WindowsLiveRuntime> CreateAsync(
        Uri nonproductionApiBase,
        ProductSession session,
        DateTimeOffset now,
        CancellationToken cancellationToken
    )
    {
        // Runs before any HttpClient is created, so a rejected URI never reaches the network.
        RequireBase(nonproductionApiBase);
        // This call is not inside a try, so a gate failure here ends CreateAsync. CreateCompose
        // instead turns a SessionGateException from the same call into a disabled coordinator.
        var context = ProductSessionGate.RequireCommunications(
            session,
            session.OrganizationId,
            now
        );
        // This single client, with its 30-second timeout, is shared by the transport, the
        // uploader, the inbound attachment transport and every LockedOperationExecutor. It is also
        // handed to the runtime.
        var http = new HttpClient
        {
            BaseAddress = nonproductionApiBase,
            Timeout = TimeSpan.FromSeconds(30),
        };
        var transport = new BottleHttpTransport(http);
        var cache = new ScopedResponseCache(
            new DurableCachePersistence(
                new WindowsUserCacheProtector(),
                new WindowsLocalProtectedCacheStore()
            )
        );
        // Awaited before any service below is constructed, so each receives a cache already
        // initialized for this context.
        await cache.InitializeAsync(context, cancellationToken);
        var api = new CommunicationsReadService(transport, cache);
        var realtimeApi = new RealtimeApiService(transport);
        // One uploader serves the mail service and the document store that streams picked files.
        var uploader = new WindowsDraftAttachmentUploader(http);
        var mail = new MailProductService(transport, cache, uploader);
        var voice = new VoiceProductService(transport, cache);
        var digest = new ThreadDigestService(transport, cache);
        var notifications = new LockedNotificationCenterService(
            new LockedProductJourneys(new LockedOperationExecutor(http)),
            cache
        );
        var nativeDirectory = new NativeDirectoryService(transport, cache);
        // The same instance is passed to crewSource below, so crew data and internal chat share
        // one service.
        var lockedChat = new LockedInternalChatService(new LockedOperationExecutor(http));
        var contactSource = new LockedContactShellSource(
            new LockedContactAdapter(new LockedOperationExecutor(http)),
            context
        );
        var crewSource = new LockedCrewShellSource(
            new LockedDirectoryService(new LockedOperationExecutor(http)),
            lockedChat,
            context
        );
        var activitySource = new LockedActivityShellDataSource(
            new LockedActivityService(new LockedOperationExecutor(http)),
            new LockedEmailReadAdapter(new LockedOperationExecutor(http)),
            context
        );
        var nativeSmsInitiation = new NativeSmsInitiationService(transport, cache);
        var nativeSmsMessaging = new NativeSmsMessagingService(
            transport,
            cache,
            new DurableSmsReplyWorkspace(cache)
        );
        var internalChatWorkspace = new DurableInternalChatWorkspace(cache);
        var inboxRoutes = new DurableInboxRouteStore(cache);
        var inboundAttachments = new WindowsInboundAttachmentService(
            new CoreApi.InboundAttachmentContentService(
                new WindowsInboundAttachmentTransport(http),
                cache
            ),
            context
        );
        var convergence = new NotificationCenterConvergence(notifications);
        var communicationsConvergence = new CommunicationsConvergence(cache);
        var composePresence = new ComposePresenceConvergence();
        // Catch-up reads through the realtime API, the read service and the cache. The projection
        // reloads the activity source through the lambda. The factory builds a new
        // SystemRealtimeSocket on each call.
        var canonical = new CanonicalRealtimeClient(
            realtimeApi,
            new CanonicalCatchupCoordinator(realtimeApi, api, cache),
            new ConvergingAllProjection(
                communicationsConvergence,
                api,
                ct => activitySource.LoadAsync(ct)
            ),
            cache,
            () => new SystemRealtimeSocket(),
            notificationCenter: convergence,
            composePresence: composePresence
        );
        IWindowsComposeCoordinator compose;
        try
        {
            // Throws SessionGateException when the context lacks compose capability; the catch
            // below handles that case.
            MailCapabilityGate.RequireCompose(context);
            // Unlike CreateCompose, this coordinator also receives the mail service built above.
            compose = new WindowsComposeCoordinator(new EmailComposeService(transport), context, mail);
        }
        catch (SessionGateException)
        {
            // The runtime is still returned with every other service when compose is not allowed.
            compose = new DisabledWindowsComposeCoordinator();
        }
        // The document store wraps the same uploader instance that the mail service uses.
        return new WindowsLiveRuntime(
            http,
            activitySource,
            api,
            compose,
            mail,
            voice,
            digest,
            notifications,
            nativeDirectory,
            lockedChat,
            contactSource,
            crewSource,
            nativeSmsInitiation,
            nativeSmsMessaging,
            internalChatWorkspace,
            inboxRoutes,
            inboundAttachments,
            convergence,
            canonical,
            composePresence,
            new WindowsDraftDocumentStore(uploader),
            cache,
            context
        );
    }

    /// <summary>
    /// Builds its own HttpClient. The ScopedResponseCache here is created without durable
    /// persistence and is never initialized.
    /// </summary>
    public static IShellConversationDataSource CreateConversationSource(
        Uri nonproductionApiBase,
        ProductSession session,
        DateTimeOffset now
    )
    {
        RequireBase(nonproductionApiBase);
        var context = ProductSessionGate.RequireCommunications(session, session.OrganizationId, now);
        return new LiveShellConversationDataSource(
            new CoreApi.CommunicationsReadService(
                new CoreApi.BottleHttpTransport(new HttpClient
                {
                    BaseAddress = nonproductionApiBase,
                    Timeout = TimeSpan.FromSeconds(30),
                }),
                new ScopedResponseCache()
            ),
            context
        );
    }

    /// <summary>
    /// Both gate failures, communications and compose, yield the disabled coordinator. The
    /// InvalidOperationException from RequireBase is outside the try and propagates.
    /// </summary>
    public static IWindowsComposeCoordinator CreateCompose(
        Uri nonproductionApiBase,
        ProductSession session,
        DateTimeOffset now
    )
    {
        RequireBase(nonproductionApiBase);
        try
        {
            var context = ProductSessionGate.RequireCommunications(
                session,
                session.OrganizationId,
                now
            );
            MailCapabilityGate.RequireCompose(context);
            var http = new HttpClient
            {
                BaseAddress = nonproductionApiBase,
                Timeout = TimeSpan.FromSeconds(30),
            };
            return new WindowsComposeCoordinator(
                new EmailComposeService(new BottleHttpTransport(http)),
                context
            );
        }
        catch (SessionGateException)
        {
            return new DisabledWindowsComposeCoordinator();
        }
    }

    /// <summary>
    /// Checks only the scheme and the user-info part. A non-HTTPS URI, or one carrying user info,
    /// throws. Query and fragment are not inspected here.
    /// </summary>
    private static void RequireBase(Uri value)
    {
        if (
            value.Scheme != Uri.UriSchemeHttps
            || value.UserInfo.Length > 0
        )
        {
            throw new InvalidOperationException(
                "Live Bottle composition requires a credential-free HTTPS base URI."
            );
        }
    }
}
