namespace ZalreBex.Desktop.Views.Setup;

/// <summary>An attached head unit as reported by the connection tool.</summary>
internal sealed record DeviceInfo(string Identifier, string Name, string OsVersion, int? OsMajor, bool IsTrusted, bool? DeveloperMode)
{
	/// <summary>From major version 16 on, the device has to be in developer mode.</summary>
	public bool RequiresDeveloperMode => OsMajor >= 16;
}

/// <summary>
/// What is currently observed about the developer's <b>head unit</b>: the kind of state, the device if one is known, and an optional message.
/// </summary>
internal sealed record DeviceState(DeviceStateKind Kind, DeviceInfo? Device = null, string? Message = null)
{
	/// <summary>The no-device state.</summary>
	public static readonly DeviceState Disconnected = new(DeviceStateKind.Disconnected);
}
