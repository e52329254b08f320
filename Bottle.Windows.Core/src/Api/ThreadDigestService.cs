/*
 * Reads, requests and deletes an email thread's AI digest through the JSON transport, and checks
 * the session's capabilities, features and permissions before any request is sent. Every call
 * turns a 401, 403 or 404 into a cache purge followed by SessionGateException, so revoked access
 * also drops the organization's cached data. A response must be a successful envelope tagged
 * thread-digest.v1. Reads and requests are then checked by ThreadDigestContract, and successful
 * mutations invalidate the digest, email-thread and all-prefixed cache entries. Every path zeroes
 * the raw response bytes once decoding ends.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Core.Api;

public sealed class ThreadDigestService
{
    private readonly IBottleJsonTransport _transport;
    /// <summary>
    /// Scoped cache that is purged when access is revoked or a digest is unavailable, and
    /// invalidated by prefix after mutations.
    /// </summary>
    private readonly ScopedResponseCache _cache;

    public ThreadDigestService(IBottleJsonTransport transport, ScopedResponseCache cache)
    {
        _transport = transport; _cache = cache;
    }

    /// <summary>
    /// priorSource is only passed to ThreadDigestContract.ValidateProduct, together with the
    /// organization and thread ids.
    /// </summary>
    public async Task<ThreadDigestResult> GetAsync(
        AuthorizedOrganizationContext context,
        string threadId,
        ThreadDigestSource priorSource,
        CancellationToken cancellationToken)
    {
        // Runs before sending, so a session without the digest permissions never reaches the
        // network.
        RequireCurrentRead(context);
        BottleJsonResponse response;
        try
        {
            response = await _transport.SendAsync(
                HttpMethod.Get,
                BottleApiRoutes.EmailThreadDigest(threadId),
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
            // The purge is awaited before throwing, so cached data is already gone when callers
            // see the gate failure; other HTTP statuses propagate unchanged.
            await _cache.PurgeAndPersistAsync(context, cancellationToken);
            throw new SessionGateException("Thread digest authorization was revoked.");
        }
        try
        {
            // A JSON null body becomes ContractViolationException instead of a null result.
            var envelope = JsonSerializer.Deserialize<ObjectEnvelope<ThreadDigestResult>>(
                response.Body,
                CommunicationsJson.StrictOptions)
                ?? throw new ContractViolationException(
                    "Thread digest response decoded to null.");
            if (!envelope.Success
                || envelope.Meta?.ContractVersion != "thread-digest.v1")
            {
                throw new ContractViolationException(
                    "Thread digest response contract is unsupported.");
            }
            ThreadDigestContract.ValidateProduct(
                envelope.Data,
                context.OrganizationId,
                threadId,
                priorSource);
            // An unavailable digest, or one that lists deleted artifacts, purges the whole scope;
            // the result is still returned.
            if (envelope.Data.State == "unavailable"
                || envelope.Data.DeletedArtifactIds is { Count: > 0 })
            {
                await _cache.PurgeAndPersistAsync(context, cancellationToken);
            }
            return envelope.Data;
        }
        finally
        {
            // Runs on success and on any failure, including contract errors, and wipes only the
            // raw bytes, not the decoded object.
            Array.Clear(response.Body);
        }
    }

    public Task<ThreadDigestResult> RequestAsync(
        AuthorizedOrganizationContext context,
        string threadId,
        string idempotencyKey,
        ThreadDigestSource priorSource,
        CancellationToken cancellationToken) => MutateAsync(
        HttpMethod.Post,
        context,
        threadId,
        idempotencyKey,
        priorSource,
        cancellationToken);

    public Task<ThreadDigestResult> DeleteAsync(
        AuthorizedOrganizationContext context,
        string threadId,
        string idempotencyKey,
        ThreadDigestSource priorSource,
        CancellationToken cancellationToken) => MutateAsync(
        HttpMethod.Delete,
        context,
        threadId,
        idempotencyKey,
        priorSource,
        cancellationToken);

    /// <summary>
    /// Shared by POST (request) and DELETE; the idempotency key goes both to the transport argument
    /// and into the ThreadDigestCommand body.
    /// </summary>
    private async Task<ThreadDigestResult> MutateAsync(
        HttpMethod method,
        AuthorizedOrganizationContext context,
        string threadId,
        string idempotencyKey,
        ThreadDigestSource priorSource,
        CancellationToken cancellationToken)
    {
        // Needs the read and request permissions, and validates the thread id and idempotency key
        // locally before sending.
        RequireCurrentRequest(context);
        ClientDeviceContract.RequireIdentifier(threadId, "thread digest thread");
        MailProductContract.RequireIdempotencyKey(idempotencyKey);
        BottleJsonResponse response;
        try
        {
            response = await _transport.SendAsync(
                method,
                BottleApiRoutes.EmailThreadDigest(threadId),
                context,
                body: new ThreadDigestCommand(idempotencyKey),
                idempotencyKey,
                ifMatch: null,
                cancellationToken);
        }
        catch (BottleHttpException error) when (
            error.StatusCode is HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            await _cache.PurgeAndPersistAsync(context, cancellationToken);
            throw new SessionGateException("Thread digest request authorization was revoked.");
        }
        try
        {
            var envelope = JsonSerializer.Deserialize<ObjectEnvelope<ThreadDigestResult>>(
                response.Body,
                CommunicationsJson.StrictOptions)
                ?? throw new ContractViolationException("Thread digest mutation decoded to null.");
            if (!envelope.Success
                || envelope.Meta?.ContractVersion != "thread-digest.v1")
            {
                throw new ContractViolationException(
                    "Thread digest mutation contract is unsupported.");
            }
            // A delete must return a tombstone: state notGenerated, the same thread id, no digest
            // id, and a non-empty list of deleted artifact ids with no ordinal duplicates. For
            // example, ["a","a"] has 1 distinct id out of 2, so it is rejected.
            if (method == HttpMethod.Delete
                && (envelope.Data.State != "notGenerated"
                    || envelope.Data.ThreadId != threadId
                    || envelope.Data.Id is not null
                    || envelope.Data.DeletedArtifactIds is not { Count: > 0 } deleted
                    || deleted.Distinct(StringComparer.Ordinal).Count() != deleted.Count))
            {
                throw new ContractViolationException(
                    "Thread digest delete did not tombstone an artifact.");
            }
            if (method == HttpMethod.Delete)
            {
                // Not null here, because the check above required a non-empty list for deletes.
                foreach (var artifactId in envelope.Data.DeletedArtifactIds!)
                {
                    ClientDeviceContract.RequireIdentifier(artifactId, "deleted thread digest");
                }
            }
            else
            {
                ThreadDigestContract.ValidateProduct(
                    envelope.Data,
                    context.OrganizationId,
                    threadId,
                    priorSource);
            }
            // Reached only after validation passes, so a contract failure leaves the cache
            // untouched.
            await _cache.InvalidatePrefixesAndPersistAsync(
                context,
                ["thread-digest:", "email-thread:", "all:"],
                cancellationToken);
            return envelope.Data;
        }
        finally
        {
            Array.Clear(response.Body);
        }
    }
    /// <summary>
    /// Rejects a context whose organization, authorization revision or cache generation differs
    /// from its session. It also rejects a session that lacks the communications or ai-artifacts
    /// capability, the aiSummaries feature, or the mail:read or communication:summary:read
    /// permission.
    /// </summary>
    private static void RequireCurrentRead(AuthorizedOrganizationContext context)
    {
        var session = context.Session;
        if (context.OrganizationId != session.OrganizationId
            || context.AuthorizationRevision != session.AuthorizationRevision
            || context.CacheGeneration != session.CacheGeneration
            || !session.Capabilities.Contains(CommunicationsContract.RequiredCapability)
            || !session.Capabilities.Contains("ai-artifacts.v1")
            || !session.FeatureSet.Contains("aiSummaries")
            || !session.PermissionSet.Contains("mail:read")
            || !session.PermissionSet.Contains("communication:summary:read"))
        {
            throw new SessionGateException("Thread digest read capability is unavailable.");
        }
    }
    /// <summary>
    /// Adds communication:summary:request on top of every read requirement.
    /// </summary>
    private static void RequireCurrentRequest(AuthorizedOrganizationContext context)
    {
        RequireCurrentRead(context);
        if (!context.Session.PermissionSet.Contains("communication:summary:request"))
        {
            throw new SessionGateException("Thread digest request capability is unavailable.");
        }
    }
}
