using System.Reflection;
using System.Security.Cryptography;

namespace ZalreBex.Desktop.Services;

/// <summary>
/// Locates the backend source.  A compiled application carries it as embedded
/// resources (see ZalreBex.Desktop.csproj) and extracts it into its data
/// directory on first run; the ZALREBEX_BACKEND environment variable points
/// to an existing directory instead.
/// </summary>
internal static class BackendFiles
{
    public static string? Locate()
    {
        // An empty or nonexistent ZALREBEX_BACKEND value falls back to the embedded copy rather
        // than failing.
        var directory = Environment.GetEnvironmentVariable("ZALREBEX_BACKEND");
        return directory is { Length: > 0 } && Directory.Exists(directory)
            ? directory
            : Extract();
    }

    /// <summary>
    /// Unpacks the embedded tree, keyed by content hash so each build version
    /// gets its own directory.  A completion marker makes interrupted
    /// extraction retryable; tree replacement and stale-directory cleanup are
    /// deliberately best-effort, since losing the file lock of an old running
    /// Backend must not fail startup when this version is already complete.
    /// </summary>
    private static string? Extract()
    {
        var assembly = typeof(BackendFiles).Assembly;
        // Ordinal sorting fixes the hashing order, so the same tree always yields the same
        // directory name regardless of resource enumeration order.
        var entries = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            foreach (var name in assembly.GetManifestResourceNames()
                         .Where(n => n.StartsWith("Backend/", StringComparison.Ordinal)))
            {
                using var stream = assembly.GetManifestResourceStream(name)!;
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                // Names are normalised to forward slashes so the hash does not vary with how the
                // build recorded separators.
                entries[name["Backend/".Length..].Replace('\\', '/')] = memory.ToArray();
            }
            // Package version alone cannot distinguish development rebuilds;
            // rotate content-addressed storage when the embedded tree changes.
            foreach (var (path, content) in entries)
            {
                // Each path is hashed along with its content, so renaming a file without changing
                // its bytes still produces a new directory.
                hash.AppendData(System.Text.Encoding.UTF8.GetBytes(path));
                hash.AppendData(content);
            }

            var root = Path.Combine(AppInfo.DataDirectory, "Backend");
            var target = Path.Combine(root,
                Convert.ToHexStringLower(hash.GetHashAndReset())[..16]);
            // The marker is written last, so a directory without it is treated as an interrupted
            // extraction and redone.
            if (File.Exists(Path.Combine(target, ".complete")))
            {
                return target;
            }

            // The process id in the staging name keeps two instances extracting at once from
            // writing into the same folder.
            var staging = $"{target}.{Environment.ProcessId}.tmp";
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }
            foreach (var (path, content) in entries)
            {
                var destination = Path.Combine(staging, path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.WriteAllBytes(destination, content);
            }
            // Written only after every file, so its presence implies a whole tree.
            File.WriteAllText(Path.Combine(staging, ".complete"), AppInfo.Version);

            try
            {
                // A tree another instance completed meanwhile is kept: it may be running from it,
                // and the move below then fails into the catch.
                if (Directory.Exists(target) && !File.Exists(Path.Combine(target, ".complete")))
                {
                    Directory.Delete(target, true);
                }
                Directory.Move(staging, target);
            }
            catch (IOException) when (File.Exists(Path.Combine(target, ".complete")))
            {
                Directory.Delete(staging, true);
            }

            DiagnosticLog.Append($"Extracted backend files to {target}");
            // Every sibling except the current target and a running instance's staging folder is
            // removed, including older versions and staging folders of ended processes.
            foreach (var directory in Directory.EnumerateDirectories(root)
                         .Where(d => !string.Equals(d, target, StringComparison.OrdinalIgnoreCase)
                                     && !IsRunningInstanceStaging(d)))
            {
                try
                {
                    Directory.Delete(directory, true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Running from this directory.
                }
            }
            return target;
        }
    }

    /// <summary>A "{hash}.{process id}.tmp" folder whose process is still running.</summary>
    private static bool IsRunningInstanceStaging(string directory)
    {
        if (Path.GetFileName(directory).Split('.') is not [_, var id, "tmp"] || !int.TryParse(id, out var processId))
        {
            return false;
        }
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
