/*
 * Defines the interfaces troubleshooting code uses to reach the companion app and the operating
 * system, plus enums for check results, the phases of a fix and the kind of runner.
 */
using System.Collections.Generic;

namespace ZalreBex.Desktop.Services.Troubleshooting;

public enum CheckStatus
{
    Ok,
    Warning,
    Fail,
    Info,
    Skipped,
    Unknown,
}

public enum FixPhase
{
    Idle,
    Confirming,
    Running,
    Succeeded,
    Failed,
    Canceled,
}

public interface ICompanionControl
{
    string PythonPath { get; }
    string SelectedDevice { get; }
    Task RestartDeviceSupportAsync();
    Task ReinstallDeviceSupportAsync();
    Task RetryInstallAsync();
    Task<UpdateFeedState> CheckUpdateFeedAsync();
    void ShowUpdates();
}

/// <summary>
/// Firewall and network-profile queries return nullable results, and elevated runs return a
/// nullable exit code, so callers must handle null.
/// </summary>
public interface ITroubleshootSystem
{
    bool IsWindows { get; }
    Task<FirewallState?> FirewallAsync(string programPath);
    Task<IReadOnlyList<NetworkProfile>?> NetworkProfilesAsync();
    AppleServiceState AppleService();
    PowerState Power();
    string Proxy();
    /// <summary>
    /// Nullable, so callers must allow for a missing value alongside on and off.
    /// </summary>
    bool? LaunchAtLogin { get; }
    bool SetLaunchAtLogin(bool enabled);
    Task<int?> RunElevatedAsync(string executable, string arguments);
    void Open(string url);
}

public enum Runner
{
    Native,
    Host,
    Python
}
