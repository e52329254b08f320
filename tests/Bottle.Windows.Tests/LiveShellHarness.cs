/*
 * Builds the live shell's Core services against a running StandIn host for the job tests.
 * LiveShellFixture starts one host per test class, seeded with the test user, one organization, a
 * teammate, a two-member crew and an SMS number account, and disposes it after the class.
 * LiveShellHarness.SignInAsync runs the native browser sign-in over a new HttpClient. It then
 * builds the services over one BottleHttpTransport and one ScopedResponseCache and initializes
 * that cache for the signed-in organization before returning it. The harness also sends inbound
 * traffic and draft attachment uploads straight over the same HttpClient.
 */
using System.Net;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Realtime;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using BottleServer;

namespace Bottle.Windows.Tests;

/// <summary>
/// A stand-in for the live shell's jobs: the test user in one organization with a teammate, a
/// crew of the two and an SMS number.
/// </summary>
public sealed class LiveShellFixture : IAsyncLifetime
{
    /// <summary>
    /// Directory tests expect this display name in the recipient list and as the title of the
    /// direct chat thread.
    /// </summary>
    public static readonly StandInUser Teammate = new("user_stand_in_test_0002", "Robin Teammate");
    /// <summary>
    /// A crew made of the signed-in user and the teammate; the directory test expects its name
    /// ahead of the teammate's in the recipients.
    /// </summary>
    public static readonly StandInCrew Crew = new("crew_stand_in_test_0001", "Field Crew", [StandInFixture.User.UserId, Teammate.UserId]);
    /// <summary>
    /// The address of the SMS number account: inbound SMS and calls are addressed to it, and the
    /// number listing is expected to return it.
    /// </summary>
    public const string NumberAddress = "+15559990000";

    /// <summary>
    /// Holds null! until xUnit calls InitializeAsync, which runs before any test in the class.
    /// </summary>
    public StandInHost Host { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Host = await StandIn.StartAsync(new StandInOptions
        {
            User = StandInFixture.User,
            Organizations = [StandInFixture.First],
            Teammates = [Teammate],
            Crews = [Crew],
            CommunicationAccounts = [new("num_stand_in_test_0001", StandInFixture.First.OrganizationId, "number") { Address = NumberAddress, DisplayName = "Main line" }],
        });
    }

    public async Task DisposeAsync()
    {
        // The null check covers an InitializeAsync that failed before Host was assigned.
        if (Host is not null) await Host.DisposeAsync();
    }
}

/// <summary>
/// The live shell's Core services against the stand-in, built as WindowsLiveComposition and the
/// shell's sign-in (MainWindow.Start) build them, over an in-memory response cache.
/// </summary>
internal sealed class LiveShellHarness : IDisposable
{
    /// <summary>
    /// The app link the sign-in returns to; Browser reports a launch as successful only when the
    /// browser ends on a URI starting with it.
    /// </summary>
    public static readonly Uri ReturnUri = new("https://beta.bottlesms.example/native/callback");
    public static readonly CancellationToken None = CancellationToken.None;

    private LiveShellHarness(StandInHost host, HttpClient http, NativeSessionGrant grant, ProductSession session)
    {
        Host = host;
        Http = http;
        Grant = grant;
        Session = session;
        // The organization context is checked once, at construction and against the current time;
        // every service call in a test reuses it.
        Context = ProductSessionGate.RequireCommunications(session, session.OrganizationId, DateTimeOffset.UtcNow);
        Transport = new BottleHttpTransport(http);
        Cache = new ScopedResponseCache();
        // Every read and product service below shares this one transport and one response cache.
        Reads = new CommunicationsReadService(Transport, Cache);
        Realtime = new RealtimeApiService(Transport);
        Mail = new MailProductService(Transport, Cache);
        Compose = new EmailComposeService(Transport);
        Voice = new VoiceProductService(Transport, Cache);
        Digest = new ThreadDigestService(Transport, Cache);
        Directory = new NativeDirectoryService(Transport, Cache);
        SmsInitiation = new NativeSmsInitiationService(Transport, Cache);
        // The SMS messaging service keeps its durable reply workspace in the same response cache.
        SmsMessaging = new NativeSmsMessagingService(Transport, Cache, new DurableSmsReplyWorkspace(Cache));
    }

