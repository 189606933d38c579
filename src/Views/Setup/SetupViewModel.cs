/*
 * Drives a step-by-step device setup guide. It polls a device backend every two seconds and turns
 * its JSON answers into device lists and connection states. It then walks a phase ladder from
 * preparation, through Apple Devices, device choice, trust, Developer Mode, Wi-Fi and support
 * preparation, to the remote-device, pairing or ready step. User actions and backend packets
 * mostly change flags and then call EvaluateState, which recomputes the phase from those flags in
 * a fixed order. The list, probe and pair commands share one pending slot that Receive matches by
 * the reply's action, while support preparation is tracked apart by preparingIdentifier. Notify
 * compares a signature of the visible state and raises Changed only when it differs.
 */
using System.Text.Json;
using Avalonia.Threading;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;
using System.Text.Json.Nodes;

namespace ZalreBex.Desktop.Views.Setup;

internal sealed partial class SetupViewModel : IDisposable
{
    private readonly IDeviceBackend backend;
    private readonly AppSettings settings = AppSettings.Shared;
    private readonly DispatcherTimer scanTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// The single outstanding list, probe or pair request: the action it waits for and the callback
    /// that consumes the matching reply. While it is set, Scan, RefreshAvailableDevices and
    /// RequestTrust send nothing; it is cleared when a reply with the same action arrives or the
    /// backend reports an error.
    /// </summary>
    private (string Action, Action<JsonElement> Handle)? pending;
    /// <summary>
    /// Identifier of the device a trust request was last sent for. RequestTrust skips a matching
    /// device, so an untrusted device seen on every two-second probe is asked only once; a
    /// Disconnected probe or RequestTrustAgain clears it.
    /// </summary>
    private string? requestedTrustForIdentifier;
    /// <summary>
    /// Set while a timer-driven scan is in flight; a ScanNow arriving meanwhile only sets the next
    /// flag, and FinishScan replays it once the background answer arrives.
    /// </summary>
    private bool isBackgroundScan;
    private bool scanRequestedAfterBackgroundScan;
    /// <summary>
    /// True once a probe or pair reply has shown the selected device connected and trusted.
    /// EvaluateState holds the guide on ConnectDevice until then, and once set a background
    /// Disconnected probe is ignored instead of resetting the guide.
    /// </summary>
    private bool hasConfirmedSelectedDevice;
    private bool hasExplicitlySelectedDeviceThisRun;
    private bool hasAcknowledgedDeveloperModeStep;
    private bool hasAcknowledgedWirelessStep;
    private bool hasAcknowledgedAppleDevices;
    private string? previousDeviceIdentifier;
    private DeviceInfo? previousDevice;
    private DateTime phaseStartedAt = DateTime.UtcNow;
    /// <summary>
    /// Identifiers whose support preparation answered ready in this run; IsSupportComplete looks
    /// the current trusted device up here.
    /// </summary>
    private readonly HashSet<string> preparedDevices = [];
    public SetupPhase Phase { get; private set; } = SetupPhase.Preparing;
    public DeviceState DeviceState { get; private set; } = DeviceState.Disconnected;
    public IReadOnlyList<DeviceInfo> AvailableDevices { get; private set; } = [];
    public bool IsScanningDevice { get; private set; }
    public bool IsRequestingTrust { get; private set; }
    public string? SelectedDeviceIdentifier { get; private set; }
    public DeviceInfo? SelectedDevice { get; private set; }
    public bool IsConfirmingDeviceSelection { get; private set; }
    public bool HasAcknowledgedPreparation { get; private set; }
    public bool IsPairingAnotherDevice { get; private set; }
    public string? SupportError { get; private set; }
    /// <summary>
    /// Identifier whose prepare command is in flight; while set, no second prepare is sent and
    /// IsPreparingSupport is true.
    /// </summary>
    private string? preparingIdentifier;
    private string? lastSignature;
    public event Action? Changed;

    public SetupViewModel(IDeviceBackend backend)
    {
        this.backend = backend;
        // On a repeat run, trust the stored choice immediately — the user chooses
        // deliberately with "Connect another device", which is well signposted.
        SelectedDeviceIdentifier = settings.HasCompletedOnboarding
            ? settings.SelectedDeviceIdentifier : null;
        // The remote-device step is offered only on a first run; BeginPairingAnotherDevice also
        // turns it off.
        OffersRemoteDevice = !settings.HasCompletedOnboarding;
        // Dispose removes these subscriptions; a backend Changed event re-runs EvaluateState
        // directly.
        backend.Message += Receive;
        backend.Error += OnBackendError;
        backend.Changed += EvaluateState;
        scanTimer.Tick += (_, _) => Tick();
        scanTimer.Start();
        Log("Setup guide opened (restored device: " + (SelectedDeviceIdentifier ?? "none") + ")");
        // The initial list sends nothing until CanContinuePreparation holds, and later lists come
        // from scans.
        RefreshAvailableDevices();
        EvaluateState();
    }

