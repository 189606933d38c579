using Avalonia.Controls;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Services.Troubleshooting;
using System;
using System.Text.Json;

namespace ZalreBex.Desktop.Views.Troubleshooting;

/// <summary>Single access point to the troubleshooting window.</summary>
internal static class Troubleshooter
{
    /// <summary>
    /// Null until Configure runs; Open does nothing until then.
    /// </summary>
    static IDeviceBackend? backend;
    static TroubleshootEngine? engine;
    /// <summary>
    /// At most one window; cleared when it closes so the next Open builds a new one.
    /// </summary>
    static TroubleshootingWindow? window;

    /// <summary>
    /// Wires the engine to the host, once Shell has one. Until then
    /// <see cref="IsConfigured"/> is false and every entry point stays hidden.
    /// </summary>
    public static void Configure(BackendHost host, UpdateService updates, Action showUpdates)
    {
        backend = host;
        engine = new TroubleshootEngine(host, new WindowsTroubleshootSystem(), new CompanionControl(host, updates, showUpdates));

        // The device's handshake PIN, when its status reports one.
        TroubleshootLog.Shared.CurrentPin = () =>
            host.Status is { } status && status.TryGetProperty("pin", out var pin) && pin.ValueKind == JsonValueKind.String
                ? pin.GetString()
                : null;
    }

    public static bool IsConfigured => engine is not null;

    /// <summary>Opens the window, optionally jumping to a problem.</summary>
    public static void Open(string? problemId = null, string? source = null)
    {
        if (backend is null || engine is null) return;

        if (window is null)
        {
            window = new TroubleshootingWindow(backend, engine);
            window.Closed += (_, _) => window = null;
        }

        var problem = TroubleshootCatalog.Find(problemId);
        // An unknown or null id still opens the window, just on whatever page it shows.
        if (problem is not null) window.Open(problem, source ?? "from app");

        // Activate after Show brings an already open window to the front instead of stacking a
        // second one.
        window.Show();
        window.Activate();
    }

    /// <summary>The button surfaces offer next to a screen; hidden until configured.</summary>
    public static Button Button(string problem, string source)
    {
        var button = Components.Button(
            Localization.Localizer.T("troubleshoot.button"), () => Open(problem, source));
        // Visibility is fixed when the button is built; a button created before Configure stays
        // hidden.
        button.IsVisible = IsConfigured;
        return button;
    }
}
