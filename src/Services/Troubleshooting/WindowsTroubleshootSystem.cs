using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ZalreBex.Desktop.Services.Troubleshooting;

/// <summary>
/// The machine as the troubleshooter sees it. The registry answers go through whatever
/// registry the build has; the checks already skip the Windows-only questions elsewhere, so off
/// Windows the members that need Windows itself answer plainly rather than fail.
/// </summary>
internal sealed class WindowsTroubleshootSystem : ITroubleshootSystem
{
    /// <summary>
    /// The service key Apple's installers register; the fix passes the same name to sc.exe.
    /// </summary>
    private const string AppleServiceName = "Apple Mobile Device Service";

    public bool IsWindows => OperatingSystem.IsWindows();

    // Null (a failed query) is what the check turns into "couldn't ask".
    public async Task<FirewallState?> FirewallAsync(string programPath)
    {
        // Without a program path no rule can be looked up, and reporting the rules as missing
        // would offer a fix that allows nothing.
        if (programPath.Length == 0) return null;
        // The path travels in the child's environment, so quotes or $ in it never reach the
        // script text. Profile names are lowercased here because the parser keys on them as given.
        var output = await WindowsQueries.RunAsync("""
            $profiles = @(Get-NetFirewallProfile | ForEach-Object {
                @{ name = $_.Name.ToString().ToLowerInvariant(); enabled = ($_.Enabled -eq 'True') } })
            $rules = @(Get-NetFirewallApplicationFilter -Program $env:ZALREBEX_FIREWALL_PROGRAM -ErrorAction SilentlyContinue |
                Get-NetFirewallRule | Where-Object { $_.Direction -eq 'Inbound' } | ForEach-Object {
                @{ enabled = ($_.Enabled -eq 'True'); allow = ($_.Action -eq 'Allow'); profile = $_.Profile.ToString() } })
            ConvertTo-Json -Compress -Depth 4 -InputObject @{ profiles = $profiles; rules = $rules }
            """, new Dictionary<string, string> { ["ZALREBEX_FIREWALL_PROGRAM"] = programPath });
        return output is null ? null : WindowsQueries.ParseFirewall(output);
    }

    public async Task<IReadOnlyList<NetworkProfile>?> NetworkProfilesAsync() =>
        WindowsQueries.ParseNetworks(await WindowsQueries.RunAsync("""
            ConvertTo-Json -Compress -InputObject @(Get-NetConnectionProfile -ErrorAction SilentlyContinue | ForEach-Object {
                @{ name = $_.Name; adapter = $_.InterfaceAlias; category = $_.NetworkCategory.ToString() } })
            """));

    /// <summary>
    /// Whether the service is registered at all; whether it answers is the backend's port probe.
    /// </summary>
    public AppleServiceState AppleService()
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{AppleServiceName}");
        return new AppleServiceState(key is not null, AppleServiceName);
    }

    public PowerState Power()
    {
        if (!OperatingSystem.IsWindows()) return new PowerState(false, false, null);
        // A throw here reaches the check, which reports the power state as unreadable.
        if (!GetSystemPowerStatus(out var status)) throw new Win32Exception();
        // 128 is "no system battery" and 255 "unknown"; either way there is nothing to warn about.
        var hasBattery = status.BatteryFlag != 255 && (status.BatteryFlag & 128) == 0;
        return new PowerState(hasBattery, hasBattery && status.ACLineStatus == 0,
            hasBattery && status.BatteryLifePercent <= 100 ? status.BatteryLifePercent : null);
    }

    /// <summary>
    /// The user's Internet Options proxy, read from the registry: asking the network stack
    /// instead could run proxy auto-discovery, and this is called on the window's thread.
    /// </summary>
    public string Proxy()
    {
        using var settings = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
        if (settings is null) return "";
        if (settings.GetValue("ProxyEnable") is int and not 0 && settings.GetValue("ProxyServer") is string { Length: > 0 } server)
            return server;
        // A setup script decides per address, so its location is the most there is to show.
        return settings.GetValue("AutoConfigURL") as string ?? "";
    }

    /// <summary>
    /// Null outside the installed copy: only that one registers itself to open at sign-in.
    /// </summary>
    public bool? LaunchAtLogin => Installation.IsRunningInstalledCopy ? OpenAtLogin.IsEnabled : null;

    public bool SetLaunchAtLogin(bool enabled) => OpenAtLogin.Set(enabled);

    public async Task<int?> RunElevatedAsync(string executable, string arguments)
    {
        // runas is a Windows shell verb; elsewhere there is no prompt to show.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Administrator approval needs Windows.");
        // The shell shows the UAC prompt, so the process can't be started with redirection; the
        // command windows of cmd.exe and sc.exe are hidden instead.
        var start = new ProcessStartInfo(executable, arguments)
        {
            Verb = "runas",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            using var process = Process.Start(start);
            if (process is null) return null;
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) // ERROR_CANCELLED: the prompt was declined
        {
            return null;
        }
    }

    /// <summary>A web page, a Store page or a Settings page, in whatever the shell opens it with.</summary>
    public void Open(string url)
    {
        using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [SupportedOSPlatform("windows")]
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
