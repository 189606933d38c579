/*
 * Runs a real BackendHost against a backend process started through StandIns and plays a phone
 * over TCP. It checks PIN rotation and rejection, session states, commands and stopping, all by
 * polling the status frames the host keeps. Other tests cover an outside kill followed by a
 * restart, the AppleDeviceSupportAvailable probe, and how BackendFiles extracts, repairs and
 * overrides its tree. The xunit collection attribute makes these tests run one at a time with the
 * other tests in that collection, because some of them change environment variables for the whole
 * process.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using ZalreBex.Desktop.Services;

namespace ZalreBex.Desktop.Tests;

[Collection(ProcessStateCollection.Name)]
public sealed class BackendTests
{
    /// <summary>
    /// Status is nullable, so .Value throws InvalidOperationException if no status frame has
    /// arrived yet.
    /// </summary>
    private static JsonElement Status(BackendHost backend) => backend.Status!.Value;

    /// <summary>
    /// Copying into an array lets callers use list patterns such as [{ } s] and index the sessions.
    /// </summary>
    private static JsonElement[] Sessions(BackendHost backend) => [.. Status(backend).GetProperty("sessions").EnumerateArray()];

    /// <summary>
    /// Sends two newline-terminated JSON lines on loopback: the hello carrying the PIN and a device
    /// name, then one location. AutoFlush pushes each line out at once. The returned reader shares
    /// the client's stream, so the caller's disposal of the client ends both.
    /// </summary>
    private static async Task<StreamReader> PhoneAsync(int port, string pin, TcpClient client)
    {
        await client.ConnectAsync("127.0.0.1", port);
        var stream = client.GetStream();
        var writer = new StreamWriter(stream) { AutoFlush = true };
        await writer.WriteLineAsync(JsonSerializer.Serialize(new { hello = pin, name = "Test iPhone" }));
        await writer.WriteLineAsync("""{"location": [48.8584, 2.2945]}""");
        return new StreamReader(stream);
    }

    [AvaloniaFact]
    public async Task BackendPairsAPhoneSimulatesAndStops()
    {
        using var backend = await StandIns.StartBackendAsync();
        var pin = Status(backend).GetProperty("pin").GetString();
        var port = Status(backend).GetProperty("port").GetInt32();
        Assert.True(Status(backend).GetProperty("addresses").ValueKind == JsonValueKind.Array);

        // Rotation is asynchronous, so the test waits until the reported PIN differs and only then
        // reads the new one.
        await backend.SendAsync("rotate_pin");
        await StandIns.Until(() => Status(backend).GetProperty("pin").GetString() != pin, "a new PIN");
        pin = Status(backend).GetProperty("pin").GetString()!;

        using (var wrong = new TcpClient())
        {
            // The test picks a PIN that cannot match the current one: "111111" if the PIN happens
            // to be "000000", otherwise "000000". The first reply line must contain wrong_pin.
            Assert.Contains("wrong_pin", await (await PhoneAsync(port, "000000" == pin ? "111111" : "000000", wrong)).ReadLineAsync());
        }
        await StandIns.Until(() => Status(backend).GetProperty("pin_failures").GetInt32() == 1, "the failed PIN counted");

        using var phone = new TcpClient();
        await PhoneAsync(port, pin, phone);
        // This waits for exactly one session in the simulating state. Its latitude must equal the
        // first number of the location line PhoneAsync sent.
        await StandIns.Until(() => Sessions(backend) is [{ } s] && s.GetProperty("state").GetString() == "simulating", "a simulating session");
        var session = Sessions(backend)[0];
        Assert.Equal(48.8584, session.GetProperty("latitude").GetDouble());

        // Stopping by session id returns that session to connected rather than removing it, so
        // index 0 still exists afterwards.
        await backend.SendAsync("stop", ("id", session.GetProperty("id").GetString()));
        await StandIns.Until(() => Sessions(backend)[0].GetProperty("state").GetString() == "connected", "the simulation stopped");
        await backend.SendAsync("prevent_sleep", ("enabled", true));
        await StandIns.Until(() => Status(backend).GetProperty("prevent_sleep").GetBoolean(), "sleep prevention");

        // The Error handler is attached after StopAsync. A command sent to a stopped backend then
        // raises Error without throwing and without setting Failure, so a deliberate stop is not
        // reported as a crash.
        await backend.StopAsync();
        string? error = null;
        backend.Error += message => error = message;
        await backend.SendAsync("rotate_pin");
        Assert.Null(backend.Failure);
        Assert.NotNull(error);
    }

    [AvaloniaFact]
    public async Task UnexpectedExitIsReportedAndRestartBringsItBack()
    {
        using var backend = await StandIns.StartBackendAsync();
        // The process is found through /proc command lines, which ties this test to Linux.
        // Matching the backend folder as well as backend.server keeps other backends from
        // matching, and Single throws on zero or several matches.
        var folder = backend.Runtime.BackendDirectory;
        // The stand-in's process is the one whose command line names this backend folder.
        var child = Process.GetProcesses().Single(p =>
            File.Exists($"/proc/{p.Id}/cmdline") && File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("backend.server")
            && File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(folder));
        // Killing the process from outside the host must surface as Failure.
        child.Kill();
        await StandIns.Until(() => backend.Failure is not null, "the failure");

        // After RestartAsync, a fresh status arrives and Failure is cleared.
        await backend.RestartAsync();
        await StandIns.Until(() => backend.Status is not null, "a status from the new process");
        Assert.Null(backend.Failure);
        await backend.StopAsync();
    }

    [AvaloniaFact]
    public async Task AppleServiceProbeSeesTheService()
    {
        // The probe is retried up to 100 times with 50 ms pauses, about five seconds in all. The
        // loop stops as soon as AppleDeviceSupportAvailable reads true.
        using var service = StandIns.AppleService();
        using var backend = new BackendHost(new DeviceSupportRuntime());
        // The stand-in may take a moment to listen (or another copy already does).
        for (var attempt = 0; attempt < 100 && backend.AppleDeviceSupportAvailable != true; attempt++)
        {
            await backend.CheckAppleDeviceSupportAsync();
            await Task.Delay(50);
        }
        Assert.True(backend.AppleDeviceSupportAvailable);
        service.Kill();
    }

    [Fact]
    public void BackendFilesExtractOnceAndHonourTheSetting()
    {
        Environment.SetEnvironmentVariable("ZALREBEX_BACKEND", "");
        // With the variable cleared, Locate returns an extracted tree, which must contain
        // python-windows.json.
        var extracted = BackendFiles.Locate()!;
        Assert.True(File.Exists(Path.Combine(extracted, "python-windows.json")));

        // A tree without its completion marker is an interrupted extraction and is redone, and
        // redoing it sweeps older trees away, but not another running instance's staging folder.
        var stale = Path.Combine(AppInfo.DataDirectory, "Backend", "stale");
        // This builds an interrupted state in four parts: a stale sibling tree, a staging folder
        // named after a live process id, a deleted .complete marker and a deleted server.py.
        Directory.CreateDirectory(stale);
        using var other = Process.Start("sleep", "30")!;
        var staging = $"{extracted}.{other.Id}.tmp";
        Directory.CreateDirectory(staging);
        File.Delete(Path.Combine(extracted, ".complete"));
        File.Delete(Path.Combine(extracted, "backend", "server.py"));
        // Locate returns the same path and restores server.py. It sweeps the stale tree away but
        // keeps the staging folder, because the process id in its name still runs.
        Assert.Equal(extracted, BackendFiles.Locate());
        Assert.True(File.Exists(Path.Combine(extracted, "backend", "server.py")));
        Assert.False(Directory.Exists(stale));
        Assert.True(Directory.Exists(staging));
        other.Kill();

        var own = TestData.Folder();
        // A non-empty variable makes Locate return that folder as it is. The variable is cleared
        // again at the end so later tests see no override.
        Environment.SetEnvironmentVariable("ZALREBEX_BACKEND", own);
        Assert.Equal(own, BackendFiles.Locate());
        Environment.SetEnvironmentVariable("ZALREBEX_BACKEND", null);
    }
}
