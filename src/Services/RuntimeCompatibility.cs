using System.Text.Json;

namespace ZalreBex.Desktop.Services;

/// <summary>
/// Decides whether the runtime left by an earlier version can keep the backend running until the
/// update installs, from the marker InstallAsync wrote into it.
/// </summary>
internal static class RuntimeCompatibility
{
    /// <summary>
    /// The package names a pip lock pins ("name==version"), lower-cased with '_' and '.' read as
    /// '-', as pip compares them. Comments, options and hash continuation lines name no package.
    /// </summary>
    public static IEnumerable<string> Packages(string lockText) =>
        lockText.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && char.IsLetterOrDigit(line[0]) && line.Contains("=="))
            .Select(line => line[..line.IndexOf("==", StringComparison.Ordinal)].Trim()
                .ToLowerInvariant().Replace('_', '-').Replace('.', '-'))
            .Distinct();

    /// <summary>
    /// Null when the folder holds no runnable runtime of this app. It is compatible when it has
    /// every package the current lock needs and the same major pymobiledevice3 version, so the
    /// backend's calls still exist in it.
    /// </summary>
    public static PreviousRuntime? Inspect(string installDirectory, string lockPath, string manifestPath, string? requiredVersion)
    {
        var python = Path.Combine(installDirectory, "python.exe");
        try
        {
            if (!File.Exists(python) || !File.Exists(manifestPath)) return null;
            using var marker = JsonDocument.Parse(File.ReadAllText(Path.Combine(installDirectory, ".zalrebex-device-support.json")));
            var version = marker.RootElement.TryGetProperty("pymobiledevice3", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()! : "unknown";
            var installed = marker.RootElement.GetProperty("packages").EnumerateArray()
                .Select(name => name.GetString()).ToHashSet(StringComparer.Ordinal);
            var compatible = Packages(File.ReadAllText(lockPath)).All(installed.Contains)
                && Major(version) == Major(requiredVersion);
            return new PreviousRuntime(python, version, compatible);
        }
        catch (Exception error) when (error is IOException or JsonException or KeyNotFoundException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? Major(string? version) => version?.Split('.')[0];
}
