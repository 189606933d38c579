/*
 * Removes leftover executables from earlier installer runs: temporary uninstaller copies in a temp
 * folder, and staged setup files whose build number is at or below the installed build. A file the
 * current process still holds is removed by a detached PowerShell process after that process
 * exits. Deletions that fail with I/O or access errors count as not removed and are not thrown.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZalreBex.Desktop.Services;

/// <summary>
/// Files this app's own processes left behind: temporary uninstaller copies and staged
/// updates that are already installed.
/// </summary>
public static partial class InstallLeftovers
{
    public static string UpdatesFolder => Path.Combine(AppInfo.DataDirectory, "Updates");

    /// <summary>
    /// Returns how many copies were deleted; except, when given, is compared by full path ignoring
    /// case, so the caller's own copy is skipped.
    /// </summary>
    public static int DeleteStaleUninstallCopies(string tempFolder, string? except)
    {
        int removed = 0;
        if (!Directory.Exists(tempFolder))
        {
            return 0;
        }
        // A copy still running cannot be deleted, so it stays until a later sweep.
        foreach (string path in Directory.EnumerateFiles(tempFolder, "ZalreBexCompanion-Uninstall-*.exe"))
        {
            if (except is not null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(except), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (TryDelete(path))
            {
                removed++;
            }
        }
        return removed;
    }

    public static int DeleteFinishedUpdates(string folder, int installedBuild)
    {
        int removed = 0;
        if (!Directory.Exists(folder))
        {
            return 0;
        }
        foreach (string path in Directory.EnumerateFiles(folder, "ZalreBexCompanion-Setup-*.exe"))
        {
            // The trailing number before .exe is the staged build: with installedBuild 57, a file
            // ending -57.exe or -12.exe is deleted, one ending -58.exe is kept, and names with no
            // trailing number are left alone.
            Match build = BuildNumber().Match(Path.GetFileName(path));
            if (build.Success && int.TryParse(build.Groups[1].Value, out int staged) && staged <= installedBuild
                && TryDelete(path))
            {
                removed++;
            }
        }
        return removed;
    }

    /// <summary>
    /// The file belongs to this running process, so it is deleted after the process exits.
    /// </summary>
    public static void DeleteWhenExited(string path)
    {
        // The helper waits for this process by id, then retries Remove-Item up to 40 times 250 ms
        // apart, about 10 seconds, while the file still exists.
        ProcessStartInfo start = new("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath(),
        };
        foreach (string arg in new[]
        {
            "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
            "Wait-Process -Id $env:GC_PID -ErrorAction SilentlyContinue; " +
            "for ($i = 0; $i -lt 40 -and (Test-Path -LiteralPath $env:GC_FILE); $i++) " +
            "{ Remove-Item -LiteralPath $env:GC_FILE -Force -ErrorAction SilentlyContinue; Start-Sleep -Milliseconds 250 }",
        })
        {
            start.ArgumentList.Add(arg);
        }
        // The id and path go through environment variables rather than the command text, so a path
        // with quotes or spaces is not parsed as script.
        start.Environment["GC_PID"] = Environment.ProcessId.ToString();
        start.Environment["GC_FILE"] = path;
        // The handle is disposed at once and the helper keeps running on its own; a failure to
        // start it is only logged.
        try
        {
            using Process? _ = Process.Start(start);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            DiagnosticLog.Append("Installer: could not schedule removing " + path + ": " + e.Message);
        }
    }

    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    [GeneratedRegex(@"-(\d+)\.exe$", RegexOptions.IgnoreCase)]
    private static partial Regex BuildNumber();
}
