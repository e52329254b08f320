using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using Bottle.Windows.Core.State;
using BottleServer;

namespace Bottle.Windows.Tests;

/// <summary>The stored ids the stand-in's inbound endpoint answers with.</summary>
public sealed record Delivered(string CommunicationId, string ContactConversationId, string ChannelThreadId, string CommunicationAccountId);

/// <summary>Starting the stand-in in-process, giving it messages from outside, and waiting on the Core.</summary>
public static class StandIn
{
    private static readonly Lazy<bool> Certificate = new(MakeCertificate);

    /// <summary>A stand-in on 127.0.0.1 with a free port, serving the certificate make-cert.sh made.</summary>
    public static Task<StandInHost> StartAsync(StandInOptions options)
    {
        _ = Certificate.Value;
        return StandInServer.StartAsync("https://127.0.0.1:0", options);
    }

    /// <summary>Mail, an SMS or a call from outside, through POST /stand-in/inbound.</summary>
    public static async Task<Delivered> InboundAsync(StandInHost host, object message)
    {
        using var client = new HttpClient { BaseAddress = host.Address };
        using var response = await client.PostAsJsonAsync("stand-in/inbound", message);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<Delivered>())!;
    }

    public static string Key(string prefix) => prefix + Guid.NewGuid().ToString("N");

    /// <summary>Waits for a condition the background sync brings about.</summary>
    public static async Task EventuallyAsync(Func<Task<bool>> condition, string what)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < deadline; await Task.Delay(100))
            if (await condition()) return;
        throw new TimeoutException("Timed out waiting until " + what + ".");
    }

    /// <summary>Stands in for the app's DPAPI protector: a reversible XOR of every byte.</summary>
    public sealed class XorProtector : ICacheBlobProtector
    {
        private static byte[] Flip(ReadOnlyMemory<byte> value) => value.ToArray().Select(x => (byte)(x ^ 0x5A)).ToArray();
        public ValueTask<byte[]> ProtectAsync(ReadOnlyMemory<byte> plaintext, CancellationToken cancellationToken) => ValueTask.FromResult(Flip(plaintext));
        public ValueTask<byte[]> UnprotectAsync(ReadOnlyMemory<byte> ciphertext, CancellationToken cancellationToken) => ValueTask.FromResult(Flip(ciphertext));
    }

    /// <summary>Runs make-cert.sh (which does nothing when the certificate is already there).</summary>
    private static bool MakeCertificate()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "stubs", "BottleServer", "make-cert.sh")))
            directory = directory.Parent;
        if (directory is null) throw new InvalidOperationException("stubs/BottleServer/make-cert.sh not found above the test folder.");
        using var script = Process.Start(new ProcessStartInfo("bash", [Path.Combine(directory.FullName, "stubs", "BottleServer", "make-cert.sh")])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        var error = script.StandardError.ReadToEndAsync();
        script.StandardOutput.ReadToEnd();
        script.WaitForExit();
        return script.ExitCode == 0 ? true : throw new InvalidOperationException("make-cert.sh failed: " + error.Result);
    }
}

/// <summary>Two stand-ins: one where the user belongs to one organization, one where the user belongs to two.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public static readonly StandInUser User = new("user_stand_in_test_0001", "Test User");
    public static readonly StandInOrganization First = new("org_stand_in_test_0001", "First Organization");
    public static readonly StandInOrganization Second = new("org_stand_in_test_0002", "Second Organization");

    public StandInHost OneOrganization { get; private set; } = null!;
    public StandInHost TwoOrganizations { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        OneOrganization = await StandIn.StartAsync(new StandInOptions { User = User, Organizations = [First] });
        TwoOrganizations = await StandIn.StartAsync(new StandInOptions { User = User, Organizations = [First, Second] });
    }

    public async Task DisposeAsync()
    {
        if (OneOrganization is not null) await OneOrganization.DisposeAsync();
        if (TwoOrganizations is not null) await TwoOrganizations.DisposeAsync();
    }
}
