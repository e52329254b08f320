namespace Bottle.Windows.App;

/// <summary>
/// Code points of the icon-font glyphs the workspace draws as text; a glyph is shown by casting it
/// to char in a TextBlock whose font family is the icon font.
/// </summary>
public enum FluentIconGlyph : ushort
{
    CategorySettings = 0xE115,
    Mail = 0xE715,
    Settings = 0xE713,
    Star = 0xE734,
    Globe = 0xE774,
    Service = 0xE90F,
    GitHub = 0xE943,
}

/// <summary>
/// Regular glyphs come from Segoe MDL2 Assets; Filled prefers Segoe Fluent Icons where it exists.
/// </summary>
public enum FluentIconStyle
{
    Regular,
    Filled,
}
