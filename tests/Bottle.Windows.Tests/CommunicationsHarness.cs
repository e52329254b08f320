using System.Net.Http.Json;
using System.Text.Json;
using Bottle.Windows.Core.Api;
using BottleServer;

namespace Bottle.Windows.Tests;

/// <summary>The stored ids the stand-in's inbound endpoint answers with.</summary>
public sealed record Delivered(string CommunicationId, string ContactConversationId, string ChannelThreadId, string CommunicationAccountId);

/// <summary>
/// A signed-in user with the locked services built as WindowsLockedProductApiRuntime.Create builds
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

    public static async Task<Workspace> SignInAsync(StandInHost host)
    {
        var http = LockedSignIn.AppHttp(host);
        return new Workspace(host, http, await LockedSignIn.SignInAsync(http));
    }

    /// <summary>A sender address no other test uses.</summary>
    public static string Sender(string name) => $"{name}.{Guid.NewGuid():N}@outside.example";

    public static string Phone() => "+1555" + Random.Shared.Next(1_000_000, 9_999_999);

    /// <summary>Delivers mail, an SMS or a call from outside through POST /stand-in/inbound.</summary>
    public async Task<Delivered> InboundAsync(object message)
    {
        using var client = new HttpClient { BaseAddress = _host.Address };
        using var response = await client.PostAsJsonAsync("stand-in/inbound", message);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<Delivered>(new JsonSerializerOptions(JsonSerializerDefaults.Web)))!;
    }

    public Task<Delivered> EmailAsync(string from, string subject, string text, object[]? attachments = null) =>
        InboundAsync(new { kind = "email", from, to = Mailbox, subject, text, attachments = attachments ?? [] });

    /// <summary>The conversation as the all-accounts timeline lists it.</summary>
    public async Task<LockedActivityConversation> ConversationAsync(string contactConversationId) =>
        (await Activity.ListAllAsync(Context, null, CancellationToken.None, 100)).Items.Single(x => x.ContactConversationId == contactConversationId);

    public static string Key(string prefix) => LockedSignIn.Key(prefix);

    public void Dispose() => Http.Dispose();
}
