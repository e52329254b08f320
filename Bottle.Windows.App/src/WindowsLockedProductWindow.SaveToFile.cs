/*
 * Saves locked conversation content, either an attachment or a voice recording, to a file the user
 * picks. Attachments are read from the conversation cache when present; otherwise the attachment
 * record is read again and its content downloaded. Recordings are written only after a confirmed
 * disclosure whose fields match the selected voice activity, and the streamed bytes are checked
 * against the disclosed size and media type. Both paths open a save picker owned by this window,
 * recheck that the work is still current after awaits, and truncate the target file to zero length
 * if copying fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Streams;
using Bottle.Windows.Core.Api;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window
{
    /// <summary>
    /// The caller supplies isCurrent, which is checked after each await so results are dropped once
    /// the caller reports the work is no longer current.
    /// </summary>
    private async Task DisclosePickedAttachmentAsync(
        LockedAttachment attachment,
        Func<bool> isCurrent)
    {
        var context = _runtime.Context;
        var generation = _runtime.CurrentWorkScope;
        var picker = new global::Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = SafeFileName(attachment.FileName) };
        var extension = System.IO.Path.GetExtension(picker.SuggestedFileName);
        // The picker needs at least one file type, so a name such as "report.pdf" offers ".pdf",
        // and a name without an extension falls back to ".bin".
        picker.FileTypeChoices.Add("Attachment", [extension.Length > 0 ? extension : ".bin"]);
        // Desktop WinUI pickers need an owner window handle before they can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file is null || !isCurrent()) return;

        byte[]? cachedCiphertext = await _runtime.ConversationCache.AttachmentAsync(attachment, _lifetime.Token);
        LockedAttachmentContent? downloaded = null;
        if (cachedCiphertext is null)
        {
            // On a cache miss the content can only come from the runtime, so a runtime that is not
            // ready ends the save with an error.
            if (!_runtime.IsReady) throw new IOException("This attachment is not cached.");
            var current = await _runtime.Attachments.ReadAsync(context, attachment.AttachmentId, _lifetime.Token);
            if (!isCurrent()) return;
            // If the freshly read attachment differs from the one that was disclosed, the save
            // stops instead of writing different content.
            if (current.Attachment != attachment)
                throw new InvalidDataException("Attachment changed after disclosure.");
        }
        if (cachedCiphertext is null)
            downloaded = await _runtime.Attachments.ReadContentAsync(context, attachment, null, _lifetime.Token);

        try
        {
            // The source is either the downloaded content stream or a read-only stream over the
            // cached bytes.
            await using Stream source = cachedCiphertext is null
                ? downloaded!.Content
                : new MemoryStream(cachedCiphertext, writable: false);
            if (!isCurrent()) return;

            await using var target = await file.OpenStreamForWriteAsync();
            // Clearing an existing file first means a shorter attachment leaves none of the old
            // bytes behind.
            target.SetLength(0);
            try
            {
                await source.CopyToAsync(target, _lifetime.Token);
                // This throws instead of returning, so the catch below still empties the partly
                // written file.
                if (!isCurrent()) throw new InvalidOperationException("Attachment access changed.");
            }
            catch
            {
                target.SetLength(0);
                throw;
            }
            finally
            {
                // The cached bytes are zeroed after copying, whether the copy succeeded or failed.
                if (cachedCiphertext is not null)
                    CryptographicOperations.ZeroMemory(cachedCiphertext);
            }
        }
        finally
        {
            if (downloaded is not null) await downloaded.DisposeAsync();
        }
    }

    private async Task SavePickedRecordingAsync()
    {
        var selectedActivity = SelectedActivity;
        if (selectedActivity is null
            || selectedActivity.Channel != "voice"
            || selectedActivity.RecordingState != "available") return;
        // The epoch is captured so results that arrive after _activityEpoch changes can be
        // discarded.
        var epoch = _activityEpoch;
        var outcome = await RequestDisclosureAsync(
            LockedDisclosureKind.Recording,
            selectedActivity.CommunicationId,
            selectedActivity.Revision);
        if (epoch != _activityEpoch || !_runtime.IsReady || _lifetime.IsCancellationRequested) return;
        if (outcome is not LockedDisclosureOutcome.Confirmed confirmed)
        {
            _activityStatus.Text = "Recording disclosure outcome is unknown. Choose Save recording again to retry the same request.";
            return;
        }

        var representation = confirmed.Disclosure.Representation;
        var recordingId = representation.GetProperty("recordingId").GetString()!;
        var mediaType = representation.GetProperty("mediaType").GetString()!;
        var sizeBytes = representation.GetProperty("sizeBytes").GetInt64();
        // The disclosure has to point at this activity, have a size from 1 byte to 1 GiB, use an
        // audio media type, and name a matching content path, such as
        // "/api/v2/recordings/r1/content" for recording id "r1".
        var valid = representation.GetProperty("communicationId").GetString() == selectedActivity.CommunicationId
            && sizeBytes is >= 1 and <= 1_073_741_824
            && mediaType.StartsWith("audio/", StringComparison.Ordinal)
            && representation.GetProperty("contentPath").GetString()
                == $"/api/v2/recordings/{recordingId}/content";
        if (!valid) throw new InvalidDataException("Recording disclosure binding is invalid.");

        var picker = new global::Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = "Bottle recording" };
        // For example, "audio/x-wav" maps to ".wav", while "audio/ogg" falls through to ".audio".
        picker.FileTypeChoices.Add("Audio recording", [mediaType switch
        {
            "audio/mpeg" or "audio/mp3" => ".mp3",
            "audio/wav" or "audio/wave" or "audio/x-wav" => ".wav",
            _ => ".audio"
        }]);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file is null || epoch != _activityEpoch || !_runtime.IsReady || _lifetime.IsCancellationRequested) return;

        await using var response = await _runtime.Executor.ExecuteAsync(
            "recording.content.read",
            new LockedOperationRequest(new Dictionary<string, string> { ["recordingId"] = recordingId }),
            _runtime.Context,
            _lifetime.Token);
        // The response must be binary, and its length and content type must equal the disclosed
        // values.
        if (response.Kind != LockedResponseKind.Binary
            || response.Stream is null
            || response.ContentLength != sizeBytes
            || response.ContentType != mediaType)
            throw new InvalidDataException("Recording content does not match disclosure.");

        await using var target = await file.OpenStreamForWriteAsync();
        target.SetLength(0);
        var buffer = new byte[80 * 1024];
        long copied = 0;
        try
        {
            int count;
            while ((count = await response.Stream.ReadAsync(buffer, _lifetime.Token)) != 0)
            {
                copied += count;
                // The size is checked before each write, so excess bytes never reach the file:
                // with sizeBytes 100, reads of 80 and then 30 bring the total to 110, which throws
                // before the second chunk is written.
                if (copied > sizeBytes)
                    throw new InvalidDataException("Recording exceeded its disclosed size.");
                await target.WriteAsync(buffer.AsMemory(0, count), _lifetime.Token);
            }
            // A stream that ends early is also rejected.
            if (copied != sizeBytes)
                throw new InvalidDataException("Recording ended before its disclosed size.");
            _activityStatus.Text = "Recording saved.";
        }
        catch
        {
            // On any failure, the file is emptied and the error is rethrown.
            target.SetLength(0);
            throw;
        }
    }
}
