/*
 * A setup wizard window that renders whichever SetupPhase its view model reports and rebuilds its
 * screen on every model Changed event. Render swaps the phase body, the background
 * support-progress strip, the footer status text and the footer buttons; the buttons call back
 * into the model, which changes the phase and raises Changed again. Per-phase UI flags (showWhy,
 * showTips, remoteGuideOpen) are cleared whenever the phase changes. A details sheet drawn in a
 * separate overlay layer is rebuilt on each render while it is open, so its values track the
 * model. The constructor subscribes to Changed, and closing the window unsubscribes and disposes
 * the model.
 */
using Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Views.Icons;
using ZalreBex.Desktop.Views.RemoteDevice;
using ZalreBex.Desktop.Views.Setup;
using ZalreBex.Desktop.Views.Troubleshooting;
using Microsoft.Win32;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using Input = Avalonia.Input;

namespace ZalreBex.Desktop.Views;

internal sealed class SetupWindow : Window
{
    /// <summary>
    /// Created by this window from the backend and disposed when the window closes. Render reads
    /// its state, and the footer and phase buttons call its methods.
    /// </summary>
    private readonly SetupViewModel model;
    /// <summary>
    /// Kept only so RemoteGuide can hand it to the remote-device panel.
    /// </summary>
    private readonly BackendHost backend;
    /// <summary>
    /// Holds the current phase body. Its MinHeight is tied to the scroll viewer's height in the
    /// constructor, so centered phase stacks sit mid-page.
    /// </summary>
    private readonly ContentControl phaseHost = new();
    /// <summary>
    /// Row 3 strip for background support progress; Render fills and shows it only while the model
    /// asks for it.
    /// </summary>
    private readonly ContentControl backgroundProgress = new() { Margin = new Thickness(20, 0, 20, 12) };
    private readonly ContentControl footerStatus = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel footerActions = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    /// <summary>
    /// Overlay for the details sheet, hidden by default. Escape and the sheet's Done button hide
    /// it, and Render rebuilds it while it is visible.
    /// </summary>
    private readonly Panel sheetLayer = new() { IsVisible = false };
    /// <summary>
    /// Phase shown by the last Render. It starts null, so the first Render counts as a phase change
    /// and plays the entry animation.
    /// </summary>
    private SetupPhase? renderedPhase;
    /// <summary>
    /// Whether the developer-mode explanation is expanded; cleared on every phase change.
    /// </summary>
    private bool showWhy;
    // The user's own choice to show or hide the tips; null until the link is used.
    private bool? showTips;
    /// <summary>
    /// Set by CopyCode for two seconds so the Pairing footer button reads as copied.
    /// </summary>
    private bool codeCopied;
    /// <summary>
    /// Switches the diagnostics button label in the details sheet once a copy has been made.
    /// </summary>
    private bool diagnosticsCopied;
    /// <summary>
    /// In the RemoteDevice phase, picks the guide panel over the intro. It also hides the Back
    /// button and the phase's own footer buttons.
    /// </summary>
    private bool remoteGuideOpen;

    /// <summary>
    /// Builds the fixed window layout once; everything that depends on model state is filled in by
    /// Render.
    /// </summary>
    internal SetupWindow(BackendHost backend)
    {
        this.backend = backend;
        model = new SetupViewModel(backend);
        Title = Localizer.F("setup.windowTitle", "ZalreBex Companion");
        Width = 720; Height = 540; MinWidth = 620; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, sans-serif");
        FontSize = 13; Icon = AppAssets.AppIcon;
        // The client area extends into the title bar, so the header row stands in for it and
        // Header adds its own drag handling.
        ExtendClientAreaToDecorationsHint = true;
        WindowEffects.Apply(this);

        // Rows are: header (54 px), divider, scrollable phase body taking the rest, background
        // progress, divider, footer (62 px). The header has no SetRow call, so it lands in row 0.
        var grid = new Grid { RowDefinitions = new RowDefinitions("54,Auto,*,Auto,Auto,62") };
        grid.Children.Add(Header());
        AddRow(grid, Components.Divider(), 1);
        var scroll = new ScrollViewer
        {
            Content = phaseHost,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        // Making the host at least as tall as the viewport lets a short phase be centered
        // vertically, while a taller one still scrolls.
        scroll.SizeChanged += (_, e) => phaseHost.MinHeight = e.NewSize.Height;
        AddRow(grid, scroll, 2);
        AddRow(grid, backgroundProgress, 3);
        AddRow(grid, Components.Divider(), 4);
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(20, 0)
        };
        footer.Children.Add(footerStatus);
        footerActions.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(footerActions, 1);
        footer.Children.Add(footerActions);
        AddRow(grid, footer, 5);
        var root = new Panel();
        root.Children.Add(grid);
        // Added after the grid in the same Panel, so the sheet layer draws over the whole window.
        root.Children.Add(sheetLayer);
        Content = root;
        // Every model change repaints through Render. The handler is removed on Closed before the
        // model is disposed.
        model.Changed += Render;
        Closed += (_, _) => { model.Changed -= Render; model.Dispose(); };
        // Escape closes only the details sheet. When the sheet is hidden the key is left unhandled
        // for other handlers.
        KeyDown += (_, e) =>
        {
            if (e.Key == Input.Key.Escape && sheetLayer.IsVisible)
            {
                sheetLayer.IsVisible = false;
                e.Handled = true;
            }
        };
        // Paints the first state without waiting for a model event.
        Render();
    }

    private static void AddRow(Grid grid, Control child, int row)
    {
        Grid.SetRow(child, row);
        grid.Children.Add(child);
    }

