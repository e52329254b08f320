using System.Net;
using System.Net.Sockets;
using System.Text;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Tests;

/// <summary>
/// The live shell's send path against a loopback HTTP server: what an answer or a lost connection
/// becomes for the services, and what a caller's request carries to the server.
/// </summary>
public sealed class BottleHttpTransportTests
{
    private const string Organization = "org_0123456789abcdef";
    private const string Token = "access_0123456789abcdef";
    private static readonly string Draft = BottleApiRoutes.EmailDraft("draft_0123456789abcdef");
    private static readonly AuthorizedOrganizationContext Context = new(
        new ProductSession(new ProductBearer(Token), "user_0123456789abcdef", Organization,
            new HashSet<string> { "communications.v1" }, 3, "gen_0123456789abcdef", DateTimeOffset.UtcNow.AddHours(1)),
        Organization, 3, "gen_0123456789abcdef");

    /// <summary>The transport as the services hold it, over a client as the app builds it.</summary>
    private static IBottleJsonTransport Transport(int port) => new BottleHttpTransport(
        new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(30) });

    /// <summary>An HTTP server on a free 127.0.0.1 port that answers the first request it gets.</summary>
    private sealed class Loopback : IDisposable
    {
        private readonly HttpListener _listener = new();
        public int Port { get; }
        public Task Served { get; }

        public Loopback(Action<HttpListenerContext> answer)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            Served = Task.Run(async () => answer(await _listener.GetContextAsync()));
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// A server that dies mid-request: it takes one connection, reads the request head, writes the
    /// given start of an answer (or none) and closes; later connections are refused.
    /// </summary>
    private static async Task CloseAfterRequestHeadAsync(TcpListener listener, string? startOfAnswer)
    {
        using (var connection = await listener.AcceptTcpClientAsync())
        {
            var head = new List<byte>();
            var buffer = new byte[4096];
            while (!Encoding.ASCII.GetString(head.ToArray()).Contains("\r\n\r\n"))
            {
                var read = await connection.GetStream().ReadAsync(buffer);
                if (read == 0) break;
                head.AddRange(buffer[..read]);
            }
            if (startOfAnswer is not null) await connection.GetStream().WriteAsync(Encoding.ASCII.GetBytes(startOfAnswer));
        }
        listener.Stop();
    }

    private static void Answer(HttpListenerResponse response, HttpStatusCode status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        response.StatusCode = (int)status;
        response.ContentType = "application/json";
        response.OutputStream.Write(bytes);
        response.Close();
    }

    [Fact]
    public async Task AnErrorBodyBecomesItsCodeRetryAfterAndSafeDetailsOnly()
    {
        using var server = new Loopback(context =>
        {
            context.Response.AddHeader("Retry-After", "30");
            Answer(context.Response, HttpStatusCode.Conflict, """
                {"error":{"code":"collision_review_required","message":"reply by agent 42 raced this send",
                 "details":{"currentRevision":7,"reviewCommunicationId":"comm_0123456789abcdef",
                  "reviewOccurredAt":"2025-03-01T10:00:00Z","reviewerEmail":"agent42@example.com"}}}
                """);
        });

        var error = await Assert.ThrowsAsync<BottleHttpException>(() =>
            Transport(server.Port).SendAsync(HttpMethod.Post, Draft + "/send", Context, new { }, "idem_0123456789abcdef", null));

        Assert.Equal(HttpStatusCode.Conflict, error.StatusCode);
        Assert.Equal("collision_review_required", error.Code);
        Assert.Equal(TimeSpan.FromSeconds(30), error.RetryAfter);
        Assert.Equal(new BottleSafeErrorDetails(7, "comm_0123456789abcdef", DateTimeOffset.Parse("2025-03-01T10:00:00Z")), error.Details);
        Assert.DoesNotContain("agent", error.Message);
    }

    private const string CutAnswer = "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 100\r\n\r\n{\"data\":";

    [Theory]
    // The request reached the server, which closed without answering: the send may have happened.
    [InlineData("POST", true, null, "network_unavailable", true)]
    // Nothing listens, so the connection was never made and the send never left.
    [InlineData("POST", false, null, "network_unavailable", false)]
    // The answer was cut off mid-body: the server acted, but what it did is lost.
    [InlineData("POST", true, CutAnswer, "response_interrupted", true)]
    // The same cut on a read leaves nothing to reconcile.
    [InlineData("GET", true, CutAnswer, "response_interrupted", false)]
    public async Task ALostConnectionLeavesTheOutcomeUnknownOnlyForAMutationThatMayHaveLeft(
        string method, bool listening, string? startOfAnswer, string code, bool outcomeUnknown)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        if (!listening) listener.Stop();
        var server = listening ? CloseAfterRequestHeadAsync(listener, startOfAnswer) : Task.CompletedTask;
        try
        {
            var error = await Assert.ThrowsAsync<BottleTransportException>(() =>
                Transport(port).SendAsync(new HttpMethod(method), Draft, Context, method == "GET" ? null : new { subject = "Hi" }));

            await server;
            Assert.Equal(code, error.Code);
            Assert.Equal(outcomeUnknown, error.OutcomeUnknown);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task TheBearerOrganizationIdempotencyKeyAndIfMatchReachTheServer()
    {
        HttpListenerRequest? received = null;
        string? body = null;
        using var server = new Loopback(context =>
        {
            received = context.Request;
            using (var reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
            context.Response.AddHeader("ETag", "\"v8\"");
            Answer(context.Response, HttpStatusCode.OK, """{"success":true}""");
        });

        var response = await Transport(server.Port).SendAsync(
            HttpMethod.Patch, Draft, Context, new { Subject = "Hi" }, "idem_0123456789abcdef", "\"v7\"");
        await server.Served;

        Assert.Equal("PATCH", received!.HttpMethod);
        Assert.Equal(Draft, received.Url!.AbsolutePath);
        Assert.Equal("Bearer " + Token, received.Headers["Authorization"]);
        Assert.Equal(Organization, received.Headers["X-Bottle-Organization-Id"]);
        Assert.Equal("idem_0123456789abcdef", received.Headers["Idempotency-Key"]);
        Assert.Equal("\"v7\"", received.Headers["If-Match"]);
        Assert.Equal("""{"subject":"Hi"}""", body);
        Assert.Equal("\"v8\"", response.ETag);
    }
}
