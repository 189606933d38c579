/*
 * Manages the Python runtime that device support runs on. At construction it decides whether a
 * usable interpreter already exists; otherwise it downloads a pinned Python archive, verifies its
 * SHA-256, unpacks it into a staging directory, installs the locked packages with pip and swaps
 * the result into place. The public entry points lock one gate and share a single installation
 * task, so concurrent callers await the same run. State, progress and errors are published on the
 * Avalonia UI thread through Report and Fail, and Changed tells listeners to read them again. A
 * marker file written last into the runtime ties it to the current lock file and archive hash, and
 * a failed update falls back to the live runtime or a compatible previous one before it reports
 * failure.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Threading;
using ZalreBex.Desktop.Localization;

namespace ZalreBex.Desktop.Services;

public sealed class DeviceSupportRuntime
{
    /// <summary>
    /// Prefixes are relative to the archive root after it is stripped and are matched
    /// case-insensitively in ExtractAsync, so these folders and Tk-related DLLs are never written
    /// to the staged runtime.
    /// </summary>
    private static readonly string[] SkippedArchivePaths =
    [
        "tcl/",
        "include/",
        "libs/",
        "Lib/test/",
        "Lib/idlelib/",
        "Lib/tkinter/",
        "Lib/turtledemo/",
        "DLLs/_tkinter.pyd",
        "DLLs/tcl86t.dll",
        "DLLs/tk86t.dll"
    ];

    /// <summary>
    /// Guards installation and the state changes made by EnsureReadyAsync, RetryAsync,
    /// ReinstallAsync and PostponeUpdate; the install task itself clears installation under this
    /// lock from the UI thread.
    /// </summary>
    private readonly object gate = new();
    private readonly string dataDirectory = AppInfo.DataDirectory;
    /// <summary>
    /// Created lazily inside Report on the UI thread; it ticks once a second while the state is
    /// Installing and is stopped otherwise.
    /// </summary>
    private DispatcherTimer? countdown;
    /// <summary>
    /// The one shared install run; while it is set, EnsureReadyAsync hands callers this task
    /// instead of starting another.
    /// </summary>
    private Task<string?>? installation;
    /// <summary>
    /// Holds the running pip process so Cancel, called from another thread, can kill it and its
    /// children.
    /// </summary>
    private Process? pip;
    /// <summary>
    /// Result of inspecting the installed runtime when an update is needed; null when there is
    /// nothing to compare or after a successful install.
    /// </summary>
    private PreviousRuntime? previous;
    public event Action? Changed;

    public DeviceSupportState State { get; private set; }
    public string Progress { get; private set; } = Localizer.T("runtime.preparing");
    public int? EstimatedSecondsRemaining { get; private set; }
    public string? Error { get; private set; }
    public string? ErrorDetail { get; private set; }
    public string? LastUpdateError { get; private set; }
    public string? RequiredVersion { get; }
    public string? InstalledVersion { get; private set; }
    public string? PythonPath { get; private set; }
    public string BackendDirectory { get; }
    public string InstallDirectory => Path.Combine(dataDirectory, "Runtime");
    private string LockPath => Path.Combine(BackendDirectory, "requirements-windows.lock");
    private string ManifestPath => Path.Combine(BackendDirectory, "python-windows.json");

    public DeviceSupportRuntime()
    {
        BackendDirectory = BackendFiles.Locate();
        PythonPath = Path.Combine(InstallDirectory, "python.exe");
        // Takes the text after the first "pymobiledevice3==" line up to a space or backslash, so
        // "pymobiledevice3==1.2.3 \" yields "1.2.3"; with no lock file or no such line this stays
        // null.
        RequiredVersion = File.Exists(LockPath)
            ? File.ReadLines(LockPath)
                .Where(line => line.StartsWith("pymobiledevice3==", StringComparison.Ordinal))
                .Select(line => line["pymobiledevice3==".Length..].Split(' ', '\\')[0])
                .FirstOrDefault()
            : null;
        // Runs last because Check reads BackendDirectory, the lock and manifest paths and
        // RequiredVersion, all set above.
        Check();
    }

    /// <summary>
    /// An existing ZALREBEX_PYTHON path wins over a python.exe bundled beside the application; a
    /// set but missing path is logged and ignored, and null means the runtime must be managed here.
    /// </summary>
    private string? ProvidedPython()
    {
        var fromEnvironment = Environment.GetEnvironmentVariable("ZALREBEX_PYTHON");
        if (!string.IsNullOrEmpty(fromEnvironment))
        {
            if (File.Exists(fromEnvironment)) return fromEnvironment;
            DiagnosticLog.Append($"Ignoring ZALREBEX_PYTHON: {fromEnvironment} does not exist");
        }
        var bundled = Path.Combine(AppContext.BaseDirectory, "Runtime", "python.exe");
        return File.Exists(bundled) ? bundled : null;
    }

    private void Check()
    {
        var provided = ProvidedPython();
        // A provided interpreter is treated as Ready without any marker check, and its version is
        // assumed to be RequiredVersion.
        if (provided != null)
        {
            PythonPath = provided;
            InstalledVersion = RequiredVersion;
            State = DeviceSupportState.Ready;
            return;
        }

        // Without both the lock file and the manifest there is nothing to install from, so the
        // state becomes Failed at once.
        if (!File.Exists(LockPath) || !File.Exists(ManifestPath))
        {
            Fail(Localizer.F("runtime.filesMissing", "ZalreBex Companion"));
            return;
        }

        // Recovery gets MarkerMatches as its test, so any swap left half done by an earlier run is
        // resolved before the live directory is judged.
        RuntimeSwap.Recover(InstallDirectory, MarkerMatches);
        if (MarkerMatches(InstallDirectory))
        {
            InstalledVersion = RequiredVersion;
            State = DeviceSupportState.Ready;
        }
        else
        {
            // An install directory whose marker does not match is an outdated or damaged runtime,
            // which leads to an update; no directory at all leads to a first install.
            State = Directory.Exists(InstallDirectory)
                ? DeviceSupportState.NeedsUpdate
                : DeviceSupportState.NeedsInstallation;
        }
        // Only fills previous when the state is NeedsUpdate, so the log mentions a previous
        // runtime only in that case.
        InspectPrevious();
        DiagnosticLog.Append(
            $"Device support runtime: {State} (pymobiledevice3 {RequiredVersion ?? "unknown"}, {InstallDirectory}){(previous is null ? "" : $"; previous pymobiledevice3 {previous.Version ?? "unknown"} {(previous.Compatible ? "can" : "cannot")} run until the update installs")}");
    }

    /// <summary>
    /// Ready returns the current path at once; Failed with no run in flight returns null without
    /// retrying, which is left to RetryAsync; every other state starts the install once and shares
    /// that task.
    /// </summary>
    public Task<string?> EnsureReadyAsync()
    {
        lock (gate)
        {
            if (State == DeviceSupportState.Ready)
                return Task.FromResult(PythonPath);
            if (State == DeviceSupportState.Failed && installation is null)
                return Task.FromResult<string?>(null);
            return installation ??= Task.Run(InstallAsync);
        }
    }

    public Task<string?> RetryAsync()
    {
        lock (gate)
        {
            // A run still in progress is returned as is; otherwise the cached task and error are
            // dropped and Check derives the state again before EnsureReadyAsync decides whether to
            // install.
            if (installation is { IsCompleted: false } running)
                return running;
            installation = null;
            Error = null;
            Check();
        }
        Changed?.Invoke();
        return EnsureReadyAsync();
    }

    /// The supported route when an existing runtime is broken: replace the
    /// whole staged runtime instead of changing its packages in place.
    public Task<string?> ReinstallAsync()
    {
        lock (gate)
        {
            // With a provided interpreter nothing is managed here, so its path is returned
            // unchanged.
            if (installation is { IsCompleted: false } running) return running;
            if (ProvidedPython() != null) return Task.FromResult(PythonPath);
            DiagnosticLog.Append("Device support reinstall requested");
            Error = null;
            InstalledVersion = null;
            // NeedsUpdate makes InstallAsync report an update rather than a first download, and
            // the new task replaces any finished one, even one that ended Ready.
            State = DeviceSupportState.NeedsUpdate;
            installation = Task.Run(InstallAsync);
        }
        Changed?.Invoke();
        return installation;
    }

    public void Cancel()
    {
        // Read once: the install thread may clear the field at any moment.
        try { if (pip is { HasExited: false } running) running.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Returns the interpreter path on success or on fallback, and null only when no usable runtime
    /// remains. finished records whether staging holds a complete runtime, so a failure after that
    /// point keeps it for the next run.
    /// </summary>
    private async Task<string?> InstallAsync()
    {
        var staging = RuntimeSwap.Staging(InstallDirectory);
        var finished = false;
        LastUpdateError = null;
        try
        {
            // Read before the first Report, since Report changes State to Installing once its post
            // runs on the UI thread.
            var updating = State == DeviceSupportState.NeedsUpdate;
            Report(DeviceSupportState.Installing, Localizer.T(updating ? "runtime.updating" : "runtime.downloadingPython"), null);
            DiagnosticLog.Append($"Device support {(updating ? "update" : "installation")} started");

            var manifestText = await File.ReadAllTextAsync(ManifestPath);
            using var manifest = JsonDocument.Parse(manifestText);
            string ManifestValue(string name) => manifest.RootElement.GetProperty(name).ToString();
            var sha256 = ManifestValue("sha256");
            Directory.CreateDirectory(dataDirectory);
            var archive = Path.Combine(dataDirectory, $"python-{ManifestValue("version")}.tar.gz");
            // Keeps only the archive for the manifest's current version, so an interrupted
            // download of that version can still be reused below.
            RemoveStaleArchives(archive);
            // A staging directory whose marker already matches is complete from an earlier run
            // that stopped before the swap; that run skips straight to the swap.
            finished = MarkerMatches(staging);
            if (!finished)
            {
                // An archive already on disk is reused only when its hash equals the manifest's;
                // the space check then asks for download room only when it is not reused.
                var kept = File.Exists(archive) && await HashAsync(archive) == sha256;
                var size = manifest.RootElement.GetProperty("size").GetInt64();
                DiskSpace.Ensure(dataDirectory, DiskSpace.Required(size, downloading: !kept));
                if (!kept) await DownloadWithRetriesAsync(ManifestValue("url"), archive, size);
                // The archive is checked again after any download; a mismatch deletes it so the
                // next attempt downloads afresh.
                if (await HashAsync(archive) != sha256)
                {
                    File.Delete(archive);
                    throw new InvalidDataException(Localizer.T("runtime.pythonVerificationFailed"));
                }

                Report(DeviceSupportState.Installing, Localizer.T("runtime.unpacking"), null);
                // Clears any partial staging left by an earlier failed run before unpacking.
                RuntimeSwap.DeleteQuietly(staging);
                await ExtractAsync(archive, staging, ManifestValue("archive_root"));
                await InstallPackagesAsync(Path.Combine(staging, "python.exe"));
                // Written only after pip succeeds, so a staging directory without this marker is
                // never accepted by MarkerMatches. Only the lock and python hashes are compared
                // there; the version and sorted package names are stored for other readers.
                var marker = new JsonObject
                {
                    ["lock"] = await HashAsync(LockPath),
                    ["python"] = sha256,
                    ["pymobiledevice3"] = RequiredVersion,
                    ["packages"] = new JsonArray([.. RuntimeCompatibility.Packages(await File.ReadAllTextAsync(LockPath))
                        .Order(StringComparer.Ordinal)
                        .Select(name => (JsonNode?)name)])
                };
                await File.WriteAllTextAsync(
                    Path.Combine(staging, ".zalrebex-device-support.json"),
                    marker.ToJsonString());
                finished = true;
            }

            // Python processes running from the live directory are stopped first, so the swap can
            // replace its files.
            RuntimeProcesses.StopPythonsUnder(InstallDirectory);
            await RuntimeSwap.SwapAsync(staging, InstallDirectory);
            // Once swapped, the archive is no longer needed; a later update downloads its own
            // version.
            if (File.Exists(archive)) File.Delete(archive);
            PythonPath = Path.Combine(InstallDirectory, "python.exe");
            InstalledVersion = RequiredVersion;
            ErrorDetail = null;
            UpdatePending = false;
            previous = null;
            DiagnosticLog.Append(
                $"Device support ready: pymobiledevice3 {RequiredVersion} in {InstallDirectory}");
            Report(DeviceSupportState.Ready, Localizer.T("setup.supportReady"), null);
            return PythonPath;
        }
        catch (Exception error)
        {
            DiagnosticLog.Append($"Device support installation failed: {error.GetType().Name}: {error.Message}");
            // Pip failures carry captured output, which is logged separately and shown as the
            // detail instead of the exception text.
            if (error is PipInstallException pipFailure)
                DiagnosticLog.Append($"[pip] {pipFailure.Detail}");
            // A staging directory that finished is kept for reuse; an incomplete one is removed.
            if (!finished) RuntimeSwap.DeleteQuietly(staging);
            var message = FailureMessage(error);
            var detail = error is PipInstallException f ? f.Detail : $"{error.GetType().Name}: {error.Message}";
            if (MarkerMatches(InstallDirectory))
            {
                // The live install still matches: a failed update must not
                // stop a working runtime from starting.
                LastUpdateError = message;
                ErrorDetail = detail;
                PythonPath = Path.Combine(InstallDirectory, "python.exe");
                InstalledVersion = RequiredVersion;
                DiagnosticLog.Append("Device support: keeping the installed runtime, which still matches this version");
                // installation is cleared on the UI thread, under the gate, so a later RetryAsync
                // or ReinstallAsync can start a fresh run while this task still completes with a
                // usable path. It is cleared after Ready is reported, so a caller that runs between
                // the two never finds no task while the state is still Installing.
                Report(DeviceSupportState.Ready, Localizer.T("setup.supportReady"), null);
                Dispatcher.UIThread.Post(() => { lock (gate) installation = null; });
                return PythonPath;
            }
            // Second fallback: a compatible previous runtime still intact on disk keeps the app
            // Ready, with UpdatePending set.
            var fallback = FallbackAfterFailure();
            if (fallback != null)
            {
                LastUpdateError = message;
                ErrorDetail = detail;
                UsePrevious(fallback);
                DiagnosticLog.Append($"Device support: update failed; running the previous pymobiledevice3 {fallback.Version} until it installs");
                Report(DeviceSupportState.Ready, Localizer.T("setup.supportReady"), null);
                Dispatcher.UIThread.Post(() => { lock (gate) installation = null; });
                return PythonPath;
            }
            // With no usable runtime, the task is cleared first so a later EnsureReadyAsync sees
            // Failed with no run and returns null, and the error detail is set before Fail raises
            // Changed.
            Dispatcher.UIThread.Post(() => { lock (gate) installation = null; ErrorDetail = detail; Fail(message); });
            return null;
        }
    }

    /// The diverse-case contract: a full disk is reported as such instead of
    /// as an opaque network or extraction failure.
    internal static string FailureMessage(Exception error) => error switch
    {
        PipInstallException or DiskFullException => error.Message,
        _ when DiskSpace.IsDiskFull(error) => Localizer.T("runtime.diskFull"),
        HttpRequestException or TaskCanceledException => Localizer.T("runtime.downloadFailed"),
        UnauthorizedAccessException => Localizer.T("runtime.folderInUse"),
        IOException => Localizer.F("runtime.installFailedDetail", error.Message),
        _ => error.Message
    };

    private async Task InstallPackagesAsync(string python)
    {
        // Collects pip output from both streams, and its Failure turns a nonzero exit code into
        // the exception thrown at the end.
        var output = new PipOutput();
        var tracker = new PackageInstallProgressTracker(LockPath);
        // Starts with zero of the tracker's package count and a 60-second estimate, which the
        // countdown then lowers.
        Report(DeviceSupportState.Installing,
            Localizer.F("runtime.installingCount", 0, tracker.PackageCount), 60);
        var startInfo = new ProcessStartInfo(python)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        // Isolated mode and hash-pinned, binary-only, no-dependency installs mean pip installs
        // exactly the wheels listed in the lock file and builds nothing from source.
        foreach (var argument in new[]
        {
            "-I", "-m", "pip", "install",
            "--require-hashes", "--no-deps", "--only-binary=:all:",
            "--disable-pip-version-check", "--no-input", "--no-warn-script-location",
            "--progress-bar", "raw", "-r", LockPath
        })
            startInfo.ArgumentList.Add(argument);
        // Inherited PIP_ variables are removed and the config file points at the null device, so
        // no user or machine pip settings alter the pinned install.
        foreach (var key in startInfo.Environment.Keys.Where(k =>
            k.StartsWith("PIP_", StringComparison.OrdinalIgnoreCase)).ToList())
            startInfo.Environment.Remove(key);
        startInfo.Environment["PIP_CONFIG_FILE"] = "nul";
        startInfo.Environment["PYTHONUTF8"] = "1";
        pip = Process.Start(startInfo)
            ?? throw new InvalidOperationException(Localizer.T("runtime.pipFailedToStart"));

        async Task Observe(StreamReader stream)
        {
            while (await stream.ReadLineAsync() is { } line)
            {
                // pip's progress lines need no diagnostic copy.
                if (!line.StartsWith("Progress ", StringComparison.Ordinal))
                    DiagnosticLog.Append($"[pip] {line}");
                // The two readers run concurrently, so access to the shared collector is locked.
                lock (output) output.Observe(line);
                var (title, percent) = tracker.Observe(line);
                Report(DeviceSupportState.Installing, title, percent);
            }
        }
        // Both pipes are drained at the same time; reading only one could let the other fill and
        // block pip.
        await Task.WhenAll(Observe(pip.StandardOutput), Observe(pip.StandardError));
        await pip.WaitForExitAsync();
        var exitCode = pip.ExitCode;
        // pip is disposed and cleared only after a normal exit. If the process fails to start or a
        // read throws, the field keeps pointing at the process for Cancel.
        pip.Dispose();
        pip = null;
        if (exitCode != 0)
            throw output.Failure(exitCode);
    }

    /// <summary>
    /// True only when python.exe exists and the marker's lock and python hashes equal the current
    /// lock file's hash and the manifest's sha256; any read, parse, missing-property or access
    /// error counts as no match.
    /// </summary>
    private bool MarkerMatches(string directory)
    {
        try
        {
            using var marker = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, ".zalrebex-device-support.json")));
            using var manifest = JsonDocument.Parse(File.ReadAllText(ManifestPath));
            return File.Exists(Path.Combine(directory, "python.exe")) &&
                   marker.RootElement.GetProperty("lock").GetString() == Hash(LockPath) &&
                   marker.RootElement.GetProperty("python").GetString() == manifest.RootElement.GetProperty("sha256").GetString();
        }
        catch (Exception error) when (error is IOException or JsonException
            or KeyNotFoundException or InvalidOperationException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Lower-case hex SHA-256; comparisons with the manifest's sha256 are exact string equality, so
    /// that value must be lower-case hex as well.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static async Task<string> HashAsync(string path)
    {
        using var stream = File.OpenRead(path);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Every update is posted to the UI thread, so it may run after the caller continues. A null
    /// estimate during Installing keeps the running countdown, while any other state clears it and
    /// stops the timer.
    /// </summary>
    private void Report(DeviceSupportState state, string progress, int? seconds)
        => Dispatcher.UIThread.Post(() =>
        {
            State = state;
            Progress = progress;
            if (seconds.HasValue || state != DeviceSupportState.Installing)
                EstimatedSecondsRemaining = seconds;
            if (countdown is null)
            {
                countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                countdown.Tick += Tick;
            }
            if (state == DeviceSupportState.Installing) countdown.Start(); else countdown.Stop();
            Changed?.Invoke();
        });

    /// <summary>
    /// Runs on the calling thread, without posting; InstallAsync posts its call to the UI thread,
    /// and Check calls it directly.
    /// </summary>
    private void Fail(string message)
    {
        Error = message;
        State = DeviceSupportState.Failed;
        EstimatedSecondsRemaining = null;
        countdown?.Stop();
        Changed?.Invoke();
    }

    /// The archive name carries the Python version, so every update leaves the
    /// previous archive behind; each one is tens of megabytes.
    private void RemoveStaleArchives(string keep)
    {
        // The kept archive is matched case-insensitively, and files that cannot be deleted are
        // left for a later run.
        foreach (var file in Directory.EnumerateFiles(dataDirectory, "python-*.tar.gz"))
        {
            if (string.Equals(file, keep, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                File.Delete(file);
                DiagnosticLog.Append($"Removed old runtime download {Path.GetFileName(file)}");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    // Three attempts with growing pauses: a network blip must not cost a fresh
    // multi-megabyte download. Failures between attempts are invisible.
    internal static TimeSpan[] DownloadBackoff = [.. new[] { 2, 6 }.Select(seconds => TimeSpan.FromSeconds(seconds))];

    /// <summary>
    /// Each backoff entry allows one failed attempt followed by that pause, 2 then 6 seconds; the
    /// final attempt after the loop lets its exception propagate, and exception types not caught
    /// here propagate at once.
    /// </summary>
    private async Task DownloadWithRetriesAsync(string url, string destination, long expectedSize)
    {
        foreach (var wait in DownloadBackoff)
        {
            try
            {
                await DownloadAsync(url, destination, expectedSize);
                return;
            }
            // A full disk fails the same way on every attempt; do not retry it.
            catch (Exception error) when (DiskSpace.IsDiskFull(error)) { throw; }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException)
            {
                DiagnosticLog.Append($"Runtime download failed, retrying in {(int)wait.TotalSeconds}s: {error.GetType().Name}: {error.Message}");
                await Task.Delay(wait);
            }
        }
        await DownloadAsync(url, destination, expectedSize);
    }

    private async Task DownloadAsync(string url, string destination, long expectedSize)
    {
        DiagnosticLog.Append($"Downloading {url}");
        // The 10-minute timeout covers the whole request, since the body is read through this
        // client.
        using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        using var response = await client.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // Without a Content-Length header the manifest's size stands in as the total for progress
        // and estimates.
        var total = response.Content.Headers.ContentLength ?? expectedSize;
        await using var source = await response.Content.ReadAsStreamAsync();
        // File.Create truncates, so bytes from an earlier failed attempt never remain ahead of the
        // new data.
        await using var target = File.Create(destination);
        var buffer = new byte[80 * 1024];
        var stopwatch = Stopwatch.StartNew();
        long read = 0, reported = 0;
        int chunk;
        while ((chunk = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, chunk));
            read += chunk;
            // Progress is reported at most every 250 ms; the 0.1-second floor keeps the rate from
            // being divided by almost zero just after the start.
            if (stopwatch.ElapsedMilliseconds - reported >= 250)
            {
                reported = stopwatch.ElapsedMilliseconds;
                var bytesPerSecond = read / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.1);
                // Remaining download time plus half the estimated full download time. Example:
                // total 30 MB, 10 MB read in 5 s gives 2 MB/s, so 20/2 + 30/2 × 0.5 = 17.5,
                // rounded up to 18 and clamped to 5–900 seconds.
                var remaining = (int)Math.Ceiling((total - read) / bytesPerSecond + total / bytesPerSecond * 0.5);
                Report(DeviceSupportState.Installing, Localizer.F("runtime.downloadingProgress",
                    (read / 1e6).ToString("F1", System.Globalization.CultureInfo.CurrentCulture),
                    (total / 1e6).ToString("F1", System.Globalization.CultureInfo.CurrentCulture)), Math.Clamp(remaining, 5, 900));
            }
        }
        DiagnosticLog.Append($"Downloaded {read / 1e6:F1} MB in {stopwatch.Elapsed.TotalSeconds:F1}s");
    }

    internal static async Task ExtractAsync(string archive, string destination, string root)
    {
        // The trailing separator keeps a sibling folder that shares the prefix, such as "Runtime2"
        // beside "Runtime", from passing the containment check below.
        var fullDestination = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        await using var input = File.OpenRead(archive);
        await using var gzip = new GZipStream(input, CompressionMode.Decompress);
        await using var tar = new System.Formats.Tar.TarReader(gzip);
        while (await tar.GetNextEntryAsync() is { } entry)
        {
            // Entry names may carry a NUL terminator (legacy GNU format);
            // strip it before matching the root.
            var name = entry.Name;
            var terminator = name.IndexOf('\0');
            if (terminator >= 0) name = name[..terminator];
            name = name.Replace('\\', '/');
            // Only entries under the root folder are used, with it stripped: with root "python",
            // "python/Lib/os.py" becomes "Lib/os.py" and "python/tcl/x" is then skipped by the
            // list.
            if (!name.StartsWith($"{root}/", StringComparison.Ordinal)) continue;
            var relative = name[(root.Length + 1)..];
            if (relative.Length == 0 || SkippedArchivePaths.Any(skip => relative.StartsWith(skip, StringComparison.OrdinalIgnoreCase))) continue;
            var outputPath = Path.GetFullPath(Path.Combine(destination, relative));
            // A path that resolves outside the destination, for example through "..", aborts the
            // whole extraction with the verification-failed message.
            if (!outputPath.StartsWith(fullDestination, StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticLog.Append($"Unsafe path in Python runtime archive: {entry.Name}");
                throw new InvalidDataException(Localizer.T("runtime.pythonVerificationFailed"));
            }
            if (entry.EntryType == System.Formats.Tar.TarEntryType.Directory)
            {
                Directory.CreateDirectory(outputPath);
                continue;
            }
            // Links and every other special entry type are skipped; only regular files are
            // written.
            if (entry.EntryType is not (System.Formats.Tar.TarEntryType.RegularFile or System.Formats.Tar.TarEntryType.V7RegularFile))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            await entry.ExtractToFileAsync(outputPath, overwrite: true);
        }
    }

    public bool HasPreviousRuntime => previous is not null;
    public bool CanUsePreviousRuntime => previous is { Compatible: true };
    public bool UpdatePending { get; private set; }

    /// <summary>
    /// Compatibility is only inspected when an update is pending; otherwise there is no previous
    /// runtime to offer.
    /// </summary>
    private void InspectPrevious()
    {
        previous = State == DeviceSupportState.NeedsUpdate
            ? RuntimeCompatibility.Inspect(InstallDirectory, LockPath, ManifestPath, RequiredVersion)
            : null;
    }

    /// Runs the existing runtime until the queued update installs; the update
    /// then starts as soon as no iDevice session depends on the runtime.
    public bool PostponeUpdate()
    {
        lock (gate)
        {
            // Postponing is allowed only while an update is needed, no install has started, and
            // the inspected runtime is compatible.
            if (State != DeviceSupportState.NeedsUpdate || installation is not null ||
                previous is not { Compatible: true } old) return false;
            UsePrevious(old);
            State = DeviceSupportState.Ready;
        }
        DiagnosticLog.Append($"Device support update postponed: running pymobiledevice3 {InstalledVersion} until it installs");
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// previous was recorded by Check before the run; the directory is inspected again so the
    /// fallback reflects its state after the failure.
    /// </summary>
    private PreviousRuntime? FallbackAfterFailure()
    {
        if (previous is not { Compatible: true }) return null;
        return RuntimeCompatibility.Inspect(InstallDirectory, LockPath, ManifestPath, RequiredVersion) is { Compatible: true } intact
            ? intact : null;
    }

    /// <summary>
    /// UpdatePending stays true until a successful install clears it.
    /// </summary>
    private void UsePrevious(PreviousRuntime old)
    {
        PythonPath = old.Python;
        InstalledVersion = old.Version;
        UpdatePending = true;
    }

    /// <summary>
    /// Counts down to 1 and holds there, so the estimate never reaches zero while work continues.
    /// </summary>
    private void Tick(object? sender, EventArgs e)
    {
        if (EstimatedSecondsRemaining is > 1)
        {
            EstimatedSecondsRemaining--;
            Changed?.Invoke();
        }
    }

}
