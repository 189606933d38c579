using Avalonia.Controls;
using Avalonia.Media;

namespace ZalreBex.Desktop.Views.Icons;

/// <summary>
/// A named icon drawn as one glyph of the Windows icon font, so icons follow the system's own
/// shapes and take Foreground like text. An unknown name draws nothing rather than a wrong shape.
/// </summary>
internal sealed class GlyphIcon : TextBlock
{
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    // Code points of the Segoe Fluent Icons / MDL2 Assets fonts.
    private static readonly Dictionary<string, char> Glyphs = new(StringComparer.Ordinal)
    {
        ["CheckMark"] = '\uE73E',
        ["CheckFill"] = '\uEC61',
        ["CrossFill"] = '\uEB90',
        ["ErrorFill"] = '\uEA39',
        ["Warning"] = '\uE7BA',
        ["Info"] = '\uE946',
        ["Close"] = '\uE711',
        ["Refresh"] = '\uE72C',
        ["Settings"] = '\uE713',
        ["Chevron"] = '\uE76C',
        ["ChevronUp"] = '\uE70E',
        ["Menu"] = '\uE700',
        ["Circle"] = '\uEA3A',
        ["Phone"] = '\uE8EA',
        ["PhoneAndLaptop"] = '\uE772',
        ["Pc"] = '\uE977',
        ["Usb"] = '\uE88E',
        ["Wifi"] = '\uE701',
        ["Globe"] = '\uE774',
        ["Lock"] = '\uE72E',
        ["Unlock"] = '\uE785',
        ["Code"] = '\uE943',
        ["HandTap"] = '\uE7C9',
        ["Package"] = '\uE7B8',
    };

    protected override Type StyleKeyOverride => typeof(TextBlock);

    public GlyphIcon(string name, double size)
    {
        Text = Glyphs.TryGetValue(name, out var glyph) ? glyph.ToString() : "";
        FontFamily = IconFont;
        FontSize = size;
        LineHeight = size;
    }
}
