/*
 * Turns the current user's Run registry entry on or off, reads its state through Installation, and
 * logs each change or refusal.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ZalreBex.Desktop.Services;

/// <summary>
/// Starts the app when this Windows account signs in.
/// </summary>
[SupportedOSPlatform("windows")]
public static class OpenAtLogin
{
    public static bool IsEnabled => Installation.OpensAtSignIn;

    /// <summary>False when the registry write is refused.</summary>
    public static bool Set(bool enabled)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
            if (enabled)
            {
                key.SetValue("ZalreBex Companion", Command);
            }
            else
            {
                key.DeleteValue("ZalreBex Companion", throwOnMissingValue: false);
            }
            DiagnosticLog.Append("Open at Login " + (enabled ? "enabled: " + Command : "disabled"));
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            DiagnosticLog.Append("Open at Login could not be changed: " + e.Message);
            return false;
        }
    }

    private static string Command
    {
        get
        {
            // Points at the installed executable when this process is that copy or its path is
            // unknown. Otherwise it points at the running file, so a copy started elsewhere
            // launches itself at sign-in. The path is quoted in case it contains spaces.
            string target = Installation.IsRunningInstalledCopy || Environment.ProcessPath is null
                ? Installation.InstalledExecutable
                : Environment.ProcessPath;
            return $"\"{target}\"";
        }
    }
}
