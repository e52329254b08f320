/*
 * Builds the workspace resource dictionary in code rather than from compiled XAML.
 * InitializeComponent first fills the Default, Light and HighContrast theme dictionaries with the
 * chrome brushes, then stores each template or style parsed by XamlReader from a string. Template
 * wraps a fragment in a DataTemplate that carries the shared Namespaces declaration, which each
 * parsed string needs to resolve its elements and x: attributes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Bottle.Windows.App;

/// <summary>
/// What WindowsWorkspaceResources.xaml gives: the product window's chrome, message surface,
/// navigation and header parts as templates (each CreateElement call loads a fresh copy), the
/// conversation row template and the list item and header button styles. Named parts are found
/// with FindName on the loaded root.
/// </summary>
public sealed partial class WindowsWorkspaceResources
{
    private const string Namespaces =
        "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
        "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

    private void InitializeComponent()
    {
        // The chrome keeps the Bottle colours in light and dark themes and takes the system
        // colours in high contrast.
        ThemeDictionaries["Default"] = ChromeTheme(0x0F, 0x3D, 0x22);
        ThemeDictionaries["Light"] = ChromeTheme(0x21, 0x79, 0x3D);
        ThemeDictionaries["HighContrast"] = (ResourceDictionary)XamlReader.Load(
            $"<ResourceDictionary {Namespaces}>" +
            "<SolidColorBrush x:Key=\"BottleChromeBackgroundBrush\" Color=\"{ThemeResource SystemColorWindowColor}\"/>" +
            "<SolidColorBrush x:Key=\"BottleChromeForegroundBrush\" Color=\"{ThemeResource SystemColorWindowTextColor}\"/>" +
            "</ResourceDictionary>");

        this["BottleChrome"] = Template(
            "<Grid Background=\"{ThemeResource ApplicationPageBackgroundThemeBrush}\">" +
            "<Grid.RowDefinitions><RowDefinition Height=\"Auto\"/><RowDefinition Height=\"*\"/></Grid.RowDefinitions>" +
            "<TitleBar x:Name=\"BottleTitleBar\" IsBackButtonVisible=\"False\" IsPaneToggleButtonVisible=\"False\"" +
            " Background=\"{ThemeResource BottleChromeBackgroundBrush}\" Foreground=\"{ThemeResource BottleChromeForegroundBrush}\">" +
            "<TitleBar.LeftHeader>" +
            "<Grid Width=\"140\" Margin=\"12,0,0,0\" VerticalAlignment=\"Center\">" +
            "<Image x:Name=\"BottleWordmark\" Source=\"ms-appx:///Assets/BottleWordmark.png\" Width=\"132\" Height=\"32\"" +
            " HorizontalAlignment=\"Left\" Stretch=\"Uniform\" AutomationProperties.Name=\"Bottle\"/>" +
            "<TextBlock x:Name=\"BottleContrastWordmark\" Text=\"Bottle\" FontSize=\"24\" FontWeight=\"SemiBold\"" +
            " VerticalAlignment=\"Center\" Visibility=\"Collapsed\" Foreground=\"{ThemeResource BottleChromeForegroundBrush}\"/>" +
            "</Grid>" +
            "</TitleBar.LeftHeader>" +
            "<TitleBar.Content>" +
            "<ContentControl x:Name=\"SearchHost\" MaxWidth=\"640\" HorizontalAlignment=\"Stretch\"" +
            " HorizontalContentAlignment=\"Stretch\" VerticalContentAlignment=\"Center\"/>" +
            "</TitleBar.Content>" +
            "<TitleBar.RightHeader>" +
            "<StackPanel x:Name=\"HeaderActions\" Orientation=\"Horizontal\" Spacing=\"4\" VerticalAlignment=\"Center\"/>" +
            "</TitleBar.RightHeader>" +
            "</TitleBar>" +
            "<ContentControl x:Name=\"NavigationHost\" Grid.Row=\"1\" HorizontalContentAlignment=\"Stretch\" VerticalContentAlignment=\"Stretch\"/>" +
            "</Grid>");

        // Columns: list | divider | detail; the window sets their widths for the wide and narrow
        // layouts. The detail pane's last row holds the docked composer.
        this["MessageSurface"] = Template(
            "<Grid>" +
            "<Grid.ColumnDefinitions><ColumnDefinition Width=\"320\"/><ColumnDefinition Width=\"1\"/><ColumnDefinition Width=\"*\"/></Grid.ColumnDefinitions>" +
            "<Grid x:Name=\"ListPane\">" +
            "<Grid.RowDefinitions><RowDefinition Height=\"Auto\"/><RowDefinition Height=\"*\"/></Grid.RowDefinitions>" +
            "<ContentControl x:Name=\"ScopeHost\" Margin=\"12,8,12,4\" HorizontalContentAlignment=\"Stretch\"/>" +
            "<ContentControl x:Name=\"ListHost\" Grid.Row=\"1\" HorizontalContentAlignment=\"Stretch\" VerticalContentAlignment=\"Stretch\"/>" +
            "</Grid>" +
            "<Border x:Name=\"Divider\" Grid.Column=\"1\" Background=\"{ThemeResource DividerStrokeColorDefaultBrush}\"/>" +
            "<Grid x:Name=\"DetailPane\" Grid.Column=\"2\">" +
            "<Grid.RowDefinitions><RowDefinition Height=\"Auto\"/><RowDefinition Height=\"Auto\"/><RowDefinition Height=\"*\"/><RowDefinition Height=\"Auto\"/></Grid.RowDefinitions>" +
            "<Grid x:Name=\"DetailHeader\" Padding=\"16,8\" ColumnSpacing=\"12\">" +
            "<Grid.ColumnDefinitions><ColumnDefinition Width=\"Auto\"/><ColumnDefinition Width=\"Auto\"/><ColumnDefinition Width=\"*\"/></Grid.ColumnDefinitions>" +
            "<PersonPicture x:Name=\"SelectedAvatar\" Grid.Column=\"1\" Width=\"36\" Height=\"36\" VerticalAlignment=\"Center\"/>" +
            "<StackPanel Grid.Column=\"2\" VerticalAlignment=\"Center\" Spacing=\"2\">" +
            "<TextBlock x:Name=\"SelectedTitle\" FontWeight=\"SemiBold\" TextTrimming=\"CharacterEllipsis\"/>" +
            "<TextBlock x:Name=\"SelectedRoute\" FontSize=\"12\" TextTrimming=\"CharacterEllipsis\" Foreground=\"{ThemeResource TextFillColorSecondaryBrush}\"/>" +
            "</StackPanel>" +
            "</Grid>" +
            "<ContentControl x:Name=\"ActionsHost\" Grid.Row=\"1\" HorizontalContentAlignment=\"Stretch\"/>" +
            "<ContentControl x:Name=\"HistoryHost\" Grid.Row=\"2\" HorizontalContentAlignment=\"Stretch\" VerticalContentAlignment=\"Stretch\"/>" +
            "<Grid x:Name=\"HistoryOverlay\" Grid.Row=\"2\"/>" +
            "<TextBlock x:Name=\"ConversationEmpty\" Grid.RowSpan=\"4\" Text=\"Select a conversation\" HorizontalAlignment=\"Center\"" +
            " VerticalAlignment=\"Center\" Foreground=\"{ThemeResource TextFillColorSecondaryBrush}\"/>" +
            "</Grid>" +
            "</Grid>");

        this["WorkspaceNavigation"] = Template(
            "<NavigationView PaneDisplayMode=\"LeftCompact\" IsSettingsVisible=\"False\" IsBackButtonVisible=\"Collapsed\"" +
            " IsTitleBarAutoPaddingEnabled=\"False\" OpenPaneLength=\"220\"/>");
        this["HeaderAccountPicture"] = Template("<PersonPicture Width=\"32\" Height=\"32\"/>");
        this["HeaderComposeIcon"] = Template("<SymbolIcon Symbol=\"Edit\"/>");
        this["HeaderSettingsIcon"] = Template("<SymbolIcon Symbol=\"Setting\"/>");
        this["AccountDivider"] = Template("<Border Height=\"1\" Margin=\"0,4\" Background=\"{ThemeResource DividerStrokeColorDefaultBrush}\"/>");
        this["IncomingBubble"] = Template(
            "<Border CornerRadius=\"12\" Padding=\"12,8\" Background=\"{ThemeResource CardBackgroundFillColorSecondaryBrush}\"" +
            " BorderBrush=\"{ThemeResource CardStrokeColorDefaultBrush}\" BorderThickness=\"1\"/>");
        this["OutgoingBubble"] = Template("<Border CornerRadius=\"12\" Padding=\"12,8\" Background=\"{ThemeResource AccentFillColorDefaultBrush}\"/>");
        this["IncomingBody"] = Template("<TextBlock TextWrapping=\"Wrap\" IsTextSelectionEnabled=\"True\"/>");
        this["OutgoingBody"] = Template(
            "<TextBlock TextWrapping=\"Wrap\" IsTextSelectionEnabled=\"True\" Foreground=\"{ThemeResource TextOnAccentFillColorPrimaryBrush}\"/>");

        // Rows of the conversation list; the items are LockedActivityConversation records.
        this["ConversationRow"] = Template(
            "<Grid ColumnSpacing=\"12\" Padding=\"0,8\">" +
            "<Grid.ColumnDefinitions><ColumnDefinition Width=\"Auto\"/><ColumnDefinition Width=\"*\"/></Grid.ColumnDefinitions>" +
            "<PersonPicture DisplayName=\"{Binding DisplayName}\" Width=\"40\" Height=\"40\" VerticalAlignment=\"Top\"/>" +
            "<StackPanel Grid.Column=\"1\" Spacing=\"2\">" +
            "<TextBlock Text=\"{Binding DisplayName}\" FontWeight=\"SemiBold\" TextTrimming=\"CharacterEllipsis\"/>" +
            "<TextBlock Text=\"{Binding LatestActivity.Preview}\" FontSize=\"12\" MaxLines=\"2\" TextWrapping=\"Wrap\"" +
            " TextTrimming=\"CharacterEllipsis\" Foreground=\"{ThemeResource TextFillColorSecondaryBrush}\"/>" +
            "<TextBlock Text=\"{Binding PartyLabel}\" FontSize=\"11\" Foreground=\"{ThemeResource TextFillColorTertiaryBrush}\"/>" +
            "</StackPanel>" +
            "</Grid>");
        this["ConversationItemStyle"] = XamlReader.Load(
            $"<Style TargetType=\"ListViewItem\" {Namespaces}>" +
            "<Setter Property=\"HorizontalContentAlignment\" Value=\"Stretch\"/>" +
            "<Setter Property=\"Padding\" Value=\"12,0\"/>" +
            "<Setter Property=\"MinHeight\" Value=\"64\"/>" +
            "</Style>");
        this["HeaderButtonStyle"] = XamlReader.Load(
            $"<Style TargetType=\"Button\" {Namespaces}>" +
            "<Setter Property=\"Background\" Value=\"Transparent\"/>" +
            "<Setter Property=\"BorderThickness\" Value=\"0\"/>" +
            "<Setter Property=\"Foreground\" Value=\"{ThemeResource BottleChromeForegroundBrush}\"/>" +
            "<Setter Property=\"Padding\" Value=\"6\"/>" +
            "<Setter Property=\"MinWidth\" Value=\"40\"/>" +
            "<Setter Property=\"MinHeight\" Value=\"40\"/>" +
            "<Setter Property=\"CornerRadius\" Value=\"20\"/>" +
            "<Setter Property=\"VerticalAlignment\" Value=\"Center\"/>" +
            "</Style>");
    }

    private static DataTemplate Template(string root) =>
        (DataTemplate)XamlReader.Load($"<DataTemplate {Namespaces}>{root}</DataTemplate>");

    /// <summary>
    /// Alpha is fixed at 0xFF, so the background is opaque; the foreground is white in both themes.
    /// </summary>
    private static ResourceDictionary ChromeTheme(byte red, byte green, byte blue) => new()
    {
        ["BottleChromeBackgroundBrush"] = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0xFF, red, green, blue)),
        ["BottleChromeForegroundBrush"] = new SolidColorBrush(Microsoft.UI.Colors.White),
    };
}
