namespace ZalreBex.Desktop.Services.Troubleshooting;

/// One inbound firewall rule, as the dashboard reads it.
public sealed record FirewallRule(bool Enabled, bool Allow, IReadOnlyList<string> Profiles);

/// The firewall's per-profile enablement plus the rules that apply.
public sealed record FirewallState(
    IReadOnlyDictionary<string, bool> ProfileEnabled,
    IReadOnlyList<FirewallRule> Rules);

/// <summary>
/// Plain values with no defaults; callers supply every field.
/// </summary>
public sealed record NetworkProfile(string Name, string Adapter, string Category);

/// <summary>
/// Installed is false when the service is absent, with ServiceName still naming what was checked.
/// </summary>
public sealed record AppleServiceState(bool Installed, string ServiceName);

/// The machine's battery state.
public sealed record PowerState(bool HasBattery, bool OnBattery, int? Percent);
