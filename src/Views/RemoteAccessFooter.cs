using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;
using ZalreBex.Desktop.Localization;

namespace ZalreBex.Desktop.Views;

/// <summary>
/// The remote-access line at the foot of the popup's PIN card: whether a phone can reach this PC
/// away from home, the address it would use, a link to the Remote Device window, and the notice
/// for VPN networks the backend found without routes.
/// </summary>
internal sealed class RemoteAccessFooter
{
    private readonly TextBlock line = Components.Text(Localizer.T("menu.remoteAccessOff"), 11, Components.Muted);
    private readonly VpnRouteWarning routes = new();

    public Control View { get; }

    public RemoteAccessFooter(Window owner, Action openRemoteDevice)
    {
        line.VerticalAlignment = VerticalAlignment.Center;
        var open = Components.Link(Localizer.T("menu.remoteAccessOpen"), openRemoteDevice);
        open.FontSize = 11;
        var row = new DockPanel();
        DockPanel.SetDock(open, Dock.Right);
        row.Children.Add(open);
        row.Children.Add(line);
        View = new StackPanel { Spacing = 6, Children = { Components.Divider(), row, routes.View } };
    }

    /// <summary>Reads the remote-access fields of a backend status frame.</summary>
    public void Update(JsonElement status)
    {
        bool Flag(string name) => status.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
        var address = status.TryGetProperty("remote_address", out var found) && found.ValueKind == JsonValueKind.String
            ? found.GetString() : null;
        line.Text = !Flag("remote_enabled") ? Localizer.T("menu.remoteAccessOff")
            : !Flag("remote_ready") || address is null ? Localizer.T("menu.remoteAccessNotReady")
            : Localizer.F("menu.remoteAccessOn", address);
        routes.Show(VpnRouteWarning.ForFooter(status, Flag("has_vpn"), Flag("vpn_routes_installed")));
    }
}
