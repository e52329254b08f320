using Bottle.Windows.Core.Api;
using BottleServer;

namespace Bottle.Windows.Tests;

/// <summary>
/// A signed-in member with the locked services built as WindowsLockedProductApiRuntime.Create builds
/// them (one executor, one HttpClient), plus mail, SMS and calls arriving from outside.
/// </summary>
public sealed class Workspace : IDisposable
{
    public const string Mailbox = "support@first.example";
    public const string Number = "+15550100200";

    private readonly StandInHost _host;
    public HttpClient Http { get; }
    public LockedOperationExecutor Executor { get; }
    public LockedNativeSessionCredentials Credentials { get; }
    public LockedOrganizationContext Context { get; }
    public LockedActivityService Activity { get; }
    public LockedEmailReadAdapter EmailRead { get; }
    public LockedEmailComposeService EmailCompose { get; }
    public LockedSettingsService Settings { get; }
    public LockedChannelThreadWorkflowService ChannelThreads { get; }
    public LockedCommunicationDisclosureService Disclosures { get; }
    public LockedAttachmentService Attachments { get; }

    private Workspace(StandInHost host, HttpClient http, LockedNativeSessionCredentials credentials)
    {
        _host = host;
        Http = http;
        Credentials = credentials;
        Context = credentials.RequireProtectedOrganization(DateTimeOffset.UtcNow);
        Executor = new LockedOperationExecutor(http, () => true, () => true, () => true);
        Activity = new LockedActivityService(Executor);
        EmailRead = new LockedEmailReadAdapter(Executor);
        EmailCompose = new LockedEmailComposeService(Executor);
        Settings = new LockedSettingsService(Executor);
        ChannelThreads = new LockedChannelThreadWorkflowService(Executor);
        Disclosures = new LockedCommunicationDisclosureService(Executor);
        Attachments = new LockedAttachmentService(http, () => true);
    }

    /// <summary>Signs in through the browser: the stand-in's user, or the member given.</summary>
    public static async Task<Workspace> SignInAsync(StandInHost host, StandInUser? asUser = null)
    {
        var http = LockedSignIn.AppHttp(host);
        return new Workspace(host, http, await LockedSignIn.SignInAsync(http, asUser));
    }

    /// <summary>The same member, over the same HttpClient, with credentials the session has since given.</summary>
    public Workspace With(LockedNativeSessionCredentials credentials) => new(_host, Http, credentials);

    /// <summary>A sender address no other test uses.</summary>
    public static string Sender(string name) => $"{name}.{Guid.NewGuid():N}@outside.example";

    public static string Phone() => "+1555" + Random.Shared.Next(1_000_000, 9_999_999);

    public Task<Delivered> InboundAsync(object message) => StandIn.InboundAsync(_host, message);

    public Task<Delivered> EmailAsync(string from, string subject, string text, object[]? attachments = null) =>
        InboundAsync(new { kind = "email", from, to = Mailbox, subject, text, attachments = attachments ?? [] });

    /// <summary>The conversation as the all-accounts timeline lists it.</summary>
    public async Task<LockedActivityConversation> ConversationAsync(string contactConversationId) =>
        (await Activity.ListAllAsync(Context, null, CancellationToken.None, 100)).Items.Single(x => x.ContactConversationId == contactConversationId);

    public void Dispose() => Http.Dispose();
}