    // The setup guide is the least instrumented screen, and its failures leave nothing
    // behind: a guide stuck in "preparing" says nothing about *why*. Every transition and
    // answer goes to the shared diagnostic log, which the screen can copy whole.
    private static void Log(string message) => DiagnosticLog.Append($"Setup: {message}");

    /// <summary>
    /// Builds the one-line device text used in log entries, in the form "Name (identifier, iOS
    /// version, trusted, Developer Mode off)"; a null Developer Mode reads as unknown.
    /// </summary>
    private static string Describe(DeviceInfo device) =>
        $"{device.Name} ({device.Identifier ?? "unknown id"}, iOS {device.OsVersion ?? "unknown"}, " +
        $"{(device.IsTrusted ? "trusted" : "not trusted")}, " +
        $"Developer Mode {(device.DeveloperMode is { } on ? (on ? "on" : "off") : "unknown")})";

    // Scans fire again every two seconds, so these suppress repeats — only *changes* are worth
    // reading back. The scan that discovers or loses a device is never suppressed: that is the
    // entry saying what the user just plugged in.
    private string? lastLoggedDevices;
    private string? lastLoggedState;

    private void LogDevices(IReadOnlyList<DeviceInfo> devices)
    {
        // Joining every description into one string means a change in any device's trust or
        // Developer Mode also counts as a change and gets logged.
        var text = devices.Count == 0 ? "none" : string.Join("; ", devices.Select(Describe));
        if (text == lastLoggedDevices) return;
        lastLoggedDevices = text;
        Log("Devices found: " + text);
    }

    private void LogState(DeviceState state)
    {
        var text = state.Kind + (state.Device is { } device ? ": " + Describe(device) : "")
            + (state.Message is { } message ? ": " + message : "");
        if (text == lastLoggedState) return;
        lastLoggedState = text;
        Log("Device state " + text);
    }

    public bool IsAppleDeviceSupportAvailable => backend.AppleDeviceSupportAvailable == true;
    public DeviceSupportRuntime Runtime => backend.Runtime;
    public bool IsRuntimeReady => Runtime.State == DeviceSupportState.Ready;
    /// <summary>
    /// Listening means no backend failure and a status whose port is above zero; with no status
    /// yet, this is false.
    /// </summary>
    public bool IsListening =>
        backend.Failure is null && backend.Status is { } status &&
        status.TryGetProperty("port", out var port) && port.GetInt32() > 0;
    public string? ListenerError => backend.Failure;
    /// The pairing PIN a phone must enter to talk to this app — the answer to any "pairing failed".
    public string PairingPin => backend.Status is { } status
        ? (status.GetProperty("pin").GetString() ?? "")
        : "";
    public TimeSpan TimeInPhase => DateTime.UtcNow - phaseStartedAt;
    /// <summary>
    /// Errors come in priority order: the runtime's own error, then a backend failure, then a
    /// missing Apple device driver. While the driver check has not answered (null), no driver error
    /// is shown.
    /// </summary>
    public string? PreparationError =>
        Runtime.Error
        ?? backend.Failure
        ?? (backend.AppleDeviceSupportAvailable == false ? Localizer.T("setup.appleDriverRequired") : null);
    /// The system check passed, the pairing engine is listening and the Apple
    /// device driver is present.
    public bool CanContinuePreparation =>
        HasCheckedSystem && IsAppleDeviceSupportAvailable && IsListening;

    /// <summary>
    /// Support counts as complete only for the device currently connected and trusted. If that
    /// device disconnects, this turns false even though its identifier stays in preparedDevices.
    /// </summary>
    public bool IsSupportComplete =>
        TrustedDevice?.Identifier is { } identifier && preparedDevices.Contains(identifier);

    public bool IsPreparingSupport => preparingIdentifier is not null;

    /// Background support preparation, shown while the guide is past the preparing
    /// and waiting steps.
    public bool ShowsBackgroundSupportProgress =>
        IsPreparingSupport && Phase is not (SetupPhase.Preparing or SetupPhase.WaitingForSupport);

    /// <summary>
    /// Non-null only for a Connected state with a trusted device; RequestingTrust, TrustDenied and
    /// an untrusted connection all yield null.
    /// </summary>
    public DeviceInfo? TrustedDevice =>
        DeviceState is { Kind: DeviceStateKind.Connected, Device.IsTrusted: true } state ? state.Device : null;

