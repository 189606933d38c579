/*
 * Declares the device backend contract, which reports JSON messages, errors and state changes
 * through events and sends named commands with JSON fields, together with enums for device-support
 * setup state, the user's update choice, installer modes, pip failure kinds and taskbar edges.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalreBex.Desktop.Services;

public interface IDeviceBackend
{
    event Action<JsonElement>? Message;
    event Action<string>? Error;
    event Action? Changed;

    DeviceSupportRuntime Runtime { get; }
    JsonElement? Status { get; }
    bool? AppleDeviceSupportAvailable { get; }
    string? Failure { get; }

    Task RetryAsync();
    Task CheckAppleDeviceSupportAsync();
    /// <summary>
    /// Each field pairs a name with a JsonNode value, which may be null.
    /// </summary>
    Task SendAsync(string command, params (string Name, JsonNode? Value)[] fields);
}

public enum DeviceSupportState
{
    Checking,
    NeedsInstallation,
    NeedsUpdate,
    Installing,
    Ready,
    Failed,
}

public enum DeviceSupportUpdateChoice
{
    Update,
    Later,
    Quit,
}

public enum InstallerMode { Install, Update, Uninstall, UninstallNow }

public enum PipFailureKind
{
    Other,
    Verification,
    DiskFull,
}

public enum TaskbarEdge
{
    Bottom,
    Top,
    Left,
    Right,
}
