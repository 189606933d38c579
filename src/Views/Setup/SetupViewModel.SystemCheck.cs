namespace ZalreBex.Desktop.Views.Setup;

internal sealed partial class SetupViewModel
{
    /// <summary>
    /// The PC check is the probe for Apple's device service, which answers null until it has run.
    /// </summary>
    public bool HasCheckedSystem => backend.AppleDeviceSupportAvailable is not null;
}
