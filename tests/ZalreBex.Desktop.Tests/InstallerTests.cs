/*
 * Checks the installer's pure helpers: which mode the command-line flags select, the process id
 * after --wait, and which leftover setup and uninstall executables a folder cleanup deletes,
 * counting what it removes.
 */
using ZalreBex.Desktop.Services;

#pragma warning disable CA1416 // Installation is Windows-only, but its argument parsing runs anywhere.

namespace ZalreBex.Desktop.Tests;

public class InstallerTests
{
    /// <summary>
    /// Precedence runs --uninstall-now, --uninstall, --install-update, then --install; with none of
    /// them the result here is null.
    /// </summary>
    [Theory]
    [InlineData("--install --install-update --uninstall --uninstall-now", InstallerMode.UninstallNow)]
    [InlineData("--install-update --uninstall", InstallerMode.Uninstall)]
    [InlineData("--install --install-update", InstallerMode.Update)]
    [InlineData("--install", InstallerMode.Install)]
    [InlineData("--preview", null)] // the test host's name has no "setup" in it
    public void ModeForPicksTheStrongestFlag(string args, InstallerMode? mode) =>
        Assert.Equal(mode, Installation.ModeFor(args.Split(' ')));

    /// <summary>
    /// The id must be the very next argument: a missing value or a following flag gives null.
    /// </summary>
    [Theory]
    [InlineData("--install-update --wait 4242", 4242)]
    [InlineData("--install-update --wait", null)]
    [InlineData("--wait --install-update", null)]
    public void WaitArgumentNeedsANumberAfterTheFlag(string args, int? id) =>
        Assert.Equal(id, Installation.WaitArgument(args.Split(' ')));

    private static string Touch(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void FinishedUpdatesAreDeletedUpToTheInstalledBuild()
    {
        var folder = TestData.Folder();
        foreach (var name in new[] { "119", "120", "121", "latest", "99999999999" })
            Touch(folder, $"ZalreBexCompanion-Setup-1.4.0-{name}.exe");
        Touch(folder, "Other-Setup-1.exe");

        // Builds 119 and 120 are at or below the installed 120 and are deleted. 121 and
        // 99999999999 are newer, "latest" is no build number and Other-Setup-1 lacks the program's
        // prefix, so all four stay.
        Assert.Equal(2, InstallLeftovers.DeleteFinishedUpdates(folder, 120));
        Assert.Equal(
            new[] { "Other-Setup-1.exe", "ZalreBexCompanion-Setup-1.4.0-121.exe",
                "ZalreBexCompanion-Setup-1.4.0-99999999999.exe", "ZalreBexCompanion-Setup-1.4.0-latest.exe" },
            Directory.EnumerateFiles(folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void StaleUninstallCopiesAreDeletedExceptTheRunningOne()
    {
        var folder = TestData.Folder();
        var running = Touch(folder, "ZalreBexCompanion-Uninstall-a.exe");
        Touch(folder, "ZalreBexCompanion-Uninstall-b.exe");
        Touch(folder, "Unrelated.exe");

        Assert.Equal(1, InstallLeftovers.DeleteStaleUninstallCopies(folder, running));
        Assert.Equal(new[] { "Unrelated.exe", "ZalreBexCompanion-Uninstall-a.exe" },
            Directory.EnumerateFiles(folder).Select(Path.GetFileName).Order());
        // A missing folder counts zero deletions rather than throwing, and no running copy need be
        // given.
        Assert.Equal(0, InstallLeftovers.DeleteStaleUninstallCopies(Path.Combine(folder, "missing"), null));
    }
}