    /// <summary>
    /// Names of the sessions the backend marks online, with "iPhone" used when a name is null;
    /// empty while there is no status.
    /// </summary>
    public IReadOnlyList<string> ConnectedClients =>
        backend.Status is { } status
            ? [.. status.GetProperty("sessions").EnumerateArray()
                .Where(s => s.TryGetProperty("online", out var o) && o.ValueKind == JsonValueKind.True)
                .Select(s => s.GetProperty("name").GetString() ?? "iPhone")]
            : [];

    public bool HasMobilePairing => ConnectedClients.Count > 0;
    /// <summary>
    /// Ready when the trusted device does not need Developer Mode or reports it on; an unknown
    /// (null) Developer Mode is not ready.
    /// </summary>
    public bool DeveloperModeReady => TrustedDevice is { } device &&
        (!device.RequiresDeveloperMode || device.DeveloperMode == true);
    /// <summary>
    /// While pairing another device, a selection is needed until an identifier is chosen. Otherwise
    /// one is needed until a device is chosen explicitly in this run, so a restored identifier
    /// still asks. Either way, no selection is needed while a choice is being confirmed.
    /// </summary>
    public bool RequiresDeviceSelection => IsPairingAnotherDevice
        ? SelectedDeviceIdentifier is null && !IsConfirmingDeviceSelection
        : !hasExplicitlySelectedDeviceThisRun && !IsConfirmingDeviceSelection;
    public bool CanGoBack => Phase != SetupPhase.Preparing;

    /// <summary>
    /// Clearing SupportError lets StartSupportPreparation send prepare again. The retry is not
    /// awaited, so EvaluateState here sees the backend as it was, and the phase catches up on the
    /// next backend Changed event or packet.
    /// </summary>
    public void RetryPreparation()
    {
        Log("User chose Try Again");
        SupportError = null;
        backend.RetryAsync();
        EvaluateState();
    }

    public void ContinueAfterPreparation()
    {
        // The user cannot acknowledge preparation before the checks pass. EvaluateState still
        // returns to Preparing if a check fails later, because it tests CanContinuePreparation as
        // well.
        if (!CanContinuePreparation) return;
        Log("User continued after preparation");
        HasAcknowledgedPreparation = true;
        EvaluateState();
    }

    public void ContinueAfterAppleDevices()
    {
        Log("User continued after Apple Devices (" +
            (AvailableDevices.Count == 0 ? "no device seen yet" : $"{AvailableDevices.Count} device(s) seen") + ")");
        hasAcknowledgedAppleDevices = true;
        EvaluateState();
    }

    public void ContinueAfterWireless()
    {
        Log("User continued after the Wi-Fi step");
        hasAcknowledgedWirelessStep = true;
        EvaluateState();
    }

    public void ContinueAfterDeveloperMode()
    {
        // Developer Mode cannot be acknowledged until the trusted device reports it on, or does
        // not need it.
        if (!DeveloperModeReady) return;
        Log("User continued after Developer Mode");
        hasAcknowledgedDeveloperModeStep = true;
        EvaluateState();
    }

    public void GoBack()
    {
        Log($"User went back from {Phase}");
        // Each case clears the acknowledgement that let the guide past the earlier step, so later
        // evaluations land on that step instead of jumping forward again.
        switch (Phase)
        {
            case SetupPhase.Preparing: return;
            case SetupPhase.AppleDevices:
                HasAcknowledgedPreparation = false; SetPhase(SetupPhase.Preparing); break;
            case SetupPhase.ConnectDevice:
                ResetDeviceSelectionForBack();
                hasAcknowledgedAppleDevices = false; SetPhase(SetupPhase.AppleDevices); break;
            // Going back from Developer Mode, or from a Wi-Fi step that had no Developer Mode
            // step, returns to choosing a device and drops the current selection.
            case SetupPhase.DeveloperMode:
                ResetDeviceSelectionForBack();
                break;
            case SetupPhase.Wireless:
                if (TrustedDevice?.RequiresDeveloperMode == true)
                {
                    hasAcknowledgedDeveloperModeStep = false;
                    SetPhase(SetupPhase.DeveloperMode);
                }
                else ResetDeviceSelectionForBack();
                break;
            // From Ready, going back reopens the remote-device step only when it is offered; every
            // other later phase returns to the Wi-Fi step.
            case SetupPhase.Ready when OffersRemoteDevice:
                ReturnToRemoteDeviceStep();
                break;
            default:
                hasAcknowledgedWirelessStep = false; SetPhase(SetupPhase.Wireless); break;
        }
        // Only Notify runs here, so the phase set above stands until the next packet, tick or
        // action re-evaluates it.
        Notify();
    }

    public void ScanNow()
    {
        // A user scan shows progress. If a timer scan is in flight, the user scan is deferred
        // rather than dropped, and FinishScan runs it afterwards.
        if (isBackgroundScan) { scanRequestedAfterBackgroundScan = true; return; }
        Scan(true);
    }

