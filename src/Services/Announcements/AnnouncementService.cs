/*
 * Fetches an announcements feed over HTTP and keeps at most one announcement active. RefreshAsync
 * downloads from the default feed or an absolute URL in ZALREBEX_ANNOUNCEMENTS_URL, parses the
 * body and uses Select to pick the newest entry that applies to this version and moment and has
 * not been dismissed, then raises Changed. Dismiss stores the id in shared settings so later
 * refreshes skip it. OpenAction launches the announcement's action link through the shell.
 */
using System.Net.Http.Json;
using System.Diagnostics;
using System.ComponentModel;

namespace ZalreBex.Desktop.Services.Announcements;

public sealed class AnnouncementService
{
    private static readonly Uri DefaultFeed = new("https://updates.example/announcements.json");
    private readonly HttpClient client = new()
        { Timeout = TimeSpan.FromSeconds(20) };
    private readonly Uri feed;
    private readonly AppSettings settings = AppSettings.Shared;
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Set only after a successful download and parse, so a failed fetch does not start the
    /// five-minute wait.
    /// </summary>
    private DateTimeOffset? lastFetch;
    private bool loading;

    public AnnouncementService()
    {
        feed = Uri.TryCreate(
            Environment.GetEnvironmentVariable("ZALREBEX_ANNOUNCEMENTS_URL"),
            UriKind.Absolute,
            out var overridden) ? overridden : DefaultFeed;
    }

    public event Action? Changed;
    public Announcement? Active { get; private set; }

    public async Task RefreshAsync(bool force = false)
    {
        // Returns at once while a fetch is running, even when forced; otherwise, unless forced,
        // also returns when the last success is under five minutes old, e.g. a success at 10:00
        // blocks a call at 10:03 but not one at 10:05.
        if (loading || !force && lastFetch is { } last &&
            DateTimeOffset.UtcNow - last < RefreshInterval)
        {
            return;
        }

        loading = true;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, feed);
            request.Headers.CacheControl =
                new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using var response = await client.SendAsync(request);
            // A failed status leaves Active and lastFetch unchanged, so the previous announcement
            // stays and the next call retries.
            if (!response.IsSuccessStatusCode)
            {
                return;
            }
            var body = await response.Content.ReadAsStringAsync();
            var announcements = Announcement.ParseFeed(body);
            lastFetch = DateTimeOffset.UtcNow;
            Active = Select(announcements, AppInfo.Version, DateTimeOffset.UtcNow,
                settings.DismissedAnnouncementIds);
            Changed?.Invoke();
        }
        catch (Exception exception) when (exception is HttpRequestException
            or TaskCanceledException or System.Text.Json.JsonException)
        {
            DiagnosticLog.Append($"Announcements unavailable: {exception.Message}");
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>
    /// Returns null when no entry qualifies.
    /// </summary>
    internal static Announcement? Select(IEnumerable<Announcement> announcements,
        string appVersion, DateTimeOffset now, ICollection<string> dismissed) =>
        announcements.Where(e => e.AppliesTo(appVersion, now) && !dismissed.Contains(e.Id))
            .OrderByDescending(e => e.PublishedAt)
            .FirstOrDefault();

    public void Dismiss(Announcement announcement)
    {
        if (!settings.DismissedAnnouncementIds.Contains(announcement.Id))
        {
            settings.DismissedAnnouncementIds.Add(announcement.Id);
            settings.Save();
        }
        // Changed is raised even when the dismissed announcement was not the active one.
        if (Active?.Id == announcement.Id)
        {
            Active = null;
        }
        Changed?.Invoke();
    }

    public static void OpenAction(Announcement announcement)
    {
        var target = announcement.SafeActionUrl;
        // Nothing is launched when SafeActionUrl is null.
        if (target is null)
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Win32Exception exception)
        {
            DiagnosticLog.Append($"Could not open {target.Host}: {exception.Message}");
        }
    }
}
