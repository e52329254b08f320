using System.Security.Cryptography;
using Bottle.Windows.App.Services;
using Bottle.Windows.Core.Api;
using Microsoft.UI.Xaml;

namespace Bottle.Windows.App;

/// <summary>
/// Moves received attachments out of the workspace: reads their bytes (the protected conversation
/// cache first, then the attachment content operation) and saves them to a file the user picks.
/// The metadata is read again before any content, so a changed or withdrawn attachment is refused.
/// </summary>
internal sealed class WindowsAttachmentExchange(WindowsLockedProductApiRuntime runtime)
{
    /// <summary>One attachment's name, media type and complete content.</summary>
    public sealed record SendingAttachment(string FileName, string MediaType, byte[] Content);

    public static bool IsImage(string? mediaType) =>
        mediaType is "image/jpeg" or "image/png" or "image/gif" or "image/webp";

    public static string SafeFileName(string value) => WindowsLockedProductWindow.SafeFileName(value);

    /// <summary>
    /// Returns the attachment's content and its current media type. A listed media type that no
    /// longer matches the stored one is refused rather than shown under the wrong type.
    /// </summary>
    public async Task<(SendingAttachment Data, string MediaType)> ReadReceivedAsync(
        LockedOrganizationContext? context, string attachmentId, string expectedMediaType, CancellationToken token)
    {
        var scope = context ?? runtime.Context;
        var attachment = (await runtime.Attachments.ReadAsync(scope, attachmentId, token)).Attachment;
        if (attachment.State != "available")
            throw new InvalidDataException("Attachment is not available.");
        if (expectedMediaType.Length > 0 &&
            !string.Equals(attachment.MediaType, expectedMediaType, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Attachment type changed.");
        byte[]? bytes = null;
        try { bytes = await runtime.ConversationCache.AttachmentAsync(attachment, token); }
        catch (Bottle.Windows.Core.State.ConversationCacheScopeException) { }
        if (bytes is null)
        {
            await using var content = await runtime.Attachments.ReadContentAsync(scope, attachment, null, token);
            using var memory = new MemoryStream();
            await content.Content.CopyToAsync(memory, token);
            bytes = memory.ToArray();
        }
        if (bytes.LongLength != attachment.SizeBytes)
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw new InvalidDataException("Attachment size changed.");
        }
        return (new SendingAttachment(attachment.FileName, attachment.MediaType, bytes), attachment.MediaType);
    }

    /// <summary>
    /// Asks for a destination, then writes the whole attachment there. A failed write leaves an
    /// empty file rather than partial content; the bytes held in memory are wiped either way.
    /// </summary>
    public async Task SaveReceivedAsync(Window owner, LockedOrganizationContext? context, string attachmentId,
        string fileName, string mediaType, CancellationToken token)
    {
        var suggested = SafeFileName(fileName);
        var picker = new global::Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = suggested };
        var extension = Path.GetExtension(suggested);
        picker.FileTypeChoices.Add("Attachment", [extension.Length > 0 ? extension : ".bin"]);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(owner));
        var file = await picker.PickSaveFileAsync();
        if (file is null) return;
        var (data, _) = await ReadReceivedAsync(context, attachmentId, mediaType, token);
        try
        {
            await using var target = await file.OpenStreamForWriteAsync();
            target.SetLength(0);
            try
            {
                await target.WriteAsync(data.Content, token);
                await target.FlushAsync(token);
            }
            catch
            {
                target.SetLength(0);
                throw;
            }
        }
        finally { CryptographicOperations.ZeroMemory(data.Content); }
    }
}
