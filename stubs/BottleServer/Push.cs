// Stand-in: push delivery to the Windows app: notification receivers (enroll, activate with the
// activation proof, rotate the refresh proof, revoke) and the routes the app's background
// delivery worker runs with the refresh proof: a short worker session, the badge, the pages of
// notification changes since the last acknowledged batch, and their acknowledgment.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BottleServer;

internal sealed record DeliveryBatch(string BatchId, string ReceiptProof, long Through, DateTimeOffset ExpiresAt);

internal sealed class StoredReceiver
{
    public required string ReceiverId { get; init; }
    public required string OrganizationId { get; init; }
    public required ulong AuthorizationRevision { get; init; }
    public required string OwnerUserId { get; init; }
    public required string SessionFamilyId { get; init; }
    public required string AppInstallationId { get; init; }
    public required string PushAddress { get; init; }
    public ulong AddressRevision { get; init; } = 1;
    public ulong Revision { get; set; } = 1;
    public string State { get; set; } = "pending";
    public DateTimeOffset ExpiresAt { get; set; }
    public string? ActivationProof { get; set; }
    public string? RefreshProof { get; set; }
    /// <summary>Notification changes up to this sequence have been acknowledged.</summary>
    public long Acknowledged { get; set; }
    public Dictionary<string, DeliveryBatch> Batches { get; } = new(StringComparer.Ordinal);
    /// <summary>Continuation cursors of the delivery-change pages: the sequence a page starts after.</summary>
    public Dictionary<string, long> Cursors { get; } = new(StringComparer.Ordinal);
}

internal sealed record WorkerSession(string ReceiverId, DateTimeOffset ExpiresAt);

public sealed partial class StandInState
{
    internal Dictionary<string, StoredReceiver> Receivers { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, WorkerSession> WorkerSessions { get; } = new(StringComparer.Ordinal);
}

internal static class Push
{
    public static readonly TimeSpan ReceiverLifetime = TimeSpan.FromDays(30);
    public static readonly TimeSpan WorkerLifetime = TimeSpan.FromMinutes(5);

    public static void Register(Dictionary<string, LockedHandler> handlers)
    {
        handlers["receiver.enroll"] = Enroll;
        handlers["receiver.activate"] = call => Rotate(call, "pending", x => x.ActivationProof);
        handlers["receiver.refresh"] = call => Rotate(call, "active", x => x.RefreshProof);
        handlers["receiver.revoke"] = Revoke;
    }

    private static string Proof() => StandInState.Base64Url(RandomNumberGenerator.GetBytes(32));

    private static object Receiver(StoredReceiver x) => new
    {
        receiverId = x.ReceiverId, revision = x.Revision.ToString(CultureInfo.InvariantCulture), ownerUserId = x.OwnerUserId,
        sessionFamilyId = x.SessionFamilyId, appInstallationId = x.AppInstallationId, platform = "windows", pushProvider = "wns",
        addressRevision = x.AddressRevision.ToString(CultureInfo.InvariantCulture), state = x.State, expiresAt = x.ExpiresAt,
    };

    private static Dictionary<string, object?> Scope(StoredReceiver x) => new()
    {
        ["organizationId"] = x.OrganizationId,
        ["authorizationRevision"] = x.AuthorizationRevision.ToString(CultureInfo.InvariantCulture),
    };

    private static LockedReply Enroll(LockedCall call)
    {
        var session = call.RequireSession();
        var state = call.State;
        var body = call.RequireBody("appInstallationId", "platform", "pushProvider", "pushAddress");
        if (LockedCall.Text(body, "platform") != "windows" || LockedCall.Text(body, "pushProvider") != "wns")
            throw new LockedError(422, "validation_failed", "Only Windows WNS receivers are enrolled.");
        var installation = LockedCall.Text(body, "appInstallationId");
        var address = LockedCall.Text(body, "pushAddress");
        var reused = state.Receivers.Values.FirstOrDefault(x => x.State == "active" && x.OwnerUserId == session.User.UserId
            && x.SessionFamilyId == session.SessionId && x.OrganizationId == session.ActiveOrganizationId
            && x.AuthorizationRevision == session.AuthorizationRevision && x.AppInstallationId == installation && x.PushAddress == address);
        if (reused is not null) return new LockedReply(200, new { receiver = Receiver(reused) }, session);
        var receiver = new StoredReceiver
        {
            ReceiverId = StandInState.NewId("rcv_"), OrganizationId = session.ActiveOrganizationId!, AuthorizationRevision = session.AuthorizationRevision,
            OwnerUserId = session.User.UserId, SessionFamilyId = session.SessionId, AppInstallationId = installation, PushAddress = address,
            ExpiresAt = state.Now + ReceiverLifetime, ActivationProof = Proof(),
            // Delivery starts with what happens from now on.
            Acknowledged = state.NotificationSequence,
        };
        state.Receivers[receiver.ReceiverId] = receiver;
        call.Http.Response.Headers["Bottle-Receiver-Activation"] = receiver.ActivationProof;
        return new LockedReply(201, new { receiver = Receiver(receiver) }, session);
    }

