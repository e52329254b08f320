// Stand-in: browser sign-in. The client begins a native transaction with the S256 proof of its
// verifier, the stand-in's browser start page approves it for the user and organizations the
// stand-in was started with and answers with the app-link callback, and the client completes the
// transaction with the verifier and the proof the callback carried.
using System.Net;
using System.Text.RegularExpressions;

namespace BottleServer;

internal static class Auth
{
    public const string CallbackBase = "https://beta.bottlesms.example/native/callback";
    private static readonly Regex Proof = new("^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant);
    private static readonly Regex Verifier = new("^[A-Za-z0-9._~-]{43,128}$", RegexOptions.CultureInvariant);

    public static void Register(Dictionary<string, LockedHandler> handlers)
    {
        handlers["auth.native_transaction.create"] = Create;
        handlers["auth.native_transaction.complete"] = Complete;
    }

    /// <summary>The page the client opens in the browser; it signs in at once.</summary>
    public static void MapStartPage(WebApplication app, StandInState state) =>
        app.MapGet("/auth/native/transactions/{transactionId}/start", (HttpContext http, string transactionId) =>
        {
            http.Response.Headers.CacheControl = "no-store";
            NativeTransaction? transaction;
            lock (state.Gate)
            {
                state.Transactions.TryGetValue(transactionId, out transaction);
                if (transaction is null) return Results.Content(Page("This sign-in link is unknown."), "text/html", statusCode: 404);
                if (transaction.ExpiresAt <= state.Now || transaction.State == TransactionState.Consumed)
                    return Results.Content(Page("This sign-in link has expired."), "text/html", statusCode: 410);
                transaction.State = TransactionState.Approved;
                var chosen = http.Request.Query["user"].ToString();
                transaction.User = state.Options.Teammates.FirstOrDefault(x => x.UserId == chosen) ?? state.Options.User;
                transaction.Organizations = state.Options.Organizations;
            }
            var callback = $"{CallbackBase}?transactionId={transaction.TransactionId}&handoffProof={transaction.HandoffProof}";
            http.Response.Headers.Location = callback;
            return Results.Content(Page($"Signed in as {WebUtility.HtmlEncode(transaction.User!.DisplayName)}. " +
                $"<a href=\"{WebUtility.HtmlEncode(callback)}\">Return to Bottle</a>"), "text/html", statusCode: 302);
        });

    /// <summary>The plain page the browser shows.</summary>
    public static string Page(string text) =>
        $"<!doctype html><html><head><title>Bottle stand-in sign-in</title></head><body><p>{text}</p></body></html>";

    private static LockedReply Create(LockedCall call)
    {
        var body = call.RequireBody("platform", "handoffProof", "proofMethod");
        var proof = LockedCall.Text(body, "handoffProof");
        if (LockedCall.Text(body, "platform") != "windows" || LockedCall.Text(body, "proofMethod") != "S256" || !Proof.IsMatch(proof))
            throw new LockedError(422, "validation_failed", "A Windows S256 handoff proof is required.");
        var transaction = new NativeTransaction
        {
            TransactionId = StandInState.NewId("txn_"),
            HandoffProof = proof,
            ExpiresAt = call.State.Now + StandInState.TransactionLifetime,
        };
        call.State.Transactions[transaction.TransactionId] = transaction;
        var origin = $"{call.Http.Request.Scheme}://{call.Http.Request.Host}";
        return new LockedReply(201, new
        {
            transaction = new
            {
                transactionId = transaction.TransactionId,
                browserStartUrl = $"{origin}/auth/native/transactions/{transaction.TransactionId}/start",
                expiresAt = transaction.ExpiresAt,
            },
        });
    }

    private static LockedReply Complete(LockedCall call)
    {
        var state = call.State;
        if (!state.Transactions.TryGetValue(call.Path["transactionId"], out var transaction))
            throw new LockedError(404, "resource_not_found", "The transaction is unknown.");
        if (transaction.State == TransactionState.Consumed) throw new LockedError(410, "resource_consumed", "The transaction was already used.");
        if (transaction.ExpiresAt <= state.Now) throw new LockedError(410, "resource_expired", "The transaction has expired.");
        var body = call.RequireBody("codeVerifier", "handoffProof");
        var verifier = LockedCall.Text(body, "codeVerifier");
        var proof = LockedCall.Text(body, "handoffProof");
        if (transaction.State != TransactionState.Approved) throw new LockedError(425, "authorization_pending", "The browser sign-in has not finished.");
        // The callback's proof must be the one the transaction began with, and the verifier must
        // hash to it. A wrong answer spends the transaction.
        if (!Verifier.IsMatch(verifier) || proof != transaction.HandoffProof || Locked.S256(verifier) != transaction.HandoffProof)
        {
            transaction.State = TransactionState.Consumed;
            throw new LockedError(401, "handoff_rejected", "The handoff proof does not match the transaction.");
        }
        transaction.State = TransactionState.Consumed;
        var session = new NativeSession
        {
            SessionId = StandInState.NewId("ses_"),
            User = transaction.User!,
            Organizations = transaction.Organizations,
            ExpiresAt = state.Now + StandInState.FiniteSessionLifetime,
        };
        // One organization is entered at once; with more, the user chooses.
        if (session.Organizations.Count == 1) state.Enter(session, session.Organizations[0].OrganizationId);
        state.IssueTokens(session);
        state.Sessions[session.SessionId] = session;
        return new LockedReply(201, new { nativeSession = Sessions.Grant(session) }, session, session.ETag);
    }
}
