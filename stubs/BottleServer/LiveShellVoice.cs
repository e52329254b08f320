// Stand-in: the live shell's call detail and transcript disclosure for stored calls and
// voicemails, and email thread digests: an extractive digest computed from the thread's stored
// messages (headline from the subject, state and open questions from the newest messages, each
// claim anchored to the bytes it came from), prepared again as each message of the thread is stored.
using System.Globalization;
using System.Text;

namespace BottleServer;

internal sealed class LiveDigest
{
    public required string ArtifactId { get; init; }
    public required string ThreadId { get; init; }
    public required string Sha256 { get; init; }
    public required DateTimeOffset GeneratedAt { get; init; }
}

public sealed partial class StandInState
{
    /// <summary>The current digest of each email thread, by thread id.</summary>
    internal Dictionary<string, LiveDigest> LiveDigests { get; } = new(StringComparer.Ordinal);
}

internal static partial class LiveShell
{
    private const string DigestContract = "thread-digest.v1";
    private const string DigestDisclosure = "AI-generated digest; review the authorized thread source.";
    private const string DigestPolicy = "stand-in-extractive-digest-v1";
    private const int DigestWindow = 200;

    private static void MapVoice(WebApplication app, StandInState state)
    {
        // The service prepares a thread's digest itself from the thread's messages; a read finds it ready.
        state.CommunicationStored += communication =>
        {
            if (communication.Kind == "email") PrepareDigest(state, state.Threads[communication.ChannelThreadId]);
        };

        Route(app, state, "GET", "/api/v2/communications/{communicationId}/call", call =>
        {
            RequireLive(call, "voice:transcript:read");
            var communication = Communication(call, call.Route("communicationId"));
            if (communication.Channel != "voice") throw new LockedError(404, "resource_not_found", "The communication is not a call.");
            var conversation = call.State.Conversations[communication.ContactConversationId];
            var recording = communication.Recording;
            var ended = recording is null ? (DateTimeOffset?)null : communication.OccurredAt;
            var started = recording is null ? communication.OccurredAt : communication.OccurredAt - TimeSpan.FromSeconds(recording.DurationSeconds);
            return new LiveReply(200, new
            {
                success = true,
                data = new
                {
                    id = communication.CommunicationId,
                    organizationId = communication.OrganizationId,
                    accountId = communication.CommunicationAccountId,
                    threadId = communication.ChannelThreadId,
                    contactConversationId = communication.ContactConversationId,
                    direction = communication.Direction,
                    kind = communication.Kind,
                    deliveryState = "completed",
                    occurredAt = communication.OccurredAt,
                    revision = (long)communication.Revision,
                    source = new { callSessionId = "cs_" + communication.CommunicationId, revision = (long)communication.Revision },
                    call = new
                    {
                        kind = communication.Kind,
                        state = recording is null && communication.Kind == "call" ? "missed" : "completed",
                        startedAt = started,
                        answeredAt = communication.Kind == "call" && recording is not null ? started : (DateTimeOffset?)null,
                        endedAt = ended,
                        durationMs = recording is null ? (long?)null : recording.DurationSeconds * 1000L,
                        consentState = recording is null ? "not_recorded" : "recorded",
                    },
                    recording = recording is null
                        ? new { state = "absent", contentPath = (string?)null, version = (long?)null, detectedLanguage = (string?)null }
                        : new { state = "available", contentPath = (string?)$"/api/v2/recordings/{recording.RecordingId}/content", version = (long?)1, detectedLanguage = (string?)null },
                    transcript = communication.Transcript is null
                        ? new { state = "absent", contentPath = (string?)null, version = (long?)null, detectedLanguage = (string?)null }
                        : new
                        {
                            state = "available",
                            contentPath = (string?)TranscriptPath(communication),
                            version = (long?)1,
                            detectedLanguage = (string?)null,
                        },
                    association = new { contactId = conversation.ContactId, revision = call.State.LiveAssociationRevision(conversation.ContactConversationId) },
                    retentionState = "active",
                },
                meta = new { contractVersion = Contract },
            });
        });

        // The transcript is plain text; its contract travels in headers, and it is never cached.
        app.MapGet("/api/v2/communications/{communicationId}/transcript", async (HttpContext http, string communicationId) =>
        {
            string? text = null;
            LockedError? refusal = null;
            StoredCommunication? communication = null;
            lock (state.Gate)
            {
                try
                {
                    var call = Call(http, state, Authenticate(http, state), null, null);
                    RequireLive(call, "voice:transcript:read");
                    communication = Communication(call, communicationId);
                    if (communication.Channel != "voice") throw new LockedError(404, "resource_not_found", "The communication is not a call.");
                    if (communication.Transcript is null) throw new LockedError(409, "transcript_absent", "The call has no transcript.");
                    if (call.Query("communicationRevision") != ((long)communication.Revision).ToString(CultureInfo.InvariantCulture) || call.Query("transcriptVersion") != "1")
                        throw new LockedError(409, "revision_conflict", "The transcript is not at that revision.");
                    text = communication.Transcript;
                }
                catch (LockedError error) { refusal = error; }
            }
            http.Response.Headers.CacheControl = "private, no-store";
            if (refusal is not null)
            {
                await WriteAsync(http, refusal.Status, new { success = false, error = new { code = refusal.Code, message = refusal.Message } }, null);
                return;
            }
            var bytes = new UTF8Encoding(false).GetBytes(text!);
            http.Response.Headers["X-Bottle-Contract-Version"] = "call-transcript-disclosure.v1";
            http.Response.Headers["X-Bottle-Communication-Revision"] = ((long)communication!.Revision).ToString(CultureInfo.InvariantCulture);
            http.Response.Headers["X-Bottle-Transcript-Version"] = "1";
            http.Response.Headers["X-Content-Type-Options"] = "nosniff";
            http.Response.ContentType = "text/plain; charset=utf-8";
            http.Response.ContentLength = bytes.Length;
            await http.Response.Body.WriteAsync(bytes);
        });

        Route(app, state, "GET", "/api/v2/email-threads/{threadId}/digest", call =>
        {
            var thread = DigestThread(call);
            var digest = call.State.LiveDigests.GetValueOrDefault(thread.ChannelThreadId);
            return DigestReply(call, thread, digest, null);
        });

        Route(app, state, "POST", "/api/v2/email-threads/{threadId}/digest", call =>
        {
            RequireLive(call, "communication:summary:request");
            var thread = DigestThread(call);
            return DigestReply(call, thread, PrepareDigest(call.State, thread), null);
        });

        Route(app, state, "DELETE", "/api/v2/email-threads/{threadId}/digest", call =>
        {
            RequireLive(call, "communication:summary:request");
            var thread = DigestThread(call);
            if (!call.State.LiveDigests.Remove(thread.ChannelThreadId, out var digest))
                throw new LockedError(409, "digest_absent", "The thread has no digest.");
            return DigestReply(call, thread, null, [digest.ArtifactId]);
        });
    }