    /// <summary>
    /// Resets every later acknowledgement and the confirmation, so the new choice must be probed,
    /// trusted and walked through the later steps again. IsConfirmingDeviceSelection stays true
    /// until the probe answers.
    /// </summary>
    public void SelectDevice(DeviceInfo device)
    {
        if (device.Identifier is not { } identifier) return;
        Log("User selected " + Describe(device));
        SelectedDeviceIdentifier = identifier;
        SelectedDevice = device;
        hasExplicitlySelectedDeviceThisRun = true;
        hasAcknowledgedDeveloperModeStep = false;
        hasAcknowledgedWirelessStep = false;
        hasConfirmedSelectedDevice = false;
        IsConfirmingDeviceSelection = true;
        // The main device is saved at once. A device added while pairing another is saved by
        // CommitPairingAnotherDeviceIfNeeded once its support is prepared.
        if (!IsPairingAnotherDevice) { settings.SelectedDeviceIdentifier = identifier; settings.Save(); }
        // Clearing the state keeps the previous device's Connected state from passing as the new
        // device's.
        DeviceState = DeviceState.Disconnected;
        ScanNow();
        Notify();
    }

    public void BeginPairingAnotherDevice()
    {
        // Does nothing while already pairing another device or without a current selection. The
        // current device is remembered so CancelPairingAnotherDevice can restore it, and the list
        // and Apple Devices acknowledgement are cleared so the device steps start afresh.
        if (IsPairingAnotherDevice || SelectedDeviceIdentifier is not { } currentIdentifier) return;
        Log("User started pairing another device");
        OffersRemoteDevice = false;
        previousDeviceIdentifier = currentIdentifier;
        previousDevice = SelectedDevice ?? DeviceState.Device;
        IsPairingAnotherDevice = true;
        SelectedDeviceIdentifier = null; SelectedDevice = null;
        hasExplicitlySelectedDeviceThisRun = false;
        hasAcknowledgedDeveloperModeStep = false; hasAcknowledgedWirelessStep = false; hasConfirmedSelectedDevice = false;
        IsConfirmingDeviceSelection = false;
        DeviceState = DeviceState.Disconnected;
        AvailableDevices = [];
        hasAcknowledgedAppleDevices = false;
        SetPhase(hasAcknowledgedAppleDevices ? SetupPhase.ConnectDevice : SetupPhase.AppleDevices);
        ScanNow(); Notify();
    }

    public void CancelPairingAnotherDevice()
    {
        // Restores the remembered device as an explicit choice with Apple Devices acknowledged. It
        // is not yet confirmed, so the next probe must show it connected and trusted before the
        // guide moves on.
        if (!IsPairingAnotherDevice) return;
        Log("User cancelled pairing another device");
        IsPairingAnotherDevice = false;
        hasAcknowledgedAppleDevices = true;
        SelectedDeviceIdentifier = previousDeviceIdentifier;
        SelectedDevice = previousDevice;
        hasExplicitlySelectedDeviceThisRun = true;
        hasAcknowledgedDeveloperModeStep = false; hasAcknowledgedWirelessStep = false;
        previousDeviceIdentifier = null; previousDevice = null; hasConfirmedSelectedDevice = false;
        IsConfirmingDeviceSelection = false;
        DeviceState = DeviceState.Disconnected;
        ScanNow(); Notify();
    }

    public void ChooseDifferentDevice()
    {
        Log("User chose a different device");
        // Unlike SelectDevice, nothing is being confirmed, so with no selection Scan falls back to
        // listing every device.
        SelectedDeviceIdentifier = null;
        SelectedDevice = null;
        hasExplicitlySelectedDeviceThisRun = false;
        hasAcknowledgedDeveloperModeStep = false;
        hasAcknowledgedWirelessStep = false;
        hasConfirmedSelectedDevice = false;
        IsConfirmingDeviceSelection = false;
        if (!IsPairingAnotherDevice) { settings.SelectedDeviceIdentifier = null; settings.Save(); }
        DeviceState = DeviceState.Disconnected;
        ScanNow();
        Notify();
    }

    public void RequestTrustAgain()
    {
        // Clearing the remembered identifier lifts RequestTrust's once-per-device guard. With no
        // device in the current state, a scan runs instead to find the device first.
        requestedTrustForIdentifier = null;
        Log("User requested trust again");
        if (DeviceState.Device is not { } device) { ScanNow(); return; }
        RequestTrust(device);
    }

    public void Complete()
    {
        Log("Setup completed");
        settings.HasCompletedOnboarding = true;
        settings.Save();
    }

