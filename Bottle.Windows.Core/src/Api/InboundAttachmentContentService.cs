/*
 * Streams one inbound mail attachment into a caller-supplied writable stream after session and
 * capability checks, then maps transport errors. A locked response with the quarantine code
 * becomes an unavailability error. A 401, 403 or 404 first purges and persists the scoped response
 * cache, then fails the session gate.
 */
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using System.Net;

namespace Bottle.Windows.Core.Api;

public sealed class InboundAttachmentContentService(
    IInboundAttachmentTransport transport,
    ScopedResponseCache cache)
{
    /// <summary>
    /// 25 × 1024 × 1024 = 26,214,400 bytes, passed to the transport as the copy limit.
    /// </summary>
    public const long MaximumBytes = 25L * 1024 * 1024;

    public async Task TransferAsync(
        AuthorizedOrganizationContext context, MailAttachment attachment, bool preview,
        Stream destination, CancellationToken cancellationToken)
    {
        MailCapabilityGate.RequireRead(context);
        // Both failures share one message, so callers cannot tell a missing capability from a
        // non-writable stream.
        if (!context.Session.Capabilities.Contains("mail-content.v1") || !destination.CanWrite)
            throw new SessionGateException("Mail attachment disclosure is unavailable.");
        var action = MailProductContract.RequireInboundAttachmentAction(attachment, preview);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            await transport.CopyToAsync(action, context, destination, MaximumBytes, cancellationToken);
            // A cancellation requested after the copy returns still surfaces to the caller.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (BottleHttpException exception) when (exception.StatusCode == HttpStatusCode.Locked &&
            exception.Code == "content_quarantined")
        {
            throw new InboundAttachmentUnavailableException("quarantined");
        }
        catch (BottleHttpException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or
            HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            // The purge is awaited before throwing, so a failing purge surfaces instead of the
            // gate error.
            await cache.PurgeAndPersistAsync(context, cancellationToken);
            throw new SessionGateException("Attachment authorization was revoked.");
        }
    }
}
