using System.Security.Cryptography;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Session;
using Windows.Storage;
using Windows.Storage.AccessCache;

namespace Bottle.Windows.App.Services;

/// <summary>
/// Holds the documents a user picked for draft attachments. Each is kept in the app's future
/// access list under a token, so a transfer interrupted by a restart reaches the same file again;
/// only the token, name, type, size and hash leave this class, never the content.
/// </summary>
public sealed class WindowsDraftDocumentStore
{
    /// <summary>
    /// 20 MiB, the Bottle limit for one draft attachment.
    /// </summary>
    private const long MaximumBytes = 20L * 1024 * 1024;
    private readonly IDraftAttachmentUploader? _uploader;

    public WindowsDraftDocumentStore(IDraftAttachmentUploader? uploader = null) => _uploader = uploader;

    public async Task<DraftDocumentReference> RegisterAsync(StorageFile file, CancellationToken cancellationToken)
    {
        var properties = await file.GetBasicPropertiesAsync().AsTask(cancellationToken);
        if ((long)properties.Size > MaximumBytes)
            throw new InvalidOperationException("The selected file exceeds the attachment limit.");
        var content = await ReadAsync(file, cancellationToken);
        try
        {
            var token = StorageApplicationPermissions.FutureAccessList.Add(file);
            return new DraftDocumentReference(token, file.Name, ContentType(file.ContentType), content.LongLength,
                Convert.ToHexStringLower(SHA256.HashData(content)));
        }
        finally
        {
            Array.Clear(content);
        }
    }

    /// <summary>
    /// Forgets the document; a token already released is ignored.
    /// </summary>
    public void Release(string token)
    {
        if (StorageApplicationPermissions.FutureAccessList.ContainsItem(token))
        {
            StorageApplicationPermissions.FutureAccessList.Remove(token);
        }
    }

    /// <summary>
    /// Streams the registered document to its staged draft attachment. The file is read again and
    /// must still have the size and hash recorded at selection, so a changed file is never sent.
    /// </summary>
    public async Task UploadAsync(AuthorizedOrganizationContext context, string draftId, string attachmentId,
        string token, long sizeBytes, string sha256, string declaredContentType, string fileName,
        string idempotencyKey, CancellationToken cancellationToken)
    {
        if (_uploader is null)
            throw new InvalidOperationException("Draft attachment upload is unavailable.");
        if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(token))
            throw new InvalidOperationException("The selected file is no longer available.");
        var file = await StorageApplicationPermissions.FutureAccessList.GetFileAsync(token).AsTask(cancellationToken);
        var content = await ReadAsync(file, cancellationToken);
        try
        {
            if (content.LongLength != sizeBytes ||
                !string.Equals(Convert.ToHexStringLower(SHA256.HashData(content)), sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The selected file changed after it was chosen.");
            using var stream = new MemoryStream(content, writable: false);
            await _uploader.UploadAsync(context, draftId, attachmentId, stream, sizeBytes, declaredContentType, fileName,
                idempotencyKey, cancellationToken);
        }
        finally
        {
            Array.Clear(content);
        }
    }

    private static async Task<byte[]> ReadAsync(StorageFile file, CancellationToken cancellationToken)
    {
        await using var input = await file.OpenStreamForReadAsync();
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancellationToken);
                if (read == 0) break;
                // The check runs before writing, so no more than the limit is ever held.
                if (output.Length + read > MaximumBytes)
                    throw new InvalidOperationException("The selected file exceeds the attachment limit.");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
        finally
        {
            Array.Clear(buffer);
        }
    }

    /// <summary>
    /// Bottle accepts a lower-case type/subtype; anything else is sent as a plain byte stream.
    /// </summary>
    private static string ContentType(string value)
    {
        var type = value.Trim().ToLowerInvariant();
        return System.Text.RegularExpressions.Regex.IsMatch(type,
            "^[a-z0-9][a-z0-9!#$&^_.+-]{0,126}/[a-z0-9][a-z0-9!#$&^_.+-]{0,126}$")
            ? type
            : "application/octet-stream";
    }
}