    /// Everything a single copy button needs, captured in the one order anyone reads it: the
    /// setup-specific story first, then the device, then what the backend did about it.
    public string DiagnosticsText(int logEntries = int.MaxValue)
    {
        // Prefers the live device state and falls back to the selected device. The error reported
        // is the first of support error, preparation error and device-state message.
        var device = DeviceState.Device ?? SelectedDevice;
        var deviceLines = device is null ? null : string.Join("\n", [
            $"Device name: {device.Name}",
            $"Device identifier: {device.Identifier ?? "Unknown"}",
            $"Device OS version: {device.OsVersion ?? "Unknown"}",
            $"Device trusted: {device.IsTrusted}",
            "Developer Mode: " + (device.DeveloperMode?.ToString() ?? "Unknown")
        ]);
        return SupportDiagnostics.Capture(backend, logEntries, new SetupDiagnostics(
            Phase.ToString(),
            deviceLines,
            IsSupportComplete,
            SupportError ?? PreparationError ?? DeviceState.Message));
    }

    public void Dispose()
    {
        // Stops polling and detaches from the backend, so its events no longer reach this model.
        scanTimer.Stop();
        backend.Message -= Receive;
        backend.Error -= OnBackendError;
        backend.Changed -= EvaluateState;
    }

    private void Tick()
    {
        // Asks again for the Apple device driver on every tick until it is confirmed present (the
        // task is not awaited), then tries a background scan.
        if (backend.AppleDeviceSupportAvailable != true) _ = backend.CheckAppleDeviceSupportAsync();
        Scan(false);
    }

    private void Scan(bool showsProgress)
    {
        // Scan sends nothing until the preparation checks pass, or while any scan, trust request
        // or other request is in flight, so it never overwrites the pending slot.
        if (!CanContinuePreparation || IsScanningDevice || isBackgroundScan || IsRequestingTrust || pending is not null)
            return;
        // Only user scans set the public IsScanningDevice; timer scans set the private flag
        // instead.
        if (showsProgress) IsScanningDevice = true;
        else isBackgroundScan = true;
        Notify();
        // A device chosen in this run (or while pairing another one) is probed by direct UDID so
        // unrelated devices do not need to be connected to confirm it. Otherwise discovery lists
        // every device.
        if (SelectedDeviceIdentifier is not null && (hasExplicitlySelectedDeviceThisRun || IsPairingAnotherDevice))
        {
            Request("probe", SelectedDeviceIdentifier, packet =>
            {
                FinishScan(showsProgress);
                var state = KeepKnownName(ParseState(packet));
                LogState(state);
                if (state.Kind == DeviceStateKind.Disconnected && !showsProgress && hasConfirmedSelectedDevice)
                {
                    // A background re-check is not proof that the user's chosen device has gone away.
                    // A direct-UDID miss, command timeout or helper restart also reports Disconnected,
                    // and clearing it then sends an otherwise-ready setup back to its first step.
                    Notify();
                    return;
                }
                // Any other answer ends the confirmation. A Connected reply updates the selected
                // device and confirms it only when it is trusted.
                IsConfirmingDeviceSelection = false;
                if (state is { Kind: DeviceStateKind.Connected, Device: { } device })
                {
                    SelectedDevice = device; hasConfirmedSelectedDevice = device.IsTrusted;
                }
                DeviceState = state;
                // HandleDeviceState asks an untrusted connection for trust and re-evaluates the
                // phase.
                HandleDeviceState(state);
            });
        }
        else Request("list", null, packet =>
        {
            FinishScan(showsProgress);
            AvailableDevices = ParseDevices(packet);
            LogDevices(AvailableDevices);
            // A list resets DeviceState, so without a probed device TrustedDevice is null and the
            // guide stays on ConnectDevice.
            DeviceState = DeviceState.Disconnected;
            EvaluateState();
        });
    }

    private void FinishScan(bool showsProgress)
    {
        // Clears whichever flag Scan set. After a background scan, a user scan is posted when a
        // selection is still being confirmed or a user scan was deferred; posting runs it after
        // the current reply handler has updated the state.
        if (showsProgress) { IsScanningDevice = false; return; }
        isBackgroundScan = false;
        if (IsConfirmingDeviceSelection || scanRequestedAfterBackgroundScan)
        {
            scanRequestedAfterBackgroundScan = false;
            Dispatcher.UIThread.Post(ScanNow);
        }
    }

    private void RefreshAvailableDevices()
    {
        // Fills the device list without touching the scan flags or DeviceState, and calls only
        // Notify, not EvaluateState.
        if (!CanContinuePreparation || pending is not null) return;
        Request("list", null, packet =>
        {
            AvailableDevices = ParseDevices(packet);
            LogDevices(AvailableDevices);
            Notify();
        });
    }

