/*
 * A fixed-size window that runs installation, update and removal through one set of slots: a
 * hidden result badge, a heading, a subheading, a body area and a footer row of buttons. The
 * constructor builds the layout and reads the wait value and the data-removal flag from the
 * arguments. The mode-specific flow starts only once the window has opened. Install and Uninstall
 * first ask the user, while Update and UninstallNow begin at once. InstallAsync and UninstallAsync
 * swap the body for a step list, feed it through a progress reporter, and end by showing a badge,
 * new texts and new buttons on success and on failure alike.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Views.Installer;
using ZalreBex.Desktop.Views.Settings;

namespace ZalreBex.Desktop.Views;

/// <summary>
/// The guided installer: installation, update and removal in one window.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class InstallerWindow : Window
{
    readonly InstallerMode mode;
    /// <summary>
    /// Parsed from the arguments by Installation.WaitArgument and passed unchanged to both the
    /// install and uninstall calls.
    /// </summary>
    readonly int? waitForProcess;
    /// <summary>
    /// Read only by UninstallAsync; the interactive Uninstall mode uses the option switch instead.
    /// </summary>
    readonly bool removeData;

    /// <summary>
    /// Starts invisible. ShowResult fills and reveals it, and ShowProgress hides it again so a
    /// retry does not show the previous outcome.
    /// </summary>
    readonly ContentControl badge = new() { Opacity = 0 };
    readonly TextBlock heading = InstallerChrome.Heading();
    readonly TextBlock subheading = InstallerChrome.Subheading();
    readonly ContentControl body = new() { HorizontalAlignment = HorizontalAlignment.Center };
    readonly ContentControl footerStatus = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly StackPanel actions = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// One switch serves every mode. It means "open at sign-in" in Install mode and "remove data"
    /// in Uninstall mode. Its value is read only when the prominent button runs, so the change
    /// callback does nothing.
    /// </summary>
    readonly ToggleSwitch option = SettingsRows.Switch(false, _ => { });

    public InstallerWindow(InstallerMode mode, string[] arguments)
    {
        this.mode = mode;
        waitForProcess = Installation.WaitArgument(arguments);
        removeData = arguments.Contains("--remove-data");

        // Both uninstall modes get the uninstall title; Install and Update get the install title.
        bool uninstalling = mode is InstallerMode.Uninstall or InstallerMode.UninstallNow;
        Title = Localizer.F(uninstalling ? "installer.uninstallTitle" : "installer.installTitle", "ZalreBex Companion");
        Icon = AppAssets.AppIcon;
        Width = 600;
        Height = 500;
        CanResize = false;
        CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, sans-serif");
        FontSize = 13;
        ExtendClientAreaToDecorationsHint = true;
        WindowEffects.Apply(this);

        var page = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Top,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    Margin = new Thickness(0, 6, 0, 0) };
        page.Children.Add(InstallerChrome.Hero(badge));
        page.Children.Add(heading);
        page.Children.Add(subheading);
        page.Children.Add(body);
        subheading.Margin = new Thickness(0, 0, 0, 14);

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Margin = new Thickness(20, 0) };
        footer.Children.Add(footerStatus);
        Grid.SetColumn(actions, 1);
        footer.Children.Add(actions);

        // Four rows: the header at row 0, the page filling the remaining height, the divider, and
        // a 62-pixel footer.
        var layout = new Grid { RowDefinitions = new RowDefinitions("48,*,Auto,62") };
        layout.Children.Add(InstallerChrome.Header(this));
        Place(layout, page, 1);
        Place(layout, Components.Divider(0), 2);
        Place(layout, footer, 3);
        Content = layout;
        footerStatus.Content = Components.Text(Localizer.F("menu.version", AppInfo.Version, AppInfo.Build), 11, Components.Muted);

        // Mode handling is tied to Opened, so the automatic modes start their work only after the
        // window is shown.
        Opened += (_, _) => Start();
    }

    static void Place(Grid grid, Control control, int row)
    {
        Grid.SetRow(control, row);
        grid.Children.Add(control);
    }

    void Start()
    {
        switch (mode)
        {
            case InstallerMode.Install:
            {
                (string Version, int Build)? installed = Installation.InstalledVersion();
                heading.Text = Localizer.F("installer.installTitle", "ZalreBex Companion");
                (string from, string to) = installed is { } known
                    ? VersionLabel.Compare(known.Version, known.Build, AppInfo.Version, AppInfo.Build)
                    : ("", "");
                // The installed build picks the text. For example, with AppInfo.Build at 42, an
                // installed build of 40 gives installUpdate, 42 gives installSame and 45 gives
                // installOlder.
                subheading.Text = installed is not { } previous
                    ? Localizer.T("installer.installNew")
                    : previous.Build < AppInfo.Build
                        ? Localizer.F("installer.installUpdate", from, to)
                        : previous.Build == AppInfo.Build
                            ? Localizer.F("installer.installSame", AppInfo.Version)
                            : Localizer.F("installer.installOlder", from, to);
                // A first install defaults to opening at sign-in. An existing install keeps its
                // current setting.
                option.IsChecked = installed is null || Installation.OpensAtSignIn;
                body.Content = OptionCard(Localizer.F("installer.openAtSignIn", "ZalreBex Companion"));

                // Only a lower installed build counts as an upgrade; an equal or newer build gets
                // the reinstall label.
                bool upgrading = installed is { } existing && existing.Build < AppInfo.Build;
                ShowActions(
                    Components.Button(Localizer.T("installer.cancel"), Close),
                    Components.Prominent(
                        installed is null ? Localizer.T("installer.install") :
                        upgrading ? Localizer.T("installer.update") : Localizer.T("installer.reinstall"),
                        () => InstallAsync(installed is null)));
                break;
            }
            case InstallerMode.Update:
                heading.Text = Localizer.F("installer.updating", "ZalreBex Companion");
                subheading.Text = Localizer.F("installer.updatingDetail", AppInfo.Version);
                // The task is discarded; failures from the installation are shown by the catch
                // block inside InstallAsync.
                _ = InstallAsync(firstInstall: false);
                break;
            case InstallerMode.Uninstall:
                heading.Text = Localizer.F("installer.uninstallQuestion", "ZalreBex Companion");
                subheading.Text = Localizer.T("installer.uninstallDetail");
                // Removing data starts off, so the user has to opt in.
                option.IsChecked = false;
                body.Content = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        OptionCard(Localizer.T("installer.removeData")),
                        InstallerChrome.Facts([
                            ("Phone", Localizer.T("installer.uninstallFooter1")),
                            ("Refresh", Localizer.T("installer.uninstallFooter2")),
                        ]),
                    },
                };
                ShowActions(Components.Button(Localizer.T("installer.cancel"), Close),
                            Components.Prominent(Localizer.T("installer.uninstall"), () =>
                            {
                                // The switch state is passed as the first argument. The window
                                // then closes at once, so this mode shows no progress of its own.
                                Installation.HandOverUninstall(option.IsChecked == true, false);
                                Close();
                            }));
                break;
            case InstallerMode.UninstallNow:
                heading.Text = Localizer.F("installer.removing", "ZalreBex Companion");
                subheading.Text = Localizer.T("installer.takesAMoment");
                _ = UninstallAsync();
                break;
        }
    }

    async Task InstallAsync(bool firstInstall)
    {
        // Update mode never shows the switch, so it keeps the existing sign-in setting.
        bool open = mode == InstallerMode.Update
            ? Installation.OpensAtSignIn
            : option.IsChecked == true;
        (InstallerSteps steps, IProgress<(string, double)> progress) = ShowProgress();
        try
        {
            await Installation.InstallAsync(open, waitForProcess, progress);
            if (mode == InstallerMode.Update)
            {
                // The new version opens itself; nobody presses anything.
                Installation.LaunchInstalled();
                Close();
                return;
            }
            ShowResult("CheckMark", Components.Green);
            heading.Text = Localizer.F("installer.installed", "ZalreBex Companion");
            subheading.Text = Localizer.T("installer.installedDetail");
            ShowActions(Components.Prominent(Localizer.F("menu.open", "ZalreBex Companion"),
                () =>
                {
                    // Only a first install launches with --setup; reinstalls and updates launched
                    // from here get no arguments.
                    Installation.LaunchInstalled(firstInstall ? ["--setup"] : []);
                    Close();
                }));
        }
        catch (Exception ex)
        {
            DiagnosticLog.Append($"Installer: failed: {ex}");
            // Marks the running step failed so the list shows where it stopped. Progress posts its
            // reports, so yielding first lets the ones still queued add that step.
            await Task.Yield();
            steps.Fail();
            ShowResult("CrossFill", Components.Red);
            heading.Text = Localizer.T(mode == InstallerMode.Update ? "installer.updateFailed" : "installer.installFailed");
            subheading.Text = ex.Message;
            ShowActions(Components.Button(Localizer.T("installer.close"), Close),
                        Components.Prominent(Localizer.T("setup.tryAgain"), () => InstallAsync(firstInstall)));
        }
    }

    async Task UninstallAsync()
    {
        (InstallerSteps steps, IProgress<(string, double)> progress) = ShowProgress();
        try
        {
            // removeData comes from the --remove-data argument, not from the switch.
            await Installation.UninstallAsync(removeData, waitForProcess, progress);
            ShowResult("CheckMark", Components.Green);
            heading.Text = Localizer.F("installer.removedTitle", "ZalreBex Companion");
            subheading.Text = removeData ? Localizer.T("installer.removedAll") : Localizer.T("installer.removedKept");
            ShowActions(Components.Prominent(Localizer.T("setup.done"), Close));
        }
        catch (Exception ex)
        {
            DiagnosticLog.Append($"Installer: uninstall failed: {ex}");
            // Yields for the same reason as in InstallAsync, so queued progress reports land
            // before the running step is marked failed.
            await Task.Yield();
            steps.Fail();
            ShowResult("CrossFill", Components.Red);
            heading.Text = Localizer.F("installer.removeFailed", "ZalreBex Companion");
            subheading.Text = ex.Message;
            ShowActions(Components.Prominent(Localizer.T("installer.close"), Close));
        }
    }

    Control OptionCard(string title)
    {
        Border card = SettingsRows.Row(title, null, option);
        card.Width = 480;
        return card;
    }

    void ShowActions(params Button[] buttons)
    {
        // Earlier buttons are removed first, so each stage shows only its own actions.
        actions.Children.Clear();
        foreach (Button button in buttons)
        {
            button.MinWidth = 96;
            button.MinHeight = 32;
            button.FontSize = 13;
            actions.Children.Add(button);
        }
        if (buttons.Length > 0)
        {
            // The last button becomes the default one. Every caller passes the prominent button
            // last, so Enter triggers the main action.
            buttons[^1].IsDefault = true;
        }
        InstallerChrome.FocusDefault(actions);
    }

    (InstallerSteps, IProgress<(string, double)>) ShowProgress()
    {
        var steps = new InstallerSteps();
        body.Content = steps;
        // A retry hides the previous attempt's result badge.
        badge.Opacity = 0;
        actions.Children.Clear();
        // Progress captures the synchronization context where it is created, here the UI thread.
        // Reports raised during the installation work are therefore posted back to that thread
        // before they touch the step list.
        return (steps, new Progress<(string, double)>(update => steps.Report(update.Item1, update.Item2)));
    }

    void ShowResult(string symbol, IBrush color)
    {
        // The badge is rebuilt for each result, so a failure after an earlier success shows the
        // new symbol and colour.
        badge.Content = InstallerChrome.Badge(symbol, color);
        badge.Opacity = 1;
    }
}