    /// <summary>Activation (pending to active) and refresh (active stays active) both spend their proof and issue a new refresh proof.</summary>
    private static LockedReply Rotate(LockedCall call, string from, Func<StoredReceiver, string?> proof)
    {
        var state = call.State;
        if (!state.Receivers.TryGetValue(call.Path["receiverId"], out var receiver))
            throw new LockedError(404, "resource_not_found", "No such receiver.");
        if (receiver.State == "revoked" || receiver.ExpiresAt <= state.Now) throw new LockedError(410, "resource_expired", "The receiver is no longer enrolled.");
        if (proof(receiver) is not { } expected || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(call.Credential ?? "")))
            throw new LockedError(401, "authentication_required", "The receiver proof is not current.");
        if (receiver.State != from) throw new LockedError(409, "state_conflict", "The receiver is not " + from + ".");
        receiver.State = "active";
        receiver.ActivationProof = null;
        receiver.RefreshProof = Proof();
        receiver.Revision++;
        receiver.ExpiresAt = state.Now + ReceiverLifetime;
        call.Http.Response.Headers["Bottle-Receiver-Refresh"] = receiver.RefreshProof;
        return new LockedReply(200, new { receiver = Receiver(receiver) }, Meta: Scope(receiver));
    }

    private static LockedReply Revoke(LockedCall call)
    {
        var session = call.RequireSession();
        if (!call.State.Receivers.TryGetValue(call.Path["receiverId"], out var receiver) || receiver.OwnerUserId != session.User.UserId)
            throw new LockedError(404, "resource_not_found", "No such receiver.");
        receiver.State = "revoked";
        receiver.ActivationProof = receiver.RefreshProof = null;
        receiver.Revision++;
        foreach (var worker in call.State.WorkerSessions.Where(x => x.Value.ReceiverId == receiver.ReceiverId).ToArray())
            call.State.WorkerSessions.Remove(worker.Key);
        return new LockedReply(200, new { acknowledged = true }, session);
    }

    // The delivery worker's routes (not registry operations: the worker calls them directly).

    public static void MapWorker(WebApplication app, StandInState state)
    {
        const string root = "/api/v2/notification-receivers/{receiverId}";
        app.MapPost(root + "/worker-sessions", (HttpContext http, string receiverId) => Serve(http, state, () => OpenWorker(http, state, receiverId)));
        app.MapGet(root + "/badge", (HttpContext http, string receiverId) => Serve(http, state, () => Badge(state, Worker(http, state, receiverId))));
        app.MapGet(root + "/delivery-changes", (HttpContext http, string receiverId) => Serve(http, state, () => Changes(http, state, Worker(http, state, receiverId))));
        app.MapPost(root + "/delivery-acknowledgments", async (HttpContext http, string receiverId) =>
        {
            JsonElement body = default;
            try { body = (await JsonDocument.ParseAsync(http.Request.Body)).RootElement.Clone(); } catch (JsonException) { }
            return Serve(http, state, () => Acknowledge(state, Worker(http, state, receiverId), body));
        });
    }

    private static IResult Serve(HttpContext http, StandInState state, Func<(string Schema, object Data)> handle)
    {
        http.Response.Headers.CacheControl = "no-store";
        try
        {
            (string Schema, object Data) answer;
            lock (state.Gate) answer = handle();
            return Results.Json(new { success = true, data = answer.Data, meta = new { schema = answer.Schema, requestId = StandInState.NewId("req_") } },
                Locked.Json, "application/json; charset=utf-8");
        }
        catch (LockedError error)
        {
            return Results.Text(Locked.ErrorBody(error.Status, error.Code, error.Message, StandInState.NewId("req_")), "application/json; charset=utf-8", error.Status);
        }
    }

    private static StoredReceiver Active(StandInState state, string receiverId) =>
        state.Receivers.TryGetValue(receiverId, out var receiver) && receiver.State == "active" && receiver.ExpiresAt > state.Now
            ? receiver : throw new LockedError(404, "resource_not_found", "No such active receiver.");