    private void HandleDeviceState(DeviceState state)
    {
        // An untrusted connection triggers a trust request. A disconnect resets the
        // once-per-device guard, so the device is asked again when it returns.
        if (state is { Kind: DeviceStateKind.Connected, Device: { } device } && !device.IsTrusted)
            RequestTrust(device);
        else if (state.Kind == DeviceStateKind.Disconnected) requestedTrustForIdentifier = null;
        EvaluateState();
    }

    private void RequestTrust(DeviceInfo device)
    {
        // Ignored while a trust request runs, when this device was already asked, or when another
        // request holds the pending slot.
        if (IsRequestingTrust || requestedTrustForIdentifier == device.Identifier || pending is not null) return;
        requestedTrustForIdentifier = device.Identifier;
        Log("Requesting trust from " + Describe(device));
        IsRequestingTrust = true;
        // The state shows RequestingTrust at once, before the backend answers.
        DeviceState = new DeviceState(DeviceStateKind.RequestingTrust, device);
        Notify();
        Request("pair", device.Identifier, packet =>
        {
            IsRequestingTrust = false;
            var response = KeepKnownName(ParseState(packet));
            Log("Trust request finished: " + response.Kind +
                (response.Message is { } m ? " (" + m + ")" : ""));
            LogState(response);
            // A trusted reply confirms the selection. A denial or failure simply becomes the
            // state, and with TrustedDevice null EvaluateState keeps the guide on ConnectDevice.
            if (response is { Kind: DeviceStateKind.Connected, Device: { } device })
            {
                SelectedDevice = device; hasConfirmedSelectedDevice = device.IsTrusted;
            }
            DeviceState = response;
            EvaluateState();
        });
    }

    private void StartSupportPreparation(string identifier)
    {
        // At most one preparation runs at a time, and none runs after a failure until
        // RetryPreparation clears SupportError. The reply is handled in Receive, not through the
        // pending slot.
        if (preparingIdentifier is not null || SupportError is not null) return;
        preparingIdentifier = identifier;
        Log("Preparing device support (Developer Disk Image) for " + identifier);
        backend.SendAsync("prepare", ("identifier", identifier));
    }

    private void Request(string action, string? identifier, Action<JsonElement> handler)
    {
        // The slot is taken before sending, so even a fast reply finds its handler. A list with no
        // identifier is sent as scan while the slot keeps list, so its reply is matched only if it
        // carries the action list.
        pending = (action, handler);
        if (identifier is not null) backend.SendAsync(action, ("identifier", identifier));
        else backend.SendAsync(action == "list" ? "scan" : action);
    }

    private void Receive(JsonElement packet)
    {
        var action = packet.TryGetProperty("action", out var actionValue) ? actionValue.GetString() : null;
        // Prepare replies bypass the pending slot, so support preparation can run alongside a scan
        // or trust request.
        if (action == "prepare")
        {
            // The in-flight identifier is what gets marked prepared. Any status other than ready
            // records an error, using the reply's message when one is present.
            var identifier = preparingIdentifier;
            preparingIdentifier = null;
            var ready = packet.TryGetProperty("status", out var status) && status.GetString() == "ready";
            if (ready && identifier is not null) preparedDevices.Add(identifier);
            else SupportError = packet.TryGetProperty("message", out var message)
                ? message.GetString() : Localizer.T("setup.supportNotPrepared");
            Log(ready ? "Device support ready for " + identifier
                : "Device support preparation failed for " + identifier + ": " + SupportError);
            EvaluateState();
        }
        else if (action is not null && pending is { } request && request.Action == action)
        {
            pending = null; request.Handle(packet);
        }
        else EvaluateState();
    }

    /// Device support stopped: abandon every outstanding request so that a later packet
    /// is not taken as the answer to a question that was never asked.
    private void OnBackendError(string message)
    {
        // Clearing preparingIdentifier lets a later EvaluateState send prepare again; SupportError
        // and the trust guard are left unchanged.
        if (pending is { } abandoned) Log("Abandoned pending " + abandoned.Action + " request: device support stopped");
        pending = null;
        preparingIdentifier = null;
        IsScanningDevice = false;
        isBackgroundScan = false;
        IsRequestingTrust = false;
        EvaluateState();
    }

    private static IReadOnlyList<DeviceInfo> ParseDevices(JsonElement packet)
    {
        // A packet without devices yields an empty list. An entry is trusted only for a JSON true,
        // and a missing name becomes the localized placeholder.
        if (!packet.TryGetProperty("devices", out var values))
            return [];
        return [.. values.EnumerateArray().Select(v => new DeviceInfo(
            Str(v, "identifier"), Str(v, "name") ?? UnknownName, Str(v, "osVersion"), Int(v, "osMajor"),
            v.TryGetProperty("isTrusted", out var trust) && trust.ValueKind == JsonValueKind.True,
            Bool(v, "developerMode")))];
    }

