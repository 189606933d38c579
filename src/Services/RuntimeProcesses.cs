using System.Diagnostics;

namespace ZalreBex.Desktop.Services;

internal static class RuntimeProcesses
{
    /// <summary>
    /// Stops every process whose executable lies inside folder, so its files can be moved or
    /// deleted. Processes whose path cannot be read are left alone.
    /// </summary>
    public static void StopPythonsUnder(string folder)
    {
        var prefix = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcesses())
        {
            using var _ = process;
            try
            {
                if (process.Id == Environment.ProcessId
                    || process.MainModule?.FileName is not { } path
                    || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                DiagnosticLog.Append($"Stopping {path} ({process.Id})");
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
            catch (Exception error) when (error is InvalidOperationException
                or System.ComponentModel.Win32Exception or NotSupportedException) { }
        }
    }
}
