using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Channels;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

/// <summary>
/// This is the single send path for the product services. Reads pass null for the body, the
/// idempotency key and If-Match.
/// </summary>
public interface IBottleJsonTransport
{
    /// <summary>
    /// Callers zero the returned body after decoding, so a response must not share its buffer with
    /// anything still in use.
    /// </summary>
    Task<BottleJsonResponse> SendAsync(
        HttpMethod method,
        string route,
        AuthorizedOrganizationContext context,
        object? body = null,
        string? idempotencyKey = null,
        string? ifMatch = null,
        CancellationToken cancellationToken = default);
}

public interface IDraftAttachmentUploader
{
    Task<BottleJsonResponse> UploadAsync(
        AuthorizedOrganizationContext context,
        string draftId,
        string attachmentId,
        Stream content,
        long sizeBytes,
        string declaredContentType,
        string fileName,
        string idempotencyKey,
        CancellationToken cancellationToken);
}

/// <summary>One-way strictly bounded inbound attachment transfer.</summary>
public interface IInboundAttachmentTransport
{
    Task CopyToAsync(
        string route,
        AuthorizedOrganizationContext context,
        Stream destination,
        long maximumBytes,
        CancellationToken cancellationToken);
}

public enum LockedCredentialKind
{
    Anonymous, AccessToken, RefreshToken, RealtimeTicket, ReceiverActivation, ReceiverRefresh,
}

/// <summary>
/// Message, EmailMessage and MessagingPage name the same communication-content disclosure
/// (communication.disclose) as Communication.
/// </summary>
public enum LockedDisclosureKind
{
    Communication, Recording, Transcript,
    Message = Communication, EmailMessage = Communication, MessagingPage = Communication,
}

public enum LockedResponseKind { Json, Binary, EventStream, Empty }

/// <summary>
/// Fresh and CurrentPreferred ask for the same read as NetworkPreferred: the network first, the
/// protected cache only when the transport fails.
/// </summary>
public enum ReadConnectivity
{
    NetworkPreferred, ProtectedCacheOnly,
    Fresh = NetworkPreferred, CurrentPreferred = NetworkPreferred,
}
