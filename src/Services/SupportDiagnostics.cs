using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ZalreBex.Desktop.Services.Troubleshooting;

namespace ZalreBex.Desktop.Services;

/// <summary>
/// The setup guide's own part of the diagnostics: where the guide stands, the device it is
/// working with (already formatted, one fact a line, or null when none is chosen) and the problem
/// it is showing, if any.
/// </summary>
internal sealed record SetupDiagnostics(string Phase, string? DeviceLines, bool IsSupportComplete, string? Problem);

/// <summary>
/// The text a support request carries and the copy buttons put on the clipboard. It stays in
/// English whatever the display language, because the people reading it are support, not the user.
/// </summary>
internal static class SupportDiagnostics
{
    /// <summary>
    /// The newest <paramref name="entries"/> log lines close the text (int.MaxValue means all of
    /// them), so the e-mail composer can shrink only the log until its link fits. The pairing PIN
    /// and anything else that would let a reader connect to this PC are never written.
    /// </summary>
    public static string Capture(IDeviceBackend backend, int entries, SetupDiagnostics? setup = null)
    {
        var text = new StringBuilder();
        text.AppendLine($"{AppInfo.DisplayName} {AppInfo.Version} (build {AppInfo.Build})");
        text.AppendLine($"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), {RuntimeInformation.FrameworkDescription}");

        // The setup guide's story comes first, as the guide's copy button promises its readers.
        if (setup is not null)
        {
            text.AppendLine();
            text.AppendLine("Setup guide");
            text.AppendLine($"Phase: {setup.Phase}");
            text.AppendLine($"Support complete: {setup.IsSupportComplete}");
            Line(text, "Problem", setup.Problem);
            if (setup.DeviceLines is not null) text.AppendLine(setup.DeviceLines);
        }

        var runtime = backend.Runtime;
        text.AppendLine();
        text.AppendLine("Device support");
        text.AppendLine($"State: {runtime.State}");
        text.AppendLine($"Installed version: {runtime.InstalledVersion ?? "none"}");
        text.AppendLine($"Required version: {runtime.RequiredVersion ?? "unknown"}");
        Line(text, "Python", runtime.PythonPath);
        Line(text, "Error", runtime.Error);
        Line(text, "Error detail", runtime.ErrorDetail);
        Line(text, "Last update error", runtime.LastUpdateError);

        text.AppendLine();
        text.AppendLine("Backend");
        text.AppendLine($"Failure: {backend.Failure ?? "none"}");
        text.AppendLine("Apple device support: " + backend.AppleDeviceSupportAvailable switch
        {
            true => "available",
            false => "missing",
            null => "not checked yet",
        });
        // Only named fields are copied out of the status frame; dumping the frame whole would
        // carry the PIN along with it.
        if (HostStatus.From(backend.Status) is { } status)
        {
            text.AppendLine($"Version: {status.Version ?? "unknown"}");
            text.AppendLine($"Port: {status.Port?.ToString() ?? "none"}");
            Line(text, "Service name", backend.Status is { } raw && raw.TryGetProperty("service_name", out var name)
                && name.ValueKind == JsonValueKind.String ? name.GetString() : null);
            // States only: the phones' names are the user's own and do not help find a fault.
            text.AppendLine($"Sessions: {status.Sessions.Count}" + (status.Sessions.Count == 0 ? "" : " ("
                + string.Join(", ", status.Sessions.Select(s => s.State + (s.Online ? "" : " offline"))) + ")"));
            Line(text, "Discovery error", status.DiscoveryError);
        }
        else
        {
            text.AppendLine("Status: none received");
        }

        var log = DiagnosticLog.Recent;
        var shown = log.Skip(Math.Max(0, log.Count - Math.Max(0, entries))).ToList();
        text.AppendLine();
        // The count tells support when the e-mail had to leave older lines out.
        text.AppendLine($"Recent log ({shown.Count} of {log.Count} entries)");
        foreach (var line in shown) text.AppendLine(line);
        return text.ToString();
    }

    /// <summary>
    /// Empty facts are left out, so a healthy install reads short.
    /// </summary>
    private static void Line(StringBuilder text, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) text.AppendLine($"{label}: {value}");
    }
}
