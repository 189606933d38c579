/*
 * Covers reusing and replacing the device-support runtime. It checks which packages a lock file
 * pins and whether an earlier runtime's marker file still fits the lock and expected version. It
 * also checks how the live, .staging and .old folders are recovered or swapped, and how pip's
 * output is classified and turned into progress messages and time estimates.
 */
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;

namespace ZalreBex.Desktop.Tests;

public class RuntimeInstallTests
{
    /// <summary>
    /// Mixes what the parser must handle: a comment, continuation backslashes, hash and option
    /// lines, differently spelled names, a repeated pin and an unpinned requirement.
    /// </summary>
    private const string Lock = """
        # generated lock
        Foo_Bar==1.0 \
            --hash=sha256:aaaa
        zope.interface==6.0 \
            --hash=sha256:bbbb
        --index-url https://pypi.example/simple
        pymobiledevice3==4.2 \
        foo-bar==1.0
        requests>=2
        """;

    [Fact]
    public void PackagesAreThePinnedNamesNormalized() =>
        Assert.Equal(new[] { "foo-bar", "zope-interface", "pymobiledevice3" }, RuntimeCompatibility.Packages(Lock));

    [Theory]
    [InlineData(true, true, "4.1", true)]
    [InlineData(true, false, "4.1", false)]  // a package the lock needs is missing
    [InlineData(true, true, "3.9", false)]   // another major version
    [InlineData(false, true, "4.1", null)]   // no python.exe
    public void InspectJudgesThePreviousRuntime(bool hasPython, bool allPackages, string version, bool? compatible)
    {
        var folder = TestData.Folder();
        var runtime = Directory.CreateDirectory(Path.Combine(folder, "Runtime")).FullName;
        File.WriteAllText(Path.Combine(folder, "lock"), Lock);
        File.WriteAllText(Path.Combine(folder, "manifest.json"), "{}");
        if (hasPython) File.WriteAllText(Path.Combine(runtime, "python.exe"), "");
        var packages = allPackages ? "\"foo-bar\", \"zope-interface\", \"pymobiledevice3\"" : "\"foo-bar\"";
        File.WriteAllText(Path.Combine(runtime, ".zalrebex-device-support.json"),
            $"{{\"pymobiledevice3\": \"{version}\", \"packages\": [{packages}]}}");

        // The marker lists the runtime's pymobiledevice3 version and its installed packages. 4.1
        // against the expected 4.2 shares the major version and fits, while 3.9 does not, and any
        // lock package missing from the list also fails.
        var previous = RuntimeCompatibility.Inspect(runtime, Path.Combine(folder, "lock"), Path.Combine(folder, "manifest.json"), "4.2");

        Assert.Equal(compatible, previous?.Compatible);
        if (compatible is not null) Assert.Equal(version, previous!.Version);
    }

    [Fact]
    public void InspectWithoutAMarkerIsNull()
    {
        var folder = TestData.Folder();
        File.WriteAllText(Path.Combine(folder, "python.exe"), "");
        File.WriteAllText(Path.Combine(folder, "lock"), Lock);
        // A python.exe alone is not enough: without the marker nothing is judged.
        Assert.Null(RuntimeCompatibility.Inspect(folder, Path.Combine(folder, "lock"), Path.Combine(folder, "lock"), "4.2"));
    }

    private static string Runtime(string path, string content)
    {
        Directory.CreateDirectory(path);
        File.WriteAllText(Path.Combine(path, "python.exe"), content);
        return path;
    }

    private static string Content(string path) => File.ReadAllText(Path.Combine(path, "python.exe"));

    [Fact]
    public void RecoverFinishesASwapWhoseStagingIsComplete()
    {
        var live = Path.Combine(TestData.Folder(), "Runtime");
        Runtime(live + ".staging", "new");
        Runtime(live + ".old", "old");

        // With no live folder, a staging folder that passes the completeness check is moved live
        // and the .old folder is removed.
        RuntimeSwap.Recover(live, folder => folder == live + ".staging");

        Assert.Equal("new", Content(live));
        Assert.False(Directory.Exists(live + ".old"));
    }

    [Fact]
    public void RecoverRestoresTheRetiredRuntimeWhenStagingIsUnfinished()
    {
        var live = Path.Combine(TestData.Folder(), "Runtime");
        Runtime(live + ".staging", "half");
        Runtime(live + ".old", "old");

        // When staging fails the check, the retired .old folder goes back live.
        RuntimeSwap.Recover(live, _ => false);

        Assert.Equal("old", Content(live));
        Assert.False(Directory.Exists(live + ".old"));
    }

