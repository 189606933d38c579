using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Controls;
using ZalreBex.Desktop.Localization;

namespace ZalreBex.Desktop.Services;

/// <summary>
/// Hands links to the shell, and writes the support e-mail as a mailto: link so it opens in
/// whatever mail program the user already has, with nothing to configure here.
/// </summary>
internal static class SupportEmail
{
    private const string Address = "support@zalrebex.example";

    /// <summary>
    /// 2,083 characters is the old Windows URL limit (INTERNET_MAX_URL_LENGTH) that some mail
    /// programs still cut a mailto: link at when the shell hands it over, and a cut link loses
    /// the end of the body or opens no message at all. 2,000 keeps a margin under it.
    /// </summary>
    private const int MaxLinkLength = 2000;

    /// <summary>
    /// Fills the body with as many of the newest log lines as the link can hold: the facts at
    /// the top always go, the oldest log lines are the first to be left out.
    /// </summary>
    public static async Task ComposeAsync(TopLevel owner, Func<int, string> diagnostics)
    {
        var subject = Localizer.F("help.supportSubject", AppInfo.DisplayName, AppInfo.Version);
        var intro = Localizer.T("help.supportIntro") + "\n\n\n\n----\n";
        var entries = DiagnosticLog.Recent.Count;
        var body = intro + diagnostics(entries);
        while (Link(subject, body).Length > MaxLinkLength && entries > 0)
        {
            body = intro + diagnostics(--entries);
        }
        var link = Link(subject, body);
        DiagnosticLog.Append($"Composing a support e-mail with {entries} log entries");
        // Starting a mail program can hold the shell call for seconds, so it runs off the UI thread.
        await Task.Run(() => Open(link));
    }

    /// <summary>
    /// Opens a web page, a mailto: link, a Store page or a shell: app address with whatever
    /// Windows has registered for it. False, after logging why, when nothing could open it.
    /// </summary>
    public static bool Open(string target)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or PlatformNotSupportedException or FileNotFoundException)
        {
            // Only the part before the query is logged: a mailto: link carries the whole
            // diagnostics text in it.
            DiagnosticLog.Append($"Could not open {target.Split('?')[0]}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Mail programs expect CRLF line breaks in a mailto: body (RFC 6068), whatever the text
    /// was written with.
    /// </summary>
    private static string Link(string subject, string body) =>
        $"mailto:{Address}?subject={Uri.EscapeDataString(subject)}&body="
        + Uri.EscapeDataString(body.ReplaceLineEndings("\r\n"));
}
