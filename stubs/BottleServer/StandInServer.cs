// Stand-in: starts the stand-in Bottle server, either from Program.cs (dotnet run) or in-process
// from a test. It serves TLS with the certificate make-cert.sh made, so the client reaches it over
// https exactly as it would reach the service.
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace BottleServer;

/// <summary>A running stand-in: its bound address and its state.</summary>
public sealed class StandInHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    internal StandInHost(WebApplication app, Uri address, StandInState state) { _app = app; Address = address; State = state; }
    /// <summary>The base address, ending in '/', e.g. https://127.0.0.1:41234/.</summary>
    public Uri Address { get; }
    public StandInState State { get; }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

public static class StandInServer
{
    public const string DefaultUrl = "https://127.0.0.1:5080";

    /// <summary>Starts a stand-in on the url (port 0 picks a free port) and returns once it listens.</summary>
    public static async Task<StandInHost> StartAsync(string url, StandInOptions? options = null, CancellationToken cancellationToken = default)
    {
        var state = new StandInState(options ?? new StandInOptions());
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ApplicationName = typeof(StandInServer).Assembly.GetName().Name });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        var app = Build(builder, state);
        await app.StartAsync(cancellationToken);
        var bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new StandInHost(app, new Uri(bound.TrimEnd('/') + "/"), state);
    }

    /// <summary>Runs a stand-in until stopped; <c>--urls</c> chooses where it listens.</summary>
    public static Task RunAsync(string[] args)
    {
        var state = new StandInState(StandInOptions.FromArgs(args));
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(StandInServer).Assembly.GetName().Name });
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);
        return Build(builder, state).RunAsync();
    }

    private static WebApplication Build(WebApplicationBuilder builder, StandInState state)
    {
        var certificate = Certificate(state.Options.CertificateDirectory);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        var app = builder.Build();
        var handlers = new Dictionary<string, LockedHandler>(StringComparer.Ordinal);
        Auth.Register(handlers);
        Sessions.Register(handlers);
        CommunicationsArea.Register(app, state, handlers);
        Messaging.Register(app, state, handlers);
        Locked.Map(app, state, Registry.Load(), handlers);
        Auth.MapStartPage(app, state);
        Inbound.Map(app, state);
        LiveShell.Map(app, state);
        return app;
    }

    private static X509Certificate2 Certificate(string directory)
    {
        var certificate = Path.Combine(directory, "server.crt");
        var key = Path.Combine(directory, "server.key");
        if (!File.Exists(certificate) || !File.Exists(key))
            throw new InvalidOperationException($"No stand-in certificate in {directory}: run stubs/BottleServer/make-cert.sh first.");
        return X509Certificate2.CreateFromPemFile(certificate, key);
    }
}