    /// <summary>
    /// Builds the custom title row: logo, name and a Details link that opens the overlay sheet.
    /// </summary>
    private Control Header()
    {
        var icon = new Image { Width = 27, Height = 27, Source = AppAssets.Logo };
        // The link is created with empty text and then given an icon-and-text row as content. The
        // automation name is set explicitly because the content is no longer a plain string.
        var detailsButton = Components.Link("", ShowDetails, Components.Muted);
        detailsButton.Content = Components.Row(
            Components.Icon("Info", 13, Components.Muted),
            Components.Text(Localizer.T("setup.details"), 13, Components.Muted));
        AutomationProperties.SetName(detailsButton, Localizer.T("setup.details"));
        var title = Components.Medium("ZalreBex Companion", 13);
        title.VerticalAlignment = VerticalAlignment.Center;
        // A transparent background makes the empty parts of the row hit-testable, so pressing
        // anywhere in them can start a window drag.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10, Margin = new Thickness(20, 0, 150, 0), Background = Brushes.Transparent };
        icon.VerticalAlignment = VerticalAlignment.Center;
        detailsButton.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);
        Grid.SetColumn(detailsButton, 2);
        grid.Children.Add(detailsButton);
        var host = new Border { Background = Brushes.Transparent, Child = grid };
        host.PointerPressed += (_, e) =>
        {
            // Presses that land on a Button, or inside one (includeSelf is true), are ignored, so
            // clicking Details does not start a drag.
            if (e.Source is not Visual source || source.FindAncestorOfType<Button>(true) is not null) return;
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
        };
        return host;
    }

    /// <summary>
    /// Called from the constructor, on every model Changed event and by local toggles. It rebuilds
    /// everything below the header from current state.
    /// </summary>
    private void Render()
    {
        // A new phase resets the per-phase flags before building content, so a toggle from one
        // step never carries into the next, and then fades the new page in.
        if (renderedPhase != model.Phase)
        {
            showWhy = remoteGuideOpen = false;
            showTips = null;
            renderedPhase = model.Phase;
            phaseHost.Content = PhaseContent();
            AnimatePhaseIn();
        }
        else if (model.Phase is not SetupPhase.Wireless and not SetupPhase.RemoteDevice)
        {
            phaseHost.Content = PhaseContent();
        }
        // The same condition drives both content and visibility, so a hidden strip holds no stale
        // controls.
        backgroundProgress.Content = model.ShowsBackgroundSupportProgress ? SupportProgress() : null;
        backgroundProgress.IsVisible = model.ShowsBackgroundSupportProgress;
        footerStatus.Content = Components.Text(FooterStatus(), 11, Components.Muted);
        // Footer buttons are recreated on every render, in order: Back, then Cancel while pairing
        // another device, then the phase's own actions.
        footerActions.Children.Clear();
        if (model.CanGoBack && !remoteGuideOpen)
        {
            var back = Components.Button(Localizer.T("setup.back"), model.GoBack);
            back.MinHeight = 24;
            back.FontSize = 11;
            back.Padding = new Thickness(10, 2);
            footerActions.Children.Add(back);
        }
        // While another device is being paired, Cancel comes before the phase's own actions, so
        // the earlier device can be restored from any step.
        if (model.IsPairingAnotherDevice)
        {
            footerActions.Children.Add(Components.Button(Localizer.T("setup.cancel"), model.CancelPairingAnotherDevice));
        }
        foreach (var child in PhaseFooterActions()) footerActions.Children.Add(child);
        // Rebuilding the open sheet refreshes its status rows. ShowDetails clears the old sheet
        // first, so nothing stacks up.
        if (sheetLayer.IsVisible) ShowDetails();
    }

    /// <summary>
    /// Fades the phase host from 0 to 1 and scales it from 0.98 to 1.0 over 280 ms. A 16 ms
    /// DispatcherTimer drives it, and progress comes from a stopwatch, so late ticks do not stretch
    /// the duration.
    /// </summary>
    private void AnimatePhaseIn()
    {
        var scale = new ScaleTransform(0.98, 0.98);
        phaseHost.RenderTransform = scale;
        phaseHost.Opacity = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            // Clamped to 1, so the last tick lands exactly on full opacity and scale 1.0 before
            // the timer stops.
            var progress = Math.Min(1, clock.Elapsed.TotalMilliseconds / 280);
            // A cubic ease-in-out curve. At 70 ms progress is 0.25, giving 4×0.25³ = 0.0625. At
            // 140 ms progress is 0.5, giving 1 − 1³/2 = 0.5, so opacity is 0.5 and scale is 0.99.
            var eased = progress < 0.5 ? 4 * progress * progress * progress : 1 - Math.Pow(-2 * progress + 2, 3) / 2;
            phaseHost.Opacity = eased;
            scale.ScaleX = scale.ScaleY = 0.98 + 0.02 * eased;
            if (progress >= 1) timer.Stop();
        };
        timer.Start();
    }

    /// <summary>
    /// Maps the phase to a footer hint key. Preparing chooses between three keys: ready to
    /// continue, then downloading, then checking. Ready and any unlisted phase use the reopen hint.
    /// </summary>
    private string FooterStatus() => Localizer.T(model.Phase switch
    {
        SetupPhase.Preparing => model.CanContinuePreparation ? "setup.footerReady"
            : model.Runtime.State == DeviceSupportState.Installing ? "setup.footerDownloadsOnce"
            : "setup.footerChecksAutomatically",
        SetupPhase.AppleDevices => "setup.footerAppleDevices",
        SetupPhase.ConnectDevice => "setup.footerKeepOpen",
        SetupPhase.DeveloperMode => "setup.footerDeveloperMode",
        SetupPhase.Wireless => "setup.footerWireless",
        SetupPhase.WaitingForSupport => "setup.footerFinishingSupport",
        SetupPhase.Pairing => "setup.footerCodeStays",
        SetupPhase.RemoteDevice => "setup.footerRemote",
        _ => "setup.footerReopen",
    });

    /// <summary>
    /// Lazy iterator consumed by Render's foreach. Buttons wrapped in Default become the Enter-key
    /// action.
    /// </summary>
    private IEnumerable<Control> PhaseFooterActions()
    {
        switch (model.Phase)
        {
            case SetupPhase.Preparing:
                // The two checks are independent, so Try again and Continue can both appear when
                // there is an error and preparation can still continue.
                if (model.PreparationError is not null)
                    yield return Components.Button(Localizer.T("setup.tryAgain"), model.RetryPreparation);
                if (model.CanContinuePreparation)
                    yield return Default(Components.Prominent(Localizer.T("setup.continue"), model.ContinueAfterPreparation));
                break;
            case SetupPhase.AppleDevices:
                yield return Components.Button(Localizer.T("setup.openAppleDevices"), OpenAppleDevices);
                // Continue is always offered and is the default action. It only gets the prominent
                // style once at least one device is available.
                var hasDevices = model.AvailableDevices.Count > 0;
                yield return Default(hasDevices
                    ? Components.Prominent(Localizer.T("setup.continue"), model.ContinueAfterAppleDevices)
                    : Components.Button(Localizer.T("setup.continue"), model.ContinueAfterAppleDevices));
                break;
            case SetupPhase.ConnectDevice:
                var state = model.DeviceState;
                // Offers Request trust again when trust was denied, when a connected device is
                // untrusted, or when the state still says RequestingTrust but the model is no
                // longer requesting. Otherwise Check again is shown, disabled while a scan or a
                // trust request is running.
                if (state.Kind == DeviceStateKind.TrustDenied ||
                    state is { Kind: DeviceStateKind.Connected, Device.IsTrusted: false } ||
                    (state.Kind == DeviceStateKind.RequestingTrust && !model.IsRequestingTrust))
                {
                    yield return Default(Components.Button(Localizer.T("setup.requestTrustAgain"), model.RequestTrustAgain));
                }
                else
                {
                    var check = Default(Components.Button(Localizer.T("setup.checkAgain"), model.ScanNow));
                    check.IsEnabled = !model.IsScanningDevice && !model.IsRequestingTrust;
                    yield return check;
                }
                break;
            case SetupPhase.DeveloperMode:
                // Continue is offered only once developer mode is ready; until then the default
                // action rescans.
                yield return model.DeveloperModeReady
                    ? Default(Components.Prominent(Localizer.T("setup.continue"), model.ContinueAfterDeveloperMode))
                    : Default(Components.Button(Localizer.T("setup.checkAgain"), model.ScanNow));
                break;
            case SetupPhase.Wireless:
                yield return Components.Button(Localizer.T("setup.openAppleDevices"), OpenAppleDevices);
                yield return Default(Components.Prominent(Localizer.T("setup.continue"), model.ContinueAfterWireless));
                break;
            case SetupPhase.WaitingForSupport:
                // Only a failure gets a footer button here; while the download runs the footer
                // holds only Back and Cancel, when those apply.
                if (model.SupportError is not null)
                    yield return Default(Components.Button(Localizer.T("setup.tryAgain"), model.RetryPreparation));
                break;
            case SetupPhase.Pairing:
                // The label flips for the two seconds that CopyCode keeps codeCopied set.
                yield return Default(Components.Button(Localizer.T(codeCopied ? "setup.codeCopied" : "setup.copyCode"), CopyCode));
                break;
            case SetupPhase.RemoteDevice:
                // With the guide open the phase adds no buttons, and Back is hidden as well, so
                // the panel's callback is the only way out.
                if (!remoteGuideOpen)
                {
                    yield return Components.Button(Localizer.T("setup.remoteNotNow"), model.SkipRemoteDevice);
                    yield return Default(Components.Prominent(Localizer.T("setup.remoteSetUp"), OpenRemoteGuide));
                }
                break;
            case SetupPhase.Ready:
                // Marks setup complete and presents the next window with this one as the argument
                // before closing.
                var done = Default(Components.Prominent(Localizer.T("setup.done"), () =>
                {
                    model.Complete();
                    WhereItLivesWindow.Present(this);
                    Close();
                }));
                done.MinHeight = 32;
                done.Padding = new Thickness(18, 6);
                yield return done;
                break;
        }
    }

    /// <summary>
    /// Sets IsDefault so Enter triggers the button, and returns the same instance so it can wrap a
    /// constructor call inline.
    /// </summary>
    private static Button Default(Button button)
    {
        button.IsDefault = true;
        return button;
    }

    /// <summary>
    /// Ready and any phase not listed fall through to the Ready page.
    /// </summary>
    private Control PhaseContent() => model.Phase switch
    {
        SetupPhase.Preparing => Preparation(),
        SetupPhase.AppleDevices => AppleDevices(),
        SetupPhase.ConnectDevice => ConnectDevice(),
        SetupPhase.DeveloperMode => DeveloperMode(),
        SetupPhase.Wireless => Wireless(),
        SetupPhase.WaitingForSupport => SupportDownload(),
        SetupPhase.Pairing => Pairing(),
        SetupPhase.RemoteDevice => RemoteDeviceStep(),
        _ => Ready(),
    };

    /// <summary>
    /// Shared page column: centered in both directions with 44 px side margins, so short pages sit
    /// in the middle of the phaseHost height.
    /// </summary>
    private static StackPanel PhaseStack(double spacing, params Control[] children)
    {
        var stack = new StackPanel
        {
            Spacing = spacing,
            Margin = new Thickness(44, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        foreach (var child in children) stack.Children.Add(child);
        return stack;
    }
    /// <summary>
    /// Builds the icon, heading and body block at the top of a page. "CheckFill" is special-cased
    /// to a 58 px badge built from the CheckMark glyph. spinner adds a small busy badge at the
    /// icon's bottom-right corner, and withIcon false drops the icon entirely.
    /// </summary>
    private static Control Hero(string icon, IBrush color, string title, string text, bool spinner = false, bool withIcon = true)
    {
        var iconPanel = new Panel { Width = 92, Height = 82, HorizontalAlignment = HorizontalAlignment.Center };
        iconPanel.Children.Add(icon == "CheckFill" ? Components.BadgeIcon("CheckMark", 58, color) : Components.Icon(icon, 56, color));
        if (spinner)
        {
            var spinnerBadge = new Border
            {
                Background = Brush.Parse("#E6808080"),
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(7),
                Child = Components.Spinner(14),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            // Sets the spinner's stroke to white so it contrasts with the grey badge behind it.
            spinnerBadge.Child.SetValue(Shape.StrokeProperty, Brushes.White);
            iconPanel.Children.Add(spinnerBadge);
        }
        var heading = Components.Text(title, 26);
        heading.FontWeight = FontWeight.SemiBold;
        heading.TextAlignment = TextAlignment.Center;
        var body = Components.Text(text, 13, Components.Muted);
        body.TextAlignment = TextAlignment.Center;
        body.MaxWidth = 440;
        body.HorizontalAlignment = HorizontalAlignment.Center;
        var stack = new StackPanel { Spacing = 13, HorizontalAlignment = HorizontalAlignment.Center };
        if (withIcon) stack.Children.Add(iconPanel);
        stack.Children.Add(heading);
        stack.Children.Add(body);
        return stack;
    }
    /// <summary>
    /// Visual states of a status row. Waiting is the default switch arm and shows a plain muted
    /// circle.
    /// </summary>
    private enum RowState { Waiting, Working, Complete, Attention, Failed }
    /// <summary>
    /// One checklist line: a fixed 20 px icon slot, a title, and an optional muted detail clipped
    /// to two lines.
    /// </summary>
    private static Control StatusRow(string title, string? detail, RowState state)
    {
        Control icon = state switch
        {
            RowState.Working => Components.Spinner(15),
            RowState.Complete => Components.BadgeIcon("CheckMark", 18, Components.Green),
            RowState.Attention => Components.BadgeIcon("ErrorFill", 18, Components.Orange),
            RowState.Failed => Components.BadgeIcon("CrossFill", 18, Components.Red),
            _ => Components.Icon("Circle", 18, Components.Muted)
        };
        var slot = new Panel { Width = 20, Height = 20, Children = { icon } };
        var labels = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var name = Components.Text(title, 13);
        name.FontWeight = FontWeight.Medium;
        labels.Children.Add(name);
        if (detail is not null)
        {
            var text = Components.Text(detail, 11, Components.Muted);
            text.MaxLines = 2;
            labels.Children.Add(text);
        }
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("20,*"), ColumnSpacing = 13, Margin = new Thickness(0, 11) };
        row.Children.Add(slot);
        Grid.SetColumn(labels, 1);
        row.Children.Add(labels);
        return row;
    }

    /// <summary>
    /// Shared by the footer strip (showRetry true) and the SupportDownload page (false). In the
    /// failed case an empty Panel keeps the third column filled in place of the retry button, and
    /// no progress bar is shown.
    /// </summary>
    private Control SupportProgress(bool showRetry = true)
    {
        var failed = model.SupportError is not null;
        var title = Components.Text(Localizer.T(failed ? "setup.supportFailed" : "setup.preparingSupport"), 11);
        title.FontWeight = FontWeight.Medium;
        title.VerticalAlignment = VerticalAlignment.Center;
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        top.Children.Add(Components.Icon(failed ? "Warning" : "Package", 13, failed ? Components.Orange : Components.Muted));
        Grid.SetColumn(title, 1);
        top.Children.Add(title);
        Control trailing = failed
            ? (showRetry ? Components.Button(Localizer.T("setup.tryAgain"), model.RetryPreparation) : new Panel())
            : Components.Text(Localizer.T("setup.estimating"), 11, Components.Muted);
        trailing.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(trailing, 2);
        top.Children.Add(trailing);
        var stack = new StackPanel { Spacing = 5 };
        stack.Children.Add(top);
        if (!failed)
        {
            stack.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, MinHeight = 4 });
        }
        return new Border
        {
            Background = Brush.Parse("#1C808080"),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(11, 8),
            Child = stack
        };
    }

    private Button SupportEmailButton() =>
        Components.Button(Localizer.T("menu.emailSupport"), ComposeSupportEmail);

    /// <summary>
    /// Pairs a troubleshooter entry for the given reason key with the support email button.
    /// </summary>
    private Control SupportActions(string reason) =>
        Components.Row(Troubleshooter.Button(reason, "from setup guide"), SupportEmailButton());

    /// <summary>
    /// Builds the Preparing page with three checklist rows: system check, support runtime and
    /// listener. Extra actions appear below the rows when something needs help.
    /// </summary>
    private Control Preparation()
    {
        var error = model.PreparationError;
        var title = Localizer.T(error is null ? "setup.preparingTitle" : "setup.needsHelpTitle");
        var message = error ?? Localizer.T("setup.preparingMessage");
        // Working until the system check has run, then Complete if device support is available,
        // otherwise Attention with a detail explaining the requirement.
        var app = !model.HasCheckedSystem ? RowState.Working
            : model.IsAppleDeviceSupportAvailable ? RowState.Complete : RowState.Attention;
        var apple = !model.HasCheckedSystem ? Localizer.T("setup.checkingAppleSupport")
            : model.IsAppleDeviceSupportAvailable ? null : Localizer.T("setup.appleDevicesRequired");
        var runtime = model.Runtime.State switch
        {
            DeviceSupportState.Ready => RowState.Complete,
            DeviceSupportState.Failed => RowState.Failed,
            _ => RowState.Working,
        };
        // While not ready or failed, shows the remaining time when an estimate exists, otherwise
        // the runtime's own progress text. For an integer estimate of 125, minutes and seconds are
        // 2 and 5. An estimate of 0 is shown as 1 second through Math.Max.
        var runtimeDetail = model.Runtime.State switch
        {
            DeviceSupportState.Ready => null,
            DeviceSupportState.Failed => Localizer.T("setup.supportFailed"),
            _ when model.Runtime.EstimatedSecondsRemaining is { } seconds => seconds >= 60
                ? Localizer.F("setup.remainingMinutes", seconds / 60, seconds % 60)
                : Localizer.F("setup.remainingSeconds", Math.Max(seconds, 1)),
            _ => model.Runtime.Progress,
        };
        // Complete when listening, Failed on a listener error, Working once the runtime is ready,
        // otherwise Waiting. The row detail follows the same order.
        var listener = model.IsListening ? RowState.Complete
            : model.ListenerError is not null ? RowState.Failed
            : model.IsRuntimeReady ? RowState.Working : RowState.Waiting;
        var statuses = new StackPanel { Width = 430 };
        statuses.Children.Add(StatusRow(Localizer.T("setup.checkingPc"), apple, app));
        statuses.Children.Add(Components.Divider(33));
        statuses.Children.Add(StatusRow(Localizer.T("setup.preparingSupport"), runtimeDetail, runtime));
        statuses.Children.Add(Components.Divider(33));
        statuses.Children.Add(StatusRow(Localizer.F("setup.starting", "ZalreBex Companion"),
            model.ListenerError is not null ? Localizer.T("setup.connectionFailed")
            : listener == RowState.Waiting ? Localizer.T("setup.waitingForSupport") : null, listener));
        var stack = PhaseStack(24, Hero("Settings", Components.Accent, title, message, false), statuses);
        // A missing device app takes priority over a general error. The prominent button opens the
        // same Store listing URI that OpenAppleDevices falls back to.
        if (model.HasCheckedSystem && !model.IsAppleDeviceSupportAvailable)
        {
            var actions = Components.Row(
                Components.Prominent(Localizer.T("setup.getAppleDevices"), () => SupportEmail.Open(
                    "ms-windows-store://pdp/?ProductId=9NP83LWLPZ9K")),
                Troubleshooter.Button("device_not_detected", "from setup guide"),
                SupportEmailButton());
            actions.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(actions);
        }
        else if (error is not null)
        {
            // The troubleshooter reason depends on whether the runtime install itself failed.
            stack.Children.Add(Centered(SupportActions(
                    model.Runtime.State == DeviceSupportState.Failed
                        ? "support_install" : "app_cant_find")));
        }
        return stack;
    }
    /// <summary>
    /// Shows only the first available device. It also offers tips that open on their own while
    /// nothing has been detected.
    /// </summary>
    private Control AppleDevices()
    {
        var device = model.AvailableDevices.FirstOrDefault();
        var detected = device is not null;
        // Tips open on their own after 15 s without a detected device, unless the user chose
        // otherwise. The icon is hidden while tips are shown, so the page fits.
        var tipsVisible = showTips ?? (!detected && model.TimeInPhase > TimeSpan.FromSeconds(15));
        // Spacing is tighter while tips are shown, to help the taller page fit.
        var stack = PhaseStack(tipsVisible ? 14 : 20,
            Hero(detected ? "CheckFill" : "PhoneAndLaptop",
                detected ? Components.Green : Components.Accent,
                Localizer.T("setup.appleDevicesTitle"),
                detected ? Localizer.T("setup.appleDevicesConnected") : Localizer.T("setup.appleDevicesMessage"),
                false, withIcon: !tipsVisible));
        stack.Children.Add(PictureSteps.Create(430,
            new PictureSteps.Step("Usb", Localizer.T("setup.picPlugInUnlock")),
            new PictureSteps.Step("HandTap", Localizer.T("setup.picTapTrust")),
            new PictureSteps.Step("PhoneAndLaptop", Localizer.T("setup.picOpenAppleDevices"))));
        // An untrusted device gets an orange unlock prompt instead of a green confirmation.
        if (device is not null)
        {
            var status = Components.Row(
                Components.Icon(device.IsTrusted ? "CheckFill" : "Unlock", 13,
                    device.IsTrusted ? Components.Green : Components.Orange),
                Components.Medium(device.IsTrusted
                    ? Localizer.F("setup.deviceIsConnected", device.Name)
                    : Localizer.T("setup.deviceConnectedTapTrust"), 11,
                    device.IsTrusted ? Components.Green : Components.Orange));
            status.Spacing = 6;
            stack.Children.Add(new Border
            {
                Background = Components.Fill,
                CornerRadius = new CornerRadius(100),
                Padding = new Thickness(13, 7),
                Child = status,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }
        else
        {
            var spinner = Components.Row(Components.Spinner(14), Components.Text(Localizer.T("setup.waitingForAppleDevices"), 11, Components.Muted));
            spinner.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(spinner);
        }
        // Stores the opposite of what is currently visible, so the click always flips the view
        // even when the timer decided it. Render rebuilds because this phase is not excluded from
        // same-phase rebuilds.
        stack.Children.Add(Centered(Components.Link(Localizer.T(tipsVisible ? "setup.hideTips" : "setup.notShowingUp"), () => { showTips = !tipsVisible; Render(); })));
        if (tipsVisible)
        {
            var tips = new StackPanel { Spacing = 8 };
            foreach (var (icon, text) in new[]
            {
                ("Usb", Localizer.T("setup.tipCable")), ("Usb", Localizer.T("setup.tipPort")),
                ("Unlock", Localizer.T("setup.tipPrompts")), ("Refresh", Localizer.T("setup.tipReconnect"))
            })
            {
                var glyph = Components.Icon(icon, 12, Components.Muted);
                glyph.VerticalAlignment = VerticalAlignment.Top;
                glyph.Margin = new Thickness(0, 2, 0, 0);
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*"), ColumnSpacing = 8 };
                row.Children.Add(glyph);
                var tip = Components.Text(text, 11, Components.Muted);
                Grid.SetColumn(tip, 1);
                row.Children.Add(tip);
                tips.Children.Add(row);
            }
            stack.Children.Add(new Border
            {
                Background = Brush.Parse("#1C808080"),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 10),
                Width = 430,
                Child = tips
            });
        }
        return stack;
    }
    /// <summary>
    /// The title, message and icon are picked in the same order: device chooser first, then
    /// confirming a selection, then the device state kind.
    /// </summary>
    private Control ConnectDevice()
    {
        var state = model.DeviceState;
        var chooser = model.RequiresDeviceSelection && model.AvailableDevices.Count > 0;
        // This pattern only matches when Device is non-null, which is why the trusted message
        // below can dereference Device safely.
        var trusted = state is { Kind: DeviceStateKind.Connected, Device.IsTrusted: true };
        // A connected but untrusted device shares the unlock text with RequestingTrust. Failed and
        // any other kind fall to the check-failed text.
        var title = Localizer.T(chooser ? "setup.chooseDevice" :
            model.IsConfirmingDeviceSelection ? "setup.checkingDevice" : state.Kind switch
        {
            DeviceStateKind.Disconnected => "setup.connectDevice",
            DeviceStateKind.Connected when trusted => "setup.deviceConnected",
            DeviceStateKind.Connected or DeviceStateKind.RequestingTrust => "setup.unlockAndTrust",
            DeviceStateKind.TrustDenied => "setup.trustDenied",
            _ => "setup.checkFailed",
        });
        var message = chooser ? Localizer.T("setup.chooseDeviceMessage") :
            model.IsConfirmingDeviceSelection ? Localizer.T("setup.checkingDeviceMessage") : state.Kind switch
        {
            DeviceStateKind.Disconnected => Localizer.T("setup.connectDeviceMessage") + " " + Localizer.T("setup.connectDeviceAppleDevices"),
            DeviceStateKind.Connected when trusted => Localizer.F("setup.deviceConnectedMessage", state.Device!.Name),
            DeviceStateKind.Connected or DeviceStateKind.RequestingTrust => Localizer.T("setup.unlockAndTrustMessage"),
            DeviceStateKind.TrustDenied => Localizer.T("setup.trustDeniedMessage"),
            _ => state.Message ?? Localizer.T("setup.checkFailedMessage"),
        };
        var icon = chooser || model.IsConfirmingDeviceSelection ? "Phone" : state.Kind switch
        {
            DeviceStateKind.Disconnected => "Usb",
            DeviceStateKind.Connected when trusted => "CheckFill",
            DeviceStateKind.Connected or DeviceStateKind.RequestingTrust => "Unlock",
            _ => "Warning",
        };
        var color = chooser ? Components.Accent : trusted ? Components.Green
            : state.Kind is DeviceStateKind.TrustDenied or DeviceStateKind.Failed ? Components.Orange : Components.Accent;
        // Any pending confirm, scan or trust request puts a spinner badge on the hero icon.
        var busy = model.IsConfirmingDeviceSelection || model.IsScanningDevice || model.IsRequestingTrust;
        var stack = PhaseStack(28, Hero(icon, color, title, message, busy));
        // The picker appears whenever selection is required, even with no devices, in which case
        // it shows a connect prompt. Otherwise a badge shows the state's device, or else the
        // selected one.
        if (model.RequiresDeviceSelection)
        {
            stack.Children.Add(DevicePicker());
        }
        else if ((state.Device ?? model.SelectedDevice) is { } device)
        {
            // The badge is not shown as trusted while a selection is still being confirmed.
            var displayTrusted = device.IsTrusted && !model.IsConfirmingDeviceSelection;
            var badgeColor = displayTrusted ? Components.Green : Components.Muted;
            var badgeText = Components.Row(
                Components.Icon(displayTrusted ? "CheckFill" : "Usb", 13, badgeColor),
                Components.Medium(device.Name, 11, badgeColor));
            badgeText.Spacing = 6;
            var badge = new Border
            {
                Background = Components.Fill,
                CornerRadius = new CornerRadius(100),
                Padding = new Thickness(13, 7),
                Child = badgeText,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var content = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
            content.Children.Add(badge);
            // Switching devices is offered only when there is more than one to pick from.
            if (model.AvailableDevices.Count > 1)
                content.Children.Add(Centered(Components.Link(Localizer.T("setup.chooseDifferentDevice"), model.ChooseDifferentDevice)));
            stack.Children.Add(content);
        }
        return stack;
    }
    /// <summary>
    /// One full-width button per available device; clicking one calls SelectDevice with that
    /// device. A device without an identifier shows a localized unknown label.
    /// </summary>
    private Control DevicePicker()
    {
        var list = new StackPanel { Spacing = 8, Width = 430 };
        if (model.AvailableDevices.Count == 0)
        {
            var empty = Components.Row(
                Components.Icon("Usb", 13, Components.Muted),
                Components.Text(Localizer.T("setup.connectDevice"), 13, Components.Muted));
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Margin = new Thickness(0, 12);
            list.Children.Add(empty);
            return list;
        }
        foreach (var device in model.AvailableDevices)
        {
            var text = new StackPanel { Spacing = 2 };
            text.Children.Add(Components.Medium(device.Name, 13));
            var identifier = Components.Text(device.Identifier ?? Localizer.T("setup.unknownIdentifier"), 11, Components.Muted);
            identifier.FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace");
            text.Children.Add(identifier);
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
            row.Children.Add(Components.Icon("Phone", 16, Components.Muted));
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            var chevron = Components.Icon("Chevron", 12, Components.Tertiary);
            Grid.SetColumn(chevron, 2);
            row.Children.Add(chevron);
            var button = new Button
            {
                Content = row, Padding = new Thickness(12), CornerRadius = new CornerRadius(12),
                Background = Components.Fill, BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // Copied into a local so each click handler captures its own device.
            var selected = device;
            AutomationProperties.SetName(button, device.Name);
            button.Click += (_, _) => model.SelectDevice(selected);
            list.Children.Add(button);
        }
        return list;
    }
    /// <summary>
    /// Hero switches to a green check once developer mode is ready. The four picture steps stay
    /// visible in both states.
    /// </summary>
    private Control DeveloperMode()
    {
        var done = model.DeveloperModeReady;
        var stack = PhaseStack(24,
            Hero(done ? "CheckFill" : "Phone", done ? Components.Green : Components.Accent,
                Localizer.T("setup.developerModeTitle"),
                Localizer.T(done ? "setup.developerModeEnabled" : "setup.developerModeRequired"), false),
            PictureSteps.Create(470,
                new PictureSteps.Step("Settings", Localizer.T("setup.picSettings")),
                new PictureSteps.Step("Lock", Localizer.T("setup.picPrivacy")),
                new PictureSteps.Step("Code", Localizer.T("setup.picDeveloperMode")),
                new PictureSteps.Step("Refresh", Localizer.T("setup.picRestart"))));
        // Toggles the explanation and re-renders; the flag resets when the phase changes.
        stack.Children.Add(Centered(Components.Link(Localizer.T(showWhy ? "setup.hideExplanation" : "setup.whyRequired"), () => { showWhy = !showWhy; Render(); })));
        if (showWhy)
        {
            var why = Components.Text(Localizer.T("setup.whyExplanation"), 11, Components.Muted);
            why.TextAlignment = TextAlignment.Center;
            why.MaxWidth = 440;
            why.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(why);
        }
        return stack;
    }
    /// <summary>
    /// Precedence is failed, then complete, then in progress, for the icon, the color and the
    /// title. The body shows the error text whenever there is one.
    /// </summary>
    private Control SupportDownload()
    {
        var failed = model.SupportError is not null;
        var complete = model.IsSupportComplete;
        var stack = PhaseStack(26,
            Hero(failed ? "Warning" : complete ? "CheckFill" : "Package",
                failed ? Components.Orange : complete ? Components.Green : Components.Accent,
                Localizer.T(failed ? "setup.supportNeedsHelp" :
                    complete ? "setup.supportReady" : "setup.finishingSupport"),
                model.SupportError ?? Localizer.T(complete ? "setup.supportReadyMessage" : "setup.finishingSupportMessage")));
        // Built without its retry button, because this page adds its own support actions and the
        // footer has Try again.
        var progress = SupportProgress(false);
        progress.Width = 430;
        stack.Children.Add(progress);
        if (failed) stack.Children.Add(Centered(SupportActions("support_install")));
        return stack;
    }
    /// <summary>
    /// Shows the pairing PIN large and selectable, with a waiting indicator below it.
    /// </summary>
    private Control Pairing()
    {
        var pin = model.PairingPin;
        var label = Components.Medium(Localizer.T("setup.verificationCode"), 11, Components.Muted);
        label.FontWeight = FontWeight.Medium;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        var role = Components.Text(Localizer.T("setup.verificationNote"), 11, Components.Muted);
        role.HorizontalAlignment = HorizontalAlignment.Center;
        var code = new Border
        {
            Background = Brush.Parse("#2A808080"), CornerRadius = new CornerRadius(12), Padding = new Thickness(0, 19), Width = 390,
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    label,
                    new SelectableTextBlock
                    {
                        Text = pin.Length == 6 ? pin[..3] + " " + pin[3..] : pin,
                        FontSize = 38, FontWeight = FontWeight.SemiBold, LetterSpacing = 5,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        FontFeatures = Avalonia.Media.FontFeatureCollection.Parse("tnum")
                    },
                    role
                }
            }
        };
        var progress = Components.Row(Components.Spinner(14), Components.Text(Localizer.T("setup.waitingForZalreBex"), 11, Components.Muted));
        progress.HorizontalAlignment = HorizontalAlignment.Center;
        return PhaseStack(24,
            Hero("PhoneAndLaptop", Components.Accent, Localizer.T("setup.pairTitle"), Localizer.T("setup.pairMessage")),
            code, progress);
    }
    /// <summary>
    /// Final page. It names the first connected client, offers pairing another device, and repeats
    /// the tray hint when the remote step was skipped.
    /// </summary>
    private Control Ready()
    {
        var stack = PhaseStack(26,
            Hero("CheckFill", Components.Green, Localizer.T("setup.readyTitle"), Localizer.T("setup.readyMessage")));
        var paired = model.ConnectedClients.FirstOrDefault();
        if (paired is not null)
        {
            var row = Components.Row(Components.Icon("Phone", 13, Components.Muted),
                Components.Medium(Localizer.F("setup.pairedWith", paired), 11, Components.Muted));
            row.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(row);
        }
        var another = Components.Button(Localizer.T("setup.pairAnother"), model.BeginPairingAnotherDevice);
        another.MinHeight = 32;
        another.Padding = new Thickness(18, 6);
        stack.Children.Add(Centered(another));
        if (model.SkippedRemoteDevice) stack.Children.Add(TrayPathHint.Create());
        return stack;
    }

    private static Control Centered(Control control)
    {
        control.HorizontalAlignment = HorizontalAlignment.Center;
        return control;
    }

    /// <summary>
    /// Builds the details overlay from current model state and replaces any earlier sheet. It is
    /// called from the header link, from Render while open, and after copying diagnostics.
    /// </summary>
    private void ShowDetails()
    {
        // The theme is read at build time, so colors follow a theme switch on the next rebuild.
        bool dark = ActualThemeVariant == ThemeVariant.Dark;
        var close = Default(Components.Button(Localizer.T("setup.done"),
            () => sheetLayer.IsVisible = false));
        var headerLabel = Components.Medium(Localizer.T("setup.details"), 15);
        headerLabel.VerticalAlignment = VerticalAlignment.Center;
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(20) };
        header.Children.Add(headerLabel);
        Grid.SetColumn(close, 1);
        header.Children.Add(close);
        var status = new StackPanel { Margin = new Thickness(10, 0) };
        // Adds a divider before each row except the first.
        void Row(string key, string value)
        {
            if (status.Children.Count > 0) status.Children.Add(Components.Divider());
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 9) };
            row.Children.Add(Components.Text(key, 12));
            var v = Components.Text(value, 12, Components.Muted);
            Grid.SetColumn(v, 1);
            row.Children.Add(v);
            status.Children.Add(row);
        }
        Row(Localizer.T("setup.detailAppleDevices"), Localizer.T(!model.HasCheckedSystem ? "setup.valueChecking"
            : model.IsAppleDeviceSupportAvailable ? "setup.valueReady" : "setup.valueRequired"));
        Row(Localizer.T("setup.detailSupport"), Localizer.T(model.IsRuntimeReady ? "setup.valueReady" : "setup.valuePreparing"));
        Row(Localizer.T("setup.detailConnection"), Localizer.T(model.IsListening ? "setup.valueActive" : "setup.valueNotActive"));
        Row(Localizer.T("setup.detailDevice"), model.DeviceState.Device?.Name ?? Localizer.T("setup.valueNotConnected"));
        Row(Localizer.T("setup.detailMobileApp"), Localizer.T(model.HasMobilePairing ? "setup.valuePaired" : "setup.valueWaiting"));
        var stack = new StackPanel { Spacing = 18, Margin = new Thickness(20) };
        stack.Children.Add(GroupBox(Localizer.T("setup.status"), status));
        // A support error is shown in preference to a preparation error; with neither, the group
        // is omitted.
        if ((model.SupportError ?? model.PreparationError) is { } recentIssue)
        {
            var issueText = Components.Text(recentIssue, 11, Components.Muted);
            issueText.Margin = new Thickness(10);
            stack.Children.Add(GroupBox(Localizer.T("setup.recentIssue"), issueText));
        }
        var tips = new StackPanel { Spacing = 8, Margin = new Thickness(10) };
        foreach (var (icon, text) in new[]
        {
            ("Unlock", Localizer.T("setup.tipUnlocked")), ("Usb", Localizer.T("setup.tipDataCable")), ("Wifi", Localizer.T("setup.tipSameNetwork"))
        })
        {
            var row = Components.Row(Components.Icon(icon, 12, Components.Muted), Components.Text(text, 11, Components.Muted));
            row.Spacing = 7;
            tips.Children.Add(row);
        }
        stack.Children.Add(GroupBox(Localizer.T("setup.ifWaiting"), tips));
        // After copying, the sheet is rebuilt so the button shows its copied label.
        var copy = Components.Button(Localizer.T(diagnosticsCopied ? "setup.diagnosticsCopied" : "setup.copyDiagnostics"), async () =>
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null) await clipboard.SetTextAsync(model.DiagnosticsText(int.MaxValue));
            diagnosticsCopied = true;
            ShowDetails();
        });
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(16) };
        footer.Children.Add(copy);
        var contact = Components.Button(Localizer.T("setup.contactSupport"), ComposeSupportEmail);
        Grid.SetColumn(contact, 1);
        footer.Children.Add(contact);
        var sheetGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto") };
        sheetGrid.Children.Add(header);
        AddRow(sheetGrid, Components.Divider(), 1);
        AddRow(sheetGrid, new ScrollViewer { Content = stack }, 2);
        AddRow(sheetGrid, Components.Divider(), 3);
        AddRow(sheetGrid, footer, 4);
        // Hangs from just under the 54 px header and leaves a 24 px gap at the bottom, with at
        // least 300 px. A window 540 high gives 462; one 350 high gives 272, raised to 300.
        var sheet = new Border
        {
            Width = 480,
            MaxHeight = Math.Max(300, Bounds.Height - 54 - 24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 54, 0, 0),
            CornerRadius = new CornerRadius(0, 0, 10, 10),
            Background = Brush.Parse(dark ? "#2C2C2C" : "#FBFBFB"),
            Child = sheetGrid,
            BoxShadow = BoxShadows.Parse("0 8 32 0 #55000000")
        };
        // The scrim is added first so the sheet draws over it; clearing first stops repeated calls
        // from stacking sheets.
        sheetLayer.Children.Clear();
        var scrim = new Border { Background = Brush.Parse(dark ? "#66000000" : "#33000000") };
        sheetLayer.Children.Add(scrim);
        sheetLayer.Children.Add(sheet);
        sheetLayer.IsVisible = true;
        // Focus moves to Done, so Enter closes the sheet straight away.
        close.Focus();
    }

    /// <summary>
    /// A small titled section with a filled, rounded body, used for each part of the details sheet.
    /// </summary>
    private static Control GroupBox(string title, Control content)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(Components.Medium(title, 11));
        stack.Children.Add(new Border { Background = Components.Fill, CornerRadius = new CornerRadius(6), Child = content });
        return stack;
    }

    /// <summary>
    /// Click handler. It copies the PIN when a clipboard is available, shows the copied label, then
    /// after 2 s clears the flag and renders again. If the phase changed in the meantime, that
    /// Render just repaints the new phase.
    /// </summary>
    private async void CopyCode()
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null) await clipboard.SetTextAsync(model.PairingPin);
        codeCopied = true;
        Render();
        await Task.Delay(2000);
        codeCopied = false;
        Render();
    }

    /// <summary>
    /// Passes the DiagnosticsText method itself rather than a string, so the text is produced by
    /// the email helper.
    /// </summary>
    private void ComposeSupportEmail() =>
        SupportEmail.ComposeAsync(this, model.DiagnosticsText);

    /// <summary>
    /// Looks in the per-user package repository key for a subkey whose name starts with the app's
    /// package prefix. If found, the app is launched through shell:AppsFolder; otherwise the Store
    /// listing opens.
    /// </summary>
    private static void OpenAppleDevices()
    {
        bool installed = false;
        try
        {
            using var packages = Registry.CurrentUser.OpenSubKey(
                @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
            // A missing key leaves packages null, so the comparison with true yields false.
            installed = packages?.GetSubKeyNames().Any(name =>
                name.StartsWith("AppleInc.AppleDevices_", StringComparison.Ordinal)) == true;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Treat an inaccessible package registry as "not installed" and
            // fall through to the Store below.
        }
        // Logs which path is taken before launching.
        DiagnosticLog.Append($"Setup: Opening Apple Devices ({(installed ? "installed" : "not installed, opening Store")})");
        if (installed)
            SupportEmail.Open(@"shell:AppsFolder\AppleInc.AppleDevices_nzyj5cx40ttqa!App");
        else
            SupportEmail.Open("ms-windows-store://pdp/?ProductId=9NP83LWLPZ9K");
    }

    /// <summary>
    /// The intro is shown until the user chooses to set up; the guide replaces it within the same
    /// phase.
    /// </summary>
    private Control RemoteDeviceStep() => remoteGuideOpen ? RemoteGuide() : RemoteIntro();

    /// <summary>
    /// Static intro page: pictogram, hero text without an icon, requirement chips and the tray
    /// hint.
    /// </summary>
    private static Control RemoteIntro()
    {
        var stack = PhaseStack(18,
            new RemoteLinkPictogram(Localizer.T("setup.remotePictogram")),
            Hero("Globe", Components.Accent, Localizer.T("setup.remoteTitle"), Localizer.T("setup.remoteMessage"), false, false));
        var chips = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, ItemSpacing = 8, LineSpacing = 8 };
        chips.Children.Add(Chip("Phone", Localizer.T("setup.remoteNeedsIos")));
        chips.Children.Add(Chip("Wifi", Localizer.T("setup.remoteNeedsWifi")));
        chips.Children.Add(Chip("Globe", Localizer.T("setup.remoteNeedsVpn")));
        stack.Children.Add(chips);
        var trayHint = TrayPathHint.Create();
        trayHint.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(trayHint);
        return stack;
    }

    /// <summary>
    /// Rounded pill with an icon and short text, used for the remote requirements.
    /// </summary>
    private static Control Chip(string icon, string text)
    {
        var content = Components.Row(Components.Icon(icon, 12, Components.Muted), Components.Medium(text, 11));
        content.Spacing = 6;
        return new Border { Background = Components.Fill, CornerRadius = new CornerRadius(100), Padding = new Thickness(12, 6), Child = content };
    }

    /// <summary>
    /// Hosts the remote-device panel. Its callback finishes the step on success; otherwise it
    /// returns to the intro.
    /// </summary>
    private Control RemoteGuide()
    {
        return new RemoteDevicePanel(backend, finished =>
        {
            if (finished) model.FinishRemoteDevice();
            else ShowRemoteStep(false);
        })
        {
            MaxWidth = 580, Margin = new Thickness(44, 18), VerticalAlignment = VerticalAlignment.Top
        };
    }

    private void OpenRemoteGuide() => ShowRemoteStep(true);

    /// <summary>
    /// Sets the view flag and then replaces the content directly, because Render does not rebuild
    /// RemoteDevice within the same phase. Render then refreshes the footer, whose Back button and
    /// phase buttons depend on remoteGuideOpen.
    /// </summary>
    private void ShowRemoteStep(bool guide)
    {
        remoteGuideOpen = guide;
        phaseHost.Content = RemoteDeviceStep();
        AnimatePhaseIn();
        Render();
    }

    /// <summary>
    /// Static guide with a mockup and three picture steps. Render leaves it in place for as long as
    /// the phase lasts.
    /// </summary>
    private Control Wireless()
    {
        return PhaseStack(18,
            Hero("Wifi", Components.Accent, Localizer.T("setup.wirelessTitle"), Localizer.T("setup.wirelessLead"), false, false),
            new AppleDevicesMockup(),
            PictureSteps.Create(430,
                new PictureSteps.Step("Usb", Localizer.T("setup.picPlugIn")),
                new PictureSteps.Step("PhoneAndLaptop", Localizer.T("setup.picOpenAppleDevices")),
                new PictureSteps.Step("CheckMark", Localizer.T("setup.picTickWifi"))));
    }
}
