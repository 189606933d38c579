/*
 * Exercises the tray popup and its parts in a headless Avalonia session. One test starts the real
 * backend beside the processes from StandIns and clicks through PIN regeneration, a phone's
 * handshake and location, stopping, sleep prevention and card dismissal, checking only what the
 * window shows. The others cover the VPN route warning text and where the tray sits on each
 * taskbar edge.
 */
using System.Net.Sockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Views;

namespace ZalreBex.Desktop.Tests;

[Collection(ProcessStateCollection.Name)]
public sealed class PopupTests
{
    private static IEnumerable<T> All<T>(Window window) => window.GetLogicalDescendants().OfType<T>();

    /// <summary>
    /// IsEffectivelyVisible is also false when an ancestor is hidden, so text inside a collapsed
    /// panel does not count.
    /// </summary>
    private static bool Shows(Window window, string text) =>
        All<TextBlock>(window).Any(block => block.Text == text && block.IsEffectivelyVisible);

    /// <summary>
    /// Buttons are matched by the end of their text, so content with leading text before the label
    /// still matches; the click is raised as a routed event rather than through input.
    /// </summary>
    private static void Click(Window window, string text) =>
        All<Button>(window).First(button => (button.Content as string)?.EndsWith(text, StringComparison.Ordinal) == true)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task PopupShowsThePinAndAPhonesSession()
    {
        // The popup listens before the backend starts, as at the program's start.
        Environment.SetEnvironmentVariable("ZALREBEX_PYTHON", StandIns.Python);
        Environment.SetEnvironmentVariable("ZALREBEX_STUB_PORT", "0");
        using var service = StandIns.AppleService();
        using var backend = new BackendHost(new DeviceSupportRuntime());
        var popup = new MainWindow(backend, () => { });
        popup.Show();
        // The window is shown before StartAsync, so it is already listening when the first status
        // arrives.
        await backend.StartAsync();
        await StandIns.Until(() => backend.Status is not null, "the first status");
        // The stand-in may still be starting when the backend first probes for it.
        for (var attempt = 0; attempt < 100 && backend.AppleDeviceSupportAvailable != true; attempt++)
        {
            await Task.Delay(50);
            await backend.CheckAppleDeviceSupportAsync();
        }
        // A local function, so every call reads the PIN from the newest status.
        string Pin() => backend.Status!.Value.GetProperty("pin").GetString()!;
        var first = Pin();
        await StandIns.Until(() => Shows(popup, first), "the PIN");

        Click(popup, Localizer.T("menu.regenerate"));
        await StandIns.Until(() => Pin() != first && Shows(popup, Pin()), "the new PIN");

        using var phone = new TcpClient();
        await phone.ConnectAsync("127.0.0.1", backend.Status!.Value.GetProperty("port").GetInt32());
        var writer = new StreamWriter(phone.GetStream()) { AutoFlush = true };
        // The phone sends one JSON object per line: a hello carrying the current PIN and a name,
        // then a latitude and longitude pair, which the popup shows to six decimals.
        await writer.WriteLineAsync(JsonSerializer.Serialize(new { hello = Pin(), name = "Test iPhone" }));
        await writer.WriteLineAsync("""{"location": [48.8584, 2.2945]}""");
        await StandIns.Until(() => Shows(popup, Localizer.T("menu.simulating")) && Shows(popup, "48.858400, 2.294500"), "the simulation");

        Click(popup, Localizer.T("menu.stopSimulation"));
        await StandIns.Until(() => Shows(popup, Localizer.T("menu.deviceConnected")), "the stopped simulation");

        // The popup's only check box is the sleep-prevention one, and setting it must reach the
        // backend's status.
        All<CheckBox>(popup).Single().IsChecked = true;
        await StandIns.Until(() => backend.Status!.Value.GetProperty("prevent_sleep").GetBoolean(), "sleep prevention");

        // The device-support card can be dismissed once support is running, and stays dismissed.
        var card = All<TextBlock>(popup).First(block => block.Text == Localizer.T("menu.deviceSupport"));
        // The dismiss button is the one whose icon content sits under the grandparent of the
        // card's title.
        All<Button>(popup).First(button => button.Content is Control icon && icon.GetLogicalAncestors().Contains(card.Parent!.Parent)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(AppSettings.Shared.DismissedDeviceSupportStatus);
        Assert.False(card.IsEffectivelyVisible);
        // Reset so the shared setting does not leak into later tests.
        AppSettings.Shared.DismissedDeviceSupportStatus = false;
        popup.Close();
        await backend.StopAsync();
        service.Kill();
    }

    [AvaloniaFact]
    public void TheVpnRouteWarningListsEveryUnroutedNetwork()
    {
        var footer = new RemoteAccessFooter(new Window(), () => { });
        footer.Update(JsonDocument.Parse("""
            {"has_vpn": true, "vpn_routes_installed": true,
             "vpn_route_problems": [{"network": "10.10.0.0/24"}, {"network": "10.11.0.0/24"}]}
            """).RootElement);
        var text = footer.View.GetLogicalDescendants().OfType<TextBlock>().Single(block => block.Text?.Contains("10.10.0.0/24") == true).Text;
        Assert.Contains("10.11.0.0/24", text);
    }

    [Fact]
    public void TheTrayIsAtTheFarEndOfTheTaskbar()
    {
        var screen = new PixelRect(0, 0, 1920, 1080);
        // Edge compares the work area with the screen, and the side where they differ holds the
        // taskbar: a work area ending at 1032 leaves 48 pixels free below.
        Assert.Equal(TaskbarEdge.Bottom, TrayLocation.Edge(screen, new PixelRect(0, 0, 1920, 1032)));
        Assert.Equal(TaskbarEdge.Top, TrayLocation.Edge(screen, new PixelRect(0, 48, 1920, 1032)));
        Assert.Equal(TaskbarEdge.Left, TrayLocation.Edge(screen, new PixelRect(62, 0, 1858, 1080)));
        Assert.Equal(TaskbarEdge.Right, TrayLocation.Edge(screen, new PixelRect(0, 0, 1858, 1080)));
        // A hidden taskbar insets nothing; it pops up at the bottom.
        Assert.Equal(TaskbarEdge.Bottom, TrayLocation.Edge(screen, screen));

        // The target lies 120 units in along the taskbar, times the scale: 120 × 1.5 = 180 left of
        // the right edge here, and 120 × 1 up from the bottom on a right-hand taskbar.
        Assert.Equal(new PixelPoint(1920 - 180, 1032), TrayLocation.Target(screen, new PixelRect(0, 0, 1920, 1032), 1.5));
        Assert.Equal(new PixelPoint(1858, 1080 - 120), TrayLocation.Target(screen, new PixelRect(0, 0, 1858, 1080), 1));
    }
}
