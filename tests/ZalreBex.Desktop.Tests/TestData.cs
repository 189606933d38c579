using System.Runtime.CompilerServices;

namespace ZalreBex.Desktop.Tests;

internal static class TestData
{
    /// <summary>
    /// Every run gets its own data folder (AppInfo.DataDirectory follows XDG_DATA_HOME), set before
    /// any test touches the program's static state.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder());

    public static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zalrebex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
