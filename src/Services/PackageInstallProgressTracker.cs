/*
 * Turns pip console output, line by line, into a localized progress message and an estimate of the
 * time left. The constructor reads pinned package names from a requirements file. Observe counts
 * which of those names appear in Collecting and Successfully installed lines, and
 * ParseDownloadMetrics adds up announced download sizes and raw Progress byte counts. All counters
 * are instance fields, so one tracker serves one install run.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ZalreBex.Desktop.Localization;

namespace ZalreBex.Desktop.Services;

internal sealed partial class PackageInstallProgressTracker
{
    private readonly DateTime startedAt = DateTime.UtcNow;

    private readonly HashSet<string> packageNames;

    private readonly HashSet<string> seenPackages = [];

    private readonly HashSet<string> completedPackages = [];

    private readonly HashSet<string> countedDownloadLines = [];

    private double totalBytes;
    private double downloadedBytes;
    private double finishedFileBytes;
    private double currentFileBytes;

    public int PackageCount => packageNames.Count;

    public PackageInstallProgressTracker(string requirementsPath)
    {
        var requirements = File.Exists(requirementsPath) ? File.ReadAllText(requirementsPath) : "";
        // Only pinned 'name==version' lines count; a missing file gives an empty set, and Observe
        // then reports the generic message.
        packageNames = requirements
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => !line.StartsWith('#') && line.Contains("=="))
            .Select(line => Normalized(line[..line.IndexOf("==", StringComparison.Ordinal)]))
            .ToHashSet();
    }

    public (string Message, int Estimate) Observe(string line)
    {
        line = line.Trim();
        var collecting = line.IndexOf("Collecting ", StringComparison.Ordinal);
        if (collecting >= 0)
        {
            // Takes the first word after 'Collecting ', for example 'numpy==1.26.0' from
            // 'Collecting numpy==1.26.0 (from x)'.
            var spec = line[(collecting + "Collecting ".Length)..].Split(' ', 2)[0];
            var name = PackageName(spec);
            if (name is not null) seenPackages.Add(name);
        }

        if (line.Contains("Successfully installed", StringComparison.OrdinalIgnoreCase))
        {
            // Skips the two leading words, so each remaining fragment is a name-version pair such
            // as 'foo-bar-2.0'.
            foreach (var fragment in line.Split(' ').Skip(2))
            {
                var name = PackageName(fragment);
                if (name is not null) completedPackages.Add(name);
            }
        }

        ParseDownloadMetrics(line);
        var completed = Math.Min(packageNames.Count, Math.Max(seenPackages.Count, completedPackages.Count));
        var elapsed = Math.Max((DateTime.UtcNow - startedAt).TotalSeconds, 1.0);
        var notCollected = Math.Max(packageNames.Count - seenPackages.Count, 0);
        var notInstalled = Math.Max(packageNames.Count - completedPackages.Count, 0);
        // Example: with 10 pinned packages, 4 seen and 2 installed, completed is 4 and work is 6 ×
        // 0.3 + 8 × 0.6 = 6.6. With 80 MB left at 2 MB/s, downloads is 40, so the estimate is
        // ceil(40) + 5 = 45, clamped to 5–900.
        var work = notCollected * 0.3 + notInstalled * 0.6;
        var rate = downloadedBytes / elapsed;
        var downloads = rate > 0 && totalBytes > downloadedBytes ? (totalBytes - downloadedBytes) / rate : 0;
        var estimate = (int)Math.Clamp(Math.Ceiling(Math.Max(work, downloads)) + 5, 5, 900);
        return (packageNames.Count == 0
            ? Localizer.T("runtime.installing")
            : Localizer.F("runtime.installingCount", completed, packageNames.Count), estimate);
    }

    private void ParseDownloadMetrics(string line)
    {
        // Each distinct Downloading line is counted once. It moves the previous file's bytes into
        // finishedFileBytes and adds any size in parentheses to totalBytes.
        if (line.Contains("Downloading", StringComparison.OrdinalIgnoreCase) && countedDownloadLines.Add(line))
        {
            finishedFileBytes += currentFileBytes;
            currentFileBytes = 0;
            foreach (Match match in SizePattern().Matches(line))
            {
                if (Quantity(match.Groups[1].Value, match.Groups[2].Value) is { } size)
                    totalBytes += size;
            }
        }

        var progress = RawProgressPattern().Match(line);
        if (progress.Success && double.TryParse(
            progress.Groups[1].Value, CultureInfo.InvariantCulture, out var bytes))
        {
            currentFileBytes = bytes;
            // Progress lines carry the current file's byte count, so downloaded bytes are the
            // finished files plus this one, and the value never decreases.
            downloadedBytes = Math.Max(downloadedBytes, finishedFileBytes + bytes);
        }
    }

    private static double? Quantity(string number, string unit)
    {
        // Units are decimal: '1.5 MB' gives 1,500,000 bytes; a number that does not parse, or any
        // other unit, gives null.
        if (!double.TryParse(number, CultureInfo.InvariantCulture, out var value)) return null;
        return unit switch
        {
            "kB" or "KB" => value * 1_000,
            "MB" => value * 1_000_000,
            "GB" => value * 1_000_000_000,
            _ => null
        };
    }

    private string? PackageName(string spec)
    {
        var token = spec.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? spec;
        var name = Normalized(token.Split('=')[0]);
        // An exact match wins. Otherwise the longest pinned name followed by '-' is chosen, so
        // 'foo-bar-2.0' maps to foo-bar rather than foo; no match gives null.
        return packageNames.Contains(name)
            ? name
            : packageNames.Where(package => name.StartsWith(package + "-", StringComparison.Ordinal))
                .MaxBy(package => package.Length);
    }

    /// <summary>
    /// Lowercases and maps '_' and '.' to '-', so 'Zope.Interface' and 'zope_interface' compare
    /// equal.
    /// </summary>
    private static string Normalized(string value) => value.Trim().Replace('_', '-').Replace('.', '-').ToLowerInvariant();

    [GeneratedRegex(@"\(([0-9]+(?:\.[0-9]+)?)\s*(kB|KB|MB|GB)\)")]
    private static partial Regex SizePattern();

    [GeneratedRegex(@"^Progress\s+([0-9]+)\s+of\s+([0-9]+)")]
    private static partial Regex RawProgressPattern();
}
