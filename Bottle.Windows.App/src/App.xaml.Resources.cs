using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Bottle.Windows.App;

/// <summary>
/// What App.xaml gives: the WinUI control resources, the one workspace dictionary the product
/// window reads its parts from, and the app-wide brushes, logo and type styles.
/// </summary>
public partial class App
{
    private void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        Resources.MergedDictionaries.Add(new WindowsWorkspaceResources());

        Resources.ThemeDictionaries["Default"] = new ResourceDictionary
        {
            ["BackgroundTertiaryBrush"] = Brush(0xFF, 0x2B, 0x2B, 0x2B),
            ["CapabilityButtonBackground"] = Brush(0xFF, 0x6C, 0xCB, 0x8B),
        };
        Resources.ThemeDictionaries["Light"] = new ResourceDictionary
        {
            ["BackgroundTertiaryBrush"] = Brush(0xFF, 0xEE, 0xF4, 0xF0),
            ["CapabilityButtonBackground"] = Brush(0xFF, 0x21, 0x79, 0x3D),
        };
        Resources["BottleLogoImageSource"] = new BitmapImage(new Uri("ms-appx:///Assets/BottleLogo.png"));

        Resources["Bottle.Type.Title"] = TextStyle(20, FontWeights.SemiBold, 1);
        Resources["Bottle.Type.Label"] = TextStyle(12, FontWeights.SemiBold, 0.8);
        Resources["Bottle.Type.Emphasis"] = TextStyle(14, FontWeights.SemiBold, 1);
        Resources["Bottle.Type.Caption"] = TextStyle(12, FontWeights.Normal, 0.8);
    }

    private static SolidColorBrush Brush(byte alpha, byte red, byte green, byte blue) =>
        new(global::Windows.UI.Color.FromArgb(alpha, red, green, blue));

    private static Style TextStyle(double size, global::Windows.UI.Text.FontWeight weight, double opacity)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.FontSizeProperty, size));
        style.Setters.Add(new Setter(TextBlock.FontWeightProperty, weight));
        style.Setters.Add(new Setter(UIElement.OpacityProperty, opacity));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        return style;
    }
}
