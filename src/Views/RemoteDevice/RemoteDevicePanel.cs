/*
 * Builds the Remote Device panel in one of two modes. With a guideClosed callback it is embedded
 * in a compact stack and opens on guide step 0. Without one it is standalone, with a scrolling
 * page and a notice docked at the bottom. Render rebuilds the whole page from three fields: the
 * parsed status, the guide step and the busy label. Status arrives as "remote" packets on
 * backend.Message, which the panel subscribes to only while attached, and it polls "remote-status"
 * every 3 seconds while idle. Each user action sends a command; its reply clears busy, shows a
 * notice and requests a fresh status.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Views.Troubleshooting;

namespace ZalreBex.Desktop.Views.RemoteDevice;

/// The Remote Device setup: a guided walkthrough end to end, then a status page once the
/// feature is set up.
internal sealed class RemoteDevicePanel : UserControl
{
    /// <summary>
    /// Supplies the general Status payload and the cached RemoteStatus, and carries every command
    /// this panel sends.
    /// </summary>
    private readonly BackendHost backend;
    /// <summary>
    /// Non-null means embedded mode: the guide opens at step 0, and Cancel or Finish go to this
    /// callback instead of returning to the status page.
    /// </summary>
    private readonly Action<bool>? guideClosed;
    /// <summary>
    /// The single host whose content Render replaces wholesale on every rebuild.
    /// </summary>
    private readonly ContentControl page = new();
    /// <summary>
    /// Lives outside page, so a Render does not clear the busy label or the outcome of the last
    /// action.
    /// </summary>
    private readonly TextBlock notice = Components.Text("", 12, Components.Muted);

    /// <summary>
    /// Null until the first payload arrives, and Render shows the spinner until then. The status!
    /// uses further down rely on Guide and StatusPage never being reached while this is null.
    /// </summary>
    private RemoteStatus? status;
    /// The raw payload currently rendered. Periodic refreshes compare against it first, so the
    /// typed controls keep their keyboard focus when nothing has changed.
    private string? shownStatus;
    /// <summary>
    /// Null means idle. Any non-null value, even an empty string, means an action is awaiting its
    /// reply: action buttons are disabled and polling pauses. Only an action reply in Receive
    /// resets it.
    /// </summary>
    private string? busy;
    /// Null: the status page. An index: that guide step. The guide's back navigation and "Set up
    /// again" both drive this.
    private int? guideStep;
    /// <summary>
    /// Whether the other-VPN confirmation box is open on the Tailscale step. Every ShowGuide resets
    /// it.
    /// </summary>
    private bool confirmingOtherVpn;
    /// <summary>
    /// Six entries indexed by guideStep 0 to 5. The Progress total of 6 and the final step index 5
    /// in Guide must agree with this length.
    /// </summary>
    private static readonly (string Icon, string TextKey)[] Steps =
        [("Phone", "remote.step1"), ("Lock", "remote.step2"), ("Usb", "remote.step3"),
         ("Globe", "remote.step5"), ("HandTap", "remote.enterAddressTitle"), ("Pc", "remote.step6")];
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromSeconds(3) };

    internal RemoteDevicePanel(BackendHost backend, Action<bool>? guideClosed = null)
    {
        this.backend = backend;
        this.guideClosed = guideClosed;
        // In embedded mode the guide is the first thing shown.
        if (guideClosed != null)
            guideStep = 0;

        notice.TextWrapping = TextWrapping.Wrap;
        // Standalone mode docks the notice below a scrolling page. Embedded mode stacks both
        // plainly so the host layout controls scrolling.
        if (guideClosed == null)
        {
            page.Margin = new(24);
            notice.Margin = new(24, 0, 24, 16);
            var layout = new DockPanel();
            DockPanel.SetDock(notice, Dock.Bottom);
            layout.Children.Add(notice);
            layout.Children.Add(new ScrollViewer { Content = page });
            Content = layout;
        }
        else
        {
            notice.Margin = new(0, 12, 0, 0);
            Content = new StackPanel { Children = { page, notice } };
        }
        // The window opens on the status page with this same payload, so the first content is the
        // real one rather than a momentary "not set up" flash.
        if (backend.RemoteStatus is { } cached) Apply(cached);
        // With no cached payload this shows the loading spinner.
        Render();

        // Skipping the poll while busy avoids status traffic during an action. The action's reply
        // requests its own status anyway.
        refresh.Tick += async (_, _) =>
        {
            if (busy == null) await backend.SendAsync("remote-status");
        };
        // Subscribing on attach and unsubscribing on detach keeps a single Receive handler across
        // repeated attaches. The immediate request avoids waiting 3 seconds for the first refresh.
        AttachedToVisualTree += async (_, _) =>
        {
            backend.Message += Receive;
            refresh.Start();
            await backend.SendAsync("remote-status");
        };
        DetachedFromVisualTree += (_, _) =>
        {
            refresh.Stop();
            backend.Message -= Receive;
        };
    }

    private void Render()
    {
        // Precedence matters. Loading comes before everything, and an active guide step wins over
        // the set-up state, which is how "Set up again" can show the guide on a feature that is
        // already set up.
        page.Content = status == null ? Loading()
            : guideStep is { } step ? Guide(step)
            : status.IsSetUp ? StatusPage(status)
            : Overview();
    }

    /// Adopt a status payload, but only when it differs from the one already shown. The 3-second
    /// refresh would otherwise rebuild the page every time and steal the focus from a typed
    /// control. Returns whether anything changed.
    private bool Apply(JsonElement s)
    {
        // The comparison is on the exact JSON text, so any textual difference, even property
        // order, counts as a change.
        var raw = s.GetRawText();
        if (raw == shownStatus) return false;
        shownStatus = raw;
        status = RemoteStatus.Parse(s);
        return true;
    }

    private void Receive(JsonElement packet)
    {
        // Ignores every packet that is not of type "remote", including packets meant for other
        // panels on the same backend.
        if (!packet.TryGetProperty("type", out var kind) || kind.GetString() != "remote") return;
        // The periodic poll sends no `ok`, so it must refresh quietly: no busy state, no banner,
        // a page rebuild only when the data changed, and no feedback call of its own (which would
        // feed the loop). A real action reply is still always shown.
        if (packet.TryGetProperty("checks", out _))
        {
            if (Apply(packet)) Render();
            return;
        }
        // Cleared before Render so the rebuilt page has its action buttons enabled again.
        busy = null;
        // Only a literal JSON true counts as success; a missing ok or any other value shows the
        // failure colour. A message from the helper replaces the localized text in both cases.
        var ok = packet.TryGetProperty("ok", out var good) && good.ValueKind == JsonValueKind.True;
        var message = packet.TryGetProperty("message", out var line) ? line.GetString() : null;
        notice.Text = message ?? (ok ? Localizer.T("remote.done") : Localizer.T("remote.failed"));
        notice.Foreground = ok ? Components.Green : Components.Orange;
        Render();
        // The answer to this request carries "checks", so it takes the quiet path above and does
        // not come back here.
        _ = backend.SendAsync("remote-status");
    }

    /// Run an action, showing its label as the busy state until the reply arrives.
    private async Task Run(string action, string? label)
    {
        // A null label still marks busy, as an empty string. Rendering before the send disables
        // the buttons at once rather than after the round trip.
        busy = label ?? "";
        notice.Text = label ?? "";
        notice.Foreground = Components.Muted;
        Render();
        await backend.SendAsync(action);
    }

    private void ShowGuide(int? step)
    {
        // Null returns to the status page or the overview, depending on whether the feature is set
        // up.
        guideStep = step;
        confirmingOtherVpn = false;
        notice.Text = "";
        Render();
    }

    private void CloseGuide(bool finished)
    {
        // Standalone mode simply leaves the guide. Embedded mode logs the outcome and hands
        // control back to the host.
        if (guideClosed == null) { ShowGuide(null); return; }
        DiagnosticLog.Append("Setup: Remote Device guide " + (finished ? "finished" : "cancelled"));
        guideClosed(finished);
    }

    private static Control Loading()
    {
        var spinner = Components.Spinner(16);
        spinner.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var row = Components.Row(spinner, Components.Text(Localizer.T("remote.loading"), 13, Components.Muted));
        row.Margin = new(0, 40);
        row.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        row.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return row;
    }

    /// <summary>
    /// Opens the Tailscale download page in the default browser through shell execution.
    /// </summary>
    private static void GetTailscale() => Process.Start(new ProcessStartInfo("https://tailscale.com/download") { UseShellExecute = true });

    /// Save a .plist profile for an Android phone. This only chooses where it goes; the helper
    /// writes the file.
    private async Task ExportForAndroid(string udid)
    {
        // Without a top level or storage provider, nothing happens at all.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } provider) return;
        var file = await provider.SaveFilePickerAsync(new()
        {
            Title = Localizer.T("remote.exportTitle"),
            SuggestedFileName = $"remote_{udid}.plist",
            DefaultExtension = "plist",
        });
        // A cancelled picker, or a file with no local path, returns before busy is set, so polling
        // continues.
        if (file?.TryGetLocalPath() is not { } path) return;
        // Busy pauses polling until the helper's reply to the export clears it in Receive.
        busy = "";
        notice.Text = Localizer.T("remote.saving");
        await backend.SendAsync("remote-export", ("identifier", udid), ("path", path));
    }

    private Control Guide(int step)
    {
        var content = new StackPanel { Spacing = 18 };
        // The total of 6 must match the length of Steps.
        content.Children.Add(RemoteDeviceParts.Progress(step, 6));
        content.Children.Add(RemoteDeviceParts.StepTitle(Steps[step].Icon, Localizer.T(Steps[step].TextKey)));

        var body = new StackPanel { Spacing = 10 };
        foreach (var line in StepBody(step))
            body.Children.Add(line);
        content.Children.Add(body);

        // On the first step this button cancels the whole guide rather than going back.
        var back = Components.Button(Localizer.T(step == 0 ? "remote.cancel" : "remote.back"), () =>
        {
            if (step == 0) CloseGuide(false);
            else ShowGuide(step - 1);
        });
        // Index 5 is the last entry in Steps, so its forward button finishes instead of advancing.
        var finishing = step == 5;
        var forward = Components.Prominent(Localizer.T(finishing ? "remote.finish" : "remote.next"), () =>
        {
            if (finishing) CloseGuide(true);
            else ShowGuide(step + 1);
        });
        // Steps 0 and 5 always allow Next. The middle steps wait for their check, which turns true
        // through later status polls.
        forward.IsEnabled = CanContinue(step);
        // Lets Enter trigger Next or Finish.
        forward.IsDefault = true;
        foreach (var button in new[] { back, forward })
        {
            button.MinWidth = 88;
            button.MinHeight = 32;
        }
        var footer = Components.Row(back, forward);
        footer.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        content.Children.Add(footer);
        return content;
    }

    /// Whether the current step's action is finished, which is what enables Next.
    private bool CanContinue(int step) => step switch
    {
        1 => status!.IsOk("tailscale"),
        2 => status!.IsOk("paired"),
        3 => status!.Enabled,
        4 => status!.IsOk("address"),
        _ => true,
    };

    /// A step's body, from the helper's own description rather than client-side OS detection:
    /// every value here came out of the same report the Status page reads from.
    private IEnumerable<Control> StepBody(int step)
    {
        // Read once per rebuild. The body is regenerated on every Render, so it still follows
        // changes to busy.
        bool idle = busy == null;
        if (step == 0) // 1: the phone requirements
        {
            yield return RemoteDeviceParts.IconRows(
                RemoteDeviceParts.IconRow("Phone", Localizer.T("remote.reqIosTitle")),
                RemoteDeviceParts.IconRow("Code", Localizer.T("remote.reqDeveloperModeTitle"), Localizer.T("remote.reqDeveloperModeDetail")),
                RemoteDeviceParts.IconRow("Wifi", Localizer.T("remote.reqWifiTitle")));
        }
        else if (step == 1) // 2: Tailscale
        {
            yield return RemoteDeviceParts.IconRows(RemoteDeviceParts.IconRow("PhoneAndLaptop", Localizer.T("remote.reqTailscaleTitle")));
            yield return CheckLine("tailscale");
            // The download and other-VPN choices are offered only while the Tailscale check fails.
            if (!status!.IsOk("tailscale"))
            {
                var choices = Components.Row(
                    Components.Button(Localizer.T("remote.getTailscale"), GetTailscale),
                    Components.Link(Localizer.T("remote.otherVpn"), () => { confirmingOtherVpn = true; Render(); }, Components.Muted));
                choices.Spacing = 12;
                yield return choices;
                if (confirmingOtherVpn)
                    yield return OtherVpnConfirmation();
            }
            yield return VpnNote();
        }
        else if (step == 2) // 3: the device bridge
        {
            // When the runtime check fails, the step shows only the fix text and an update button
            // and stops there. CanContinue still waits for "paired", so Next stays disabled.
            if (!status!.IsOk("runtime"))
            {
                yield return RemoteDeviceParts.Banner(false, RemoteDeviceText.Fix("runtime", null) ?? "");
                yield return Left(Components.Button(Localizer.T("help.updateDeviceSupport"), () => backend.UpdateDeviceSupportAsync()));
                yield break;
            }
            yield return RemoteDeviceParts.IconRows(RemoteDeviceParts.IconRow("Usb", Localizer.T("remote.reqPairedTitle"), Localizer.T("remote.reqPairedDetail")));
            yield return CheckLine("paired");
            // The pairing label becomes both the busy marker and the notice until the reply
            // arrives.
            var pair = Components.Prominent(Localizer.T("remote.pair"), async () => await Run("remote-pair", Localizer.T("remote.pairing")));
            pair.IsEnabled = idle;
            yield return Left(pair);
        }
        else if (step == 3) // 4: the host switch
        {
            // Once the switch is on, only the confirming pill is shown and the turn-on button is
            // hidden.
            if (status!.Enabled) { yield return RemoteDeviceParts.CheckPill(true, Localizer.T("remote.isOn")); yield break; }
            // A null label makes the notice blank and busy an empty string while waiting.
            var turnOn = Components.Prominent(Localizer.T("remote.turnOn"), async () => await Run("remote-enable", null));
            turnOn.IsEnabled = idle;
            yield return Left(turnOn);
        }
        else if (step == 4) // 5: the address to paste into the phone and start
        {
            yield return EnterAddressStep();
        }
        else // 6: end to end
        {
            yield return RemoteDeviceParts.IconRows(RemoteDeviceParts.IconRow("Pc", Localizer.T("remote.reqAwakeTitle")));
            var test = Components.Button(Localizer.T("remote.test"), async () => await Run("remote-test", Localizer.T("remote.testing")));
            // Testing also needs the helper to report Ready, not just an idle panel.
            test.IsEnabled = idle && status!.Ready;
            yield return Left(test);
        }
    }

    /// The VPN address to enter on the phone, a tailnet one first, with the helper's port.
    private string? VpnAddress()
    {
        // Reads the general backend Status, not the remote report. A missing, non-numeric or
        // non-positive port, or a missing address list, yields null.
        if (backend.Status is not { } current
            || !current.TryGetProperty("port", out var port) || port.ValueKind != JsonValueKind.Number || port.GetInt32() <= 0
            || !current.TryGetProperty("addresses", out var addresses) || addresses.ValueKind != JsonValueKind.Array)
            return null;
        // Keeps only non-empty "tailnet" or "other" entries and prefers tailnet. OrderBy is
        // stable, so order within a kind is kept. For example, with [other A, tailnet B] and port
        // 8080, the result is "B:8080".
        var address = addresses.EnumerateArray()
            .Select(a => (Address: a.GetProperty("address").GetString(), Kind: a.GetProperty("kind").GetString()))
            .Where(a => (a.Kind is "tailnet" or "other") && !string.IsNullOrEmpty(a.Address))
            .OrderBy(a => a.Kind == "tailnet" ? 0 : 1)
            .Select(a => a.Address)
            .FirstOrDefault();
        return address == null ? null : $"{address}:{port.GetInt32()}";
    }

    /// <summary>
    /// Uses the helper's service_name when it is a string. Otherwise it formats a localized title
    /// with the lower-cased machine name.
    /// </summary>
    private string CompanionTitle() =>
        backend.Status is { } current && current.TryGetProperty("service_name", out var name) && name.ValueKind == JsonValueKind.String
            ? name.GetString()!
            : Localizer.F("remote.mockOnComputer", Environment.MachineName.ToLowerInvariant());

    /// <summary>
    /// True when any session reports online as a literal true; a missing sessions array means
    /// false.
    /// </summary>
    private bool PhoneConnected() =>
        backend.Status is { } current && current.TryGetProperty("sessions", out var sessions) && sessions.ValueKind == JsonValueKind.Array
        && sessions.EnumerateArray().Any(s => s.TryGetProperty("online", out var online) && online.ValueKind == JsonValueKind.True);

    private Control EnterAddressStep()
    {
        var column = new StackPanel { Spacing = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var address = VpnAddress();
        // With no address, the user sees a warning banner and no phone mockup, and the second grid
        // column stays empty.
        if (address == null)
            column.Children.Add(RemoteDeviceParts.Banner(false, Localizer.T("remote.noVpnAddress")));
        else
            column.Children.Add(AddressPill(address));
        column.Children.Add(CheckLine("address"));
        // The "*,Auto" columns let the text column stretch while the mockup keeps its own width.
        var layout = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 24 };
        layout.Children.Add(column);
        if (address != null)
        {
            var mockup = new RemoteAccessMockup(address, CompanionTitle(), PhoneConnected());
            Grid.SetColumn(mockup, 1);
            layout.Children.Add(mockup);
        }
        return layout;
    }

    private Control AddressPill(string address)
    {
        var text = Components.Text(address, 15);
        // A fallback list, so a monospace face is used even where the first font is absent.
        text.FontFamily = new("Cascadia Mono, Consolas, monospace");
        text.FontWeight = FontWeight.SemiBold;
        text.TextWrapping = TextWrapping.NoWrap;
        text.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        // Does nothing when no clipboard is available from the top level.
        var copy = Components.Button(Localizer.T("menu.copy"), async () =>
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
                await clipboard.SetTextAsync(address);
        });
        // Gives screen readers a more specific name than the visible "Copy" label.
        AutomationProperties.SetName(copy, Localizer.T("menu.copyAddress"));
        copy.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var row = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 10 };
        row.Children.Add(Components.Icon("Globe", 16, Components.Muted));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        Grid.SetColumn(copy, 2);
        row.Children.Add(copy);
        return new Border { Background = Components.Fill, CornerRadius = new(12), Padding = new(14, 10), Child = row };
    }

    private Control OtherVpnConfirmation()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Components.Medium(Localizer.T("remote.otherVpnTitle"), 13));
        panel.Children.Add(Components.Text(Localizer.T("remote.otherVpnMessage"), 12));
        // Jumps straight to step 2, bypassing the Tailscale check that CanContinue(1) would
        // require.
        var skip = Components.Button(Localizer.T("remote.skipStep"), () => { confirmingOtherVpn = false; ShowGuide(2); });
        // Closes the box and stays on the Tailscale step to wait for the check.
        var keepWaiting = Components.Button(Localizer.T("remote.cancel"), () => { confirmingOtherVpn = false; Render(); });
        panel.Children.Add(Components.Row(skip, keepWaiting));
        return new Border
        {
            Background = new SolidColorBrush(Color.Parse("#F59E0B"), 0.12),
            BorderBrush = new SolidColorBrush(Color.Parse("#F59E0B"), 0.35),
            BorderThickness = new(1),
            CornerRadius = new(10),
            Padding = new(12),
            Child = panel,
        };
    }

    /// One requirement line: the check's localized title, with the helper's detail once it passes.
    private Control CheckLine(string id)
    {
        // A check absent from the report counts as not passed. Its title then comes from
        // RemoteDeviceText with no helper title.
        var check = status!.Check(id);
        var ok = check?.Ok ?? false;
        var title = RemoteDeviceText.Title(id, check?.Title);
        // The check! dereference is reached only when ok is true, which requires a non-null check.
        // A passing check with detail reads "title: detail"; a failing one shows only the title.
        return RemoteDeviceParts.CheckPill(ok, ok && !string.IsNullOrEmpty(check!.Detail) ? $"{title}: {check.Detail}" : title);
    }

    private static Control Left(Control button)
    {
        // Changes the given control in place and returns it, so it can be used inline in yield
        // return.
        button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        return button;
    }

    private Control Overview()
    {
        // Shown when the report says the feature is not set up and no guide step is active. Its
        // button starts the guide at step 0.
        var panel = new StackPanel { Spacing = 16, MaxWidth = 460 };
        panel.Children.Add(new ZalreBex.Desktop.Views.Setup.RemoteLinkPictogram(Localizer.T("setup.remotePictogram")) { Margin = new(0, 8, 0, 4) });
        var header = Header();
        header.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        panel.Children.Add(header);
        var summary = Components.Text(Localizer.T("remote.summary"), 13, Components.Muted);
        summary.TextAlignment = TextAlignment.Center;
        panel.Children.Add(summary);
        panel.Children.Add(RemoteDeviceParts.IconRows(
            RemoteDeviceParts.IconRow("Phone", Localizer.T("remote.reqIosTitle")),
            RemoteDeviceParts.IconRow("Lock", Localizer.T("remote.reqTailscaleTitle")),
            RemoteDeviceParts.IconRow("Usb", Localizer.T("remote.reqPairedTitle"))));
        var setUp = Components.Prominent(Localizer.T("remote.setUp"), () => ShowGuide(0));
        setUp.MinWidth = 160; setUp.MinHeight = 34; setUp.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        panel.Children.Add(setUp);
        return panel;
    }

    /// The feature's name beside the beta badge, as a title block.
    private static Control Header(Control? aside = null)
    {
        var title = Components.Medium(Localizer.T("remote.windowTitle"), 20);
        var beta = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#F59E0B"), 0.18),
            CornerRadius = new(8),
            Padding = new(7, 2),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = Components.Text(Localizer.T("remote.beta"), 11, Components.Orange),
        };
        var row = new Grid { ColumnDefinitions = new("Auto,Auto,*,Auto"), ColumnSpacing = 8 };
        row.Children.Add(title);
        Grid.SetColumn(beta, 1);
        row.Children.Add(beta);
        if (aside != null)
        {
            aside.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            Grid.SetColumn(aside, 3);
            row.Children.Add(aside);
        }
        return row;
    }

    private static Control VpnNote() => Components.Text(Localizer.T("remote.vpnNote"), 11, Components.Muted);

    private Control StatusPage(RemoteStatus current)
    {
        // IsChecked is set in the initializer before the handler is attached, so building the page
        // does not itself send enable or disable.
        var toggle = new ToggleSwitch { IsChecked = current.Enabled, OnContent = null, OffContent = null, MinWidth = 0 };
        AutomationProperties.SetName(toggle, Localizer.T("remote.use"));
        toggle.IsEnabled = busy == null;
        // Every flip by the user runs an action. Its reply rebuilds the page with a fresh toggle
        // reflecting the helper's reported state.
        toggle.IsCheckedChanged += async (_, _) => await Run(toggle.IsChecked == true ? "remote-enable" : "remote-disable", null);

        var panel = new StackPanel { Spacing = 16 };
        panel.Children.Add(Header(toggle));

        // Not ready shows a banner that resumes the guide at the first unfinished step. Ready and
        // enabled shows a success banner. Ready but disabled shows no banner.
        if (!current.Ready)
        {
            panel.Children.Add(RemoteDeviceParts.Banner(false, Localizer.T("remote.notReady"),
                Components.Prominent(Localizer.T("remote.finishSetup"), () => ShowGuide(FirstUnfinishedStep(current)))));
        }
        else if (current.Enabled)
        {
            panel.Children.Add(RemoteDeviceParts.Banner(true, Localizer.T("remote.isOn")));
        }

        if (current.Devices.Count > 0)
        {
            var devices = new StackPanel { Spacing = 6 };
            devices.Children.Add(Components.Medium(Localizer.T("remote.pairedIPhones"), 13));
            foreach (var device in current.Devices) devices.Children.Add(DeviceRow(device));
            panel.Children.Add(devices);
        }

        var test = Components.Button(Localizer.T("remote.test"), async () => await Run("remote-test", Localizer.T("remote.testing")));
        // Testing needs a ready helper, the feature switched on, and no action in flight.
        test.IsEnabled = current.Ready && current.Enabled && busy == null;
        var setupAgain = Components.Link(Localizer.T("remote.setupAgain"), () => ShowGuide(0), null);
        // Opens troubleshooting with a topic and a source label; the link is hidden when
        // troubleshooting is not configured.
        var help = Components.Link(Localizer.T("troubleshoot.button"), () => Troubleshooter.Open("remote_unreachable", "from Remote Device"), null);
        help.IsVisible = Troubleshooter.IsConfigured;
        var actions = Components.Row(test, setupAgain, help);
        actions.Spacing = 12;
        panel.Children.Add(actions);

        // The checks stay reachable here, collapsed behind Details, every row kept individually
        // accessible.
        var checks = new StackPanel { Spacing = 10, Margin = new(0, 8, 0, 0) };
        // Lists every check the helper reported, in its order, followed by the VPN note, inside
        // the Details expander.
        foreach (var check in current.Checks) checks.Children.Add(CheckRow(check));
        checks.Children.Add(VpnNote());
        panel.Children.Add(new Expander
        {
            Header = Localizer.T("remote.details"),
            Content = checks,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        });
        return panel;
    }

    private static int FirstUnfinishedStep(RemoteStatus current)
    {
        // Maps the report to a guide index. Tailscale (step 1) is never chosen. For example, with
        // runtime and paired passing, the switch on and the address check failing, the result is
        // 4. When everything passes, it is 5, the end-to-end step.
        if (!current.IsOk("runtime") || !current.IsOk("paired"))
            return 2;
        if (!current.Enabled)
            return 3;
        return current.IsOk("address") ? 5 : 4;
    }

    private Control DeviceRow(RemoteIPhone device)
    {
        var text = new StackPanel { Spacing = 2, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        text.Children.Add(Components.Text(device.Name, 13));
        // A device with no known host shows a localized placeholder instead.
        var host = Components.Text(device.Host ?? Localizer.T("remote.addressUnknown"), 11, Components.Muted);
        host.FontFamily = new("Cascadia Mono, Consolas, monospace");
        text.Children.Add(host);
        var exportAndroid = Components.Button(Localizer.T("remote.exportAndroid"), async () => await ExportForAndroid(device.Udid));
        // Forget sends directly without setting busy, so polling continues. Its reply still
        // reaches Receive and refreshes the page.
        var forget = Components.Button(Localizer.T("remote.forget"), async () => await backend.SendAsync("remote-forget", ("identifier", device.Udid)));
        var row = new Grid { ColumnDefinitions = new("Auto,*,Auto,Auto"), ColumnSpacing = 10 };
        row.Children.Add(RemoteDeviceParts.Tile("Phone", 34));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        // Puts the export and forget buttons into columns 2 and 3 after the tile and the text.
        foreach (var (cell, column) in new (Button Button, int Column)[] { (exportAndroid, 2), (forget, 3) })
        {
            cell.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            Grid.SetColumn(cell, column);
            row.Children.Add(cell);
        }
        return new Border { Background = Brush.Parse("#14808080"), CornerRadius = new(10), Padding = new(10), Child = row };
    }

    private Control CheckRow(RemoteCheck check)
    {
        // Passing checks get a green check. Failing optional ones get a muted info icon. Failing
        // required ones get an orange error badge.
        Control icon = check.Ok ? Components.BadgeIcon("CheckMark", 16, Components.Green)
            : check.Optional ? Components.Icon("Info", 16, Components.Muted) : Components.BadgeIcon("ErrorFill", 16, Components.Orange);
        icon.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        icon.Margin = new(0, 1, 0, 0);
        var detail = new StackPanel { Spacing = 3 };
        detail.Children.Add(Components.Text(RemoteDeviceText.Title(check.Id, check.Title), 13));
        var fix = RemoteDeviceText.Fix(check.Id, check.Fix);
        // A passing check shows its detail, and a failing one shows its fix text when there is
        // any. For a failing check the helper's fix is passed to RemoteDeviceText.Fix to produce
        // the text.
        if (check.Ok && check.Detail.Length > 0) detail.Children.Add(Components.Text(check.Detail, 11, Components.Muted));
        else if (!check.Ok && !string.IsNullOrEmpty(fix)) detail.Children.Add(Components.Text(fix, 11, Components.Muted));
        var row = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 10 };
        row.Children.Add(icon);
        Grid.SetColumn(detail, 1);
        row.Children.Add(detail);
        return row;
    }
}
