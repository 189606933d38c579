using ZalreBex.Desktop.Localization;

namespace ZalreBex.Desktop.Views.RemoteDevice;

/// <summary>
/// The words for a Remote Device check. The backend writes its checks in English only, so a check
/// this app knows reads in the user's language, and one it does not know yet (a newer backend)
/// still shows the backend's own words.
/// </summary>
internal static class RemoteDeviceText
{
    /// <summary>
    /// Falls back to the id itself when the backend sent no title either, so a line is never blank.
    /// </summary>
    public static string Title(string id, string? fallback) =>
        Localizer.Has($"remote.check.{id}.title") ? Localizer.T($"remote.check.{id}.title")
        : string.IsNullOrEmpty(fallback) ? id : fallback;

    /// <summary>
    /// Null when neither side has a fix; callers then show the title alone.
    /// </summary>
    public static string? Fix(string id, string? fallback) =>
        Localizer.Has($"remote.check.{id}.fix") ? Localizer.T($"remote.check.{id}.fix") : fallback;
}