    public StandInHost Host { get; }
    public HttpClient Http { get; }
    public NativeSessionGrant Grant { get; }
    public ProductSession Session { get; }
    public AuthorizedOrganizationContext Context { get; }
    public IBottleJsonTransport Transport { get; }
    public ScopedResponseCache Cache { get; }
    public CommunicationsReadService Reads { get; }
    public RealtimeApiService Realtime { get; }
    public MailProductService Mail { get; }
    public EmailComposeService Compose { get; }
    public VoiceProductService Voice { get; }
    public ThreadDigestService Digest { get; }
    public NativeDirectoryService Directory { get; }
    public NativeSmsInitiationService SmsInitiation { get; }
    public NativeSmsMessagingService SmsMessaging { get; }

    /// <summary>The shell's sign-in: browser transaction, completion, and binding through the first realtime catch-up.</summary>
    public static async Task<LiveShellHarness> SignInAsync(StandInHost host)
    {
        // Sign-in uses its own transport, cache and realtime service over this client, and the
        // harness builds its services afterwards over the same client.
        var http = new HttpClient { BaseAddress = host.Address, Timeout = TimeSpan.FromSeconds(30) };
        var transport = new BottleHttpTransport(http);
        var cache = new ScopedResponseCache();
        var realtime = new RealtimeApiService(transport);
        // The binder carries the new session through its first realtime catch-up before
        // SignInAsync returns.
        var binder = new InitialRealtimeSessionBootstrapper(realtime,
            new CanonicalCatchupCoordinator(realtime, new CommunicationsReadService(transport, cache), cache),
            cache, () => new SystemRealtimeSocket());
        var coordinator = new NativeLoginCoordinator(new NativeSessionApiAdapter(http), new Browser(), binder);
        // The device id includes a new GUID, so each sign-in registers as a separate device.
        var (grant, session) = await coordinator.SignInAsync(
            new NativeLoginConfiguration(host.Address, ReturnUri, "windows-" + Guid.NewGuid().ToString("N"), "1.0.0", "Test Device"), None);
        var harness = new LiveShellHarness(host, http, grant, session);
        // The response cache is initialized for the signed-in organization before any test reads
        // through it.
        await harness.Cache.InitializeAsync(harness.Context, None);
        return harness;
    }

    /// <summary>The canonical realtime client as the composition builds it; a test may wrap its socket and pace its reconnects.</summary>
    public CanonicalRealtimeClient NewRealtimeClient(Func<IRealtimeSocket>? socket = null, IRealtimeDelay? delay = null) => new(
        Realtime,
        new CanonicalCatchupCoordinator(Realtime, Reads, Cache),
        new ConvergingAllProjection(new CommunicationsConvergence(Cache), Reads),
        Cache,
        socket ?? (() => new SystemRealtimeSocket()),
        delay);

    /// <summary>Mail, SMS or a call arriving from outside, through the stand-in's inbound endpoint.</summary>
    public Task<Delivered> ReceiveAsync(object message) => StandIn.InboundAsync(Host, message);

    /// <summary>The file upload of a staged draft attachment, as the app's WindowsDraftAttachmentUploader sends it.</summary>
    public async Task UploadAsync(string draftId, string attachmentId, byte[] bytes, string contentType, string fileName)
    {
        // The upload is built by hand rather than through the transport: the bearer, organization
        // id and an idempotency key go on the request, and the bytes go in a multipart part named
        // "file".
        using var request = new HttpRequestMessage(HttpMethod.Put, BottleApiRoutes.DraftAttachment(draftId, attachmentId) + "/content");
        Context.Session.Bearer.Authorize(request);
        request.Headers.TryAddWithoutValidation("X-Bottle-Organization-Id", Context.OrganizationId);
        request.Headers.TryAddWithoutValidation("Idempotency-Key", StandIn.Key("windows_upload_"));
        using var multipart = new MultipartFormDataContent();
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
        multipart.Add(file, "file", fileName);
        request.Content = multipart;
        // Anything other than 200 OK fails the calling test at this point.
        using var response = await Http.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    /// <summary>
    /// Appends the first 8 of the GUID's 32 hex digits, so each test's subjects and senders differ
    /// from those of other tests on the shared host.
    /// </summary>
    public static string Unique(string local) => local + Guid.NewGuid().ToString("N")[..8];

    public void Dispose() => Http.Dispose();

    /// <summary>The system browser: opens the start page, which answers with the app link.</summary>
    private sealed class Browser : INativeBrowserLauncher
    {
        /// <summary>
        /// The launch counts only if the URI the browser ends on starts with ReturnUri, compared
        /// ordinally.
        /// </summary>
        public async Task<bool> LaunchAsync(Uri uri, CancellationToken cancellationToken) =>
            (await LockedSignIn.OpenInBrowserAsync(uri)).AbsoluteUri.StartsWith(ReturnUri.AbsoluteUri, StringComparison.Ordinal);
    }
}
