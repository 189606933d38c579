namespace ZalreBex.Desktop.Services;

/// <summary>
/// The running build's identity, read from the assembly so the build file sets it once, and the
/// per-user folder every service keeps its files in.
/// </summary>
public static class AppInfo
{
    private static readonly Version Assembly = typeof(AppInfo).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    public static string DisplayName => "ZalreBex Companion";

    public static string Version { get; } = $"{Assembly.Major}.{Assembly.Minor}.{Math.Max(Assembly.Build, 0)}";

    /// <summary>
    /// The fourth part of the assembly version; updates compare builds, not version text.
    /// </summary>
    public static int Build { get; } = Math.Max(Assembly.Revision, 0);

    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DisplayName);
}
