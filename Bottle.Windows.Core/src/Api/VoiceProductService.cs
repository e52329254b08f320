/*
 * Fetches voice call detail and transcript text through the JSON transport. The session must first
 * have the communications capability, the omnichannelTimeline feature and voice:transcript:read.
 * GetCallAsync decodes and validates a communications.v1 envelope. GetTranscriptAsync takes a
 * call, requires an available transcript with a version, and fetches plain text bound to that call
 * revision and transcript version. Both go through SendAsync, which turns a 401, 403 or 404 into a
 * cache purge plus SessionGateException, and both zero the response body on every path.
 */
using System.Net;
using System.Net.Http;
using System.Net.Mime;
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Core.Api;

public sealed class VoiceProductService
{
    private readonly IBottleJsonTransport _transport;
    private readonly ScopedResponseCache _cache;

    public VoiceProductService(IBottleJsonTransport transport, ScopedResponseCache cache)
    {
        _transport = transport; _cache = cache;
    }

    public async Task<VoiceCallDetail> GetCallAsync(
        AuthorizedOrganizationContext context,
        string communicationId,
        CancellationToken cancellationToken)
    {
        RequireTranscriptRead(context);
        var response = await SendAsync(
            context, BottleApiRoutes.CommunicationCall(communicationId), cancellationToken);
        try
        {
            var envelope = JsonSerializer.Deserialize<ObjectEnvelope<VoiceCallDetail>>(
                response.Body, CommunicationsJson.StrictOptions)
                ?? throw new ContractViolationException(
                    "Voice call detail decoded to null.");
            if (!envelope.Success
                || envelope.Meta?.ContractVersion != CommunicationsContract.Version)
            {
                throw new ContractViolationException(
                    "Voice call detail contract is unsupported.");
            }
            // The decoded detail must match this organization and the requested communication id.
            VoiceProductContract.Validate(envelope.Data, context.OrganizationId, communicationId);
            return envelope.Data;
        }
        finally
        {
            Array.Clear(response.Body);
        }
    }

    public async Task<string> GetTranscriptAsync(
        AuthorizedOrganizationContext context,
        VoiceCallDetail call,
        CancellationToken cancellationToken)
    {
        RequireTranscriptRead(context);
        // The caller's call object is revalidated against this organization, using its own id,
        // before its fields shape the route.
        VoiceProductContract.Validate(call, context.OrganizationId, call.Id);
        // If the transcript is not available or has a null version, the call fails locally with
        // the state in the message and no request is sent.
        if (call.Transcript.State != "available"
            || call.Transcript.Version is not { } transcriptVersion)
        {
            throw new ContractViolationException(
                $"Transcript is {call.Transcript.State}.");
        }
        BottleJsonResponse response;
        try
        {
            // The route carries the call revision and transcript version, and the response headers
            // must repeat both.
            response = await SendAsync(
                context,
                BottleApiRoutes.CommunicationTranscript(
                    call.Id, call.Revision, transcriptVersion),
                cancellationToken);
        }
        catch (BottleHttpException error)
            when (IsTranscriptLifecycleError(error.Code))
        {
            // A lifecycle code with its expected status rethrows the original exception; a
            // mismatched status throws ContractViolationException instead.
            ValidateTranscriptLifecycleError(error);
            throw;
        }
        try
        {
            // Every condition must hold: content type text/plain with UTF-8 (case-insensitive),
            // headers present, contract call-transcript-disclosure.v1, revision and version
            // headers equal to the requested values, nosniff, a Cache-Control of exactly private
            // and no-store, and a body of 1 to 4,194,304 bytes (4 MiB).
            if (!string.Equals(response.ContentType,
                    "text/plain; charset=utf-8", StringComparison.OrdinalIgnoreCase)
                || response.SafeHeaders is null
                || Header(response, "X-Bottle-Contract-Version")
                    != "call-transcript-disclosure.v1"
                || Header(response, "X-Bottle-Communication-Revision") != call.Revision.ToString()
                || Header(response, "X-Bottle-Transcript-Version") != transcriptVersion.ToString()
                || Header(response, "X-Content-Type-Options") != "nosniff"
                || !IsPrivateNoStore(Header(response, "Cache-Control"))
                || response.Body.Length is < 1 or > 4_194_304)
            {
                throw new ContractViolationException(
                    "Transcript disclosure headers or size are invalid.");
            }
            // The decoder is set to throw on invalid bytes; that exception is turned into a
            // contract violation below.
            return new UTF8Encoding(false, true).GetString(response.Body);
        }
        catch (DecoderFallbackException)
        {
            throw new ContractViolationException(
                "Transcript disclosure is not valid UTF-8.");
        }
        finally
        {
            Array.Clear(response.Body);
        }
    }
    private async Task<BottleJsonResponse> SendAsync(
        AuthorizedOrganizationContext context, string route, CancellationToken cancellationToken)
    {
        try
        {
            return await _transport.SendAsync(
                HttpMethod.Get,
                route,
                context,
                body: null,
                idempotencyKey: null,
                ifMatch: null,
                cancellationToken);
        }
        catch (BottleHttpException error) when (
            error.StatusCode is HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            await _cache.PurgeAndPersistAsync(context, cancellationToken);
            throw new SessionGateException(
                "Voice disclosure authorization was revoked.");
        }
    }

    /// <summary>
    /// A missing header reads as an empty string, which fails every equality check above;
    /// SafeHeaders must be null-checked first.
    /// </summary>
    private static string Header(BottleJsonResponse response, string name) =>
        response.SafeHeaders!.TryGetValue(name, out var value)
            ? value
            : string.Empty;

    /// <summary>
    /// Compares token sets, ignoring order, case, spaces and empty entries. "no-store, Private"
    /// passes, but "private, no-store, max-age=0" fails because of the extra token.
    /// </summary>
    private static bool IsPrivateNoStore(string value) => value.Split(
            ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .ToHashSet(StringComparer.OrdinalIgnoreCase)
        .SetEquals(["private", "no-store"]);

    private static bool IsTranscriptLifecycleError(string code) =>
        code is "transcript_absent" or "transcript_pending"
            or "transcript_failed" or "transcript_withheld" or "transcript_deleted";

    /// <summary>
    /// Absent, pending and failed must arrive as 409 Conflict, while withheld and deleted must
    /// arrive as 410 Gone.
    /// </summary>
    private static void ValidateTranscriptLifecycleError(BottleHttpException error)
    {
        var expectedStatus = error.Code switch
        {
            "transcript_absent" or "transcript_pending" or "transcript_failed" =>
                HttpStatusCode.Conflict,
            "transcript_withheld" or "transcript_deleted" => HttpStatusCode.Gone,
            _ => HttpStatusCode.Conflict,
        };
        if (error.StatusCode != expectedStatus)
        {
            throw new ContractViolationException(
                "Transcript lifecycle response has an invalid status binding.");
        }
    }

    private static void RequireTranscriptRead(AuthorizedOrganizationContext context)
    {
        if (!context.Session.Capabilities.Contains(
                CommunicationsContract.RequiredCapability)
            || !context.Session.FeatureSet.Contains(
                "omnichannelTimeline")
            || !context.Session.PermissionSet.Contains(
                "voice:transcript:read"))
        {
            throw new SessionGateException(
                "Voice transcript disclosure is unavailable.");
        }
    }
}
