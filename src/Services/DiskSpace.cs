/*
 * Checks free disk space before device support work and recognizes disk-full failures. Ensure
 * compares FreeBytes for the folder's drive root with a Required estimate and throws a localized
 * DiskFullException when space is short. IsDiskFull also accepts IOExceptions whose low 16 HResult
 * bits match fixed codes.
 */
using ZalreBex.Desktop.Localization;

namespace ZalreBex.Desktop.Services;

public sealed class DiskFullException(string message) : IOException(message);

internal static class DiskSpace
{
    internal static Func<string, long?> FreeBytes = folder =>
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    };

    /// <summary>
    /// Example: a 100 MB download needs 100 MB + max(400 MiB, 1 GB) = 1.1 GB; a 20 MB artifact
    /// already on disk needs 400 MiB.
    /// </summary>
    public static long Required(long artifactSize, bool downloading) =>
        (downloading ? artifactSize : 0) + Math.Max(400L * 1024 * 1024, artifactSize * 10);

    public static void Ensure(string folder, long required)
    {
        // When the free size is unknown (null), no check is made and the method returns.
        if (FreeBytes(folder) is { } free && free < required)
        {
            DiagnosticLog.Append($"Device support: {free / 1_000_000} MB free, about {required / 1_000_000} MB needed");
            throw new DiskFullException(Localizer.T("runtime.diskFull"));
        }
    }

    public static bool IsDiskFull(Exception exception) =>
        exception is DiskFullException
        || (exception is IOException && (exception.HResult & 0xffff) is 28 or 39 or 112);
}