    /// <summary>A new digest of the thread, from its messages as they stand, replacing any earlier one.</summary>
    private static LiveDigest PrepareDigest(StandInState state, StoredThread thread) =>
        state.LiveDigests[thread.ChannelThreadId] = new LiveDigest
        {
            ArtifactId = StandInState.NewId("dig_"), ThreadId = thread.ChannelThreadId,
            Sha256 = DigestInput(state, thread).Sha256, GeneratedAt = state.Now,
        };

    private static string TranscriptPath(StoredCommunication communication) =>
        $"/api/v2/communications/{communication.CommunicationId}/transcript?communicationRevision={(long)communication.Revision}&transcriptVersion=1";

    private static StoredThread DigestThread(LiveCall call)
    {
        RequireLive(call, "communication:summary:read");
        return EmailThread(call, call.Route("threadId"));
    }

    /// <summary>The messages a digest reads (the newest 200), the SHA-256 of their text, and the window over them.</summary>
    private static (StoredCommunication[] Items, string Sha256, object Window, long Revision) DigestInput(StandInState state, StoredThread thread)
    {
        var all = state.Communications.Values.Where(x => x.ChannelThreadId == thread.ChannelThreadId && x.Kind == "email").OrderBy(x => x.Sequence).ToArray();
        var items = all.Skip(Math.Max(0, all.Length - DigestWindow)).ToArray();
        var input = string.Join("\n\n", items.Select(x => x.CommunicationId + "\n" + (x.Subject ?? "") + "\n" + x.Text));
        var bytes = Encoding.UTF8.GetByteCount(input);
        var complete = items.Length == all.Length;
        var window = new
        {
            policyVersion = complete ? "complete-thread-v1" : "bounded-tail-v1",
            complete,
            firstSequence = (long?)items[0].Sequence,
            lastSequence = (long?)items[^1].Sequence,
            itemCount = items.Length,
            inputUtf8Bytes = Math.Min(Math.Max(bytes, 1), 400_000),
        };
        return (items, StandInState.Hash(input), window, items[^1].Sequence);
    }

