/*
 * Evaluates troubleshooting checks by id, turning backend worker state, operating-system probes
 * and companion-control queries into CheckResult values with a status, an optional suggested
 * action and a JSON facts object. RunAsync sends each id to one evaluator. The synchronous
 * evaluators read a HostStatus snapshot built from the backend, or backend.Runtime, while the
 * Windows-only checks and the update feed await the system or control objects. An exception thrown
 * by an evaluator is logged and reported as a skipped result that carries its message. Result is
 * the shared builder; it folds an optional reason into the facts.
 */
using System.Text.Json.Nodes;

namespace ZalreBex.Desktop.Services.Troubleshooting;

// Native evaluations for troubleshooting checks. Platform availability is per-call: checks that
// cannot run on this machine resolve to result: skipped rather than failing.
internal sealed class NativeChecks
{
    /// <summary>
    /// backend supplies the worker status, runtime install state and Apple device probing; system
    /// supplies OS probes; control supplies the Python path and the update feed.
    /// </summary>
    private readonly IDeviceBackend backend;
    private readonly ITroubleshootSystem system;
    private readonly ICompanionControl control;

    public NativeChecks(IDeviceBackend backend, ITroubleshootSystem system, ICompanionControl control)
    {
        this.backend = backend;
        this.system = system;
        this.control = control;
    }

    /// <summary>
    /// Ids are matched exactly and case-sensitively, and unknown ids resolve to skipped with reason
    /// "unknown". Of all the checks, only server_listening and win_network_profile use problem.
    /// </summary>
    public async Task<CheckResult> RunAsync(string id, string? problem)
    {
        try
        {
            return id switch
            {
                "server_listening" => ServerListening(problem),
                "bonjour" => Bonjour(),
                "lan_address" => LanAddress(),
                "pin_lockout" => PinLockout(),
                "pin_current" => Result(id, CheckStatus.Info),
                "sleep_prevention" => SleepPrevention(),
                "connected_clients" => ConnectedClients(),
                "session_state" => SessionState(),
                "worker_restarts" => WorkerRestarts(),
                "runtime_state" => RuntimeState(),
                "device_support_version" => DeviceSupportVersion(),
                "win_firewall" => await FirewallAsync(),
                "win_network_profile" => await NetworkProfileAsync(problem),
                "apple_mobile_device" => await AppleMobileDeviceAsync(),
                "power_source" => PowerSource(),
                "proxy" => Proxy(),
                "update_feed" => await UpdateFeedAsync(),
                "launch_at_login" => LaunchAtLogin(),
                _ => CheckResult.Skipped(id, "unknown"),
            };
        }
        catch (Exception e)
        {
            // The exception is turned into a skipped result whose facts hold reason "error" and
            // the exception message, with no action, so one broken check does not abort the
            // caller's run.
            DiagnosticLog.Append($"Troubleshooting check {id} failed: {e.Message}");
            return new CheckResult(id, CheckStatus.Skipped,
                new JsonObject { ["reason"] = "error", ["error"] = e.Message }, null);
        }
    }

    // null while the worker has failed.
    private HostStatus? Status => backend.Failure == null ? HostStatus.From(backend.Status) : null;

    /// <summary>
    /// Creates facts when none are passed and writes reason into facts["reason"], replacing any
    /// reason key already there. For example, Result("x", Info, reason: "none") yields facts
    /// {"reason":"none"}.
    /// </summary>
    internal static CheckResult Result(string id, CheckStatus status, string? action = null, string? reason = null, JsonObject? facts = null)
    {
        facts ??= new JsonObject();
        if (reason != null)
            facts["reason"] = reason;
        return new CheckResult(id, status, facts, action);
    }

