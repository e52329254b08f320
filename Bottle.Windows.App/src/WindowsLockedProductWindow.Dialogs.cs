/*
 * Builds and shows the profile dialog from the runtime's profile read, with an optional avatar,
 * and opens support after the dialog closes if its Support button was pressed.
 * ShowProtectedDialogAsync is the shared way to show a modal dialog: it records the dialog as the
 * protected one, updates observation visibility, hides the dialog when the window lifetime is
 * cancelled, and clears that record afterward. A command epoch captured before each await is
 * checked again afterward, so results that arrive after a newer command has started are dropped.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using Bottle.Windows.App.Services;
using Bottle.Windows.Core;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window
{
    private enum WorkspaceFailureStage { Workspace, CatalogPaging, ConversationOpen, MessageRead, MailOpen, MailRead, Composer, Directory, Action, ReadState, VisibleObservation, ActivityLoad }
    private async Task PresentProfileAsync()
    {
        await this._refreshSession();

        if (!this._runtime.IsReady || this._lifetime.IsCancellationRequested)
        {
            return;
        }

        // Captured before the read so the checks below can tell whether another command began
        // while this one was awaiting.
        long epoch = this._runtime.CaptureCurrentCommandEpoch();
        LockedUserProfile profile;

        LockedETagged<LockedUserProfile> tagged = await this._runtime.Profile.ReadAsync(this._runtime.Context, this._lifetime.Token);
        if (!this._runtime.IsReady || this._lifetime.IsCancellationRequested || !this._runtime.IsCurrentCommandEpoch(epoch))
        {
            return;
        }
        profile = tagged.Value;
        StackPanel body = new() { Spacing = 12 };
        PersonPicture picture = new() { DisplayName = profile.User.DisplayName, Width = 64, Height = 64, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left };
        body.Children.Add(picture);
        string? avatarId = profile.User.AvatarId;

        // Avatar errors other than cancellation are swallowed, so the dialog still opens without a
        // picture.
        if (avatarId != null)
        {
            try
            {
                byte[] avatar = await this._runtime.Profile.ReadAvatarAsync(this._runtime.Context, avatarId, this._lifetime.Token);
                using InMemoryRandomAccessStream stream = new();
                // The writer is detached before disposal so the stream stays open for the image.
                using (DataWriter writer = new(stream))
                {
                    writer.WriteBytes(avatar);
                    await writer.StoreAsync();
                    writer.DetachStream();
                }

                // Writing left the position at the end, so it is rewound before decoding.
                stream.Seek(0);
                // Decodes at 128 pixels for a 64-pixel picture, which is twice the display width.
                BitmapImage image = new() { DecodePixelWidth = 128 };
                await image.SetSourceAsync(stream);

                // A stale command still reaches the epoch check below, which then returns without
                // showing the dialog.
                if (this._runtime.IsCurrentCommandEpoch(epoch))
                {
                    picture.ProfilePicture = image;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the whole method, so no dialog is shown.
                return;
            }
            catch
            {
            }
        }

        if (!this._runtime.IsCurrentCommandEpoch(epoch) || this._lifetime.IsCancellationRequested)
        {
            return;
        }

        foreach (string text in new[] { profile.User.DisplayName, profile.EmailAddress, "Native caption: " + this._nativeCaptionStatus })
        {
            body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        }

        Button supportButton = new() { Content = "Support", HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right };
        body.Children.Add(supportButton);
        bool openSupport = false;
        ContentDialog dialog = new()
        {
            XamlRoot = this.Content.XamlRoot,
            Title = "Profile",
            CloseButtonText = "Close",
            Content = new ScrollViewer
            {
                Content = body,
                MaxHeight = 480,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            }
        };
        // The flag is read only after ShowAsync returns, so the support dialog opens after this
        // one has closed.
        supportButton.Click += (_, _) =>
        {
            openSupport = true;
            dialog.Hide();
        };
        await this.ShowProtectedDialogAsync(dialog);
        if (openSupport)
        {
            await this.ShowSupportAsync();
        }
    }
    private async Task ShowProtectedDialogAsync(ContentDialog dialog, bool localDiagnosticsOnly = false, bool cachedReadOnly = false)
    {
        // Because && binds tighter than ||, cancellation always returns early. Local diagnostics
        // dialogs skip the readiness test, and cachedReadOnly dialogs need only cached resources
        // instead of a ready runtime.
        if (!localDiagnosticsOnly && (cachedReadOnly ? !this._runtime.CanReadCachedResources : !this._runtime.IsReady) || this._lifetime.IsCancellationRequested)
        {
            return;
        }

        this._protectedDialog = dialog;
        this._protectedDialogLocalOnly = localDiagnosticsOnly;
        this.UpdateObservationVisibility();
        using CancellationTokenRegistration _ = this._lifetime.Token.Register(() => dialog.Hide());
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            // Clears the record only if no other dialog has become the protected one while this
            // dialog was open.
            if (ReferenceEquals(this._protectedDialog, dialog))
            {
                this._protectedDialog = null;
                this._protectedDialogLocalOnly = false;
            }
            this.UpdateObservationVisibility();
        }
    }
}
