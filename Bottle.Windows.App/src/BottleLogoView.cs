using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Bottle.Windows.App;

/// <summary>
/// What an image element reports to assistive technology.
/// </summary>
public enum ImageElementReporting
{
    /// <summary>Not reported: the image only repeats text shown beside it.</summary>
    Decorative,
    /// <summary>Reported as the signed-in account's picture.</summary>
    WindowsAccountAvatar,
}

/// <summary>
/// Applies Bottle's default person image: the initials PersonPicture derives from a display name,
/// in place of a downloaded picture.
/// </summary>
internal static class BottleLogoView
{
    /// <param name="accountId">Stable account id; names the picture when the display name is blank.</param>
    /// <param name="clearPicture">True drops any picture already shown, so a picture of another
    /// account never stays beside this name.</param>
    public static void ApplyDefaultPerson(PersonPicture picture, string? displayName, string? accountId,
        ImageElementReporting reporting, bool clearPicture)
    {
        string name = string.IsNullOrWhiteSpace(displayName) ? accountId ?? "" : displayName.Trim();
        picture.DisplayName = name;
        if (clearPicture) picture.ProfilePicture = null;
        if (reporting == ImageElementReporting.WindowsAccountAvatar)
        {
            AutomationProperties.SetAccessibilityView(picture, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Content);
            AutomationProperties.SetName(picture, name.Length == 0 ? "Account picture" : "Account picture, " + name);
        }
        else
        {
            AutomationProperties.SetAccessibilityView(picture, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        }
    }
}
