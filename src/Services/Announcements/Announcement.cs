using System.Text.Json;

namespace ZalreBex.Desktop.Services.Announcements;

/// <summary>
/// One notice from the announcements feed (its format is described in the README). An entry
/// applies from PublishedAt until ExpiresAt, to app versions from MinimumVersion up to
/// MaximumVersion; each bound is optional.
/// </summary>
public sealed record Announcement(
    string Id,
    string Title,
    string Message,
    AnnouncementSeverity Severity,
    string? ActionTitle,
    string? ActionUrl,
    DateTimeOffset PublishedAt,
    DateTimeOffset? ExpiresAt,
    string? MinimumVersion,
    string? MaximumVersion)
{
    /// <summary>
    /// Only an absolute https link is ever handed to the shell; anything else gives null.
    /// </summary>
    public Uri? SafeActionUrl =>
        Uri.TryCreate(ActionUrl, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps ? url : null;

    public bool AppliesTo(string appVersion, DateTimeOffset now)
    {
        if (PublishedAt > now || ExpiresAt is { } expires && expires <= now) return false;
        if (!System.Version.TryParse(appVersion, out var running)) return true;
        return (MinimumVersion is null || !System.Version.TryParse(MinimumVersion, out var minimum) || running >= minimum)
            && (MaximumVersion is null || !System.Version.TryParse(MaximumVersion, out var maximum) || running <= maximum);
    }

    /// <summary>
    /// A feed that is not JSON, or not an object with an "announcements" array, throws
    /// JsonException; single entries without an id, title, message or valid publishedAt are
    /// skipped, and an unknown severity reads as Info.
    /// </summary>
    public static IReadOnlyList<Announcement> ParseFeed(string json)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("announcements", out var list)
            || list.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("The announcements feed has no announcements array.");
        }
        var result = new List<Announcement>();
        foreach (var entry in list.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object) continue;
            string? Text(string name) =>
                entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() : null;
            DateTimeOffset? Time(string name) =>
                DateTimeOffset.TryParse(Text(name), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var time) ? time : null;
            if (Text("id") is not { Length: > 0 } id || Text("title") is not { } title
                || Text("message") is not { } message || Time("publishedAt") is not { } published)
            {
                continue;
            }
            var severity = Enum.TryParse<AnnouncementSeverity>(Text("severity"), ignoreCase: true, out var parsed)
                && Enum.IsDefined(parsed) ? parsed : AnnouncementSeverity.Info;
            result.Add(new Announcement(id, title, message, severity, Text("actionTitle"), Text("actionUrl"),
                published, Time("expiresAt"), Text("minVersion"), Text("maxVersion")));
        }
        return result;
    }
}
