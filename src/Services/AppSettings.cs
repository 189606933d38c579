/*
 * Stores app settings as one JSON file in the data directory and loads it once into a shared
 * instance. Load reads it through a source-generated serializer context and falls back to defaults
 * on read, access or parse errors. Save writes the current values back, overwriting the file. The
 * copy constructor gives callers a separate instance to edit.
 */
using System.Text.Json.Serialization;

namespace ZalreBex.Desktop.Services;

[JsonSerializable(typeof(AppSettings))]
internal sealed partial class AppSettingsJson : JsonSerializerContext;

public sealed class AppSettings
{
    private static string FilePath => Path.Combine(AppInfo.DataDirectory, "settings.json");

    /// <summary>
    /// The one instance every window and service reads; a missing or unreadable file gives the
    /// defaults.
    /// </summary>
    public static AppSettings Shared { get; } = Load();

    /// <summary>
    /// With a public copy constructor also present, the serializer uses this one, so properties
    /// absent from the JSON keep their defaults.
    /// </summary>
    public AppSettings() { }

    private static AppSettings Load()
    {
        try
        {
            // A file holding only the JSON literal null also yields defaults.
            return System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(FilePath),
                AppSettingsJson.Default.AppSettings) ?? new AppSettings();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            // Other exception types are not caught and escape the static initializer of Shared.
            return new AppSettings();
        }
    }

    public void Save()
    {
        // WriteAllText needs the folder to exist. Errors from either call go to the caller.
        Directory.CreateDirectory(AppInfo.DataDirectory);
        File.WriteAllText(FilePath,
            System.Text.Json.JsonSerializer.Serialize(this, AppSettingsJson.Default.AppSettings));
    }

    public AppSettings(AppSettings source)
    {
        DismissedDeviceSupportStatus = source.DismissedDeviceSupportStatus;
        HasCompletedOnboarding = source.HasCompletedOnboarding;
        SelectedDeviceIdentifier = source.SelectedDeviceIdentifier;
        SkippedUpdateBuild = source.SkippedUpdateBuild;
        LastUpdateCheck = source.LastUpdateCheck;
        AutomaticallyCheckForUpdates = source.AutomaticallyCheckForUpdates;
        // A new list, so edits to the copy's IDs leave the source unchanged.
        DismissedAnnouncementIds = [.. source.DismissedAnnouncementIds];
        DisplayLanguage = source.DisplayLanguage;
        ExpandedVpnRouteWarning = source.ExpandedVpnRouteWarning;
    }

    public bool DismissedDeviceSupportStatus { get; set; } = false;

    public bool HasCompletedOnboarding { get; set; } = false;

    public string SelectedDeviceIdentifier { get; set; } = "";

    public int SkippedUpdateBuild { get; set; } = 0;

    public DateTimeOffset? LastUpdateCheck { get; set; } = null;

    public bool AutomaticallyCheckForUpdates { get; set; } = true;

    public List<string> DismissedAnnouncementIds { get; set; } = [];

    public string DisplayLanguage { get; set; } = "system";

    public bool ExpandedVpnRouteWarning { get; set; } = false;
}
