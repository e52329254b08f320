/*
 * Builds one bordered card per attachment in a JSON payload, showing the file name plus either a
 * status line or a save action, and an inline thumbnail for JPEG, PNG, GIF and WebP. Image bytes
 * come from the conversation cache first, otherwise from the attachments API. The `current`
 * callback is rechecked after each await, so a superseded view stops adding UI.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using Bottle.Windows.Core.Api;
using global::Windows.Graphics.Imaging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using global::Windows.Storage.Streams;
using Microsoft.UI.Xaml.Media;
using Colors = Microsoft.UI.Colors;

#pragma warning disable CA1001

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window {
	private async Task PreviewAttachmentsAsync(JsonElement value, StackPanel panel, CancellationToken token, LockedOrganizationContext context, Func<bool> current) {
		if (!value.TryGetProperty("attachments", out var values)) return;
		foreach (var item in values.EnumerateArray()) {
			if (!current()) return;
			// A missing or mistyped field throws here, outside the per-item try, so the exception
			// leaves the method and stops the remaining attachments.
			var file = new LockedAttachment(item.GetProperty("attachmentId").GetString()!, item.GetProperty("fileName").GetString()!, item.GetProperty("mediaType").GetString()!, item.GetProperty("sizeBytes").GetInt64(), item.GetProperty("sha256").GetString()!, item.GetProperty("state").GetString()!);
			var stack = new StackPanel { Spacing = 6, MaxWidth = 380, HorizontalAlignment = HorizontalAlignment.Stretch };
			var name = new TextBlock { Text = file.FileName, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis };
			ToolTipService.SetToolTip(name, file.FileName);
			stack.Children.Add(name);
			// The card is added before any await, so the name shows while the preview is still
			// loading.
			panel.Children.Add(new Border { Child = stack, Padding = new(10), CornerRadius = new(12), BorderThickness = new(1), BorderBrush = new SolidColorBrush(Colors.Gray) });
			// Only "available" gets a save action; "scanning" shows a preparing message and any
			// other state shows unavailable.
			if (file.State != "available") { stack.Children.Add(new TextBlock { Text = file.State == "scanning" ? "Preparing attachment…" : "Attachment unavailable", TextWrapping = TextWrapping.Wrap }); continue; }
			stack.Children.Add(Action("Save attachment", () => DisclosePickedAttachmentAsync(file, current), false, false));
			if (file.MediaType is not ("image/jpeg" or "image/png" or "image/gif" or "image/webp")) continue;
			byte[]? bytes = null;
			try {
				bytes = await _runtime.ConversationCache.AttachmentAsync(file, token);
				if (bytes == null) {
					// A runtime that is not ready ends the whole loop, not just this attachment.
					if (!_runtime.IsReady) return;
					var document = await _runtime.Attachments.ReadAsync(context, file.AttachmentId, token);
					if (!current()) return;
					// Freshly read metadata must match the card's attachment; a mismatch lands in
					// the generic catch and shows the fallback text.
					if (document.Attachment != file) throw new InvalidDataException("Attachment changed.");
					var content = await _runtime.Attachments.ReadContentAsync(context, file, null, token);
					// The copy error is held so the content is disposed first, then rethrown with
					// its original stack trace.
					Exception? copyError = null;
					try {
						using var memory = new MemoryStream();
						await content.Content.CopyToAsync(memory, token);
						bytes = memory.ToArray();
					} catch (Exception ex) { copyError = ex; }
					await content.DisposeAsync();
					if (copyError != null) ExceptionDispatchInfo.Capture(copyError).Throw();
				}
				if (!current()) return;
				var stream = new InMemoryRandomAccessStream();
				try {
					using var writer = new DataWriter(stream);
					writer.WriteBytes(bytes);
					await writer.StoreAsync();
					stream.Seek(0);
					var decoder = await BitmapDecoder.CreateAsync(stream);
					if (!current() || decoder.PixelWidth == 0 || decoder.PixelHeight == 0) return;
					// Caps the longer side at 720 without upscaling: 2000×1000 gives scale 0.36
					// and 720×360, while 500×400 keeps scale 1.
					var scale = Math.Min(1, 720d / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
					var source = new BitmapImage { DecodePixelWidth = Math.Max(1, (int)(decoder.PixelWidth * scale)), DecodePixelHeight = Math.Max(1, (int)(decoder.PixelHeight * scale)) };
					// Rewinds because the decoder has already read the stream.
					stream.Seek(0);
					await source.SetSourceAsync(stream);
					if (!current()) return;
					var image = new Image { Source = source, MaxWidth = 360, MaxHeight = 320, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
					AutomationProperties.SetName(image, file.FileName);
					stack.Children.Insert(0, image);
				} finally { stream.Dispose(); }
			} catch (OperationCanceledException) { return; } catch {
				if (current()) stack.Children.Add(new TextBlock { Text = "Preview unavailable. Use Save attachment.", TextWrapping = TextWrapping.Wrap });
			} finally { if (bytes != null) CryptographicOperations.ZeroMemory(bytes); }
		}
	}
}
