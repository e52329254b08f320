using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Bottle.Windows.App;

/// <summary>
/// The text element that shows a disclosed email body: plain text only (the disclosure carries
/// non-executable display text), wrapped and selectable so it can be copied.
/// </summary>
internal static class LockedMailPresentation
{
    public static TextBlock Create() => new()
    {
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true,
    };
}
