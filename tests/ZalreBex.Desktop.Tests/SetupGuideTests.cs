/*
 * Drives the setup guide's view model, its window and the Remote Device window against a backend
 * that BackendHost starts with this machine's Python, while each test rewrites a devices JSON file
 * to change which iPhones that backend reports. The constructor sets process-wide state
 * (environment variables, AppSettings.Shared and a loopback listener on Apple's port 27015), and
 * Dispose undoes it, which is why the class joins ProcessStateCollection. Objects made through Own
 * and windows opened through Show are released in reverse order at the end. Find, Text and Click
 * search the window's logical tree and wait through StandIns.Until, which runs the UI thread's
 * posted jobs between polls.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Views;
using ZalreBex.Desktop.Views.RemoteDevice;
using ZalreBex.Desktop.Views.Setup;

namespace ZalreBex.Desktop.Tests;

/// <summary>
/// The setup guide and Remote Device driven against the backend stand-in, with this machine's
/// Python as the runtime and iPhones from a devices file the tests rewrite as a user would act.
/// </summary>
[Collection(ProcessStateCollection.Name)]
public sealed class SetupGuideTests : IDisposable
{
    /// <summary>
    /// Written into the devices file as the iOS 17.4 and iOS 15.7 iPhones of the tests below.
    /// </summary>
    private const string Ios17 = "00008110-0000000000000017", Ios15 = "00008030-0000000000000015";
    /// <summary>
    /// TestData.Folder makes a fresh folder, so each test instance has its own file, and the
    /// constructor points ZALREBEX_STUB_DEVICES at it.
    /// </summary>
    private readonly string devices = Path.Combine(TestData.Folder(), "devices.json");
    /// <summary>
    /// Field initializers run before the constructor body changes the shared settings, so this JSON
    /// round trip is a detached copy of them for Dispose to restore.
    /// </summary>
    private readonly AppSettings saved = JsonSerializer.Deserialize(
        JsonSerializer.Serialize(AppSettings.Shared, AppSettingsJson.Default.AppSettings), AppSettingsJson.Default.AppSettings)!;
    /// <summary>
    /// Nullable because the constructor drops it when the port is already taken; Dispose then has
    /// nothing to stop.
    /// </summary>
    private readonly TcpListener? appleService = new(IPAddress.Loopback, 27015);
    /// <summary>
    /// Dispose walks this list backwards, so clients and windows made after a backend are released
    /// before that backend.
    /// </summary>
    private readonly List<IDisposable> owned = [];

    public SetupGuideTests()
    {
        // The PC check only connects to Apple's port, so a listener already there serves as well.
        try { appleService.Start(); } catch (SocketException) { appleService = null; }
        // These must be set before Backend starts the process so that it inherits them; port "0"
        // leaves the choice of port to the backend, and Phone reads it back from the status.
        Environment.SetEnvironmentVariable("ZALREBEX_PYTHON", StandIns.Python);
        Environment.SetEnvironmentVariable("ZALREBEX_STUB_PORT", "0");
        Environment.SetEnvironmentVariable("ZALREBEX_STUB_DEVICES", devices);
        // Each test starts as a first run with no stored iPhone unless it sets these again, as the
        // repeat-run test does.
        AppSettings.Shared.HasCompletedOnboarding = false;
        AppSettings.Shared.SelectedDeviceIdentifier = null!;
    }

    public void Dispose()
    {
        for (var i = owned.Count - 1; i >= 0; i--) owned[i].Dispose();
        appleService?.Stop();
        // ZALREBEX_STUB_TAILNET is set only by the Remote Device test, so it is cleared here as
        // well.
        foreach (var name in new[] { "ZALREBEX_PYTHON", "ZALREBEX_STUB_PORT", "ZALREBEX_STUB_DEVICES", "ZALREBEX_STUB_TAILNET" })
            Environment.SetEnvironmentVariable(name, null);
        SettingsTests.Restore(AppSettings.Shared, saved);
    }

    [AvaloniaFact]
    public async Task TheGuideReachesReadyAndDoneSavesOnboarding()
    {
        // Trusted but without developerMode, so the guide must stop at the Developer Mode step.
        Phones(new { identifier = Ios17, name = "Seventeen", osVersion = "17.4", trusted = true });
        var backend = await Backend();
        var model = Own(new SetupViewModel(backend));
        await StandIns.Until(() => model.CanContinuePreparation);
        model.ContinueAfterPreparation();
        model.ContinueAfterAppleDevices();
        await StandIns.Until(() => model.AvailableDevices.Count == 1);
        model.SelectDevice(model.AvailableDevices[0]);
        await StandIns.Until(() => model.Phase == SetupPhase.DeveloperMode);
        // Developer Mode is passed only once the iPhone reports it on.
        model.ContinueAfterDeveloperMode();
        Assert.Equal(SetupPhase.DeveloperMode, model.Phase);
        // Rewriting the file turns Developer Mode on without restarting the backend; the model
        // learns of it through the backend.
        Phones(new { identifier = Ios17, name = "Seventeen", osVersion = "17.4", trusted = true, developerMode = true });
        await StandIns.Until(() => model.DeveloperModeReady);
        model.ContinueAfterDeveloperMode();
        model.ContinueAfterWireless();
        await StandIns.Until(() => model.Phase == SetupPhase.Pairing);
        // Connecting with the PIN the model shows is what moves the guide past Pairing.
        await Phone(backend, model.PairingPin);
        // A first run offers Remote Device before Ready.
        await StandIns.Until(() => model.Phase == SetupPhase.RemoteDevice);
        model.SkipRemoteDevice();
        Assert.Equal(SetupPhase.Ready, model.Phase);
        model.Complete();
        Assert.True(AppSettings.Shared.HasCompletedOnboarding);
    }

    [AvaloniaFact]
    public async Task TrustDeniedThenGrantedMovesOnWithoutDeveloperModeOnIos15()
    {
        // With trustAnswer "deny" the device step ends in TrustDenied instead of moving on.
        Phones(new { identifier = Ios15, name = "Fifteen", osVersion = "15.7", trustAnswer = "deny" });
        var model = Own(new SetupViewModel(await Backend()));
        await StandIns.Until(() => model.CanContinuePreparation);
        model.ContinueAfterPreparation();
        model.ContinueAfterAppleDevices();
        await StandIns.Until(() => model.AvailableDevices.Count == 1);
        model.SelectDevice(model.AvailableDevices[0]);
        await StandIns.Until(() => model.DeviceState.Kind == DeviceStateKind.TrustDenied);
        // The file must say "accept" before RequestTrustAgain, so the retry meets the new answer;
        // an iOS 15 device then goes straight to Wireless.
        Phones(new { identifier = Ios15, name = "Fifteen", osVersion = "15.7", trustAnswer = "accept" });
        model.RequestTrustAgain();
        await StandIns.Until(() => model.Phase == SetupPhase.Wireless);
        Assert.True(model.TrustedDevice?.IsTrusted);
    }

    [AvaloniaFact]
    public async Task PairAnotherDeviceCancelledRestoresTheEarlierOne()
    {
        // A repeat run with the earlier iPhone stored, and the other one left waiting at its Trust
        // prompt, so only the restored iPhone can carry the guide on past the device step.
        AppSettings.Shared.HasCompletedOnboarding = true;
        AppSettings.Shared.SelectedDeviceIdentifier = Ios15;
        Phones(new { identifier = Ios15, name = "Fifteen", osVersion = "15.7", trusted = true },
            new { identifier = Ios17, name = "Seventeen", osVersion = "17.4", trustAnswer = "wait" });
        var backend = await Backend();
        // A phone is paired with the backend's current PIN before the window opens, so the guide
        // has an earlier pairing to keep.
        await Phone(backend, backend.Status!.Value.GetProperty("pin").GetString()!);
        var window = Show(new SetupWindow(backend));
        await Click(window, "setup.continue");
        await Click(window, "setup.continue");
        // Not a localization key, so Find matches the device name as literal button text.
        await Click(window, "Fifteen");
        await Click(window, "setup.continue");
        await Click(window, "setup.pairAnother");
        // Each step of the other device's walk still offers its own way on beside Cancel.
        await Click(window, "setup.continue");
        await Click(window, "Seventeen");
        // Seventeen waits at its Trust prompt, so Cancel is the only way off this step.
        await StandIns.Until(() => Text(window, Localizer.T("setup.unlockAndTrust")) is not null);
        await Click(window, "setup.cancel");
        await Click(window, "setup.continue");
        // Pair Another is offered again, Cancel is gone, and the stored identifier is still the
        // earlier iPhone's.
        await StandIns.Until(() => Find(window, "setup.pairAnother") is not null);
        Assert.Null(Find(window, "setup.cancel"));
        Assert.Equal(Ios15, AppSettings.Shared.SelectedDeviceIdentifier);
    }

    [AvaloniaFact]
    public async Task RemoteActionReplyIsShownAndThePollStaysQuiet()
    {
        // Set before Backend so the started process inherits it.
        Environment.SetEnvironmentVariable("ZALREBEX_STUB_TAILNET", "100.101.102.103");
        Phones(new { identifier = Ios17, name = "Seventeen", osVersion = "17.4", trusted = true, developerMode = true });
        var window = Show(new RemoteDeviceWindow(await Backend()));
        await Click(window, "remote.setUp");
        await Click(window, "remote.next");
        await Click(window, "remote.next");
        await Click(window, "remote.pair");
        await StandIns.Until(() => Find(window, "remote.next") is { IsEffectivelyEnabled: true });
        Assert.NotNull(Text(window, Localizer.T("remote.done")));
        // A status poll that brings nothing new keeps the page, so focus and the reply stay.
        var next = Find(window, "remote.next");
        await Task.Delay(TimeSpan.FromSeconds(3.5));
        Assert.Same(next, Find(window, "remote.next"));
        Assert.NotNull(Text(window, Localizer.T("remote.done")));
    }

    /// <summary>
    /// Each call replaces the whole file with a {"devices": [...]} object.
    /// </summary>
    private void Phones(params object[] phones) =>
        File.WriteAllText(devices, JsonSerializer.Serialize(new { devices = phones }));

    private async Task<BackendHost> Backend()
    {
        // Owned before StartAsync, so the host is disposed even when starting or the wait for the
        // first status fails.
        var backend = Own(new BackendHost(new DeviceSupportRuntime()));
        await backend.StartAsync();
        await StandIns.Until(() => backend.Status is not null);
        return backend;
    }

    private async Task Phone(BackendHost backend, string pin)
    {
        var phone = Own(new TcpClient());
        await phone.ConnectAsync(IPAddress.Loopback, backend.Status!.Value.GetProperty("port").GetInt32());
        // One newline-terminated JSON line carrying the PIN as "hello"; the client is owned, so
        // the connection stays open until Dispose.
        await phone.GetStream().WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { hello = pin, name = "Test phone" }) + "\n"));
    }

    private T Own<T>(T item) where T : IDisposable
    {
        owned.Add(item);
        return item;
    }

    private Window Show(Window window)
    {
        // Registered before Show, so the window is closed at Dispose.
        owned.Add(new Closer(window));
        window.Show();
        return window;
    }

    private sealed record Closer(Window Window) : IDisposable
    {
        public void Dispose() => Window.Close();
    }

    /// <summary>A shown, enabled button whose text or automation name is the key's text (or the text itself).</summary>
    private static Button? Find(Window window, string key)
    {
        // A key without localized text, such as a device name, is looked for as it stands.
        var text = Localizer.Has(key) ? Localizer.T(key) : key;
        return window.GetLogicalDescendants().OfType<Button>().FirstOrDefault(button =>
            button.IsEffectivelyVisible && button.IsEffectivelyEnabled &&
            (button.Content as string == text || AutomationProperties.GetName(button) == text));
    }

    private static TextBlock? Text(Window window, string text) =>
        window.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault(block => block.IsEffectivelyVisible && block.Text == text);

    private static async Task Click(Window window, string key)
    {
        // Waits until the button is shown and enabled, then looks it up again and raises its Click
        // event directly.
        await StandIns.Until(() => Find(window, key) is not null);
        Find(window, key)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }
}
