using Bottle.Windows.Core.Session;

namespace Bottle.Windows.App.Services;

/// <summary>
/// Opens the Bottle sign-in page in the user's default browser, so the SSO password is typed there
/// and never in this app.
/// </summary>
public sealed class WindowsNativeBrowserLauncher : INativeBrowserLauncher
{
    public async Task<bool> LaunchAsync(Uri uri, CancellationToken cancellationToken)
    {
        // Only an https page is handed to the browser; anything else is refused without launching.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0)
        {
            return false;
        }
        cancellationToken.ThrowIfCancellationRequested();
        return await global::Windows.System.Launcher.LaunchUriAsync(uri).AsTask(cancellationToken);
    }
}
