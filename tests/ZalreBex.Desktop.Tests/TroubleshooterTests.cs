/*
 * Runs TroubleshootEngine, ProblemSession and FullCheckup against a backend that BackendHost
 * starts, with a devices file holding one iPhone that has no trusted flag. It reads the outcomes
 * both from the results and from the shared TroubleshootLog. Further tests call
 * NativeChecks.Firewall and NativeChecks.NetworkProfile on built inputs. They also check that
 * WindowsQueries still returns output when a program writes a great deal of error text, and that
 * the log leaves PINs and tokens out. The constructor sets three environment variables, and
 * Dispose disposes every host and puts the earlier values back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Services.Troubleshooting;

namespace ZalreBex.Desktop.Tests;

/// <summary>
/// The troubleshooter's jobs against the device backend stand-in, started by BackendHost as the
/// program starts it, with one iPhone that does not trust this computer yet.
/// </summary>
[Collection(ProcessStateCollection.Name)]
public sealed class TroubleshooterTests : IDisposable
{
    private static readonly string[] Settings = ["ZALREBEX_PYTHON", "ZALREBEX_STUB_PORT", "ZALREBEX_STUB_DEVICES"];
    /// <summary>
    /// Taken in a field initializer, so these are the values from before the constructor body
    /// overwrites them.
    /// </summary>
    private readonly Dictionary<string, string?> saved = Settings.ToDictionary(name => name, Environment.GetEnvironmentVariable);
    private readonly List<BackendHost> hosts = [];
    /// <summary>
    /// One log serves every engine in a test, so assertions can read the entries that any of them
    /// wrote.
    /// </summary>
    private readonly TroubleshootLog log = new();

    public TroubleshooterTests()
    {
        var devices = Path.Combine(TestData.Folder(), "devices.json");
        // A bare array without "trusted", so the iPhone does not trust this computer.
        File.WriteAllText(devices, """[{"identifier": "00008110-TEST", "name": "Test iPhone", "osVersion": "17.4"}]""");
        Environment.SetEnvironmentVariable("ZALREBEX_PYTHON", StandIns.Python);
        Environment.SetEnvironmentVariable("ZALREBEX_STUB_PORT", "0");
        Environment.SetEnvironmentVariable("ZALREBEX_STUB_DEVICES", devices);
    }

    public void Dispose()
    {
        hosts.ForEach(host => host.Dispose());
        foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>
    /// With start false the host is never started, which the tests for an unavailable backend rely
    /// on.
    /// </summary>
    private async Task<TroubleshootEngine> EngineAsync(bool start = true)
    {
        var host = new BackendHost(new DeviceSupportRuntime());
        hosts.Add(host);
        if (start)
        {
            await host.StartAsync();
            await StandIns.Until(() => host.Status is not null);
        }
        // The engine, its CompanionControl and the test share the same host and log.
        return new TroubleshootEngine(host, new WindowsTroubleshootSystem(), new CompanionControl(host, new UpdateService(), () => { }), log);
    }

    private static ProblemSession Session(TroubleshootEngine engine, string problem) =>
        new(engine, TroubleshootCatalog.Find(problem)!, "from test");

    [AvaloniaFact]
    public async Task AProblemsChecksAnswerFromTheAppAndTheBackend()
    {
        var session = Session(await EngineAsync(), "location_not_changing");
        await session.CheckAsync();

        // session_state is the app's own, read from the backend's status frame.
        Assert.Equal(("none", CheckStatus.Warning), (session.Result("session_state")!.Text("reason"), session.Result("session_state")!.Status));
        // The failing trust check offers pair_trust, and Developer Mode is skipped with reason
        // not_trusted because it depends on trust.
        Assert.Equal((CheckStatus.Fail, "pair_trust"), (session.Result("device_trusted")!.Status, session.Result("device_trusted")!.Fix));
        Assert.Equal((CheckStatus.Skipped, "not_trusted"), (session.Result("developer_mode")!.Status, session.Result("developer_mode")!.Text("reason")));
        Assert.Equal(new[] { "pair_trust" }, session.OfferedFixes);
        Assert.False(session.IsChecking);
    }

    [AvaloniaFact]
    public async Task ASafeFixRunsAtOnceAndRechecksFromTheCheckThatOfferedIt()
    {
        var session = Session(await EngineAsync(), "device_not_trusted");
        await session.CheckAsync();
        // pair_trust needs no confirmation, so requesting it runs it at once.
        await session.RequestFixAsync("pair_trust");

        Assert.Equal(FixPhase.Succeeded, session.Fix("pair_trust").Phase);
        Assert.Equal(CheckStatus.Ok, session.Result("device_trusted")!.Status);
        Assert.True(session.AllGood);
        Assert.Contains(log.Entries, line => line.Contains("re-check device_trusted: ok"));
        // device_visible is not checked again, only device_trusted, the check that offered the
        // fix.
        Assert.DoesNotContain(log.Entries, line => line.Contains("re-check device_visible"));
    }

    [AvaloniaFact]
    public async Task AnAskFirstFixWaitsForTheAnswerAndCanBeCancelled()
    {
        var session = Session(await EngineAsync(), "app_pin_rejected");
        await session.CheckAsync();
        // This fix asks first, so the request leaves it in Confirming and nothing runs until an
        // answer comes.
        await session.RequestFixAsync("forget_paired_phones");
        Assert.Equal(FixPhase.Confirming, session.Fix("forget_paired_phones").Phase);

        session.Cancel("forget_paired_phones");
        Assert.Equal(FixPhase.Canceled, session.Fix("forget_paired_phones").Phase);
        Assert.Contains(log.Entries, line => line.EndsWith("fix forget_paired_phones: canceled"));
        Assert.DoesNotContain(log.Entries, line => line.Contains("fix forget_paired_phones: done"));
    }

    [AvaloniaFact]
    public async Task FixAllRunsTheSafeFixesThenChecksEverythingAgain()
    {
        var session = Session(await EngineAsync(), "remote_unreachable");
        await session.CheckAsync();
        // SafeFixes lists only the offered fixes that need no confirmation, in this order.
        Assert.Equal(new[] { "remote_enable", "remote_pair" }, session.SafeFixes);
        await session.FixAllAsync();

        Assert.Equal(FixPhase.Succeeded, session.Fix("remote_enable").Phase);
        // The iPhone does not trust this computer, so the stand-in refuses to pair it.
        Assert.Equal("NOT_TRUSTED", session.Fix("remote_pair").Result!.Code);
        Assert.Equal(CheckStatus.Ok, session.Result("remote_enabled")!.Status);
        // runtime comes before every check that offered a fix, so only a full re-check asks it again.
        Assert.Contains(log.Entries, line => line.Contains("re-check runtime"));
    }

    [AvaloniaFact]
    public async Task FixesGoWhereTheCatalogSays()
    {
        var engine = await EngineAsync();
        // A local function, so each call reads the status of the engine's host as it is at that
        // moment.
        string? Pin() => hosts[0].Status?.GetProperty("pin").GetString();
        var pin = Pin();

        Assert.True((await engine.RunFixAsync("restart_server")).Ok);
        // An unknown fix id returns the code UNKNOWN_FIX and does not throw.
        Assert.Equal("UNKNOWN_FIX", (await engine.RunFixAsync("no_such_fix")).Code);
        Assert.True((await engine.RunFixAsync("new_pin")).Ok);
        // new_pin is judged by its effect, the PIN in the backend's status changing.
        await StandIns.Until(() => Pin() != pin);
    }

    [AvaloniaFact]
    public async Task WithoutABackendItsChecksAndFixesAreUnavailable()
    {
        var engine = await EngineAsync(start: false);
        var results = new List<CheckResult>();
        // The callback receives one result for each requested id, in the order asked.
        await engine.RunChecksAsync(["bonjour", "device_visible"], _ => "", results.Add);

        Assert.Equal(new[] { "bonjour", "device_visible" }, results.Select(result => result.Id));
        Assert.All(results, result => Assert.Equal((CheckStatus.Skipped, "unavailable"), (result.Status, result.Text("reason"))));
        Assert.Equal("UNAVAILABLE", (await engine.RunFixAsync("pair_trust")).Code);
    }

    [AvaloniaFact]
    public async Task TheProxyCheckReadsTheUsersInternetSettings()
    {
        var engine = await EngineAsync(start: false);
        var hive = TestData.UserHive;
        Directory.CreateDirectory(Path.GetDirectoryName(hive)!);
        // Written to the file the proxy check reads for HKEY_CURRENT_USER, then deleted before the
        // second run, which must report "none".
        File.WriteAllText(hive, """
            { "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings": { "ProxyEnable": 1, "ProxyServer": "proxy.test:8080" } }
            """);
        var set = await engine.RunNativeAsync("proxy", "");
        File.Delete(hive);

        Assert.Equal(("set", "proxy.test:8080"), (set.Text("reason"), set.Text("server")));
        Assert.Equal("none", (await engine.RunNativeAsync("proxy", "")).Text("reason"));
    }

    [AvaloniaFact]
    public async Task TheFullCheckupCountsItsProgressAndListsTheProblemsFound()
    {
        var progress = new List<(int Done, int Total)>();
        var found = (await FullCheckup.RunAsync(await EngineAsync(), remoteEnabled: false, (done, total) => progress.Add((done, total))))
            .Select(problem => problem.Id).ToList();

        var total = progress[0].Total;
        // Progress is reported from (0, total) up to (total, total).
        Assert.Equal(((0, total), (total, total)), (progress[0], progress[^1]));
        Assert.Contains("device_not_trusted", found);
        Assert.Contains("app_updates", found);
        // Passed and informational answers (PIN), and skipped ones (sign-in outside the installed copy), are no problem.
        Assert.DoesNotContain("app_pin_rejected", found);
        Assert.DoesNotContain("app_login", found);
        // Remote problems fail by design while remote access is off.
        Assert.DoesNotContain("remote_unreachable", found);
        Assert.DoesNotContain("app_remote_access", found);
    }

    [AvaloniaFact]
    public async Task WithRemoteAccessOnTheCheckupAsksEachProblemItsOwnContextChecks()
    {
        var found = (await FullCheckup.RunAsync(await EngineAsync(), remoteEnabled: true, (_, _) => { })).Select(problem => problem.Id).ToList();

        Assert.Contains("remote_unreachable", found);
        // The stand-in listens on a port of its own choosing: only remote access minds that.
        var summary = log.Entries.Single(line => line.Contains("full checkup:"));
        // server_listening must appear in app_remote_access's own comma-separated entry of the
        // summary, but not in app_cant_find's.
        Assert.Matches("app_remote_access:[^,]*server_listening", summary);
        Assert.DoesNotContain("app_cant_find:server_listening", summary);
    }

    [Fact]
    public async Task AQueryThatWritesMuchErrorTextStillAnswers()
    {
        // A PowerShell stand-in on PATH that fills the error pipe before it writes its answer.
        var folder = TestData.Folder();
        var script = Path.Combine(folder, "powershell.exe");
        // Writes 200000 bytes to standard error before printing "[]" on standard output.
        File.WriteAllText(script, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x >&2\necho '[]'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // A ':'-joined PATH and Unix file modes, so this test runs only on a Unix-like system.
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try
        {
            Assert.Equal("[]\n", await WindowsQueries.RunAsync("Get-NetConnectionProfile"));
        }
        finally
        {
            // Restored in finally, so a failed assertion does not leave the folder at the front of
            // PATH.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void TheLogKeepsPinsAndTokensOut()
    {
        // CurrentPin supplies the live PIN to be hidden even inside free text; the long hex run
        // must be hidden as well.
        var text = new TroubleshootLog { CurrentPin = () => "482913" };
        text.Note("search \"482913\" after 0123456789abcdef0123456789abcdef0123");
        // The pin and auth_token fields must be left out entirely, while attempts is kept as
        // "(attempts=2)".
        text.Check(new CheckResult("pin_lockout", CheckStatus.Warning,
            new JsonObject { ["pin"] = "771155", ["auth_token"] = "x", ["attempts"] = 2 }, null));

        var written = text.Text();
        Assert.DoesNotContain("482913", written);
        Assert.DoesNotContain("0123456789abcdef", written);
        Assert.DoesNotContain("771155", written);
        Assert.DoesNotContain("auth_token", written);
        Assert.Contains("(attempts=2)", written);
    }

    [Fact]
    public void TheFirewallIsJudgedPerEnabledProfile()
    {
        static FirewallRule Rule(bool allow, params string[] profiles) => new(true, allow, profiles);
        static CheckResult Judge(Dictionary<string, bool> enabled, params FirewallRule[] rules) =>
            NativeChecks.Firewall(new FirewallState(enabled, rules));

        // With every profile reported off, the reason is "off".
        Assert.Equal("off", Judge(new() { ["private"] = false, ["public"] = false }).Text("reason"));
        // A profile the report leaves out counts as enabled; "any" covers it.
        Assert.Equal(CheckStatus.Ok, Judge(new() { ["private"] = true }, Rule(true, "Any")).Status);
        // A block outranks an allow on the same profile and is not reported missing as well.
        var blocked = Judge(new(), Rule(true, "any"), Rule(false, "public"));
        // The profiles are reported as a JSON array text.
        Assert.Equal(("blocked", """["public"]"""), (blocked.Text("reason"), blocked.Text("profiles")));
        var missing = Judge(new(), Rule(true, "private"), new FirewallRule(false, true, ["public"]));
        Assert.Equal(("missing", """["public"]""", "win_add_firewall_rule"), (missing.Text("reason"), missing.Text("profiles"), missing.Fix));
    }

    [Fact]
    public void PublicNetworksFailAndTailscaleCountsOnlyForRemoteAccess()
    {
        NetworkProfile[] profiles = [new("Home", "Wi-Fi", "Private"), new("Cafe", "Ethernet", "Public"),
            new("Cafe", "Wi-Fi 2", "public"), new("", "Tailscale", "Public")];

        // "Public" and "public" both count as public, and the first public network's name, "Cafe",
        // is reported.
        var local = NativeChecks.NetworkProfile(profiles, tailscale: false);
        Assert.Equal(("public", "Cafe", "win_open_network_settings"), (local.Text("reason"), local.Text("public"), local.Fix));
        var remote = NativeChecks.NetworkProfile(profiles, tailscale: true);
        // With tailscale on, the public Tailscale network is what gets reported.
        Assert.Equal(("tailscale_public", "Tailscale"), (remote.Text("reason"), remote.Text("public")));
        // A private network alone is Ok, and with no profiles at all the reason is "none".
        Assert.Equal(CheckStatus.Ok, NativeChecks.NetworkProfile(profiles[..1], tailscale: true).Status);
        Assert.Equal("none", NativeChecks.NetworkProfile([], tailscale: false).Text("reason"));
    }
}
