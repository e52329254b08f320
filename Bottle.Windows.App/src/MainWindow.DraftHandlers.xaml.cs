using System;
using System.Threading;
using Bottle.Windows.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace Bottle.Windows.App;

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    private async void RequestAttach_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            global::Windows.Storage.Pickers.FileOpenPicker picker = new();
            // The file picker needs at least one type filter, and "*" lets the user choose any
            // file.
            picker.FileTypeFilter.Add("*");
            nint windowHandle = WindowNative.GetWindowHandle(this);
            // A desktop WinUI picker has to be tied to this window's handle before it is shown.
            InitializeWithWindow.Initialize(picker, windowHandle);
            global::Windows.Storage.StorageFile? file = await picker.PickSingleFileAsync();
            // A null file means the user closed the picker, so nothing is reported.
            if (file is null)
            {
                return;
            }

            // Without a runtime, the chosen file is ignored and no failure is shown.
            if (_runtime is not null)
            {
                // The file is registered first, and the returned reference is then attached to the
                // draft.
                DraftDocumentReference attachment =
                    await _runtime.Documents.RegisterAsync(file, _lifetime.Token);
                await ViewModel.AttachDocumentAsync(attachment, _lifetime.Token);
            }
        }
        catch (Exception)
        {
            // This handler is async void, so any exception from picking, registering or attaching
            // is turned into a reported failure here instead of escaping.
            ViewModel.ReportAttachmentSelectionFailure();
        }
    }

    private async void DiscardDraft_Click(object sender, RoutedEventArgs e)
    {
        ContentDialog dialog = new()
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "Discard this draft?",
            Content = "This permanently removes the private unsent draft from Bottle.",
            PrimaryButtonText = "Discard draft",
            CloseButtonText = "Keep draft",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // The discard gets CancellationToken.None, so cancelling _lifetime does not stop it.
            await ViewModel.DiscardDraftAsync(CancellationToken.None);
        }
    }
}
