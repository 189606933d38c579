/*
 * Runs DeviceSupportRuntime install, retry and update jobs against archives generated by
 * stubs/make-device-support.py and served by LoopbackServer. The constructor saves and redirects
 * three environment variables, empties the download backoff and deletes any live, staging or old
 * runtime folder. Dispose puts back the variables, the backoff and the DiskSpace.FreeBytes hook.
 * Make must run before a job, because it writes the lock and sets the bytes the listener serves.
 * Settle and the explicit RunJobs calls apply work the runtime posted to the UI thread, so State
 * and Error are current when asserted.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;

namespace ZalreBex.Desktop.Tests;

/// <summary>
/// The device support jobs, run through DeviceSupportRuntime against the stand-in download
/// (stubs/make-device-support.py) served by a loopback listener. Every test starts with no runtime
/// in the data folder.
/// </summary>
[Collection(ProcessStateCollection.Name)]
public sealed class DeviceSupportRuntimeTests : IDisposable
{
    /// <summary>
    /// This is the backend folder that ZALREBEX_BACKEND points at for the whole test.
    /// </summary>
    private readonly string folder = TestData.Folder();
    private readonly LoopbackServer server = new();
    /// <summary>
    /// These are the original environment values, put back in Dispose.
    /// </summary>
    private readonly Dictionary<string, string?> saved = [];
    /// <summary>
    /// The static hooks are captured here because tests replace them, and Dispose must restore them
    /// for the next test.
    /// </summary>
    private readonly TimeSpan[] backoff = DeviceSupportRuntime.DownloadBackoff;
    private readonly Func<string, long?> freeBytes = DiskSpace.FreeBytes;
    private readonly string url;
    /// <summary>
    /// This keeps the last correct archive, so a test can serve a corrupted copy or a 404 and later
    /// serve the good bytes again.
    /// </summary>
    private byte[] good = [];
    /// <summary>What the listener answers with; null answers 404.</summary>
    private byte[]? served;

    public DeviceSupportRuntimeTests()
    {
        url = server.Prefix;
        server.Answer = _ => served;
        // Each variable's current value is saved before it is overwritten, so Dispose restores
        // exactly what was there.
        foreach (var (name, value) in new[] { ("ZALREBEX_BACKEND", folder), ("ZALREBEX_PYTHON", null), ("ZALREBEX_STUB_PORT", "0") })
        {
            saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }
        // With no backoff entries, a failed download is reported at once instead of after waits.
        DeviceSupportRuntime.DownloadBackoff = [];
        var live = Path.Combine(AppInfo.DataDirectory, "Runtime");
        // DeleteQuietly removes each of the three folders, so every test begins with no installed
        // runtime.
        foreach (var leftover in new[] { live, live + ".staging", live + ".old" }) RuntimeSwap.DeleteQuietly(leftover);
    }

    public void Dispose()
    {
        server.Dispose();
        foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        DeviceSupportRuntime.DownloadBackoff = backoff;
        DiskSpace.FreeBytes = freeBytes;
    }

    /// <summary>Builds the backend folder with a lock that pins this version, and serves its archive.</summary>
    private void Make(string version)
    {
        // The maker script gets the backend folder, the listener's URL as its download base and
        // the version to pin. A non-zero exit fails the test before anything is served.
        var start = new ProcessStartInfo(StandIns.Python, [Path.Combine(StandIns.Repository, "stubs", "make-device-support.py"), folder, "--url-base", url, "--version", version])
        { RedirectStandardOutput = true };
        using var maker = Process.Start(start)!;
        maker.WaitForExit();
        Assert.Equal(0, maker.ExitCode);
        // served and good start as the same archive bytes.
        served = good = File.ReadAllBytes(Path.Combine(folder, "python.tar.gz"));
    }

    /// <summary>Awaits a runtime task, then applies what it posted to the UI thread.</summary>
    private static async Task<string?> Settle(Task<string?> task)
    {
        var path = await task;
        // RunJobs applies what the runtime posted to the UI thread before the path is returned.
        Dispatcher.UIThread.RunJobs();
        return path;
    }

    [AvaloniaFact]
    public async Task FirstInstallReportsItsStepsAndTheBackendRunsFromTheInstalledRuntime()
    {
        // A fresh folder starts in NeedsInstallation. Changed records each state, progress text
        // and estimate, and StartAsync both installs the runtime and then runs the backend from
        // it.
        Make("4.0.0");
        var runtime = new DeviceSupportRuntime();
        Assert.Equal(DeviceSupportState.NeedsInstallation, runtime.State);
        var steps = new List<(DeviceSupportState, string, int?)>();
        runtime.Changed += () => steps.Add((runtime.State, runtime.Progress, runtime.EstimatedSecondsRemaining));
        using var backend = new BackendHost(runtime);

        await backend.StartAsync();
        await StandIns.Until(() => backend.Status is not null);

        // The steps arrive in order: downloading with no estimate, then installing 0 of 1 with a
        // 60-second estimate, then 1 of 1.
        Assert.Contains((DeviceSupportState.Installing, Localizer.T("runtime.downloadingPython"), null), steps);
        Assert.Contains((DeviceSupportState.Installing, Localizer.F("runtime.installingCount", 0, 1), 60), steps);
        Assert.Contains(steps, step => step.Item2 == Localizer.F("runtime.installingCount", 1, 1));
        Assert.Equal((DeviceSupportState.Ready, "4.0.0"), (runtime.State, runtime.InstalledVersion));
        Assert.Equal(Path.Combine(runtime.InstallDirectory, "python.exe"), runtime.PythonPath);
        // pip put the pinned wheel into the runtime's own environment.
        Assert.NotEmpty(Directory.EnumerateDirectories(runtime.InstallDirectory, "pymobiledevice3-4.0.0.dist-info", SearchOption.AllDirectories));
    }

    [AvaloniaFact]
    public async Task EachFailureHasItsOwnMessageAndRetryInstallsFromAKeptArchive()
    {
        Make("4.0.0");
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "python-windows.json")));
        // The kept archive is named from the manifest's version and sits directly under
        // DataDirectory.
        var archive = Path.Combine(AppInfo.DataDirectory, $"python-{manifest.RootElement.GetProperty("version")}.tar.gz");
        var runtime = new DeviceSupportRuntime();

        served = null;
        // With served null the listener answers 404, so the job returns a null path and reports
        // downloadFailed.
        Assert.Null(await Settle(runtime.EnsureReadyAsync()));
        Assert.Equal((DeviceSupportState.Failed, Localizer.T("runtime.downloadFailed")), (runtime.State, runtime.Error));

        // One extra byte on the good archive fails verification, and the mismatched archive is not
        // left on disk.
        served = [.. good, 0];
        Assert.Null(await Settle(runtime.RetryAsync()));
        Assert.Equal(Localizer.T("runtime.pythonVerificationFailed"), runtime.Error);
        Assert.False(File.Exists(archive));

        // Reporting zero free bytes produces the diskFull message.
        DiskSpace.FreeBytes = _ => 0;
        Assert.Null(await Settle(runtime.RetryAsync()));
        Assert.Equal(Localizer.T("runtime.diskFull"), runtime.Error);

        // An archive whose hash matches is installed as it is, so the server is not needed.
        DiskSpace.FreeBytes = freeBytes;
        // The server still answers 404 here, so success proves the matching archive on disk was
        // installed without a download. Success also clears Error.
        served = null;
        File.WriteAllBytes(archive, good);
        Assert.NotNull(await Settle(runtime.RetryAsync()));
        Assert.Equal((DeviceSupportState.Ready, null), (runtime.State, runtime.Error));
    }

    [AvaloniaFact]
    public async Task AnUpdateAsksAndUntilItInstallsThePreviousRuntimeRuns()
    {
        // One runtime installs 4.0.0, then the lock is moved to 4.0.1. A new DeviceSupportRuntime
        // therefore starts in NeedsUpdate.
        Make("4.0.0");
        await Settle(new DeviceSupportRuntime().EnsureReadyAsync());
        Make("4.0.1");
        var runtime = new DeviceSupportRuntime();
        using var backend = new BackendHost(runtime);
        var quits = 0;
        // The prompt always returns the given choice, and the quit callback only counts its calls.
        Task Answer(DeviceSupportUpdateChoice choice) => DeviceSupportStartup.RunAsync(runtime, backend.StartAsync,
            (_, _) => Task.FromResult(choice), () => { quits++; return Task.CompletedTask; });

        // Quit calls the quit callback once and never starts the backend. The state stays
        // NeedsUpdate.
        await Answer(DeviceSupportUpdateChoice.Quit);
        Assert.Equal((1, DeviceSupportState.NeedsUpdate, null), (quits, runtime.State, backend.Status));
        // Later runs the backend on the installed 4.0.0 runtime and leaves UpdatePending set.
        await Answer(DeviceSupportUpdateChoice.Later);
        await StandIns.Until(() => backend.Status is not null);
        Assert.Equal((DeviceSupportState.Ready, "4.0.0", true), (runtime.State, runtime.InstalledVersion, runtime.UpdatePending));

        // "Update now" fails: the previous runtime starts again, with no second install begun.
        var fresh = 0;
        // fresh counts download-progress reports, so a value of 0 shows no reinstall of the
        // previous runtime began. The failure lands in LastUpdateError while State stays Ready on
        // 4.0.0.
        runtime.Changed += () => fresh += runtime.Progress == Localizer.T("runtime.downloadingPython") ? 1 : 0;
        served = null;
        await backend.UpdateDeviceSupportAsync();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((DeviceSupportState.Ready, "4.0.0", Localizer.T("runtime.downloadFailed"), 0),
            (runtime.State, runtime.InstalledVersion, runtime.LastUpdateError, fresh));

        // With the good archive served, the update reaches 4.0.1 and clears both the pending flag
        // and the last error.
        served = good;
        await backend.UpdateDeviceSupportAsync();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("4.0.1", false, null), (runtime.InstalledVersion, runtime.UpdatePending, runtime.LastUpdateError));

        // A runtime of another major version cannot stand in, so the update starts without asking.
        Make("5.0.0");
        var started = false;
        await DeviceSupportStartup.RunAsync(new DeviceSupportRuntime(), () => { started = true; return Task.CompletedTask; },
            (_, _) => throw new InvalidOperationException("asked"), () => Task.CompletedTask);
        Assert.True(started);
    }

    [AvaloniaFact]
    public async Task AFailedUpdateFailsWhenThePreviousRuntimeWasDamagedMeanwhile()
    {
        Make("4.0.0");
        await Settle(new DeviceSupportRuntime().EnsureReadyAsync());
        Make("4.0.1");
        var runtime = new DeviceSupportRuntime();
        // The old runtime could serve as a fallback until its python.exe is deleted. After that, a
        // failed download leaves the runtime Failed instead of Ready.
        Assert.True(runtime.CanUsePreviousRuntime);
        File.Delete(Path.Combine(runtime.InstallDirectory, "python.exe"));

        served = null;
        Assert.Null(await Settle(runtime.EnsureReadyAsync()));
        Assert.Equal((DeviceSupportState.Failed, Localizer.T("runtime.downloadFailed")), (runtime.State, runtime.Error));
    }

    [AvaloniaFact]
    public async Task UpdateDeviceSupportReplacesTheRuntimeAndStartsTheBackendAgain()
    {
        Make("4.0.0");
        var runtime = new DeviceSupportRuntime();
        using var backend = new BackendHost(runtime);
        await backend.StartAsync();
        await StandIns.Until(() => backend.Status is not null);
        // The stray file disappearing after the update shows the install folder is replaced, not
        // written over.
        var stray = Path.Combine(runtime.InstallDirectory, "stray.txt");
        File.WriteAllText(stray, "");
        // The backend sends a status when it starts, and otherwise only when something changes.
        var statuses = 0;
        // Only status frames that arrive after the update begins are counted, so one frame shows
        // the backend started again.
        backend.Message += frame => statuses += frame.GetProperty("type").GetString() == "status" ? 1 : 0;

        await backend.UpdateDeviceSupportAsync();
        await StandIns.Until(() => statuses > 0);

        Assert.False(File.Exists(stray));
        // Failure stays null, so the restart during the update is not reported as a crash.
        Assert.Equal((DeviceSupportState.Ready, null), (runtime.State, backend.Failure));
    }

    [Fact]
    public void DownloadProgressCarriesFinishedFilesAndCountsARepeatedLineOnce()
    {
        var lockPath = Path.Combine(TestData.Folder(), "lock");
        // The lock lists two packages, a and b, so the tracker's total covers both downloads.
        File.WriteAllText(lockPath, "a==1\nb==1\n");
        var tracker = new PackageInstallProgressTracker(lockPath);
        // a is 1.0 MB and completes with 1,000,000 of 1,000,000 bytes. b's Downloading line
        // appears twice but counts once, giving a total of 101 MB rather than 201 MB. The last
        // Progress line adds 1 MB of b, for 2 MB done.
        tracker.Observe("Downloading a-1-py3-none-any.whl (1.0 MB)");
        tracker.Observe("Progress 1000000 of 1000000");
        tracker.Observe("Downloading b-1-py3-none-any.whl (100 MB)");
        tracker.Observe("Downloading b-1-py3-none-any.whl (100 MB)");
        // 2 MB of 101 MB in well under the 1 s floor: 99 MB left at 2 MB/s is 49.5 s, plus 5.
        Assert.Equal(55, tracker.Observe("Progress 1000000 of 100000000").Estimate);
    }
}
