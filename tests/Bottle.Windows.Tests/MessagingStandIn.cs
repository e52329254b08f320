using Bottle.Windows.Core.Api;
using BottleServer;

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

    private readonly List<Workspace> _members = [];
    public StandInHost Host { get; private init; } = null!;

    public static async Task<MessagingStandIn> StartAsync() => new()
    {
        Host = await StandIn.StartAsync(new StandInOptions
        {
            User = Alice, Teammates = [Bruno], Crews = [Crew], Organizations = [Organization],
            CommunicationAccounts = [new(NumberAccountId, Organization.OrganizationId, "number") { Address = Number }],
        }),
    };

    /// <summary>A member signed in: the person at the browser signs in with their own account.</summary>
    public async Task<Workspace> SignInAsync(StandInUser user)
    {
        var member = await Workspace.SignInAsync(Host, user);
        _members.Add(member);
        return member;
    }

    public Task<Delivered> InboundAsync(object message) => StandIn.InboundAsync(Host, message);

    /// <summary>Accepts the long-lived session contract, as the app does before shared sync.</summary>
    public static async Task<Workspace> AcceptLongLivedAsync(Workspace member)
    {
        var admission = new LockedSessionAdmissionService(member.Executor);
        var key = StandIn.Key("windows_accept_");
        var accepted = await admission.AcceptAsync(member.Credentials, key, CancellationToken.None);
        await admission.AcknowledgeAsync(accepted, "session.contract.accept", key, StandIn.Key("windows_ack_"), CancellationToken.None);
        return member.With(accepted);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var member in _members) member.Dispose();
        await Host.DisposeAsync();
    }
}
