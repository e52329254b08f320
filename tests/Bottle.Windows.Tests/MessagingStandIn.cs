using System.Net.Http.Json;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using BottleServer;
using static Bottle.Windows.Tests.LockedSignIn;

namespace Bottle.Windows.Tests;

/// <summary>
/// A stand-in of its own for one messaging test: an organization with two members (Alice and
/// Bruno), a crew of both and an SMS number; each member signs in through the browser as the app does.
/// </summary>
internal sealed class MessagingStandIn : IAsyncDisposable
{
    public static readonly StandInUser Alice = new("user_messaging_alice_0001", "Alice Example", "alice@stand-in.example");
    public static readonly StandInUser Bruno = new("user_messaging_bruno_0002", "Bruno Example", "bruno@stand-in.example");
    public static readonly StandInCrew Crew = new("crew_messaging_field_0001", "Field Crew", [Alice.UserId, Bruno.UserId]);
    public static readonly StandInOrganization Organization = new("org_messaging_test_0001", "Messaging Organization");
    public const string NumberAccountId = "num_messaging_main_0001";
    public const string Number = "+15550100001";

    private readonly List<HttpClient> _clients = [];
    public StandInHost Host { get; private init; } = null!;

    public static async Task<MessagingStandIn> StartAsync()
    {
        StandInFixture.EnsureCertificate();
        return new MessagingStandIn
        {
            Host = await StandInServer.StartAsync("https://127.0.0.1:0", new StandInOptions
            {
                User = Alice, Teammates = [Bruno], Crews = [Crew], Organizations = [Organization],
                CommunicationAccounts = [new(NumberAccountId, Organization.OrganizationId, "number") { Address = Number }],
            }),
        };
    }

    /// <summary>A member signed in: the app's HttpClient and executor, and the organization context.</summary>
    public sealed record Member(HttpClient Http, LockedOperationExecutor Executor, LockedNativeSessionCredentials Credentials, LockedOrganizationContext Context);

    public async Task<Member> SignInAsync(StandInUser user)
    {
        var http = AppHttp(Host);
        _clients.Add(http);
        var executor = new LockedOperationExecutor(http, null, null, null);
        var begun = await BeginAsync(executor);
        // The person at the browser signs in with their own account.
        var callback = Parameters(NativeAuthCallbackTransport.Normalize(
            await OpenInBrowserAsync(new Uri(begun.BrowserStartUrl + "?user=" + Uri.EscapeDataString(user.UserId)))));
        var credentials = await CompleteAsync(executor, begun.TransactionId, begun.Verifier, callback["handoffProof"]);
        return new Member(http, new LockedOperationExecutor(http), credentials, credentials.RequireOrganization(DateTimeOffset.UtcNow));
    }

    /// <summary>A message from outside, through the stand-in's inbound endpoint; answers the stored ids.</summary>
    public async Task<System.Text.Json.JsonElement> InboundAsync(object message)
    {
        using var http = new HttpClient { BaseAddress = Host.Address };
        using var response = await http.PostAsJsonAsync("stand-in/inbound", message);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>());
    }

    /// <summary>Accepts the long-lived session contract, as the app does before shared sync.</summary>
    public static async Task<Member> AcceptLongLivedAsync(Member member)
    {
        var admission = new LockedSessionAdmissionService(member.Executor);
        var key = Key("windows_accept_");
        var accepted = await admission.AcceptAsync(member.Credentials, key, CancellationToken.None);
        await admission.AcknowledgeAsync(accepted, "session.contract.accept", key, Key("windows_ack_"), CancellationToken.None);
        return member with { Credentials = accepted, Context = accepted.RequireOrganization(DateTimeOffset.UtcNow) };
    }

    /// <summary>Stands in for the app's DPAPI protector: a reversible XOR of every byte.</summary>
    public sealed class XorProtector : ICacheBlobProtector
    {
        private static byte[] Flip(ReadOnlyMemory<byte> value) => value.ToArray().Select(x => (byte)(x ^ 0x5A)).ToArray();
        public ValueTask<byte[]> ProtectAsync(ReadOnlyMemory<byte> plaintext, CancellationToken cancellationToken) => ValueTask.FromResult(Flip(plaintext));
        public ValueTask<byte[]> UnprotectAsync(ReadOnlyMemory<byte> ciphertext, CancellationToken cancellationToken) => ValueTask.FromResult(Flip(ciphertext));
    }

    /// <summary>Waits for a condition the background sync brings about.</summary>
    public static async Task EventuallyAsync(Func<Task<bool>> condition, string what)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < deadline; await Task.Delay(100))
            if (await condition()) return;
        throw new TimeoutException("Timed out waiting until " + what + ".");
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var client in _clients) client.Dispose();
        await Host.DisposeAsync();
    }
}