    private static LiveReply DigestReply(LiveCall call, StoredThread thread, LiveDigest? digest, string[]? deleted)
    {
        var state = call.State;
        var (items, sha, window, revision) = DigestInput(state, thread);
        var body = new Dictionary<string, object?>
        {
            ["id"] = digest?.ArtifactId,
            ["organizationId"] = thread.OrganizationId,
            ["threadId"] = thread.ChannelThreadId,
            ["accountId"] = thread.CommunicationAccountId,
            ["state"] = digest is null ? "notGenerated" : digest.Sha256 == sha ? "ready" : "stale",
            ["source"] = new { type = "emailThread", id = thread.ChannelThreadId, revision, sha256 = sha },
            ["window"] = window,
            ["digest"] = null,
            ["policyVersion"] = DigestPolicy,
            ["promptVersion"] = DigestPolicy,
            ["providerPolicyVersion"] = DigestPolicy,
            ["disclosure"] = DigestDisclosure,
        };
        if (deleted is not null) body["deletedArtifactIds"] = deleted;
        if (digest is not null)
        {
            body["requestedAt"] = digest.GeneratedAt;
            body["updatedAt"] = digest.GeneratedAt;
        }
        if (digest is not null && digest.Sha256 == sha) Extract(state, thread, items, digest, body);
        return new LiveReply(200, new { success = true, data = body, meta = new { contractVersion = DigestContract } });
    }

    /// <summary>
    /// The ready digest: the subject as headline, the newest message as current state, its
    /// questions as open questions; each claim anchored to the byte range it was taken from.
    /// </summary>
    private static void Extract(StandInState state, StoredThread thread, StoredCommunication[] items, LiveDigest digest, Dictionary<string, object?> body)
    {
        var first = items[0];
        var latest = items[^1];
        var anchors = new List<object>();
        object Anchor(StoredCommunication source, string text, int start, int length, params string[] supports) =>
            new { sourcePartId = source.CommunicationId, startByte = start, endByte = start + Math.Max(1, length), supports };

        var headline = Clip(string.IsNullOrWhiteSpace(thread.Subject) ? "(no subject)" : thread.Subject!, 200);
        anchors.Add(Anchor(first, first.Subject ?? "", 0, Encoding.UTF8.GetByteCount(first.Subject ?? ""), "/digest/headline"));

        var who = latest.Direction == "inbound" ? (latest.FromName ?? latest.From) : "the team";
        var preview = Preview(latest);
        var currentState = Clip($"Latest from {who}: {(preview.Length == 0 ? "(no text)" : preview)}", 320);
        var status = thread.Workflow == "complete" ? "resolved" : latest.Direction == "inbound" ? "waitingOnUs" : "waitingOnContact";
        string? nextAction = status == "waitingOnUs" ? Clip($"Reply to {who}.", 320) : null;
        var latestSupports = new List<string> { "/digest/currentState", "/workflowSuggestions/status" };
        if (nextAction is not null) latestSupports.Add("/workflowSuggestions/nextAction");
        anchors.Add(Anchor(latest, latest.Text, 0, Encoding.UTF8.GetByteCount(latest.Text), latestSupports.ToArray()));

        var questions = new List<string>();
        if (latest.Direction == "inbound")
        {
            var offset = 0;
            foreach (var sentence in Sentences(latest.Text))
            {
                var start = latest.Text.IndexOf(sentence, offset, StringComparison.Ordinal);
                offset = start + sentence.Length;
                if (!sentence.EndsWith('?') || questions.Count == 20) continue;
                anchors.Add(Anchor(latest, latest.Text, Encoding.UTF8.GetByteCount(latest.Text[..start]), Encoding.UTF8.GetByteCount(sentence),
                    "/openQuestions/" + questions.Count.ToString(CultureInfo.InvariantCulture)));
                questions.Add(Clip(sentence, 320));
            }
        }
        body["digest"] = new { headline, currentState };
        body["workflowSuggestions"] = new { status, nextAction, dueAt = (DateTimeOffset?)null };
        body["openQuestions"] = questions;
        body["commitments"] = Array.Empty<object>();
        body["provenanceAnchors"] = anchors;
        body["modelVersion"] = DigestPolicy;
        body["safetyDisposition"] = "accepted";
        body["generatedAt"] = digest.GeneratedAt;
    }

    private static IEnumerable<string> Sentences(string text)
    {
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] is not ('.' or '?' or '!' or '\n')) continue;
            var sentence = text[start..(i + 1)].Trim();
            if (sentence.Length > 0) yield return sentence;
            start = i + 1;
        }
        if (text[start..].Trim() is { Length: > 0 } rest) yield return rest;
    }

    /// <summary>Text cut to at most the given UTF-8 bytes, on a character boundary.</summary>
    private static string Clip(string text, int maximumBytes)
    {
        var value = new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        while (Encoding.UTF8.GetByteCount(value) > maximumBytes) value = value[..^1];
        return value;
    }
}
