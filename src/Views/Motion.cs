/*
 * Reads the Windows client-area animation setting once, when the class is first used, and keeps
 * the answer; off Windows, or when user32 cannot be loaded, animations count as on.
 */
using System.Runtime.InteropServices;

namespace ZalreBex.Desktop.Views;

/// <summary>
/// The system's "show animations" preference. Where it cannot be read, animations stay on.
/// </summary>
internal static class Motion
{
    private const uint GetClientAreaAnimation = 0x1042; // SPI_GETCLIENTAREAANIMATION

    public static bool Enabled { get; } = Read();

    private static bool Read()
    {
        if (!OperatingSystem.IsWindows()) return true;
        try
        {
            // A failed call returns false, so the negation yields true; only a successful call
            // reporting false turns animations off.
            return !SystemParametersInfo(GetClientAreaAnimation, 0, out var enabled, 0) || enabled;
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            return true;
        }
    }

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    private static extern bool SystemParametersInfo(uint action, uint parameter, out bool value, uint flags);
}
