using System.Text.Json;
using Avalonia.Threading;
using ZalreBex.Desktop.Services;

namespace ZalreBex.Desktop.Services;

/// <summary>
/// The companion's "Check for Updates…": fetch the update feed, download the installer,
/// verify it, and remove any leftovers. A failed or unsigned download must never
/// be picked up by a later check.
/// </summary>
public sealed class UpdateService
{
    // Empty means no key was embedded and every update is rejected.
    static string PublicKey { get; } = typeof(UpdateService).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
        .Cast<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == "ZalreBexUpdatePublicKey")?.Value ?? "";

    /// <summary>
    /// A non-empty ZALREBEX_UPDATE_FEED replaces the built-in feed. An unset or empty variable
    /// falls back to it, and the value is read again on every check.
    /// </summary>
    static string FeedUrl =>
        Environment.GetEnvironmentVariable("ZALREBEX_UPDATE_FEED") is { Length: > 0 } url
            ? url
            : "https://updates.example/windows/appcast.json";
    /// <summary>
    /// This is the minimum gap between automatic checks, measured from LastUpdateCheck. A manual or
    /// troubleshooter check also resets that timestamp.
    /// </summary>
    static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    readonly AppSettings settings = AppSettings.Shared;
    /// <summary>
    /// The ten-minute timeout covers the whole installer download as well as the feed request,
    /// because the same client serves both.
    /// </summary>
    readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    DispatcherTimer? timer;
    public event Action<UpdateInfo>? UpdateAvailable;

    public void StartScheduledChecks()
    {
        // Start right after launch: a user who switches the companion on and closes it within
        // the first few minutes must still get the check at all.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += async (_, _) =>
        {
            // Fixed one-hour retry. The 24-hour interval is consulted only for backoff, not as the timer period.
            timer.Interval = TimeSpan.FromHours(1);
            // If automatic checks are switched off, the timer keeps ticking hourly but does
            // nothing, so switching them back on takes effect without a restart.
            if (!settings.AutomaticallyCheckForUpdates) return;
            // For example, with the last check at 08:00, every tick before 08:00 the next day
            // returns here.
            if (settings.LastUpdateCheck is { } last
                && DateTimeOffset.UtcNow - last < CheckInterval) return;
            try
            {
                var update = await CheckAsync(false);
                if (update != null) UpdateAvailable?.Invoke(update);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                           or JsonException or InvalidDataException)
            {
                // Scheduled checks fail silently: the troubleshooter still shows the state.
                DiagnosticLog.Append($"Update check failed: {ex.Message}");
            }
        };
        timer.Start();
    }

    /// <summary>userInitiated ignores the skipped build; automatic checks do not.</summary>
    public async Task<UpdateInfo?> CheckAsync(bool userInitiated)
    {
        var content = await http.GetStringAsync(FeedUrl);
        using var document = JsonDocument.Parse(content);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The update feed is not an object.");
        // Every value is checked before anything downloads.
        static string? Text(string name, JsonElement root) =>
            root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() : null;
        // Negative, fractional and out-of-range numbers are rejected. Capping build at
        // int.MaxValue keeps the cast to int below from overflowing.
        static long Number(string name, long upper, JsonElement root) =>
            root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number
            && e.TryGetInt64(out var n) && n >= 0 && n <= upper
                ? n : throw new InvalidDataException("The update feed has no valid " + name + ".");
        var update = new UpdateInfo(
            Text("version", root) ?? throw new InvalidDataException("The update feed has no version."),
            (int)Number("build", int.MaxValue, root),
            Text("url", root) ?? throw new InvalidDataException("The update feed has no download URL."),
            Number("length", long.MaxValue, root),
            Text("edSignature", root) ?? throw new InvalidDataException("The update feed has no signature."),
            Text("releaseNotes", root));

        // This is stored only after the feed parsed completely. A failed fetch or a malformed feed
        // leaves the timestamp unchanged, so the next hourly tick tries again.
        settings.LastUpdateCheck = DateTimeOffset.UtcNow;
        settings.Save();
        DiagnosticLog.Append($"Update check: feed has {update.Version} ({update.Build}); " +
                             $"running {AppInfo.Version} ({AppInfo.Build})");

        // Same build means the same binary: offering it would make the installer relaunch the
        // identical app and dump the user back at first launch in a loop.
        if (update.Build <= AppInfo.Build) return null;
        // The skip matches only that exact build. A newer build is offered again.
        if (!userInitiated && update.Build == settings.SkippedUpdateBuild) return null;

        // Only a build that would actually be offered reaches this check.
        if (!Uri.TryCreate(update.Url, UriKind.Absolute, out var downloadUri)
            || (downloadUri.Scheme != Uri.UriSchemeHttps && !downloadUri.IsLoopback))
            throw new InvalidDataException("The update download is not served over HTTPS.");
        return update;
    }

    public void Skip(UpdateInfo update)
    {
        settings.SkippedUpdateBuild = update.Build;
        settings.Save();
        DiagnosticLog.Append($"Update {update.Version} ({update.Build}) skipped");
    }

    public async Task<string> DownloadAsync(
        UpdateInfo update, IProgress<(long Read, long Total)> progress, CancellationToken cancel)
    {
        // A new download must never inherit an earlier partial or unverified installer.
        var directory = Path.Combine(AppInfo.DataDirectory, "Updates");
        Directory.CreateDirectory(directory);
        // A file that cannot be deleted stays behind, but the new file uses a versioned name and
        // is created fresh.
        foreach (var leftover in Directory.EnumerateFiles(directory)) TryDelete(leftover);
        string destination = Path.Combine(directory, $"ZalreBexCompanion-Setup-{update.Version}-{update.Build}.exe");
        DiagnosticLog.Append($"Downloading update {update.Url}");

        using (var response = await http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, cancel))
        {
            response.EnsureSuccessStatusCode();
            await using (var download = await response.Content.ReadAsStreamAsync(cancel))
            await using (var file = File.Create(destination))
            {
                // At 81,920 bytes the buffer stays below the 85,000-byte large object heap
                // threshold.
                var buffer = new byte[81920];
                long total = 0;
                int count;
                while ((count = await download.ReadAsync(buffer, cancel)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, count), cancel);
                    total += count;
                    // Total is the length the feed claims, not the response length. Read can
                    // therefore exceed it, and the size check below rejects that case.
                    progress.Report((total, update.Length));
                }
            }
        }

        // The file is read back after its stream is closed, so verification covers exactly the
        // bytes on disk that Install will launch.
        var installer = await File.ReadAllBytesAsync(destination, cancel);
        if (installer.Length != update.Length || !SignatureIsValid(installer, update.EdSignature))
        {
            // No installer of this build may linger and be picked up by a retry without verification.
            TryDelete(destination);
            DiagnosticLog.Append($"Update {update.Build} rejected: size {installer.Length} of {update.Length}, " +
                                 "signature invalid or mismatched");
            throw new InvalidDataException(Localization.Localizer.T("update.badSignature"));
        }
        DiagnosticLog.Append($"Update {update.Version} ({update.Build}) downloaded and verified");
        return destination;
    }

    public static void Install(string installerPath)
    {
        DiagnosticLog.Append("Installing update and relaunching");
        // ArgumentList passes each argument separately, so the path and the process id need no
        // quoting.
        var start = new System.Diagnostics.ProcessStartInfo(installerPath) { UseShellExecute = false };
        start.ArgumentList.Add("--install-update");
        start.ArgumentList.Add("--wait");
        // The installer receives this process's id so it can wait for the app to exit before
        // replacing it.
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        System.Diagnostics.Process.Start(start);
    }

    /// <summary>
    /// Ed25519 over the raw installer bytes.
    /// </summary>
    public static bool SignatureIsValid(byte[] payload, string signatureBase64) =>
        SignatureIsValid(payload, signatureBase64, PublicKey);

    /// <summary>
    /// The key is a parameter so other code in the assembly can verify against a key other than the
    /// embedded one.
    /// </summary>
    internal static bool SignatureIsValid(byte[] payload, string signatureBase64, string publicKeyBase64)
    {
        try
        {
            var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            verifier.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(
                Convert.FromBase64String(publicKeyBase64)));
            // The entire installer is signed in one block, so any changed byte fails verification.
            verifier.BlockUpdate(payload, 0, payload.Length);
            return verifier.VerifySignature(Convert.FromBase64String(signatureBase64));
        }
        catch (FormatException) { return false; }   // key or signature is not valid base64
        catch (ArgumentException) { return false; } // key or signature has the wrong length
    }

    static void TryDelete(string path)
    {
        // A failed delete only means the cache is not tidy; the next sweep removes the file again.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