    private CheckResult ServerListening(string? problem)
    {
        // Fails when the status is null or has no port. The action is restart_device_support only
        // when a Python path is set and the runtime is Ready; otherwise it is retry_install.
        if (Status is not { Port: { } port })
            return Result("server_listening", CheckStatus.Fail,
                action: control.PythonPath.Length > 0 && backend.Runtime.State == DeviceSupportState.Ready ? "restart_device_support" : "retry_install");
        var facts = new JsonObject { ["port"] = port };
        // Any port other than 47843 gives a warning only for the app_remote_access problem. For
        // example, port 48000 under that problem warns with other_port, and under any other
        // problem it passes.
        return problem == "app_remote_access" && port != 47843
            ? Result("server_listening", CheckStatus.Warning, action: "restart_server", reason: "other_port", facts: facts)
            : Result("server_listening", CheckStatus.Ok, facts: facts);
    }

    private CheckResult Bonjour()
    {
        // Every read of Status calls HostStatus.From again, so the pattern captures a single
        // snapshot for the rest of the method.
        if (Status is not { } status)
            return CheckResult.Skipped("bonjour", "unavailable");
        // Any non-null discovery error fails the check and is copied into the facts.
        return status.DiscoveryError is { } error
            ? Result("bonjour", CheckStatus.Fail, action: "restart_server", facts: new JsonObject { ["error"] = error })
            : Result("bonjour", CheckStatus.Ok);
    }

    private CheckResult LanAddress()
    {
        if (Status is not { } status)
            return CheckResult.Skipped("lan_address", "unavailable");
        // Only addresses whose Kind is exactly "lan" count. The cast to JsonNode? lets the array
        // feed the JsonArray params constructor.
        var lan = status.Addresses.Where(a => a.Kind == "lan").Select(a => (JsonNode?)a.Address).ToArray();
        return lan.Length == 0
            ? Result("lan_address", CheckStatus.Fail)
            : Result("lan_address", CheckStatus.Ok, facts: new JsonObject { ["addresses"] = new JsonArray(lan) });
    }

    private CheckResult PinLockout()
    {
        if (Status is not { } status)
            return CheckResult.Skipped("pin_lockout", "unavailable");
        var facts = new JsonObject { ["attempts"] = status.PinFailures, ["seconds"] = status.PinLockoutSeconds };
        // An active lockout outranks the failure count. For example, 3 failures with 0 lockout
        // seconds give a Warning, and 0 failures give Ok.
        if (status.PinLockoutSeconds > 0)
            return Result("pin_lockout", CheckStatus.Fail, facts: facts);
        return Result("pin_lockout", status.PinFailures > 0 ? CheckStatus.Warning : CheckStatus.Ok, facts: facts);
    }

    private CheckResult SleepPrevention()
    {
        if (Status is not { } status)
            return CheckResult.Skipped("sleep_prevention", "unavailable");
        if (status.PreventSleep)
            return Result("sleep_prevention", CheckStatus.Ok);
        // Sleep prevention being off is still Ok while any session is simulating; it warns only
        // when none is.
        return status.Sessions.Any(s => s.State == "simulating")
            ? Result("sleep_prevention", CheckStatus.Ok, reason: "simulating")
            : Result("sleep_prevention", CheckStatus.Warning, action: "enable_sleep_prevention");
    }

    private CheckResult ConnectedClients()
    {
        if (Status is not { } status)
            return CheckResult.Skipped("connected_clients", "unavailable");
        // The check is informational whether or not clients are online; it lists the names of
        // online sessions.
        var online = status.Sessions.Where(s => s.Online).Select(s => (JsonNode?)s.Name).ToArray();
        return online.Length == 0
            ? Result("connected_clients", CheckStatus.Info, reason: "none")
            : Result("connected_clients", CheckStatus.Info, facts: new JsonObject { ["clients"] = new JsonArray(online) });
    }

    private CheckResult SessionState()
    {
        // Held in a local so that the Names helper and every test below read the same snapshot.
        var status = Status;
        if (status == null)
            return CheckResult.Skipped("session_state", "unavailable");
        JsonObject Names(string state) => new() { ["names"] = new JsonArray(
            status.Sessions.Where(s => s.State == state).Select(s => (JsonNode?)s.Name).ToArray()) };
        // Checks run in a fixed order: any errored session fails, then having no simulating
        // session (including having no sessions at all) warns, and otherwise the check passes and
        // lists the simulating names.
        if (status.Sessions.Any(s => s.State == "error"))
            return Result("session_state", CheckStatus.Fail, action: "restart_device_support", reason: "error", facts: Names("error"));
        if (!status.Sessions.Any(s => s.State == "simulating"))
            return Result("session_state", CheckStatus.Warning, reason: "none");
        return Result("session_state", CheckStatus.Ok, facts: Names("simulating"));
    }