    /// <summary>
    /// Besides being displayed, the placeholder also marks a reply that lacked a name, which
    /// KeepKnownName relies on.
    /// </summary>
    private static readonly string UnknownName = Localizer.T("setup.detailDevice");

    private static DeviceState ParseState(JsonElement packet)
    {
        // Trust comes from the status alone: "trusted" gives a Connected, trusted device and
        // "connected" a Connected, untrusted one. Any other or missing status becomes Failed, with
        // the reply's message or a localized fallback.
        var status = Str(packet, "status");
        var device = new DeviceInfo(Str(packet, "identifier"), Str(packet, "name") ?? UnknownName,
            Str(packet, "osVersion"), Int(packet, "osMajor"), status == "trusted", Bool(packet, "developerMode"));
        return status switch
        {
            "disconnected" => DeviceState.Disconnected,
            "connected" or "trusted" => new DeviceState(DeviceStateKind.Connected, device),
            "pairing" => new DeviceState(DeviceStateKind.RequestingTrust, device),
            "denied" => new DeviceState(DeviceStateKind.TrustDenied, device),
            _ => new DeviceState(DeviceStateKind.Failed, null, Str(packet, "message") ?? Localizer.T("setup.checkConnectedFailed"))
        };
    }

    /// <summary>
    /// When a reply names the selected device only by the placeholder, the known name is kept. For
    /// example, with SelectedDevice named Desk phone and identifier A, a probe for A without a name
    /// yields Desk phone; a reply for identifier B is left as it is.
    /// </summary>
    private DeviceState KeepKnownName(DeviceState state)
    {
        return state.Device is { } device && SelectedDevice is { } selected &&
            selected.Identifier == device.Identifier && device.Name == UnknownName
            ? state with { Device = device with { Name = selected.Name } }
            : state;
    }

    /// <summary>
    /// These helpers return null when the property is missing or has another JSON kind, rather than
    /// throwing.
    /// </summary>
    private static string? Str(JsonElement value, string name) =>
        value.TryGetProperty(name, out var child) && child.ValueKind == JsonValueKind.String ? child.GetString() : null;

    private static int? Int(JsonElement value, string name) =>
        value.TryGetProperty(name, out var child) && child.ValueKind == JsonValueKind.Number ? child.GetInt32() : null;

    private static bool? Bool(JsonElement value, string name) =>
        value.TryGetProperty(name, out var child) && child.ValueKind is JsonValueKind.True or JsonValueKind.False ? child.GetBoolean() : null;

    private void EvaluateState()
    {
        // Recomputes the phase from scratch by testing conditions in order and stopping at the
        // first unmet one, so clearing any flag sends the guide back to that step. For example, a
        // trusted device that needs Developer Mode but reports it off stays on DeveloperMode. Once
        // it reports on and the user continues, the guide reaches Wireless and support preparation
        // starts.
        if (!CanContinuePreparation || !HasAcknowledgedPreparation)
        {
            SetPhase(SetupPhase.Preparing);
        }
        else if (!hasAcknowledgedAppleDevices)
        {
            SetPhase(SetupPhase.AppleDevices);
        }
        else if (!hasExplicitlySelectedDeviceThisRun || SelectedDeviceIdentifier is null || !hasConfirmedSelectedDevice)
        {
            SetPhase(SetupPhase.ConnectDevice);
        }
        else if (TrustedDevice is null)
        {
            SetPhase(SetupPhase.ConnectDevice);
        }
        else if (TrustedDevice.RequiresDeveloperMode &&
            (!hasAcknowledgedDeveloperModeStep || TrustedDevice.DeveloperMode != true))
        {
            SetPhase(SetupPhase.DeveloperMode);
        }
        else if (!hasAcknowledgedWirelessStep)
        {
            // Preparation starts while the Wi-Fi step is shown, so it may already be finished when
            // the user continues.
            if (!IsSupportComplete && TrustedDevice.Identifier is { } preparationIdentifier)
                StartSupportPreparation(preparationIdentifier);
            SetPhase(SetupPhase.Wireless);
        }
        else if (!IsSupportComplete)
        {
            if (TrustedDevice.Identifier is { } preparationIdentifier)
                StartSupportPreparation(preparationIdentifier);
            SetPhase(SetupPhase.WaitingForSupport);
        }
        else
        {
            // With support prepared, a device added through pairing another becomes the saved
            // selection before the final phase is chosen.
            CommitPairingAnotherDeviceIfNeeded();
            SetPhase(PhaseAfterSupport());
        }
        Notify();
    }

