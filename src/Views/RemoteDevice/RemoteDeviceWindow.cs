/*
 * Shows the Remote Device panel in its own window, which opens at 560×620 and can shrink to
 * 460×460. The constructor passes the backend to the panel, which fills the whole window.
 */
using Avalonia.Controls;
using Avalonia.Media;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;

namespace ZalreBex.Desktop.Views.RemoteDevice;

internal sealed class RemoteDeviceWindow : Window
{
    internal RemoteDeviceWindow(BackendHost backend)
    {
        Title = Localizer.T("remote.windowTitle");
        Width = 560;
        Height = 620;
        MinWidth = 460;
        MinHeight = 460;
        // CenterOwner centres the window only when it is shown with an owner.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, sans-serif");
        Icon = AppAssets.AppIcon;
        WindowEffects.Apply(this);

        Content = new RemoteDevicePanel(backend);
    }
}
