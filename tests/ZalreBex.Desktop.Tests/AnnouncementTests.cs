/*
 * Checks how announcements are parsed from a feed, when one applies, which action links are kept
 * and which entry AnnouncementService.Select picks, all against one fixed instant so no result
 * depends on the clock. Make builds each entry by day offsets from that instant, and the theory
 * rows trace the applicability edges one at a time.
 */
using System.Text.Json;
using ZalreBex.Desktop.Services.Announcements;

namespace ZalreBex.Desktop.Tests;

public class AnnouncementTests
{
    /// <summary>
    /// Every publish and expiry time in these tests is an offset from this instant, and the same
    /// value is passed as the current time to AppliesTo and Select.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A negative publishedDaysAgo puts publication in the future, so -1 means one day after Now. A
    /// null expiresInDays means no expiry, and 0 means expiring exactly at Now.
    /// </summary>
    private static Announcement Make(string id, int publishedDaysAgo, int? expiresInDays = null,
        string? min = null, string? max = null, string? url = null) =>
        new(id, "Title", "Message", AnnouncementSeverity.Info, null, url, Now.AddDays(-publishedDaysAgo),
            expiresInDays is { } days ? Now.AddDays(days) : null, min, max);

    [Fact]
    public void ParseFeedSkipsIncompleteEntriesAndReadsUnknownSeverityAsInfo()
    {
        // Entries b and c have date-only publishedAt values and still parse. The upper-case
        // "CRITICAL" is read as Critical, while "urgent" and the numeric "7" both fall back to
        // Info.
        var feed = Announcement.ParseFeed("""
            {"announcements": [
              {"id": "a", "title": "T", "message": "M", "publishedAt": "2025-05-01T00:00:00Z", "severity": "CRITICAL",
               "expiresAt": "2025-07-01T00:00:00Z", "minVersion": "1.2", "actionUrl": "https://x.example/"},
              {"id": "b", "title": "T", "message": "M", "publishedAt": "2025-05-01", "severity": "urgent"},
              {"id": "c", "title": "T", "message": "M", "publishedAt": "2025-05-01", "severity": "7"},
              {"id": "", "title": "T", "message": "M", "publishedAt": "2025-05-01"},
              {"id": "d", "message": "M", "publishedAt": "2025-05-01"},
              {"id": "e", "title": "T", "message": "M", "publishedAt": "soon"},
              "not an object"
            ]}
            """);

        // An empty id, a missing title, an unreadable publishedAt and a non-object element each
        // drop only that entry. Survivors keep their feed order.
        Assert.Equal(new[] { "a", "b", "c" }, feed.Select(entry => entry.Id));
        Assert.Equal(AnnouncementSeverity.Critical, feed[0].Severity);
        Assert.Equal(new DateTimeOffset(2025, 7, 1, 0, 0, 0, TimeSpan.Zero), feed[0].ExpiresAt);
        Assert.Equal("1.2", feed[0].MinimumVersion);
        Assert.Equal(AnnouncementSeverity.Info, feed[1].Severity);
        Assert.Equal(AnnouncementSeverity.Info, feed[2].Severity);
    }

    /// <summary>
    /// A broken feed shape throws instead of yielding an empty list. A top-level array, a missing
    /// "announcements" key and an object where the array belongs all count as broken.
    /// </summary>
    [Theory]
    [InlineData("[]")]
    [InlineData("""{"items": []}""")]
    [InlineData("""{"announcements": {}}""")]
    public void ParseFeedRejectsAFeedWithoutAnAnnouncementsArray(string json) =>
        Assert.ThrowsAny<JsonException>(() => Announcement.ParseFeed(json));

    /// <summary>
    /// Row two traces the expiry edge: published a day ago and expiring at Now, so ExpiresAt equals
    /// the current time and the entry no longer applies. Row five shows both bounds are inclusive.
    /// Row six shows an app version of "dev" does not parse, so even a minimum of 9.0 is ignored.
    /// </summary>
    [Theory]
    [InlineData(-1, null, null, null, "1.4.0", false)]   // not published yet
    [InlineData(1, 0, null, null, "1.4.0", false)]       // expires now
    [InlineData(1, 1, "1.4.1", null, "1.4.0", false)]    // below the minimum
    [InlineData(1, null, null, "1.3.9", "1.4.0", false)] // above the maximum
    [InlineData(1, 1, "1.4.0", "1.4.0", "1.4.0", true)]  // bounds are inclusive
    [InlineData(1, null, "9.0", null, "dev", true)]      // an unreadable app version ignores bounds
    public void AppliesToChecksTheTimeWindowAndVersionBounds(
        int publishedDaysAgo, int? expiresInDays, string? min, string? max, string appVersion, bool applies) =>
        Assert.Equal(applies, Make("x", publishedDaysAgo, expiresInDays, min, max).AppliesTo(appVersion, Now));

    [Fact]
    public void OnlyAnAbsoluteHttpsActionIsSafe()
    {
        // Only the absolute https link comes back from SafeActionUrl. The http, file-scheme and
        // relative links all give null.
        Assert.Equal(new Uri("https://x.example/a"), Make("x", 1, url: "https://x.example/a").SafeActionUrl);
        Assert.Null(Make("x", 1, url: "http://x.example/a").SafeActionUrl);
        Assert.Null(Make("x", 1, url: "file:///etc/passwd").SafeActionUrl);
        Assert.Null(Make("x", 1, url: "/relative").SafeActionUrl);
    }

    [Fact]
    public void SelectTakesTheNewestApplyingUndismissedEntry()
    {
        // "dismissed" is the newest entry but is excluded by the dismissed list. "expired" ended a
        // day before Now, and the other entry needs 9.0 against 1.4.0. That leaves "middle", five
        // days old, ahead of the ten-day-old "old".
        var entries = new[]
        {
            Make("old", 10),
            Make("middle", 5),
            Make("dismissed", 1),
            Make("expired", 2, expiresInDays: -1),
            Make("too-new-for-this-app", 1, min: "9.0"),
        };

        Assert.Equal("middle", AnnouncementService.Select(entries, "1.4.0", Now, ["dismissed"])?.Id);
        // When the only entry is dismissed, Select returns null rather than falling back to it.
        Assert.Null(AnnouncementService.Select(entries[..1], "1.4.0", Now, ["old"]));
    }
}
