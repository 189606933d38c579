/*
 * Runs the whole update flow in one dialog by rebuilding its heading, detail text, body and button
 * row in place at each stage. CheckAsync asks the update service for an update, then shows either
 * the release notes or an up-to-date message. Choosing install starts DownloadAsync, which fills a
 * progress bar and then offers to start the installer and quit through the supplied callback.
 * Every stage, errors included, goes through SetButtons, so no buttons carry over from an earlier
 * stage. The download token source is shared by the cancel button and the window's Closed handler,
 * so closing the window during a download stops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;

namespace ZalreBex.Desktop.Views;

internal sealed class UpdateWindow : Window
{
    private readonly UpdateService updates;
    /// <summary>
    /// Supplied by the owner and awaited only after the installer has been started.
    /// </summary>
    private readonly Func<Task> quitForUpdate;
    private readonly TextBlock heading = Components.Medium("", 13);
    private readonly TextBlock detail = Components.Text("", 12);
    private readonly ContentControl body = new();
    /// <summary>
    /// Three columns: an optional primary button on the left, a stretching gap, and the remaining
    /// actions packed on the right.
    /// </summary>
    private readonly Grid buttons = new() { ColumnDefinitions = new("Auto,*,Auto") };
    /// <summary>
    /// Null until the first download starts and replaced by each new download; the cancel button
    /// and the Closed handler both cancel it.
    /// </summary>
    private CancellationTokenSource? download;

    public UpdateWindow(UpdateService updates, Func<Task> quitForUpdate)
    {
        this.updates = updates;
        this.quitForUpdate = quitForUpdate;
        Title = Localizer.T("update.title");
        Icon = AppAssets.AppIcon;
        Width = 620;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new("Segoe UI Variable Text, Segoe UI, sans-serif");
        WindowEffects.Apply(this);

        var logo = new Image { Source = AppAssets.AppIconImage, Width = 64, Height = 64, VerticalAlignment = VerticalAlignment.Top };
        var text = new StackPanel { Spacing = 8 };
        text.Children.Add(heading);
        text.Children.Add(detail);
        text.Children.Add(body);
        text.Children.Add(buttons);
        buttons.Margin = new(0, 8, 0, 0);
        var grid = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 18, Margin = new(20) };
        grid.Children.Add(logo);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        Content = grid;
        // Closing during a download cancels it; DownloadAsync's cancellation catch then only calls
        // Close again.
        Closed += (_, _) => download?.Cancel();
    }

    public async Task CheckAsync()
    {
        heading.Text = Localizer.T("update.checking");
        detail.Text = "";
        body.Content = new ProgressBar { IsIndeterminate = true, Height = 4, MinHeight = 4 };
        SetButtons(null, Components.Button(Localizer.T("update.cancel"), Close));
        try
        {
            // A null result means there is no newer update to offer.
            var update = await updates.CheckAsync(userInitiated: true);
            if (update is not null)
            {
                ShowAvailable(update);
                return;
            }
            heading.Text = Localizer.T("update.upToDate");
            detail.Text = Localizer.F("update.upToDateDetail", "ZalreBex Companion", AppInfo.Version);
            body.Content = null;
            SetButtons(null, Default(Components.Prominent(Localizer.T("update.ok"), Close)));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidDataException or KeyNotFoundException or InvalidOperationException)
        {
            // Only the listed network, parsing and data exceptions become a failed-check message;
            // any other exception reaches the caller of CheckAsync.
            DiagnosticLog.Append($"Update check failed: {ex.Message}");
            ShowError(Localizer.T("update.checkFailed"));
        }
    }

    public void ShowAvailable(UpdateInfo update)
    {
        heading.Text = Localizer.F("update.available", "ZalreBex Companion");
        // Compare turns the new and installed version and build into the two labels shown in the
        // detail text.
        var (newText, currentText) = VersionLabel.Compare(update.Version, update.Build, AppInfo.Version, AppInfo.Build);
        detail.Text = Localizer.F("update.availableDetail", "ZalreBex Companion", newText, currentText);
        var notesPanel = new StackPanel { Spacing = 6, Margin = new(0, 6, 0, 0) };
        notesPanel.Children.Add(Components.Medium(Localizer.T("update.releaseNotes"), 12));
        notesPanel.Children.Add(new Border
        {
            Background = Components.Fill,
            BorderBrush = Components.Separator,
            BorderThickness = new(1),
            CornerRadius = new(6),
            Height = 170,
            Padding = new(12, 10),
            Child = new ScrollViewer
            {
                Content = new SelectableTextBlock
                {
                    Text = string.IsNullOrWhiteSpace(update.ReleaseNotes) ? Localizer.T("update.defaultNotes") : update.ReleaseNotes,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                }
            }
        });
        body.Content = notesPanel;
        // Skip records the update with the service before closing, and Later closes without
        // recording anything. Install discards the download task, so DownloadAsync's own catches
        // must handle its failures.
        SetButtons(Components.Button(Localizer.T("update.skip"), () => { updates.Skip(update); Close(); }),
            Components.Button(Localizer.T("update.later"), Close),
            Default(Components.Prominent(Localizer.T("update.install"), () => _ = DownloadAsync(update))));
    }

    private async Task DownloadAsync(UpdateInfo update)
    {
        heading.Text = Localizer.T("update.downloading");
        detail.Text = $"ZalreBex Companion {update.Version}";
        // The range is 0 to 1 because progress arrives as a fraction of the total.
        var bar = new ProgressBar { Height = 4, MinHeight = 4, Minimum = 0, Maximum = 1 };
        var amount = Components.Text("", 11, Components.Muted);
        body.Content = new StackPanel { Spacing = 6, Children = { bar, amount } };
        download = new();
        SetButtons(null, Components.Button(Localizer.T("update.cancel"), () => download.Cancel()));
        try
        {
            var installer = await updates.DownloadAsync(update, new Progress<(long Value, long Total)>(p =>
            {
                // A total of 0 or less leaves the bar at 0 instead of dividing by it. For example,
                // 12,500,000 of 50,000,000 bytes gives 0.25 and the labels 12.5 and 50.0.
                bar.Value = p.Total > 0 ? (double)p.Value / p.Total : 0;
                amount.Text = Localizer.F("update.progress", (p.Value / 1_000_000.0).ToString("F1"), (p.Total / 1_000_000.0).ToString("F1"));
            }), download.Token);
            heading.Text = Localizer.T("update.ready");
            detail.Text = Localizer.F("update.readyDetail", "ZalreBex Companion", VersionLabel.Compare(update.Version, update.Build, AppInfo.Version, AppInfo.Build).Feed);
            body.Content = null;
            // The installer is started before quitForUpdate is awaited, so it runs while the app
            // exits.
            SetButtons(null, Default(Components.Prominent(Localizer.T("update.installRelaunch"), async () =>
            {
                UpdateService.Install(installer);
                await quitForUpdate();
            })));
        }
        catch (OperationCanceledException) when (download.IsCancellationRequested)
        {
            // This catch applies only when the user or the window cancelled. A
            // TaskCanceledException raised while the token is untouched, such as a timeout, fails
            // this filter and is reported by the next catch.
            Close();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException)
        {
            DiagnosticLog.Append($"Update download failed: {ex.Message}");
            // InvalidDataException messages are shown verbatim, and other failures get the generic
            // localized text.
            ShowError(ex is InvalidDataException ? ex.Message : Localizer.T("update.downloadFailed"));
        }
    }

    private void ShowError(string text)
    {
        heading.Text = Localizer.T("update.error");
        this.detail.Text = text;
        body.Content = null;
        SetButtons(null, Default(Components.Prominent(Localizer.T("update.ok"), Close)));
    }

    /// <summary>
    /// Clearing first lets each stage replace the previous buttons, and the secondary buttons keep
    /// their given order in column 2.
    /// </summary>
    private void SetButtons(Button? primary = null, params Button[] secondary)
    {
        buttons.Children.Clear();
        if (primary is not null) buttons.Children.Add(primary);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var button in secondary) actions.Children.Add(button);
        Grid.SetColumn(actions, 2);
        buttons.Children.Add(actions);
    }

    /// <summary>
    /// Makes the button respond to Enter and returns the same instance, so calls can wrap it
    /// inline.
    /// </summary>
    private static Button Default(Button button)
    {
        button.IsDefault = true;
        return button;
    }
}
