using System.Text;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Services.Announcements;

namespace ZalreBex.Desktop.Tests;

/// <summary>
/// The update download and the announcements run against a loopback server, the way the program
/// meets its real ones.
/// </summary>
[Collection(ProcessStateCollection.Name)]
public sealed class LoopbackFeedTests : IDisposable
{
    private readonly LoopbackServer server = new();
    private readonly Dictionary<string, byte[]> files = [];
    private readonly List<string> savedDismissed = [.. AppSettings.Shared.DismissedAnnouncementIds];
    public LoopbackFeedTests() => server.Answer = path => files.GetValueOrDefault(path, []);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ZALREBEX_UPDATE_FEED", TestData.NoServer);
        Environment.SetEnvironmentVariable("ZALREBEX_ANNOUNCEMENTS_URL", TestData.NoServer);
        AppSettings.Shared.DismissedAnnouncementIds = savedDismissed;
        server.Dispose();
    }

    private void Serve(string path, string text) => files[path] = Encoding.UTF8.GetBytes(text);

    [Fact]
    public async Task AnInstallerThatFailsVerificationIsRefusedAndNotKept()
    {
        // The test build embeds no key, so this refusal is also what every download meets there;
        // the size is off as well. The verified case is the key overload in UpdateServiceTests.
        Serve("/setup.exe", "installer bytes");
        Serve("/appcast.json", $$"""
            {"version": "9.9.9", "build": {{AppInfo.Build + 1}}, "url": "{{server.Prefix}}setup.exe", "length": 3, "edSignature": "c2ln"}
            """);
        Environment.SetEnvironmentVariable("ZALREBEX_UPDATE_FEED", server.Prefix + "appcast.json");
        var service = new UpdateService();
        var update = await service.CheckAsync(true);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.DownloadAsync(update!, new Progress<(long, long)>(), CancellationToken.None));
        Assert.Equal(Localizer.T("update.badSignature"), error.Message);
        Assert.Empty(Directory.EnumerateFiles(InstallLeftovers.UpdatesFolder));
    }

    [Fact]
    public async Task TheNewestAnnouncementShowsUntilDismissedThenTheNextOne()
    {
        Serve("/announcements.json", """
            {"announcements": [
              {"id": "test-older", "title": "T", "message": "M", "publishedAt": "2025-01-01T00:00:00Z"},
              {"id": "test-newer", "title": "T", "message": "M", "publishedAt": "2025-02-01T00:00:00Z"}]}
            """);
        Environment.SetEnvironmentVariable("ZALREBEX_ANNOUNCEMENTS_URL", server.Prefix + "announcements.json");
        var service = new AnnouncementService();

        await service.RefreshAsync();
        Assert.Equal("test-newer", service.Active?.Id);
        service.Dismiss(service.Active!);
        Assert.Null(service.Active);
        Assert.Contains("test-newer", AppSettings.Shared.DismissedAnnouncementIds);
        // Within five minutes of a fetch nothing is fetched again.
        await service.RefreshAsync();
        Assert.Null(service.Active);
        await service.RefreshAsync(force: true);
        Assert.Equal("test-older", service.Active?.Id);
        // A broken feed leaves the shown announcement as it was.
        Serve("/announcements.json", "{");
        await service.RefreshAsync(force: true);
        Assert.Equal("test-older", service.Active?.Id);
    }
}
