/*
 * Runs the native sign-in flow against in-process test servers from StandInFixture, one where the
 * user has one organization and one where the user has two. Each test builds its own HttpClient
 * through AppHttp and its own LockedOperationExecutor. It then layers LockedProductJourneys,
 * LockedNativeSessionService and LockedSessionAdmissionService on top. Accepting the session
 * contract changes the stored ETag, so any later call that sends an ETag must use the one returned
 * by the latest accept or refresh.
 */
using System.Net;
using System.Security.Cryptography;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Session;
using static Bottle.Windows.Tests.LockedSignIn;
using static Bottle.Windows.Tests.StandIn;

namespace Bottle.Windows.Tests;

/// <summary>Sign-in, a saved session, the organization choice and sign-out, against the stand-in.</summary>
public sealed class SignInSessionTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task SigningInThroughTheBrowserGivesASessionInTheOrganization()
    {
        using var http = AppHttp(standIn.OneOrganization);
        // With only one organization, the signed-in credentials already name it, so
        // RequireOrganization succeeds without a selection call.
        var context = (await SignInAsync(http)).RequireOrganization(DateTimeOffset.UtcNow);
        Assert.Equal(StandInFixture.First.OrganizationId, context.OrganizationId);
        Assert.Equal(StandInFixture.User.UserId, context.UserId);
    }

    [Fact]
    public async Task ASavedSessionIsRestoredAcceptedRefreshedAndAdmitted()
    {
        using var http = AppHttp(standIn.OneOrganization);
        var saved = await SignInAsync(http);
        var executor = new LockedOperationExecutor(http);
        var sessions = new LockedNativeSessionService(new LockedProductJourneys(executor));
        var admission = new LockedSessionAdmissionService(executor);

        // Reading with only the bearer must return the same session id and ETag as the sign-in,
        // which is what restoring a saved session relies on.
        var restored = await sessions.ReadAsync(new ProductBearer(saved.AccessToken), None);
        Assert.Equal((saved.Session.SessionId, saved.ETag), (restored.Session.SessionId, restored.ETag));

        var acceptKey = Key("windows_accept_");
        var accepted = await admission.AcceptAsync(saved, acceptKey, None);
        // The acknowledgement names the operation it confirms and reuses that operation's key,
        // together with a new key of its own.
        await admission.AcknowledgeAsync(accepted, "session.contract.accept", acceptKey, Key("windows_ack_"), None);
        var refreshKey = Key("windows_refresh_");
        // Refresh starts from the accepted credentials, not the saved ones, because the accept
        // changed the stored ETag. The session id stays the same.
        var refreshed = await sessions.RefreshAsync(accepted, refreshKey, None);
        await admission.AcknowledgeAsync(refreshed, "session.refresh.native", refreshKey, Key("windows_ack_"), None);
        Assert.Equal(saved.Session.SessionId, refreshed.Session.SessionId);

        var context = refreshed.RequireOrganization(DateTimeOffset.UtcNow);
        // Selecting with no value is expected to give a result that matches null.
        Assert.True((await admission.SelectAsync(context, null, None)).Matches(null));
        var client = Key("windows_cache_");
        var registered = await admission.RegisterAsync(context, client, null!, None);
        // Reading back with the same client key must give exactly what registration returned.
        Assert.Equal(registered, await admission.ReadAsync(context, client, null!, None));
    }

    [Fact]
    public async Task AUserInTwoOrganizationsChoosesOne()
    {
        using var http = AppHttp(standIn.TwoOrganizations);
        var signedIn = await SignInAsync(http);
        // With two organizations the session has none chosen yet, so RequireOrganization is called
        // only after SelectOrganizationAsync.
        Assert.True(signedIn.RequiresOrganizationSelection);
        var sessions = new LockedNativeSessionService(new LockedProductJourneys(new LockedOperationExecutor(http)));

        var page = await sessions.ListOrganizationsAsync(signedIn, null, None);
        // The list comes back in the order the fixture declared the organizations.
        Assert.Equal([StandInFixture.First.OrganizationId, StandInFixture.Second.OrganizationId], page.Organizations.Select(x => x.OrganizationId));
        var selected = await sessions.SelectOrganizationAsync(signedIn, StandInFixture.Second.OrganizationId, Key("windows_org_select_"), None);
        Assert.Equal(StandInFixture.Second.OrganizationId, selected.RequireOrganization(DateTimeOffset.UtcNow).OrganizationId);
    }

    [Fact]
    public async Task SigningOutAfterTheSyncsAcceptSendsTheSessionAsStoredAndRefusesTheOldBearer()
    {
        using var http = AppHttp(standIn.OneOrganization);
        var credentials = await SignInAsync(http);
        var executor = new LockedOperationExecutor(http);
        var journeys = new LockedProductJourneys(executor);
        var bearer = new ProductBearer(credentials.AccessToken);
        // The shared sync's accept gives the stored session a new ETag; the one the window held is refused.
        var accepted = await new LockedSessionAdmissionService(executor).AcceptAsync(credentials, Key("windows_accept_"), None);
        // Logging out with the ETag from before the accept is refused with 412 Precondition
        // Failed.
        var stale = await Assert.ThrowsAsync<LockedOperationException>(() => journeys.SessionLogoutAsync(bearer, credentials.ETag, Key("windows_logout_"), None));
        Assert.Equal(HttpStatusCode.PreconditionFailed, stale.Status);

        // With the accepted ETag, logout returns an empty response, and after that the same bearer
        // is refused with 401.
        using (var logout = await journeys.SessionLogoutAsync(bearer, accepted.ETag, Key("windows_logout_"), None))
            Assert.Equal(LockedResponseKind.Empty, logout.Kind);
        var refused = await Assert.ThrowsAsync<LockedOperationException>(() => new LockedNativeSessionService(journeys).ReadAsync(bearer, None));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
    }

    [Fact]
    public async Task ACallbackCarryingAnotherProofIsRefused()
    {
        using var http = AppHttp(standIn.OneOrganization);
        var executor = new LockedOperationExecutor(http, null, null, null);
        // BeginAsync and OpenInBrowserAsync run the start of the flow, so the transaction exists
        // on the server before the forged callback is completed.
        var begun = await BeginAsync(executor);
        await OpenInBrowserAsync(begun.BrowserStartUrl);
        // The proof is built from a different verifier, so it passes Normalize but does not belong
        // to this transaction.
        var otherProof = Base64Url(SHA256.HashData("another verifier"u8));
        var forged = NativeAuthCallbackTransport.Normalize(new Uri(
            $"https://beta.bottlesms.example/native/callback?transactionId={begun.TransactionId}&handoffProof={otherProof}"));

        var refused = await Assert.ThrowsAsync<LockedOperationException>(() =>
            CompleteAsync(executor, begun.TransactionId, begun.Verifier, Parameters(forged)["handoffProof"]));
        // The server rejects the completion with 401 and the error code handoff_rejected.
        Assert.Equal((HttpStatusCode.Unauthorized, "handoff_rejected"), (refused.Status, refused.Error.Code));
    }
}
