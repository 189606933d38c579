using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ZalreBex.Desktop.Services;

/// <summary>
/// The program's art, embedded as Assets/*.png. Each image is decoded once and shared by every
/// window.
/// </summary>
internal static class AppAssets
{
    private static readonly Lazy<Bitmap> Icon = new(() => Load("AppIcon.png"));
    private static readonly Lazy<Bitmap> Mark = new(() => Load("Logo.png"));

    public static WindowIcon AppIcon => new(Icon.Value);

    public static WindowIcon TrayIcon => new(Icon.Value);

    public static IImage AppIconImage => Icon.Value;

    public static IImage Logo => Mark.Value;

    private static Bitmap Load(string name)
    {
        using var stream = typeof(AppAssets).Assembly.GetManifestResourceStream($"Assets/{name}")!;
        return new Bitmap(stream);
    }
}
