namespace ZalreBex.Desktop.Services;

/// <summary>
/// When both versions agree only the build can tell them apart, so it is appended;
/// when they differ the versions alone are shown.
/// </summary>
public static class VersionLabel
{
    /// <summary>
    /// The comparison is ordinal and exact, so a "1.2" in the feed and an installed "1.2.0" count
    /// as different and are shown without builds.
    /// </summary>
    public static (string Feed, string Installed) Compare(string feedVersion, int feedBuild, string installedVersion, int installedBuild) =>
        feedVersion == installedVersion
            ? ($"{feedVersion} ({feedBuild})", $"{installedVersion} ({installedBuild})")
            : (feedVersion, installedVersion);
}
