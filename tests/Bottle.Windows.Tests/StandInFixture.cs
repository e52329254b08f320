using System.Diagnostics;
using BottleServer;

namespace Bottle.Windows.Tests;

/// <summary>
/// The stand-in Bottle server, in-process on 127.0.0.1 with a free port: one where the user belongs
/// to one organization, one where the user belongs to two.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public static readonly StandInUser User = new("user_stand_in_test_0001", "Test User");
    public static readonly StandInOrganization First = new("org_stand_in_test_0001", "First Organization");
    public static readonly StandInOrganization Second = new("org_stand_in_test_0002", "Second Organization");

    public StandInHost OneOrganization { get; private set; } = null!;
    public StandInHost TwoOrganizations { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        EnsureCertificate();
        OneOrganization = await StandInServer.StartAsync("https://127.0.0.1:0", new StandInOptions { User = User, Organizations = [First] });
        TwoOrganizations = await StandInServer.StartAsync("https://127.0.0.1:0", new StandInOptions { User = User, Organizations = [First, Second] });
    }

    public async Task DisposeAsync()
    {
        if (OneOrganization is not null) await OneOrganization.DisposeAsync();
        if (TwoOrganizations is not null) await TwoOrganizations.DisposeAsync();
    }

    /// <summary>Runs make-cert.sh (which does nothing when the certificate is already there).</summary>
    internal static void EnsureCertificate()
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
        if (script.ExitCode != 0) throw new InvalidOperationException("make-cert.sh failed: " + error.Result);
    }
}