    private void CommitPairingAnotherDeviceIfNeeded()
    {
        // The new device is saved only once its support is prepared; cancelling before then leaves
        // the saved choice untouched.
        if (!IsPairingAnotherDevice || SelectedDeviceIdentifier is not { } identifier) return;
        settings.SelectedDeviceIdentifier = identifier; settings.Save();
        hasExplicitlySelectedDeviceThisRun = true;
        IsPairingAnotherDevice = false; previousDeviceIdentifier = null; previousDevice = null;
    }

    private void ResetDeviceSelectionForBack()
    {
        // Drops the current selection so the guide returns to choosing a device; the Apple Devices
        // acknowledgement is kept.
        SelectedDeviceIdentifier = null;
        SelectedDevice = null;
        hasExplicitlySelectedDeviceThisRun = false;
        hasConfirmedSelectedDevice = false;
        IsConfirmingDeviceSelection = false;
        DeviceState = DeviceState.Disconnected;
        SetPhase(SetupPhase.ConnectDevice);
    }

    private void SetPhase(SetupPhase phase)
    {
        // The phase timer resets only on a real change, so repeated evaluations to the same phase
        // do not restart TimeInPhase.
        if (Phase == phase) return;
        Log($"Phase {Phase} -> {phase}");
        Phase = phase;
        phaseStartedAt = DateTime.UtcNow;
    }

    private void Notify()
    {
        // Packs every value the screen reads into one string and raises Changed only when it
        // differs, so two-second scans that change nothing cause no refresh. TimeInPhase enters
        // only as a flag: a tick at 14 s and one at 16 s differ, but two later ticks do not.
        var signature = string.Join("|",
            Phase, DeviceState, IsScanningDevice, IsRequestingTrust,
            string.Join(",", AvailableDevices), SelectedDeviceIdentifier, IsConfirmingDeviceSelection,
            IsPairingAnotherDevice, SupportError, IsPreparingSupport, IsSupportComplete, PreparationError,
            HasCheckedSystem, IsListening, IsRuntimeReady, PairingPin, string.Join(",", ConnectedClients),
            Runtime.State, Runtime.Progress, Runtime.EstimatedSecondsRemaining, Runtime.Error,
            // Crossing fifteen seconds needs to reveal troubleshooting even when no
            // support-preparation progress event fires. Second-level poll noise
            // must remain ignored, so expose only this threshold.
            TimeInPhase.TotalSeconds > 15, OffersRemoteDevice, SkippedRemoteDevice);
        if (signature == lastSignature) return;
        lastSignature = signature;
        Changed?.Invoke();
    }

    /// May the tool run the remote step at all, and has the user already said no.
    /// Not persisted: "Skip" was a choice about this run, not a preference.
    public bool OffersRemoteDevice { get; private set; }
    /// <summary>
    /// True only when the user skipped the step; finishing it or going back to it clears this.
    /// </summary>
    public bool SkippedRemoteDevice { get; private set; }

    /// The user declined the step, or finished it.
    private bool hasAnsweredRemoteDeviceStep;

    public void SkipRemoteDevice()
    {
        // Both answers are ignored outside the RemoteDevice phase. They mark the step answered, so
        // PhaseAfterSupport moves on to Ready or Pairing.
        if (Phase != SetupPhase.RemoteDevice) return;
        Log("User skipped Remote Device");
        hasAnsweredRemoteDeviceStep = true;
        SkippedRemoteDevice = true;
        EvaluateState();
    }

    public void FinishRemoteDevice()
    {
        if (Phase != SetupPhase.RemoteDevice) return;
        Log("User finished the Remote Device guide");
        hasAnsweredRemoteDeviceStep = true;
        SkippedRemoteDevice = false;
        EvaluateState();
    }

    private void ReturnToRemoteDeviceStep()
    {
        // Reopens the step by clearing the answer. PhaseAfterSupport keeps the guide there while
        // the phase is RemoteDevice, even with no phone online.
        hasAnsweredRemoteDeviceStep = false;
        SkippedRemoteDevice = false;
        SetPhase(SetupPhase.RemoteDevice);
    }

    private SetupPhase PhaseAfterSupport()
    {
        // The remote-device step appears once a phone session is online, or stays while the guide
        // is already on it, provided it is offered and not answered. Otherwise the guide is Ready
        // with an online phone and Pairing without one, so a phone going offline moves Ready back
        // to Pairing on the next evaluation.
        if ((HasMobilePairing || Phase == SetupPhase.RemoteDevice) && OffersRemoteDevice && !hasAnsweredRemoteDeviceStep)
            return SetupPhase.RemoteDevice;
        return HasMobilePairing ? SetupPhase.Ready : SetupPhase.Pairing;
    }
}
