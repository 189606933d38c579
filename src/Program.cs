using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Views;
using ZalreBex.Desktop.Views.Troubleshooting;
using ZalreBex.Desktop.Localization;

namespace ZalreBex.Desktop;

public sealed class CompanionApp : Application
{
    /// <summary>
    /// Set only on the full tray path; the quiet-uninstall, installer and second-instance paths
    /// return before it is assigned.
    /// </summary>
    private BackendHost backend;

    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Default;

        var brand = Color.Parse("#E40000");
        var fluent = new FluentTheme();
        // Both variants get the same accent so the brand color does not change when the system
        // switches between light and dark.
        fluent.Palettes[ThemeVariant.Light] = new ColorPaletteResources { Accent = brand };
        fluent.Palettes[ThemeVariant.Dark] = new ColorPaletteResources { Accent = brand };
        Styles.Add(fluent);

        // The window's own title bar parts are made fully transparent.
        foreach (var part in new[] { "PART_TitleBar", "PART_TitleTextPanel" })
        {
            Styles.Add(new Avalonia.Styling.Style(x => x.Name(part))
            { Setters = { new Setter(Avalonia.Visual.OpacityProperty, 0.0) } });
        }
        // The full-screen button is hidden.
        Styles.Add(new Avalonia.Styling.Style(x => x.Name("PART_FullScreenButton"))
        { Setters = { new Setter(Avalonia.Visual.IsVisibleProperty, false) } });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }

        var args = desktop.Args ?? Array.Empty<string>();

        // The quiet uninstall handshake must return as soon as removal
        // completes, so no MainWindow is opened first.
        if (Installation.IsQuietUninstall(args))
        {
            // OnExplicitShutdown keeps the app alive with no window until the posted task calls
            // Shutdown with the uninstall result as exit code.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Posted so the uninstall runs after framework startup finishes rather than inside
            // this method.
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                var code = await Installation.UninstallQuietlyAsync(args);
                desktop.Shutdown(code);
            });
            base.OnFrameworkInitializationCompleted();
            return;
        }

        // The installer starts the installed app with these arguments. They
        // must be read before the single-instance check below.
        var installerMode = Installation.ModeFor(args);
        if (installerMode != null)
        {
            // The installer window alone decides the process lifetime: closing it ends the run.
            desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;
            desktop.MainWindow = new InstallerWindow(installerMode.Value, args);
            base.OnFrameworkInitializationCompleted();
            return;
        }

        // Installer runs above skip this check, so an installer launch can run alongside a running
        // tray instance.
        if (!SingleInstance.TryAcquire())
        {
            SingleInstance.SignalRunningInstance();
            // Posted: shutting down before the main loop runs ends the process with an error.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown());
            return;
        }

        // Drop update folders whose installer has finished, and stale
        // uninstall copies left in the temp folder.
        InstallLeftovers.DeleteFinishedUpdates(
            InstallLeftovers.UpdatesFolder, AppInfo.Build);
        // No path is excepted here: the tray app never runs from an uninstall copy.
        InstallLeftovers.DeleteStaleUninstallCopies(
            Path.GetTempPath(), except: null);

        var runtime = new DeviceSupportRuntime();
        backend = new BackendHost(runtime);
        // The tray app has no main window; it ends only through the quit item, an update or the
        // startup callback.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // The backend is stopped before Shutdown so it is not left running when the process exits.
        async Task StopBackendAndExit()
        {
            await backend.StopAsync();
            desktop.Shutdown(0);
        }

        // Update state outlives any one window: one service, checked from the
        // popup and the troubleshooting tools alike.
        UpdateService updates = new UpdateService();
        UpdateWindow? updateWindow = null;
        // At most one update window exists: a new request closes the old one, and the Closed
        // handler clears the reference so a closed window is never reused.
        UpdateWindow ShowUpdates()
        {
            updateWindow?.Close();
            updateWindow = new UpdateWindow(updates, StopBackendAndExit);
            updateWindow.Closed += (_, _) => updateWindow = null;
            updateWindow.Show();
            updateWindow.Activate();
            return updateWindow;
        }
        // The troubleshooter and the popup share one UpdateService and one window factory, so a
        // check from either lands in the same window.
        Troubleshooter.Configure(backend, updates, () => ShowUpdates().CheckAsync());
        var popup = new MainWindow(backend, () => ShowUpdates().CheckAsync());

        // A build that is not running from its installed location checks for
        // updates only when an update feed is set explicitly.
        if (Installation.IsRunningInstalledCopy
            || !string.IsNullOrEmpty(
                Environment.GetEnvironmentVariable("ZALREBEX_UPDATE_FEED")))
        {
            // Subscribed before StartScheduledChecks so the first scheduled result is not missed.
            updates.UpdateAvailable += update => ShowUpdates().ShowAvailable(update);
            updates.StartScheduledChecks();
        }

        // A second launch never builds a second tray icon: it signals this
        // instance and exits.
        SingleInstance.ListenForActivation(
            () => TrayPlacement.Show(popup, activate: false));

        var open = new NativeMenuItem(Localizer.F("menu.open", "ZalreBex Companion"));
        open.Click += (_, _) => TrayPlacement.Show(popup, activate: true);

        var quit = new NativeMenuItem(Localizer.T("menu.quit"));
        quit.Click += async (_, _) =>
        {
            await backend.StopAsync();
            desktop.Shutdown();
        };

        var menu = new NativeMenu();
        menu.Items.Add(open);
        menu.Items.Add(quit);

        var tray = new TrayIcon
        {
            ToolTipText = "ZalreBex Companion",
            Menu = menu,
            Icon = AppAssets.TrayIcon,
        };
        tray.Clicked += (_, _) =>
        {
            // The tray click toggles, so a second click hides an open popup.
            if (popup.IsVisible) popup.Hide();
            else TrayPlacement.Show(popup, activate: true);
        };

        TrayIcon.SetIcons(this, new TrayIcons { tray });

        // Closing the popup should not exit the agent.
        popup.Closing += (_, e) =>
        {
            // Cancelling keeps the popup object alive for reuse; the tray and activation handlers
            // keep pointing at it.
            e.Cancel = true;
            popup.Hide();
        };

        if (desktop.Args?.Contains("--preview") != true)
        {
            // Clicking elsewhere dismisses. Disabled while previewing so the
            // popup can be screen-captured.
            popup.Deactivated += (_, _) => popup.Hide();
        }

        // Dispose runs on every exit path of the tray app, including ones that skipped StopAsync.
        desktop.Exit += (_, _) => backend.Dispose();

        // Not awaited: startup continues while the backend starts, and the last callback stops it
        // and exits with code 0.
        ZalreBex.Desktop.Services.DeviceSupportStartup.RunAsync(
            backend.Runtime,
            backend.StartAsync,
            DeviceSupportUpdatePrompt.AskAsync,
            async () =>
            {
                await backend.StopAsync();
                desktop.Shutdown(0);
            });

        if (desktop.Args?.Contains("--preview") == true)
            TrayPlacement.Show(popup, activate: true);
        // Setup opens on an explicit flag or whenever onboarding was never completed, so it keeps
        // returning until finished.
        if (desktop.Args?.Contains("--setup") == true
            || !AppSettings.Shared.HasCompletedOnboarding)
        {
            popup.OpenSetup();
        }

        base.OnFrameworkInitializationCompleted();
    }
}

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<CompanionApp>().UsePlatformDetect();
}