    private CheckResult WorkerRestarts()
    {
        // Tested before Status, because Status is null while the worker has failed; this reports a
        // stopped worker as a failure instead of skipping it.
        if (backend.Failure != null)
            return Result("worker_restarts", CheckStatus.Fail, action: "restart_device_support", reason: "stopped");
        if (Status is not { } status)
            return CheckResult.Skipped("worker_restarts", "unavailable");
        // Restarts are summed across sessions. For example, sessions with 1 and 2 restarts give a
        // Warning with count 3.
        var total = status.Sessions.Sum(s => s.Restarts);
        return total <= 0
            ? Result("worker_restarts", CheckStatus.Ok)
            : Result("worker_restarts", CheckStatus.Warning, action: "restart_device_support", facts: new JsonObject { ["count"] = total });
    }

    private CheckResult RuntimeState()
    {
        var runtime = backend.Runtime;
        // A Ready runtime whose last update attempt failed warns before the state switch, which
        // would otherwise report it as Ok.
        if (runtime.State == DeviceSupportState.Ready && runtime.LastUpdateError is { } updateError)
            return Result("runtime_state", CheckStatus.Warning, action: "update_device_support", reason: "repair_failed",
                facts: new JsonObject { ["error"] = updateError, ["detail"] = runtime.ErrorDetail });
        // Every state not listed here is reported as Info "installing". The Ready version falls
        // back from installed to required, then to "?".
        return runtime.State switch
        {
            DeviceSupportState.Ready => Result("runtime_state", CheckStatus.Ok, facts: new JsonObject { ["version"] = runtime.InstalledVersion ?? runtime.RequiredVersion ?? "?" }),
            DeviceSupportState.NeedsInstallation => Result("runtime_state", CheckStatus.Warning, action: "retry_install", reason: "needs_install"),
            DeviceSupportState.NeedsUpdate => Result("runtime_state", CheckStatus.Warning, action: "retry_install", reason: "needs_update"),
            DeviceSupportState.Failed => Result("runtime_state", CheckStatus.Fail, action: "retry_install",
                facts: new JsonObject { ["error"] = runtime.Error, ["detail"] = runtime.ErrorDetail }),
            _ => Result("runtime_state", CheckStatus.Info, reason: "installing"),
        };
    }

    private CheckResult DeviceSupportVersion()
    {
        var runtime = backend.Runtime;
        // A pending update or the NeedsUpdate state warns first, before any version is compared.
        if (runtime.State == DeviceSupportState.NeedsUpdate || runtime.UpdatePending)
            return Result("device_support_version", CheckStatus.Warning, action: "update_device_support", reason: "needs_update");
        // running is null while the worker has failed, so a mismatch is flagged only when both
        // versions are known and differ.
        var running = Status?.Version;
        var required = runtime.RequiredVersion;
        if (running != null && required != null && running != required)
            return Result("device_support_version", CheckStatus.Warning, action: "update_device_support",
                facts: new JsonObject { ["running"] = running, ["required"] = required });
        return Result("device_support_version", CheckStatus.Ok,
            facts: new JsonObject { ["version"] = running ?? required ?? runtime.InstalledVersion ?? "?" });
    }

    /// <summary>
    /// Only these two profile names are evaluated; any other profile reported by the firewall is
    /// ignored.
    /// </summary>
    internal static readonly string[] FirewallProfiles = ["private", "public"];

