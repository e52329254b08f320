// Repeats ShowSettingsAsync of WindowsLockedProductWindow.cs (the built copy); moved here from WindowsLockedProductWindow.Dialogs.cs.
    private async Task ShowSettingsAsync()
    {
        // Returns if a settings dialog is already open or the content has no XamlRoot yet, so at
        // most one dialog exists at a time.
        if (this._settingsDialog != null ||
            (this.Content as FrameworkElement)?.XamlRoot is not { } xamlRoot)
        {
            return;
        }

        ContentDialog dialog = new ContentDialog { XamlRoot = xamlRoot, Title = "Settings", CloseButtonText = "Done" };
        this._settingsDialog = dialog;
        // The settings page is shared, and _pages must hold a "settings" entry.
        dialog.Content = this._pages["settings"];
        try
        {
            // Preferences are loaded only when the runtime is ready; otherwise the page shows
            // whatever it already holds.
            if (this._runtime.IsReady)
            {
                await this.LoadPreferencesAsync();
            }

            ProductBuildDiagnostics build = WindowsProductBuildMetadata.Read();
            this._settingsVersions.Text = $"App {build.ProductVersion} · build {build.BuildNumber}\nAPI {this._runtime.BackendVersion ?? "unavailable"}";
            await dialog.ShowAsync();
        }
        finally
        {
            // A XAML element can have only one parent, so the page is detached even when showing
            // the dialog throws; this lets the next dialog host it again.
            dialog.Content = null;
            this._settingsDialog = null;
        }
    }
