/*
 * Builds the preferences window as one scrolling page of sections, where each row ties a control
 * to the shared saved settings, to the backend host, or to callbacks the caller passes in.
 * Language and update-check choices are saved as soon as they change. The constructor creates the
 * repair button before anything reads it. It then subscribes to the backend's Changed event so the
 * button's enabled state follows the backend, and it unsubscribes when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Views.Troubleshooting;

namespace ZalreBex.Desktop.Views.Settings;

/// <summary>The preferences window: general, pairing, updates, device support, remote access,
/// and help.</summary>
internal sealed class SettingsWindow : Window
{
    /// <summary>
    /// Used for PIN rotation, device support updates, diagnostics capture and the repair button's
    /// state.
    /// </summary>
    private readonly BackendHost backend;
    private readonly Action checkForUpdates;
    private readonly Action openRemoteDevice;
    private readonly AppSettings settings = AppSettings.Shared;
    /// <summary>
    /// Kept as a field so UpdateRepair can enable or disable it each time the backend reports a
    /// change.
    /// </summary>
    private readonly Button repair;
    /// <summary>
    /// Hidden in General until the user picks a language, then left visible for the rest of the
    /// window's life.
    /// </summary>
    private readonly TextBlock languageNote = Components.Text(Localizer.T("settings.languageDetail"), 12, Components.Muted);

    public SettingsWindow(BackendHost backend, Action checkForUpdates, Action openRemoteDevice)
    {
        this.backend = backend;
        this.checkForUpdates = checkForUpdates;
        this.openRemoteDevice = openRemoteDevice;
        Title = Localizer.T("menu.settings");
        Width = 640;
        Height = 720;
        MinWidth = 520;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, sans-serif");
        Icon = AppAssets.AppIcon;
        WindowEffects.Apply(this);

        // Created before the page is built and before UpdateRepair first runs, because
        // UpdateRepair reads this field.
        repair = SettingsRows.Action(Localizer.T("help.updateDeviceSupport"), () => backend.UpdateDeviceSupportAsync());

        var page = new StackPanel { Spacing = 24, Margin = new Thickness(24, 20, 24, 24), MaxWidth = 860 };
        page.Children.Add(General());
        page.Children.Add(SettingsRows.Section(Localizer.T("settings.pairing"), SettingsRows.Row(
            Localizer.T("settings.pairingPin"), null,
            SettingsRows.Action(Localizer.T("menu.regenerate"), () => backend.SendAsync("rotate_pin")))));
        page.Children.Add(Updates());
        page.Children.Add(SettingsRows.Section(Localizer.T("settings.deviceSupport"),
            SettingsRows.Row(Localizer.T("menu.deviceSupport"), Localizer.T("settings.deviceSupportDetail"), repair),
            SettingsRows.Row(Localizer.T("remote.title"), Localizer.T("settings.remoteDetail"), SettingsRows.Action(Localizer.T("settings.openButton"), openRemoteDevice))));
        page.Children.Add(Help());
        var footer = Components.Text("© 2026 Jordan Ellery", 12, Components.Muted);
        footer.HorizontalAlignment = HorizontalAlignment.Center;
        page.Children.Add(footer);
        Content = new ScrollViewer { Content = page };
        // The handler is removed on Closed so the backend stops updating a closed window's button.
        backend.Changed += UpdateRepair;
        Closed += (_, _) => backend.Changed -= UpdateRepair;
        // Sets the initial enabled state, since Changed may not fire until something changes.
        UpdateRepair();
    }

    private Control General()
    {
        var rows = new List<Control> { OpenAtLoginRow() };

        // Display language: one option that's always right - follow the OS -, or a specific
        // language.
        var choices = new[] { ("system", Localizer.T("settings.systemDefault")) }
            .Concat(SupportedLanguages.All.Select(code => (code, SupportedLanguages.NativeName(code))))
            .ToArray();
        // The combo box shows only names, so a selected index is mapped back through choices to
        // get the language code.
        var picker = new ComboBox { ItemsSource = choices.Select(c => c.Item2).ToArray(), MinWidth = 200 };
        // A saved code that is not in the list gives FindIndex -1, which Math.Max turns into 0,
        // the "system" entry.
        picker.SelectedIndex = Math.Max(0, Array.FindIndex(choices, c => c.Item1 == settings.DisplayLanguage));
        languageNote.IsVisible = false;
        // The handler is attached after the initial SelectedIndex is set, so opening the window
        // neither saves nor shows the note.
        picker.SelectionChanged += (_, _) =>
        {
            // An index of -1, meaning no selection, falls back to index 0 and stores "system".
            settings.DisplayLanguage = choices[Math.Max(0, picker.SelectedIndex)].Item1;
            settings.Save();
            languageNote.IsVisible = true;
        };
        rows.Add(SettingsRows.Row(Localizer.T("settings.language"), null, picker, languageNote));
        return SettingsRows.Section(Localizer.T("settings.general"), rows.ToArray());
    }

    [SupportedOSPlatform("windows")]
    private static Control OpenAtLoginRow()
    {
        // If the registration is refused, resync the toggle to the real state. A quiet
        // failure row keeps the state explained.
        var failed = Components.Text(Localizer.T("startup.failed"), 12, Components.Orange);
        failed.IsVisible = false;
        // Declared first so the callback below can refer to its own switch; the callback only runs
        // after the assignment.
        ToggleSwitch toggle = null!;
        toggle = SettingsRows.Switch(OpenAtLogin.IsEnabled, enabled =>
        {
            // A call whose value already matches the real state does nothing, which covers the
            // callback that can follow the IsChecked resync below.
            if (enabled == OpenAtLogin.IsEnabled) return;
            // Set reports success. A failure shows the note, a success hides it, and either way
            // the switch is then reset to what OpenAtLogin actually reports.
            failed.IsVisible = !OpenAtLogin.Set(enabled);
            toggle.IsChecked = OpenAtLogin.IsEnabled;
        });
        return SettingsRows.Row(Localizer.T("startup.openAtLogin"), Localizer.T("settings.openAtLoginDetail"), toggle, failed);
    }

    /// <summary>
    /// The automatic-check switch saves on every toggle, while the version row's button just
    /// invokes the caller's update callback.
    /// </summary>
    private Control Updates() => SettingsRows.Section(Localizer.T("settings.updates"),
        SettingsRows.Row(Localizer.T("menu.checkAutomatically"), null,
            SettingsRows.Switch(settings.AutomaticallyCheckForUpdates, enabled =>
            {
                settings.AutomaticallyCheckForUpdates = enabled;
                settings.Save();
            })),
        SettingsRows.Row(Localizer.F("menu.version", AppInfo.Version, AppInfo.Build), null,
            SettingsRows.Action(Localizer.T("menu.checkForUpdates"), checkForUpdates)));

    /// <summary>Everything for getting help, in one place: support (with diagnostics attached),
    /// troubleshooting, a copyable diagnostics summary, and the acknowledgements.</summary>
    private Control Help()
    {
        // Declared first so the click handler can relabel the same button after copying.
        Button copy = null!;
        copy = SettingsRows.Action(Localizer.T("setup.copyDiagnostics"), async () =>
        {
            if (Clipboard is { } cb)
                await cb.SetTextAsync(SupportDiagnostics.Capture(backend, int.MaxValue, null));
            copy.Content = Localizer.T("setup.diagnosticsCopied");
        });
        return SettingsRows.Section(Localizer.T("settings.help"),
            SettingsRows.Row(Localizer.T("help.support"), Localizer.T("settings.supportDetail"),
                SettingsRows.Action(Localizer.T("setup.contactSupport"), () => SupportEmail.ComposeAsync(this, entries => SupportDiagnostics.Capture(backend, entries, null)))),
            SettingsRows.Row(Localizer.T("troubleshoot.title"), Localizer.T("troubleshoot.settingsDetail"),
                SettingsRows.Action(Localizer.T("settings.openButton"), () => Troubleshooter.Open(null, "from settings"))),
            SettingsRows.Row(Localizer.T("menu.diagnostics"), Localizer.T("settings.diagnosticsDetail"), copy),
            SettingsRows.Row(Localizer.T("help.licensesTitle"), null,
                SettingsRows.Action(Localizer.T("settings.openButton"), () => new LicensesWindow().Show())));
    }

    /// <summary>
    /// The button is usable only while no device support update is running through the backend and
    /// the runtime is not in the Installing state, so a second repair cannot start mid-install.
    /// </summary>
    private void UpdateRepair() =>
        repair.IsEnabled = !backend.IsUpdatingDeviceSupport && backend.Runtime.State != DeviceSupportState.Installing;

}