    [Fact]
    public void RecoverDeletesARetiredRuntimeBesideALiveOne()
    {
        var live = Runtime(Path.Combine(TestData.Folder(), "Runtime"), "live");
        Runtime(live + ".old", "old");
        Runtime(live + ".staging", "new");

        // An existing live folder wins, and only the retired copy is deleted.
        RuntimeSwap.Recover(live, _ => true);

        Assert.Equal("live", Content(live));
        Assert.False(Directory.Exists(live + ".old"));
    }

    [Fact]
    public async Task SwapPutsStagingLiveAndLeavesNothingRetired()
    {
        var live = Runtime(Path.Combine(TestData.Folder(), "Runtime"), "old");
        Runtime(live + ".old", "stale");
        var staging = Runtime(RuntimeSwap.Staging(live), "new");

        // The swap also clears a stale .old left from earlier.
        await RuntimeSwap.SwapAsync(staging, live);

        Assert.Equal("new", Content(live));
        Assert.False(Directory.Exists(staging));
        Assert.False(Directory.Exists(live + ".old"));
    }

    [Theory]
    [InlineData("ERROR: THESE PACKAGES DO NOT MATCH THE HASHES\nOSError: [Errno 28] No space left on device", PipFailureKind.DiskFull)]
    [InlineData("ERROR: THESE PACKAGES DO NOT MATCH THE HASHES FROM THE REQUIREMENTS FILE", PipFailureKind.Verification)]
    [InlineData("ERROR: Could not find a version that satisfies the requirement", PipFailureKind.Other)]
    public void PipOutputIsClassified(string output, PipFailureKind kind) =>
        Assert.Equal(kind, PipOutput.Classify(output.Split('\n')));

    [Fact]
    public void PipFailureKeepsTheLastFiveLinesAndAMessageForItsKind()
    {
        var output = new PipOutput();
        foreach (var line in new[] { "first", "second", "hash mismatch", "a", "b", "c", "Progress 1 of 2", "  " })
            output.Observe(line);

        // Progress lines and blank lines are not kept, so the last five run from second to c; the
        // hash mismatch line makes it a verification failure.
        var failure = output.Failure(1);

        Assert.Equal("pip exited with code 1:\nsecond\nhash mismatch\na\nb\nc", failure.Detail);
        Assert.Equal(Localizer.T("runtime.packageVerificationFailed"), failure.Message);
    }

    [Fact]
    public void ProgressCountsPinnedPackagesAsPipReportsThem()
    {
        var lockPath = Path.Combine(TestData.Folder(), "lock");
        File.WriteAllLines(lockPath, ["# comment", "unpinned>=1", .. Enumerable.Range(0, 10).Select(i => $"Pkg_{i}==1.0 \\")]);
        var tracker = new PackageInstallProgressTracker(lockPath);
        // Only the ten == lines count; the comment and the >= line do not.
        Assert.Equal(10, tracker.PackageCount);

        // 10 to collect and install: 10*0.3 + 10*0.6 = 9 s, plus 5.
        Assert.Equal(14, tracker.Observe("Looking in indexes").Estimate);
        foreach (var i in Enumerable.Range(0, 4)) tracker.Observe($"Collecting pkg-{i}==1.0 (from -r lock)");
        // An unpinned dependency counts for nothing.
        var (message, estimate) = tracker.Observe("Collecting other==2.0");
        // With four collected, 6 × 0.3 + 10 × 0.6 = 7.8, which rounds up to 8, plus 5 gives 13.
        // The lowercase pkg- names match the lock's Pkg_ spelling once normalized.
        Assert.Equal(13, estimate);
        Assert.Equal(Localizer.F("runtime.installingCount", 4, 10), message);

        // Installed names carry a version suffix after a dash, as pip prints them.
        var done = tracker.Observe("Successfully installed " + string.Join(' ', Enumerable.Range(0, 10).Select(i => $"pkg_{i}-1.0")));
        // All installed; the six never seen collecting still weigh 0.3 s each: ceil(1.8) + 5.
        Assert.Equal((Localizer.F("runtime.installingCount", 10, 10), 7), done);
    }

    [Fact]
    public void AnUnfinishedDownloadDominatesTheEstimate()
    {
        var lockPath = Path.Combine(TestData.Folder(), "lock");
        File.WriteAllText(lockPath, "a==1\n");
        var tracker = new PackageInstallProgressTracker(lockPath);
        tracker.Observe("Downloading a-1-py3-none-any.whl (2.5 MB)");
        // At most 1,000 bytes a second with 2.5 MB left is far past the 900 s cap.
        Assert.Equal(900, tracker.Observe("Progress 1000 of 2500000").Estimate);
    }
}
