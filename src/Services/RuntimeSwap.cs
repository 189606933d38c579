namespace ZalreBex.Desktop.Services;

/// <summary>
/// Replaces the live runtime folder with a fully built staging folder. The old folder is moved
/// aside first, so at every moment one of the three folders holds a whole runtime and Recover can
/// settle a swap that was cut off.
/// </summary>
internal static class RuntimeSwap
{
    public static string Staging(string installDirectory) => installDirectory + ".staging";

    private static string Retired(string installDirectory) => installDirectory + ".old";

    /// <summary>
    /// With no live folder, a staging folder whose marker matches is finished work and goes live;
    /// otherwise the retired folder is put back. A retired folder beside a live one is deleted.
    /// </summary>
    public static void Recover(string installDirectory, Func<string, bool> markerMatches)
    {
        var staging = Staging(installDirectory);
        var retired = Retired(installDirectory);
        try
        {
            if (!Directory.Exists(installDirectory))
            {
                if (Directory.Exists(staging) && markerMatches(staging))
                {
                    Directory.Move(staging, installDirectory);
                    DiagnosticLog.Append("Device support: finished an interrupted runtime swap");
                }
                else if (Directory.Exists(retired))
                {
                    Directory.Move(retired, installDirectory);
                    DiagnosticLog.Append("Device support: restored the runtime from an interrupted swap");
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Append($"Device support: could not recover the runtime swap: {error.Message}");
        }
        if (Directory.Exists(installDirectory)) DeleteQuietly(retired);
    }

    /// <summary>
    /// Moves are retried for a few seconds, since a stopped Python can hold its files briefly.
    /// </summary>
    public static async Task SwapAsync(string staging, string installDirectory)
    {
        var retired = Retired(installDirectory);
        DeleteQuietly(retired);
        if (Directory.Exists(installDirectory))
            await RetryAsync(() => Directory.Move(installDirectory, retired));
        await RetryAsync(() => Directory.Move(staging, installDirectory));
        DeleteQuietly(retired);
    }

    public static void DeleteQuietly(string directory)
    {
        try
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private static async Task RetryAsync(Action move)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                move();
                return;
            }
            catch (Exception error) when (attempt < 20 && error is IOException or UnauthorizedAccessException)
            {
                await Task.Delay(250);
            }
        }
    }
}
