/*
 * Gives typed access to a XAML resource dictionary of workspace styles and templates.
 */
using Microsoft.UI.Xaml;

namespace Bottle.Windows.App;

public sealed partial class WindowsWorkspaceResources : ResourceDictionary
{
    public WindowsWorkspaceResources() => InitializeComponent();

    /// <summary>
    /// Builds a new element from the template; a non-template entry or content that isn't T fails
    /// the cast.
    /// </summary>
    internal T CreateElement<T>(string key) where T : FrameworkElement => (T)((DataTemplate)this[key]).LoadContent();

    internal Style GetStyle(string key) => (Style)this[key];

    internal DataTemplate GetTemplate(string key) => (DataTemplate)this[key];
}