    private async Task<CheckResult> FirewallAsync()
    {
        if (!system.IsWindows)
            return CheckResult.Skipped("win_firewall", "not_windows");
        // The Python path is passed to the firewall query. A null state means the query failed and
        // resolves to skipped.
        if (await system.FirewallAsync(control.PythonPath) is not { } state)
            return CheckResult.Skipped("win_firewall", "error");
        return Firewall(state);
    }

    internal static CheckResult Firewall(FirewallState state)
    {
        // A profile missing from ProfileEnabled is treated as enabled, so it is still checked.
        var enabledProfiles = FirewallProfiles.Where(p => !state.ProfileEnabled.TryGetValue(p, out var on) || on).ToList();
        if (enabledProfiles.Count == 0)
            return Result("win_firewall", CheckStatus.Ok, reason: "off");
        // A profile is blocked if any enabled deny rule matches it. It is missing if it is not
        // blocked and no enabled allow rule matches it. Blocked is reported before missing. For
        // example, with public disabled and one enabled allow rule for "Private", the private
        // profile passes and the result is Ok.
        var blocked = enabledProfiles.Where(p => state.Rules.Any(r => !r.Allow && RuleMatchesProfile(r, p))).ToList();
        var missing = enabledProfiles
            .Where(p => !blocked.Contains(p) && !state.Rules.Any(r => r.Allow && RuleMatchesProfile(r, p)))
            .ToList();
        JsonObject Profiles(List<string> list) => new() { ["profiles"] = new JsonArray(list.Select(p => (JsonNode?)p).ToArray()) };
        if (blocked.Count > 0)
            return Result("win_firewall", CheckStatus.Fail, action: "win_add_firewall_rule", reason: "blocked", facts: Profiles(blocked));
        if (missing.Count > 0)
            return Result("win_firewall", CheckStatus.Fail, action: "win_add_firewall_rule", reason: "missing", facts: Profiles(missing));
        return Result("win_firewall", CheckStatus.Ok);
    }

    /// <summary>
    /// Disabled rules never match, and a rule profile of "any", compared without case, matches
    /// every profile.
    /// </summary>
    internal static bool RuleMatchesProfile(FirewallRule rule, string profile)
        => rule.Enabled && rule.Profiles.Any(p => p.Equals(profile, StringComparison.OrdinalIgnoreCase)
                                                  || p.Equals("any", StringComparison.OrdinalIgnoreCase));

    private async Task<CheckResult> NetworkProfileAsync(string? problem)
    {
        if (!system.IsWindows)
            return CheckResult.Skipped("win_network_profile", "not_windows");
        // A null profile list means the query failed and resolves to skipped rather than failing.
        if (await system.NetworkProfilesAsync() is not { } profiles)
            return CheckResult.Skipped("win_network_profile", "error");
        return NetworkProfile(profiles, tailscale: problem == "app_remote_access");
    }

    internal static CheckResult NetworkProfile(IReadOnlyList<NetworkProfile> profiles, bool tailscale)
    {
        // For app remote access only Tailscale's adapters count; otherwise Tailscale's are ignored.
        var relevant = profiles.Where(p => IsTailscale(p) == tailscale).ToList();
        // Facts list each relevant adapter as "Adapter: Category", and are attached even when the
        // result passes.
        var facts = new JsonObject { ["adapters"] = new JsonArray(relevant.Select(p => (JsonNode?)$"{p.Adapter}: {p.Category}").ToArray()) };
        var publicProfiles = relevant.Where(p => p.Category.Equals("Public", StringComparison.OrdinalIgnoreCase)).ToList();
        // When no adapters are relevant, Tailscale mode passes, while the normal mode fails with
        // reason "none".
        if (relevant.Count == 0)
            return tailscale ? Result("win_network_profile", CheckStatus.Ok, facts: facts) : Result("win_network_profile", CheckStatus.Fail, reason: "none", facts: facts);
        if (publicProfiles.Count == 0)
            return Result("win_network_profile", CheckStatus.Ok, facts: facts);
        // Public entries are named by network name, or by adapter when the name is empty, and are
        // de-duplicated. For example, two adapters on network "Home" yield just "Home".
        facts["public"] = string.Join(", ", publicProfiles.Select(p => p.Name.Length > 0 ? p.Name : p.Adapter).Distinct());
        return Result("win_network_profile", CheckStatus.Fail, action: "win_open_network_settings",
            reason: tailscale ? "tailscale_public" : "public", facts: facts);
    }

