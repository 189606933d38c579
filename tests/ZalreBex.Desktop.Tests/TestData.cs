using System.Runtime.CompilerServices;

namespace ZalreBex.Desktop.Tests;

internal static class TestData
{
    /// <summary>
    /// Every run gets its own data folder (AppInfo.DataDirectory follows XDG_DATA_HOME), set before
    /// any test touches the program's static state.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder());
        // Feeds point at a loopback port nothing listens on unless a test serves them, so no
        // test reaches for the built-in servers.
        Environment.SetEnvironmentVariable("ZALREBEX_UPDATE_FEED", NoServer);
        Environment.SetEnvironmentVariable("ZALREBEX_ANNOUNCEMENTS_URL", NoServer);
    }

    public const string NoServer = "http://127.0.0.1:9/";

    /// <summary>The registry stand-in's HKEY_CURRENT_USER file in this run's data folder.</summary>
    public static string UserHive => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "registry", "HKEY_CURRENT_USER.json");

    public static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zalrebex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
