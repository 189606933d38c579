/*
 * Checks that every AppSettings property survives Save and a reread of settings.json. The shared
 * instance is snapshotted as JSON first and restored afterwards, so other tests see the settings
 * unchanged.
 */
using System.Text.Json;
using ZalreBex.Desktop.Services;

namespace ZalreBex.Desktop.Tests;

[Collection(ProcessStateCollection.Name)]
public class SettingsTests
{
    [Fact]
    public void SaveWritesEveryPreferenceThatReadsBack()
    {
        var shared = AppSettings.Shared;
        // Serialized through the source-generated context, giving an independent copy to restore
        // from.
        var before = JsonSerializer.Serialize(shared, AppSettingsJson.Default.AppSettings);
        try
        {
            // Every member moves off its default, so a member Save drops fails the comparison.
            shared.DismissedDeviceSupportStatus = true;
            shared.HasCompletedOnboarding = true;
            shared.SelectedDeviceIdentifier = "00008110-TEST";
            shared.SkippedUpdateBuild = 987;
            shared.LastUpdateCheck = new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.Zero);
            shared.AutomaticallyCheckForUpdates = false;
            shared.DismissedAnnouncementIds = ["one", "two"];
            shared.DisplayLanguage = "de";
            shared.ExpandedVpnRouteWarning = true;
            shared.Save();

            var text = File.ReadAllText(Path.Combine(AppInfo.DataDirectory, "settings.json"));
            var read = JsonSerializer.Deserialize(text, AppSettingsJson.Default.AppSettings)!;
            // Comparing serialized forms checks every member at once without needing an equality
            // override.
            Assert.Equal(JsonSerializer.Serialize(shared, AppSettingsJson.Default.AppSettings),
                JsonSerializer.Serialize(read, AppSettingsJson.Default.AppSettings));
        }
        finally
        {
            Restore(shared, JsonSerializer.Deserialize(before, AppSettingsJson.Default.AppSettings)!);
        }
    }

    /// <summary>
    /// Copies every public writable property by reflection, then saves so the file matches the
    /// restored values; SettingsWindowTests reuses it.
    /// </summary>
    internal static void Restore(AppSettings shared, AppSettings saved)
    {
        foreach (var property in typeof(AppSettings).GetProperties().Where(p => p.CanWrite))
            property.SetValue(shared, property.GetValue(saved));
        shared.Save();
    }
}