    /// <summary>
    /// Case-insensitive substring match on either the adapter or the network name.
    /// </summary>
    internal static bool IsTailscale(NetworkProfile profile)
        => profile.Adapter.Contains("Tailscale", StringComparison.OrdinalIgnoreCase)
           || profile.Name.Contains("Tailscale", StringComparison.OrdinalIgnoreCase);

    private async Task<CheckResult> AppleMobileDeviceAsync()
    {
        if (!system.IsWindows)
            return CheckResult.Skipped("apple_mobile_device", "not_windows");
        // The backend probe is refreshed before AppleDeviceSupportAvailable is read below. Facts
        // may hold nulls when no service information is returned.
        await backend.CheckAppleDeviceSupportAsync();
        var service = system.AppleService();
        var facts = new JsonObject { ["installed"] = service?.Installed, ["service"] = service?.ServiceName, ["usbmux"] = backend.AppleDeviceSupportAvailable };
        // Only an explicit true passes; a null or false availability falls through to the service
        // checks.
        if (backend.AppleDeviceSupportAvailable == true)
            return Result("apple_mobile_device", CheckStatus.Ok, facts: facts);
        // A missing or uninstalled service suggests getting the Apple device software, while an
        // installed one is treated as stopped and suggests starting it.
        return service == null || !service.Installed
            ? Result("apple_mobile_device", CheckStatus.Fail, action: "win_get_apple_devices", reason: "missing", facts: facts)
            : Result("apple_mobile_device", CheckStatus.Fail, action: "win_start_apple_service", reason: "stopped", facts: facts);
    }

    // A machine without a battery is neither a pass nor a failure.
    private CheckResult PowerSource()
    {
        // A null power reading means the probe failed and resolves to skipped.
        if (system.Power() is not { } power)
            return CheckResult.Skipped("power_source", "error");
        if (!power.HasBattery)
            return Result("power_source", CheckStatus.Info, reason: "no_battery");
        // Running on battery warns, being on mains power passes, and the charge percent is
        // reported in both cases.
        return Result("power_source", power.OnBattery ? CheckStatus.Warning : CheckStatus.Ok,
            facts: new JsonObject { ["percent"] = power.Percent });
    }

    private CheckResult Proxy()
    {
        var proxy = system.Proxy();
        // Every outcome is informational; the facts only record whether a proxy server is
        // configured and, if so, which one.
        return string.IsNullOrEmpty(proxy)
            ? Result("proxy", CheckStatus.Info, reason: "none")
            : Result("proxy", CheckStatus.Info, reason: "set", facts: new JsonObject { ["server"] = proxy });
    }

    private async Task<CheckResult> UpdateFeedAsync()
    {
        var feed = await control.CheckUpdateFeedAsync();
        var facts = new JsonObject { ["installed"] = AppInfo.Version, ["latest"] = feed.Latest, ["error"] = feed.Error };
        // An unreachable feed fails before availability is considered. The installed version, the
        // latest version and any error are reported in every case.
        if (!feed.Reachable)
            return Result("update_feed", CheckStatus.Fail, action: "check_updates", facts: facts);
        return feed.Available
            ? Result("update_feed", CheckStatus.Warning, action: "check_updates", reason: "available", facts: facts)
            : Result("update_feed", CheckStatus.Ok, facts: facts);
    }

    private CheckResult LaunchAtLogin()
    {
        // A null LaunchAtLogin resolves to skipped "not_installed"; false warns and suggests
        // enabling it.
        if (system.LaunchAtLogin is not { } enabled)
            return CheckResult.Skipped("launch_at_login", "not_installed");
        return enabled ? Result("launch_at_login", CheckStatus.Ok) : Result("launch_at_login", CheckStatus.Warning, action: "enable_launch_at_login");
    }
}