    private static (string, object) OpenWorker(HttpContext http, StandInState state, string receiverId)
    {
        var receiver = Active(state, receiverId);
        var proof = http.Request.Headers["Bottle-Receiver-Refresh"].ToString();
        if (receiver.RefreshProof is null || proof != receiver.RefreshProof) throw new LockedError(401, "authentication_required", "The refresh proof is not current.");
        var token = Proof();
        var session = new WorkerSession(receiver.ReceiverId, state.Now + WorkerLifetime);
        state.WorkerSessions[token] = session;
        return ("notification_worker_session.v2", new
        {
            workerSession = new
            {
                receiverId = receiver.ReceiverId, authorizationRevision = receiver.AuthorizationRevision.ToString(CultureInfo.InvariantCulture),
                expiresAt = session.ExpiresAt, accessToken = token,
            },
        });
    }

    private static StoredReceiver Worker(HttpContext http, StandInState state, string receiverId)
    {
        var token = Locked.Bearer(http);
        lock (state.Gate)
        {
            if (token is null || !state.WorkerSessions.TryGetValue(token, out var session)
                || session.ReceiverId != receiverId || session.ExpiresAt <= state.Now)
                throw new LockedError(401, "authentication_required", "The worker session is not current.");
            return Active(state, receiverId);
        }
    }

    private static (string, object) Badge(StandInState state, StoredReceiver receiver) => ("notification_badge.v1", new
    {
        badge = new
        {
            receiverId = receiver.ReceiverId,
            revision = Math.Max(1, state.NotificationSequence).ToString(CultureInfo.InvariantCulture),
            unreadCount = Notifications.Of(state, receiver.OrganizationId, receiver.OwnerUserId).Count(x => x.SeenAt is null),
        },
    });

    private static (string, object) Changes(HttpContext http, StandInState state, StoredReceiver receiver)
    {
        var limit = int.TryParse(http.Request.Query["limit"], out var parsed) && parsed is >= 1 and <= 50 ? parsed : 50;
        var after = receiver.Acknowledged;
        if (http.Request.Query["cursor"].ToString() is { Length: > 0 } cursor)
            after = receiver.Cursors.TryGetValue(cursor, out var start) ? start : throw new LockedError(400, "invalid_request", "The cursor is not current.");
        var pending = Notifications.Of(state, receiver.OrganizationId, receiver.OwnerUserId)
            .Where(x => x.Sequence > after).OrderBy(x => x.Sequence).ToArray();
        var page = pending.Take(limit).ToArray();
        var through = page.Length == 0 ? after : page[^1].Sequence;
        var batch = new DeliveryBatch(StandInState.NewId("dlb_"), Proof(), through, state.Now + WorkerLifetime);
        receiver.Batches[batch.BatchId] = batch;
        string? next = null;
        if (pending.Length > page.Length) receiver.Cursors[next = Proof()] = through;
        return ("notification_delivery_changes.v2", new
        {
            batchId = batch.BatchId, receiptProof = batch.ReceiptProof, nextCursor = next, expiresAt = batch.ExpiresAt,
            changes = page.Select(x => new
            {
                notificationId = x.NotificationId,
                notificationRevision = x.Revision.ToString(CultureInfo.InvariantCulture),
                state = x.SeenAt is null ? "available" : "withdrawn",
                presentation = x.SeenAt is not null ? null : (object)new
                {
                    title = x.Title, body = x.Body, target = x.Target,
                    attention = new { policyVersion = "notification-attention.v1", groupKey = StandInState.Hash(x.OrganizationId + ":" + x.Group), audible = x.Category != "internal_chat" },
                },
            }),
        });
    }

    private static (string, object) Acknowledge(StandInState state, StoredReceiver receiver, JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("batchId", out var id) || !body.TryGetProperty("receiptProof", out var proof)
            || !receiver.Batches.TryGetValue(id.GetString() ?? "", out var batch) || batch.ReceiptProof != proof.GetString() || batch.ExpiresAt <= state.Now)
            throw new LockedError(409, "state_conflict", "No such delivery batch awaits acknowledgment.");
        receiver.Batches.Remove(batch.BatchId);
        receiver.Acknowledged = Math.Max(receiver.Acknowledged, batch.Through);
        return ("notification_delivery_acknowledged.v2", new { acknowledgment = new { receiverId = receiver.ReceiverId, batchId = batch.BatchId } });
    }
}
