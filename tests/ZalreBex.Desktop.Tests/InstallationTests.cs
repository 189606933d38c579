/*
 * Drives the installer against a JSON hive file in this run's data folder. Installed writes the
 * uninstall entry, any extra Run values and the installed executable. The install window or the
 * quiet uninstall then reads that state, and the uninstall changes it. Dispose deletes the hive
 * and the install folder so every test starts from nothing.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Views;

#pragma warning disable CA1416 // Installation is Windows-only; here it runs on the registry stand-in.

namespace ZalreBex.Desktop.Tests;

/// <summary>The installer's jobs against the registry stand-in in this run's data folder.</summary>
[Collection(ProcessStateCollection.Name)]
public sealed class InstallationTests : IDisposable
{
    /// <summary>
    /// A verbatim string, so each doubled backslash stays two characters; spliced into the JSON
    /// hive, each pair decodes to one backslash per key level.
    /// </summary>
    private const string Entry = @"Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ZalreBexCompanion";
    private const string Run = @"Software\\Microsoft\\Windows\\CurrentVersion\\Run";

    private static readonly string Hive = TestData.UserHive;

    /// <summary>Writes the hive the stand-in reads, with the uninstall entry and the installed file.</summary>
    private static void Installed(string version, int build, bool file = true, string run = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Hive)!);
        // With $$, only doubled braces interpolate, so single braces stay literal JSON. run is
        // spliced after the entry object and must start with a comma to add a second key.
        File.WriteAllText(Hive, $$"""
            { "{{Entry}}": { "DisplayVersion": "{{version}}", "ZalreBexBuild": {{build}} }{{run}} }
            """);
        Directory.CreateDirectory(Installation.InstallDirectory);
        if (file) File.WriteAllText(Installation.InstalledExecutable, "");
    }

    public void Dispose()
    {
        // A test may leave the hive read-only; clearing the flag first keeps the deletion from
        // being refused.
        if (File.Exists(Hive)) File.SetAttributes(Hive, FileAttributes.Normal);
        File.Delete(Hive);
        if (Directory.Exists(Installation.InstallDirectory)) Directory.Delete(Installation.InstallDirectory, true);
    }

    [AvaloniaTheory]
    [InlineData(-1, true, "installer.installUpdate", "installer.update")]
    [InlineData(0, true, "installer.installSame", "installer.reinstall")]
    [InlineData(1, true, "installer.installOlder", "installer.reinstall")]
    [InlineData(-1, false, "installer.installNew", "installer.install")] // the entry's executable is gone
    public void InstallWindowTellsTheInstalledVersion(int offset, bool file, string message, string button)
    {
        // offset moves the entry's build and version together. With a build of 120, -1 writes 119
        // and "1.3.9", so the window offers an update; +1 writes 121 and "9.0.0", a newer program
        // already installed.
        var version = offset switch { 0 => AppInfo.Version, < 0 => "1.3.9", _ => "9.0.0" };
        Installed(version, AppInfo.Build + offset, file);

        var window = new InstallerWindow(InstallerMode.Install, ["--install"]);
        window.Show();
        var texts = window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(Localizer.F(message, version, AppInfo.Version), texts);
        Assert.Contains(Localizer.T(button), window.GetLogicalDescendants().OfType<Button>().Select(b => b.Content));
        // Open at sign-in starts on for a first install, else as it was (off: no Run value).
        Assert.Equal(message == "installer.installNew", window.GetLogicalDescendants().OfType<ToggleSwitch>().Single().IsChecked);
        window.Close();
    }

    [Fact]
    public async Task QuietUninstallRemovesEntriesAndFoldersOrReportsARefusal()
    {
        var temp = Environment.GetEnvironmentVariable("TMPDIR");
        // On Unix, Path.GetTempPath reads TMPDIR, so the stale uninstall copy and whatever the
        // uninstall looks for in temp land in a test folder.
        Environment.SetEnvironmentVariable("TMPDIR", TestData.Folder());
        try
        {
            Installed(AppInfo.Version, AppInfo.Build, run: $$""", "{{Run}}": { "ZalreBex Companion": "x" }""");
            var stale = Path.Combine(Path.GetTempPath(), "ZalreBexCompanion-Uninstall-old.exe");
            File.WriteAllText(stale, "");
            var runtime = Directory.CreateDirectory(Path.Combine(AppInfo.DataDirectory, "Runtime")).FullName;
            string[] args = ["--uninstall-now", "--quiet", "--remove-data"];

            // With the hive read-only the registry write fails: the uninstall reports exit code 1
            // and the entry still reads back.
            File.SetAttributes(Hive, FileAttributes.ReadOnly);
            Assert.Equal(1, await Installation.UninstallQuietlyAsync(args));
            Assert.NotNull(Installation.InstalledVersion());

            File.SetAttributes(Hive, FileAttributes.Normal);
            Assert.Equal(0, await Installation.UninstallQuietlyAsync(args));
            // Both the uninstall key and the Run value named for the program are gone from the
            // hive.
            Assert.DoesNotContain("ZalreBex", File.ReadAllText(Hive));
            Assert.False(Directory.Exists(Installation.InstallDirectory));
            Assert.False(Directory.Exists(runtime));
            Assert.False(File.Exists(stale));
        }
        finally
        {
            // Restored in finally because the collection shares process state with other tests.
            Environment.SetEnvironmentVariable("TMPDIR", temp);
        }
    }
}
