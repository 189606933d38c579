/*
 * Gives a window a translucent Mica or acrylic backdrop and falls back to an opaque or tinted
 * background when the platform grants less. Apply sets the hints once, and after the window opens
 * and on every theme change UpdateFallback picks the brush from the granted level and the theme.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace ZalreBex.Desktop.Services;

internal static class WindowEffects
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    internal static void Apply(Window window, bool flyout = false)
    {
        // Flyouts ask for acrylic first, all other windows for Mica.
        window.TransparencyLevelHint = flyout
            ? [WindowTransparencyLevel.AcrylicBlur, WindowTransparencyLevel.Mica]
            : [WindowTransparencyLevel.Mica,        WindowTransparencyLevel.AcrylicBlur];
        // Transparent up front so a granted material shows through; UpdateFallback replaces it
        // once the actual level is known.
        window.Background = Brushes.Transparent;

        window.Opened += (_, _) =>
        {
            // Only flyouts get DWM rounded corners, and only once a native handle exists, which is
            // why this waits for Opened.
            if (flyout && window.TryGetPlatformHandle() is { } handle)
            {
                int roundCorners = 2; // DWMWA_WINDOW_CORNER_PREFERENCE: round
                DwmSetWindowAttribute(handle.Handle, 33, ref roundCorners, sizeof(int));
            }
            UpdateFallback(window);
        };
        window.ActualThemeVariantChanged += (_, _) => UpdateFallback(window);
    }

    private static void UpdateFallback(Window window)
    {
        // Without a material the window is painted opaque; acrylic gets a tint, Mica paints itself.
        bool dark = window.ActualThemeVariant == ThemeVariant.Dark;
        window.Background = window.ActualTransparencyLevel == WindowTransparencyLevel.None
            ? Brush.Parse(dark ? "#202020" : "#F3F3F3")
            : window.ActualTransparencyLevel == WindowTransparencyLevel.AcrylicBlur
                ? Brush.Parse(dark ? "#99202020" : "#99F3F3F3")
                : Brushes.Transparent;
    }
}
