/*
 * Uploads one attachment's bytes with a PUT of a single multipart "file" part, sent with bearer,
 * organization and idempotency headers. It reads the response body under a 1 MiB cap. On success
 * it returns the status, body and ETag. On failure it takes error.code from the body, or falls
 * back to "http_error", clears the body and throws BottleHttpException.
 */
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using System.Net.Http.Headers;

namespace Bottle.Windows.App.Services;

/// <summary>Streams one selected draft attachment; the live shell's document store hands it each upload.</summary>
public sealed class WindowsDraftAttachmentUploader : IDraftAttachmentUploader
{
    private readonly HttpClient _client;
    private const int MaxResponseBytes = 1_048_576;
    public WindowsDraftAttachmentUploader(HttpClient client) => _client = client;

    public async Task<BottleJsonResponse> UploadAsync(AuthorizedOrganizationContext context,
        string draftId, string attachmentId, Stream content, long sizeBytes, string declaredContentType,
        string fileName, string idempotencyKey, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put,
            BottleApiRoutes.DraftAttachment(draftId, attachmentId) + "/content");
        context.Session.Bearer.Authorize(request);
        request.Headers.TryAddWithoutValidation("X-Bottle-Organization-Id", context.OrganizationId);
        request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
        using var multipart = new MultipartFormDataContent();
        using var file = new StreamContent(content);
        // The length is taken from the caller's sizeBytes rather than measured from the stream, so
        // the two must agree.
        file.Headers.ContentLength = sizeBytes;
        // Parse throws FormatException if the declared type is not a valid media type.
        file.Headers.ContentType = MediaTypeHeaderValue.Parse(declaredContentType);
        multipart.Add(file, "file", fileName);
        request.Content = multipart;
        // ResponseHeadersRead stops HttpClient from buffering the body, so only ReadBoundedAsync's
        // cap limits how much is read.
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        var body = await ReadBoundedAsync(response, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var code = "http_error";
            // A body such as {"error":{"code":"x"}} gives "x". Any parse or shape failure, or a
            // null code, keeps "http_error".
            try
            {
                using var json = System.Text.Json.JsonDocument.Parse(body);
                code = json.RootElement.GetProperty("error").GetProperty("code").GetString() ?? code;
            }
            catch (Exception) { }
            Array.Clear(body);
            throw new BottleHttpException(response.StatusCode, code);
        }
        return new BottleJsonResponse(response.StatusCode, body,
            response.Headers.ETag?.ToString());
    }

    /// <summary>
    /// Checks the declared Content-Length first, then the running total, because the header can be
    /// missing or wrong. For example, 1,048,000 bytes already read plus a full 65,536-byte chunk
    /// makes 1,113,536, which is over 1,048,576 and throws.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.Content.Headers.ContentLength > MaxResponseBytes) throw new Bottle.Windows.Core.Contracts.ContractViolationException("Attachment response is too large.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancellationToken);
                if (read == 0) break;
                if (output.Length + read > MaxResponseBytes) throw new Bottle.Windows.Core.Contracts.ContractViolationException("Attachment response is too large.");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
        finally { Array.Clear(buffer); }
    }
}
