/*
 * Installs the running executable as a per-user copy under LocalApplicationData\Programs,
 * registers it under the current user's Uninstall and Run registry keys, creates a Start menu
 * shortcut, and reverses all of this on uninstall. Command-line flags choose the mode. Install and
 * uninstall both first wait for an optional caller process and close other running installed
 * copies. The install folder can't be deleted by a program running from it, so uninstall hands
 * over to a copy in the temp folder, which removes the folder and schedules its own deletion after
 * exit.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using ZalreBex.Desktop.Localization;
using Microsoft.Win32;

namespace ZalreBex.Desktop.Services;

/// <summary>The per-user installed copy, its Add/Remove Programs entry and its start-with-Windows entry.</summary>
[SupportedOSPlatform("windows")]
public static class Installation
{
    public static string InstallDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZalreBex Companion");

    public static string InstalledExecutable => Path.Combine(InstallDirectory, "ZalreBexCompanion.exe");

    private static string StartMenuShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ZalreBex Companion.lnk");

    private static string CurrentExecutable => Environment.ProcessPath
        ?? throw new InvalidOperationException("Unknown executable path");

    /// <summary>
    /// The paths are compared as full paths ignoring case, so a relative form or a case difference
    /// still matches.
    /// </summary>
    public static bool IsRunningInstalledCopy =>
        string.Equals(Path.GetFullPath(CurrentExecutable), Path.GetFullPath(InstalledExecutable), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A setup-named file without a flag still installs.
    /// </summary>
    public static InstallerMode? ModeFor(string[] args)
    {
        // Each flag must match a whole argument, and the first match in this order wins, so args
        // holding both --uninstall and --install give Uninstall. Returns null when no flag matches
        // and the file name lacks setup.
        if (args.Contains("--uninstall-now"))
        {
            return InstallerMode.UninstallNow;
        }
        if (args.Contains("--uninstall"))
        {
            return InstallerMode.Uninstall;
        }
        if (args.Contains("--install-update"))
        {
            return InstallerMode.Update;
        }
        if (args.Contains("--install"))
        {
            return InstallerMode.Install;
        }
        return Path.GetFileNameWithoutExtension(CurrentExecutable).Contains("setup", StringComparison.OrdinalIgnoreCase)
            ? InstallerMode.Install
            : null;
    }

    public static (string Version, int Build)? InstalledVersion()
    {
        using RegistryKey? entry = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalreBexCompanion");
        // Reports nothing installed when DisplayVersion is missing or the installed executable is
        // gone, so a leftover registry entry alone doesn't count.
        if (entry?.GetValue("DisplayVersion") is not string version || !File.Exists(InstalledExecutable))
        {
            return null;
        }
        // An entry with no integer build value reads as build 0.
        int build = entry.GetValue("ZalreBexBuild") is int value ? value : 0;
        return (version, build);
    }

    public static bool OpensAtSignIn
    {
        get
        {
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return run?.GetValue("ZalreBex Companion") is not null;
        }
    }

    public static async Task InstallAsync(bool openAtSignIn, int? waitForProcess, IProgress<(string Phase, double Fraction)> progress)
    {
        DiagnosticLog.Append($"Installer: installing (launch at Windows start: {openAtSignIn})");
        progress.Report((Localizer.F("installer.closing", AppInfo.DisplayName), 0.15));
        await StopRunningCopiesAsync(waitForProcess);
        progress.Report((Localizer.T("installer.copying"), 0.45));

        string target = InstalledExecutable;
        // When this process already is the installed copy, the file can't overwrite itself, so
        // only the registry and shortcut steps are refreshed.
        if (!IsRunningInstalledCopy)
        {
            Directory.CreateDirectory(InstallDirectory);
            File.Copy(CurrentExecutable, target, overwrite: true);
        }
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!)
        {
            if (openAtSignIn)
            {
                // The path is quoted because the install folder name contains a space.
                run.SetValue("ZalreBex Companion", $"\"{target}\"");
            }
            else
            {
                run.DeleteValue("ZalreBex Companion", throwOnMissingValue: false);
            }
        }

        using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalreBexCompanion")!)
        {
            entry.SetValue("DisplayName", AppInfo.DisplayName);
            entry.SetValue("DisplayVersion", AppInfo.Version);
            // InstalledVersion reads this value back as the build number.
            entry.SetValue("ZalreBexBuild", AppInfo.Build);
            entry.SetValue("Publisher", "Example Publisher");
            entry.SetValue("DisplayIcon", target);
            entry.SetValue("InstallLocation", InstallDirectory);
            entry.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            entry.SetValue("UninstallString", $"\"{target}\" --uninstall");
            // Both commands run the installed executable, which ModeFor maps to Uninstall or
            // UninstallNow.
            entry.SetValue("QuietUninstallString", $"\"{target}\" --uninstall-now --quiet");
            entry.SetValue("NoModify", 1, RegistryValueKind.DWord);
            entry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        progress.Report((Localizer.T("installer.shortcut"), 0.75));
        // A failure to create the shortcut is only logged, so the install still completes without
        // it.
        await CreateShortcutAsync(StartMenuShortcut, target);
        progress.Report((Localizer.F("installer.installedProgress", AppInfo.DisplayName), 1.0));
        DiagnosticLog.Append($"Installer: installation complete ({AppInfo.DisplayName})");
    }

    public static void LaunchInstalled(params string[] args)
    {
        ProcessStartInfo start = new(InstalledExecutable)
        {
            UseShellExecute = false,
            WorkingDirectory = InstallDirectory,
        };
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        Process.Start(start);
    }

    /// <summary>
    /// The uninstaller deletes its own folder, so it runs from a temporary copy in %TEMP%.
    /// </summary>
    public static void HandOverUninstall(bool removeData, bool quiet = false)
    {
        // A fresh GUID name keeps the copy from clashing with earlier copies that are still
        // running or locked; DeleteStaleUninstallCopies later matches this prefix.
        string copy = Path.Combine(Path.GetTempPath(), "ZalreBexCompanion-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(CurrentExecutable, copy);
        ProcessStartInfo start = new(copy) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
        start.ArgumentList.Add("--uninstall-now");
        // Passing --wait with this process id lets the copy, through WaitArgument and
        // StopRunningCopiesAsync, hold off until this process has exited.
        start.ArgumentList.Add("--wait");
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        if (removeData)
        {
            start.ArgumentList.Add("--remove-data");
        }
        if (quiet)
        {
            start.ArgumentList.Add("--quiet");
        }
        Process.Start(start);
    }

    public static async Task UninstallAsync(bool removeData, int? waitForProcess, IProgress<(string Phase, double Fraction)> progress)
    {
        DiagnosticLog.Append($"Installer: uninstalling (remove data: {removeData})");
        progress.Report((Localizer.F("installer.closing", "ZalreBex Companion"), 0.15));
        await StopRunningCopiesAsync(waitForProcess);
        progress.Report((Localizer.F("installer.removingProgress", "ZalreBex Companion"), 0.5));

        // The Run key is opened writable only if it exists; a missing key is skipped rather than
        // created.
        using (RegistryKey? run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true))
        {
            run?.DeleteValue("ZalreBex Companion", throwOnMissingValue: false);
        }
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalreBexCompanion", throwOnMissingSubKey: false);
        // File.Delete does not throw when the shortcut is already gone.
        File.Delete(StartMenuShortcut);

        // This runs after the other copies are stopped, and DeleteDirectoryAsync retries while
        // files are still held.
        await DeleteDirectoryAsync(InstallDirectory);
        if (removeData)
        {
            progress.Report((Localizer.T("installer.removingData"), 0.8));
            await DeleteDirectoryAsync(AppInfo.DataDirectory);
        }

        // Stale temporary copies go now; this executable is removed after it exits.
        InstallLeftovers.DeleteStaleUninstallCopies(Path.GetTempPath(), CurrentExecutable);
        if (!IsRunningInstalledCopy)
        {
            InstallLeftovers.DeleteWhenExited(CurrentExecutable);
        }

        progress.Report((Localizer.F("installer.removedTitle", "ZalreBex Companion"), 1.0));
    }

    private static async Task StopRunningCopiesAsync(int? waitForProcess)
    {
        // The caller's process gets up to 30 seconds to exit. A process that has already exited
        // (GetProcessById throws ArgumentException) or a timeout simply moves on.
        if (waitForProcess is int processId)
        {
            try
            {
                using Process process = Process.GetProcessById(processId);
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(30));
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (Exception e) when (e is ArgumentException or OperationCanceledException or InvalidOperationException)
            {
            }
        }

        // Only processes whose main module is exactly the installed executable are killed; copies
        // run from elsewhere are left running, and this process is skipped below.
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("ZalreBexCompanion.exe")))
        {
            using var _ = process;
            if (process.Id == Environment.ProcessId)
            {
                continue;
            }
            try
            {
                // Reading MainModule can throw Win32Exception for a process this account cannot
                // inspect; such processes are skipped.
                if (!string.Equals(process.MainModule?.FileName, InstalledExecutable, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
            }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
        }
        RuntimeProcesses.StopPythonsUnder(Path.Combine(AppInfo.DataDirectory, "Runtime"));
    }

    private static async Task DeleteDirectoryAsync(string path)
    {
        // Makes up to 20 attempts 250 ms apart, roughly 5 seconds, while files are released. If
        // the folder still exists after that, it is left in place without an error.
        for (int attempt = 0; attempt < 20 && Directory.Exists(path); attempt++)
        {
            try
            {
                Directory.Delete(path, recursive: true);
            }
            catch (IOException)
            {
                await Task.Delay(250);
            }
            catch (UnauthorizedAccessException)
            {
                await Task.Delay(250);
            }
        }
    }

    private static async Task CreateShortcutAsync(string shortcut, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);
        // The shortcut is written by the WScript.Shell COM object through PowerShell, with the
        // paths passed in environment variables so they are not parsed as script.
        ProcessStartInfo start = new("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (string arg in new[]
        {
            "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
            "$s = (New-Object -ComObject WScript.Shell).CreateShortcut($env:GC_SHORTCUT); " +
            "$s.TargetPath = $env:GC_TARGET; $s.WorkingDirectory = $env:GC_FOLDER; " +
            "$s.IconLocation = $env:GC_TARGET + ',0'; $s.Description = 'ZalreBex Companion'; $s.Save()",
        })
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["GC_SHORTCUT"] = shortcut;
        start.Environment["GC_TARGET"] = target;
        start.Environment["GC_FOLDER"] = Path.GetDirectoryName(target)!;

        using Process shortcutProcess = Process.Start(start)!;
        await shortcutProcess.WaitForExitAsync();
        // Success is judged by whether the file exists; the exit code is only logged.
        if (!File.Exists(shortcut))
        {
            DiagnosticLog.Append($"Installer: Start menu shortcut could not be created (exit {shortcutProcess.ExitCode})");
        }
    }

    public static bool IsQuietUninstall(string[] args) =>
        ModeFor(args) == InstallerMode.UninstallNow && (args.Contains("--quiet") || IsRunningInstalledCopy);

    public static int? WaitArgument(string[] args)
    {
        int index = Array.IndexOf(args, "--wait");
        // For example, args --uninstall-now --wait 1234 give 1234; a missing, trailing or
        // non-numeric value gives null.
        return index is >= 0 && index + 1 < args.Length && int.TryParse(args[index + 1], out int id) ? id : null;
    }

    public static async Task<int> UninstallQuietlyAsync(string[] args)
    {
        // Returns a process exit code: 0 after handing over or finishing, and 1 after any failure,
        // which is logged.
        try
        {
            bool removeData = args.Contains("--remove-data");
            if (IsRunningInstalledCopy)
            {
                // Removing the install folder while running from it fails.
                DiagnosticLog.Append("Installer: quiet uninstall handing over to a temporary copy");
                HandOverUninstall(removeData, quiet: true);
                return 0;
            }
            await UninstallAsync(removeData, WaitArgument(args), new Progress<(string Phase, double Fraction)>());
            // When data was removed, nothing is logged, since Append would recreate the deleted
            // data directory with a new desktop.log.
            if (!removeData)
            {
                DiagnosticLog.Append("Installer: quiet uninstall complete");
            }
            return 0;
        }
        catch (Exception e)
        {
            DiagnosticLog.Append("Installer: quiet uninstall failed: " + e);
            return 1;
        }
    }
}
