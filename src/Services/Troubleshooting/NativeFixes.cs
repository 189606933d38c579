/*
 * Maps a fix identifier to one action and turns its result into a FixResult. Some fixes send
 * commands to the device backend, some call the companion control, and some use the system service
 * to change settings, open URIs or run elevated processes. Unknown identifiers fail with
 * UNKNOWN_FIX. After a restart or reinstall, Started reads backend.Failure to decide the outcome.
 * Elevated runs go through Elevated, which turns a declined prompt, a zero exit code or any other
 * code into a result.
 */
using System.Text.Json.Nodes;

namespace ZalreBex.Desktop.Services.Troubleshooting;

/// <summary>
/// Performs the fixes the helper cannot: anything that involves the GUI process itself — launching the
/// Store, restarting or reinstalling device support, or triggering an elevated prompt.
/// </summary>
internal sealed class NativeFixes
{
	/// <summary>The firewall command, exposed so it can be tested without an elevated prompt.</summary>
	internal static string FirewallCommand(string pythonPath)
	{
		// `\"` would end our argument early.
		var python = pythonPath.Replace("\"", "");

		// The whole script is one quoted /c argument. The delete removes every inbound rule for
		// that program, and the `&` runs the add whether or not the delete worked.
		return "/s /c \"" +
			$"netsh advfirewall firewall delete rule name=all dir=in program=\"{python}\" & " +
			$"netsh advfirewall firewall add rule name=\"ZalreBex Companion\" dir=in action=allow program=\"{python}\" " +
			$"enable=yes profile=private,public\"";
	}

	public NativeFixes(IDeviceBackend backend, ITroubleshootSystem system, ICompanionControl companion)
	{
		this.backend = backend;
		this.system = system;
		this.companion = companion;
	}

	private IDeviceBackend backend = null!;
	private ITroubleshootSystem system = null!;
	private ICompanionControl companion = null!;

	public async Task<FixResult> RunAsync(string fix)
	{
		switch (fix)
		{
			case "forget_paired_phones":
			{
				// If the status yields no sessions, nothing is forgotten, but the PIN is still
				// rotated and the message reads "forgot 0 session(s)".
				var sessions = HostStatus.From(backend.Status)?.Sessions ?? [];

				foreach (var session in sessions)
					await backend.SendAsync("forget", ("id", JsonValue.Create(session.Id)));

				await backend.SendAsync("rotate_pin");

				return FixResult.Succeeded(fix, $"forgot {sessions.Count} session(s)");
			}
			case "new_pin":
				await backend.SendAsync("rotate_pin");

				return FixResult.Succeeded(fix);
			case "enable_sleep_prevention":
				await backend.SendAsync("prevent_sleep", ("enabled", JsonValue.Create(true)));

				return FixResult.Succeeded(fix);
			case "restart_device_support":
				await companion.RestartDeviceSupportAsync();

				return Started(fix);
			case "update_device_support":
			case "clean_reinstall":
				await companion.ReinstallDeviceSupportAsync();

				// The update error is checked before the runtime state, so its message wins when
				// both are present.
				var installError = backend.Runtime.LastUpdateError;

				if (installError is not null)
					return FixResult.Failed(fix, "INSTALL_FAILED", installError);

				return backend.Runtime.State == DeviceSupportState.Failed
					? FixResult.Failed(fix, "INSTALL_FAILED", backend.Runtime.Error)
					: Started(fix);
			case "retry_install":
				await companion.RetryInstallAsync();

				// Unlike a reinstall, this ignores LastUpdateError and backend.Failure.
				return backend.Runtime.State == DeviceSupportState.Failed
					? FixResult.Failed(fix, "INSTALL_FAILED", backend.Runtime.Error)
					: FixResult.Succeeded(fix);
			case "check_updates":
				companion.ShowUpdates();

				return FixResult.Succeeded(fix);
			case "enable_launch_at_login":
				return system.SetLaunchAtLogin(true)
					? FixResult.Succeeded(fix)
					: FixResult.Failed(fix, "BLOCKED", "Windows refused the change");
			case "win_add_firewall_rule":
			{
				// The path passes through FirewallCommand, which strips quote characters.
				var outcome = await system.RunElevatedAsync("cmd.exe", FirewallCommand(companion.PythonPath));

				return Elevated(fix, outcome);
			}
			case "win_open_network_settings":
				system.Open("ms-settings:network-status");

				return FixResult.Succeeded(fix);
			case "win_start_apple_service":
			{
				var apple = system.AppleService();

				// Needs Installed set to true and a non-null ServiceName. Otherwise it fails with
				// NOT_INSTALLED and shows no prompt.
				if (apple is not { Installed: true, ServiceName: { } name })
					return FixResult.Failed(fix, "NOT_INSTALLED");

				var outcome = await system.RunElevatedAsync("sc.exe", $"start \"{name}\"");

				// Runs after every attempt, including a declined prompt, so the backend's view of
				// the service is refreshed.
				await backend.CheckAppleDeviceSupportAsync();

				// ERROR_SERVICE_ALREADY_RUNNING (1056) — not a failure.
				return Elevated(fix, outcome == 1056 ? 0 : outcome);
			}
			case "win_get_apple_devices":
				system.Open("ms-windows-store://pdp/?ProductId=9NP83LWLPZ9K");

				return FixResult.Succeeded(fix);
			default:
				return FixResult.Failed(fix, "UNKNOWN_FIX");
		}
	}

	private FixResult Started(string fix)
	{
		var error = backend.Failure;

		return error is null ? FixResult.Succeeded(fix) : FixResult.Failed(fix, "NOT_RUNNING", error);
	}

	/// <summary>
	/// For example, an exit code of 5 gives EXIT_5, while a null outcome means the prompt was
	/// declined.
	/// </summary>
	private static FixResult Elevated(string fix, int? outcome) => outcome switch
	{
		null => FixResult.Failed(fix, "CANCELED", "administrator approval declined"),
		0 => FixResult.Succeeded(fix),
		var code => FixResult.Failed(fix, $"EXIT_{code}"),
	};
}
