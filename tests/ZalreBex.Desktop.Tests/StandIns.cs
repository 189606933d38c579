using Avalonia.Threading;

namespace ZalreBex.Desktop.Tests;

/// <summary>Finds this machine's Python and the repository's stand-ins for tests that run them.</summary>
internal static class StandIns
{
    public static string Python { get; } = (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(Path.PathSeparator).Select(folder => Path.Combine(folder, "python3")).First(File.Exists);

    public static string Repository { get; } = Up(AppContext.BaseDirectory);

    private static string Up(string folder) =>
        Directory.Exists(Path.Combine(folder, "stubs")) ? folder : Up(Path.GetDirectoryName(folder.TrimEnd('/'))!);

    /// <summary>Apple's Mobile Device Service stand-in on 127.0.0.1:27015 (or a copy already there).</summary>
    public static System.Diagnostics.Process AppleService()
    {
        var start = new System.Diagnostics.ProcessStartInfo(Python) { RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Repository, "stubs", "apple-mobile-device-service.py"));
        return System.Diagnostics.Process.Start(start)!;
    }

    /// <summary>The program's backend started on the stand-in, with a phone port of its own.</summary>
    public static async Task<Services.BackendHost> StartBackendAsync()
    {
        Environment.SetEnvironmentVariable("ZALREBEX_PYTHON", Python);
        Environment.SetEnvironmentVariable("ZALREBEX_STUB_PORT", "0");
        var backend = new Services.BackendHost(new Services.DeviceSupportRuntime());
        await backend.StartAsync();
        await Until(() => backend.Status is not null, "the first status");
        return backend;
    }

    /// <summary>Runs the UI thread's posted work until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, string what = "the condition")
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Dispatcher.UIThread.RunJobs();
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Waited in vain for " + what);
            await Task.Delay(20);
        }
    }
}
