/*
 * Declares enums for a setup flow's device connection state and the phase setup is in.
 */
namespace ZalreBex.Desktop.Views.Setup;

enum DeviceStateKind
{
    Disconnected,
    Connected,
    RequestingTrust,
    TrustDenied,
    Failed,
}

enum SetupPhase
{
    Preparing,
    AppleDevices,
    ConnectDevice,
    DeveloperMode,
    Wireless,
    WaitingForSupport,
    Pairing,
    RemoteDevice,
    Ready,
}
