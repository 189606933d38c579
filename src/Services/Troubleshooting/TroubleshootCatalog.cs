/*
 * Holds the troubleshooter's fixed tables: the sidebar categories, the problems with the check ids
 * each one runs and the fix ids each one lists, which runner answers each check, and the fix table
 * keyed by id. Nothing here changes at run time. A session looks a problem up by id or category,
 * runs its checks in the listed order, and looks each fix id up in Fixes to learn where it runs
 * and whether it asks first. Every check id the problems list is in exactly one of NativeChecks or
 * PythonChecks, and every fix id they list has an entry in Fixes. Fixes is built once with
 * ToDictionary, so two entries with the same id would throw when the class is first used.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalreBex.Desktop.Services.Troubleshooting
{
    /// <summary>
    /// The structured troubleshooter's problem list.
    ///
    /// A problem is what the user experiences ("This device is not recognised"), not a category
    /// of checks. The checks are what is RUN; the fixes say WHERE they run.
    /// </summary>
    public static class TroubleshootCatalog
    {
        /// <summary>The sidebar groups.</summary>
        public static readonly Category[] Categories =
        [
            new("app", "PhoneAndLaptop"),
            new("device", "Usb"),
            new("location", "Phone"),
            new("remote", "Wifi"),
            new("app_health", "Package")
        ];

        /// <summary>
        /// Each entry gives the problem id, its category id (one of the Categories ids), its check
        /// ids, its fix ids, a number and the search keywords. The order of the checks matters. A
        /// session offers fixes in check order, and after a fix runs it rechecks from the first
        /// check that reported that fix to the end of the list. For device_ddi, a fix reported by
        /// developer_mode reruns developer_mode, ddi_mounted and internet, but not device_trusted.
        /// A listed fix that no check reported is offered as an extra only when its runner in Fixes
        /// is Host or Native.
        /// </summary>
        public static readonly Problem[] Problems =
        [
            // ---- The app ------------------------------------------
            new Problem("app_cant_find", "app",
                ["server_listening", "bonjour", "lan_address", "win_firewall", "win_network_profile"],
                ["restart_server", "win_add_firewall_rule", "win_open_network_settings"], 5,
                ["find", "discover", "not showing", "no companion", "search", "pair", "bonjour", "network"]),
            new Problem("app_pin_rejected", "app",
                ["pin_lockout", "pin_current"],
                ["new_pin", "forget_paired_phones"], 3,
                ["pin", "code", "wrong", "rejected", "pairing", "locked"]),
            new Problem("app_disconnects", "app",
                ["sleep_prevention", "power_source", "connected_clients"],
                ["enable_sleep_prevention"], 3,
                ["disconnect", "drops", "lost connection", "offline", "unstable", "sleep"]),
            new Problem("app_remote_access", "app",
                ["tailscale", "server_listening", "win_network_profile", "win_firewall"],
                ["win_add_firewall_rule", "win_open_network_settings"], 3,
                ["vpn", "tailscale", "remote", "away", "another network", "address", "port"]),

            // ---- No device, no location ------------------------------------------
            new Problem("device_not_detected", "device",
                ["device_visible", "apple_mobile_device"],
                ["win_start_apple_service", "win_get_apple_devices"], 3,
                ["not detected", "not found", "no device", "usb", "cable", "connect", "recognised", "recognized"]),
            new Problem("device_not_trusted", "device",
                ["device_visible", "device_trusted"],
                ["pair_trust"], 2,
                ["trust", "prompt", "pair", "passcode", "untrusted"]),
            new Problem("device_developer_mode", "device",
                ["device_visible", "device_trusted", "developer_mode"],
                ["reveal_developer_mode"], 2,
                ["developer mode", "missing", "settings", "privacy", "restart"]),
            new Problem("device_ddi", "device",
                ["device_trusted", "developer_mode", "ddi_mounted", "internet"],
                ["mount_ddi"], 3,
                ["disk image", "ddi", "mount", "developer image", "personalized"]),
            new Problem("device_wifi", "device",
                ["device_visible", "wifi_sync", "lan_address"],
                ["enable_wifi_sync"], 4,
                ["wifi", "wi-fi", "wireless", "cable", "no cable", "network sync"]),
            new Problem("device_after_update", "device",
                ["ios_version", "runtime", "device_support_version", "developer_mode", "ddi_mounted"],
                ["update_device_support", "mount_ddi", "pair_trust"], 3,
                ["update", "ios update", "upgrade", "stopped working", "new version"]),
            new Problem("location_not_changing", "location",
                ["session_state", "device_trusted", "developer_mode", "ddi_mounted", "location_service"],
                ["restart_session", "mount_ddi"], 4,
                ["not changing", "real location", "maps", "apps", "not working", "spoof"]),
            new Problem("location_reverts", "location",
                ["sleep_prevention", "worker_restarts", "power_source"],
                ["enable_sleep_prevention", "restart_device_support"], 4,
                ["jumps back", "reverts", "stops", "resets", "real location returns", "timeout"]),

            // ---- Remote device ------------------------------------------
            new Problem("remote_unreachable", "remote",
                ["runtime", "remote_enabled", "tailscale", "remote_paired", "remote_address",
                    "remote_ios", "remote_peer_network", "remote_reachable"],
                ["remote_enable", "remote_pair", "remote_rescan", "update_device_support"], 4,
                ["remote device", "tailscale", "cellular", "mobile data", "lte", "5g", "unreachable", "away"]),

            // ---- Support files / installs ------------------------------------------
            new Problem("support_install", "app_health",
                ["runtime_state", "internet", "disk_space", "proxy"],
                ["retry_install", "clean_reinstall"], 3,
                ["install", "download", "device support", "python", "runtime", "stuck", "failed"]),
            new Problem("support_crashes", "app_health",
                ["worker_restarts", "runtime", "runtime_state"],
                ["restart_device_support", "clean_reinstall"], 0,
                ["crash", "stops", "restarting", "error", "gave up"]),
            new Problem("app_updates", "app_health",
                ["update_feed"],
                ["check_updates"], 0,
                ["update", "new version", "sparkle", "upgrade"]),
            new Problem("app_login", "app_health",
                ["launch_at_login"],
                ["enable_launch_at_login"], 0,
                ["login", "startup", "boot", "autostart", "launch", "sign in"])
        ];

        /// <summary>Checks a C# runner answers for. The rest are Python's.</summary>
        public static readonly HashSet<string> NativeChecks =
        [
            "server_listening", "bonjour", "lan_address", "win_firewall", "win_network_profile",
            "apple_mobile_device", "pin_lockout", "pin_current", "sleep_prevention", "power_source",
            "connected_clients", "session_state", "worker_restarts", "runtime_state",
            "device_support_version", "proxy", "update_feed", "launch_at_login"
        ];

        /// <summary>Python's own ids — what <see cref="TroubleshootEngine"/> expects back. A check
        /// missing from the reply is an unanswered id.</summary>
        public static readonly HashSet<string> PythonChecks =
        [
            "runtime", "device_visible", "device_trusted", "ios_version", "developer_mode",
            "ddi_mounted", "wifi_sync", "location_service", "internet", "disk_space", "tailscale",
            "remote_enabled", "remote_paired", "remote_address", "remote_ios", "remote_peer_network",
            "remote_reachable"
        ];

        /// <summary>
        /// The fixes, and WHERE they run.
        /// </summary>
        public static readonly Dictionary<string, FixInfo> Fixes = new FixInfo[]
        {
            new("restart_server", Runner.Host),
            new("restart_session", Runner.Host),

            new("new_pin", Runner.Native),
            new("forget_paired_phones", Runner.Native, Confirm: true),
            new("enable_sleep_prevention", Runner.Native),
            new("restart_device_support", Runner.Native),
            new("update_device_support", Runner.Native),
            new("retry_install", Runner.Native),
            new("clean_reinstall", Runner.Native, Confirm: true),
            new("check_updates", Runner.Native, OpensElsewhere: true),
            new("enable_launch_at_login", Runner.Native),
            new("win_add_firewall_rule", Runner.Native, Confirm: true, Elevates: true),
            new("win_open_network_settings", Runner.Native, OpensElsewhere: true),
            new("win_start_apple_service", Runner.Native, Elevates: true),
            new("win_get_apple_devices", Runner.Native, OpensElsewhere: true),

            new("pair_trust", Runner.Python),
            new("reveal_developer_mode", Runner.Python),
            new("mount_ddi", Runner.Python),
            new("enable_wifi_sync", Runner.Python),
            new("remote_enable", Runner.Python),
            new("remote_pair", Runner.Python),
            new("remote_rescan", Runner.Python)
        }.ToDictionary(fix => fix.Id);

        /// <summary>The native fix to offer for a check, by check id.</summary>
        public static readonly Dictionary<string, string> NativeFixFor = new()
        {
            ["runtime"] = "update_device_support"
        };

        /// <summary>
        /// Searches Problems in order and returns the first one whose id matches by ordinal,
        /// case-sensitive equality, or null when none does. Find("device_wifi") returns that entry,
        /// while Find("Device_Wifi") and Find("") both return null, so callers must handle a
        /// missing problem.
        /// </summary>
        public static Problem? Find(string id) => Problems.FirstOrDefault(problem => problem.Id == id);

        /// <summary>
        /// Filters Problems lazily by exact category id and keeps catalog order. In("app") yields
        /// app_cant_find, app_pin_rejected, app_disconnects and app_remote_access; app_updates and
        /// app_login are not included because their category is app_health. An unknown or misspelt
        /// category gives an empty sequence rather than an error.
        /// </summary>
        public static IEnumerable<Problem> In(string category) => Problems.Where(problem => problem.Category == category);
    }
}
