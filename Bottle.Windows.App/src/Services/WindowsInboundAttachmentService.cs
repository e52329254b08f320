/*
 * Writes an inbound attachment's content into a freshly named file in the app's temporary folder.
 * It then either hands that file to the system launcher for preview or copies it over a
 * destination the caller chooses. Creating each new temporary file first sweeps out old prefixed
 * files. The content service always receives the shared organization context and a preview flag
 * that selects which form of the content to send.
 */
using Windows.Storage;
using Windows.System;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.App.Services;

/// <summary>
/// Streams inbound attachment content outside Core through a per-operation
/// temporary file. A launched preview stays in the temporary folder until a
/// later operation removes it once it is older than 24 hours.
/// </summary>
public sealed class WindowsInboundAttachmentService
{
    private readonly InboundAttachmentContentService _content;
    private readonly AuthorizedOrganizationContext _context;

    public WindowsInboundAttachmentService(
        InboundAttachmentContentService content,
        AuthorizedOrganizationContext context)
    {
        _content = content;
        _context = context;
    }

    public async Task<bool> PreviewAsync(
        MailAttachment attachment,
        CancellationToken cancellationToken)
    {
        var file = await CreateTemporaryAsync(attachment.FileName);
        bool launched;
        try
        {
            await TransferToFileAsync(attachment, preview: true, file, cancellationToken);
            launched = await Launcher.LaunchFileAsync(file);
        }
        catch
        {
            // Cleanup here runs only on failure. After a successful transfer the file stays, even
            // when the launch returns false, and is left for the 24-hour sweep to remove.
            await DeleteTemporaryAsync(file);
            throw;
        }

        return launched;
    }

    public async Task SaveAsync(
        MailAttachment attachment,
        StorageFile destination,
        CancellationToken cancellationToken)
    {
        var file = await CreateTemporaryAsync(attachment.FileName);
        try
        {
            await TransferToFileAsync(attachment, preview: false, file, cancellationToken);
            // Checking cancellation after the transfer keeps a cancelled operation from
            // overwriting the destination. The finally block removes the temporary copy in every
            // outcome.
            cancellationToken.ThrowIfCancellationRequested();
            await file.CopyAndReplaceAsync(destination);
        }
        finally
        {
            await DeleteTemporaryAsync(file);
        }
    }

    private async Task TransferToFileAsync(
        MailAttachment attachment,
        bool preview,
        StorageFile file,
        CancellationToken cancellationToken)
    {
        await using var destination = await file.OpenStreamForWriteAsync();
        // Truncating to zero leaves the file holding only the bytes the content service writes.
        destination.SetLength(0);
        await _content.TransferAsync(
            _context,
            attachment,
            preview,
            destination,
            cancellationToken);
    }

    private static async Task<StorageFile> CreateTemporaryAsync(string sourceName)
    {
        await CleanupStalePreviewsAsync();
        var extension = Path.GetExtension(sourceName);
        // Path.GetExtension keeps the leading dot, so "report.pdf" gives ".pdf" and is kept. An
        // extension containing a space, as in ".p df", or one longer than 16 characters is
        // dropped, and the file gets no extension.
        if (extension.Length > 16 ||
            extension.Any(value => !char.IsAsciiLetterOrDigit(value) && value is not '.'))
        {
            extension = string.Empty;
        }

        // The name is "Bottle-" followed by 32 hex digits and the extension. FailIfExists makes a
        // name clash an error instead of reusing an existing file.
        return await ApplicationData.Current.TemporaryFolder.CreateFileAsync(
            $"Bottle-{Guid.NewGuid():N}{extension}",
            CreationCollisionOption.FailIfExists);
    }

    private static async Task CleanupStalePreviewsAsync()
    {
        var cutoff = DateTimeOffset.UtcNow.AddHours(-24);
        var files = await ApplicationData.Current.TemporaryFolder.GetFilesAsync();
        // Only the first 256 prefixed files listed are examined per call, and this limit applies
        // before the age check. A larger backlog is therefore cleared over several operations.
        foreach (var file in files
            .Where(value => value.Name.StartsWith("Bottle-", StringComparison.Ordinal))
            .Take(256))
        {
            if (file.DateCreated < cutoff) await DeleteTemporaryAsync(file);
        }
    }

    private static async Task DeleteTemporaryAsync(StorageFile file)
    {
        // A file that no longer exists counts as deleted; any other error propagates to the
        // caller.
        try { await file.DeleteAsync(StorageDeleteOption.PermanentDelete); }
        catch (FileNotFoundException) { }
    }
}
