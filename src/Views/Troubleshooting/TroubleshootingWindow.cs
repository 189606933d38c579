using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Services.Troubleshooting;
using ZalreBex.Desktop.Localization;

namespace ZalreBex.Desktop.Views.Troubleshooting;

/// <summary>
/// The issue-specific troubleshooting window. Its own window, not a
/// navigation page, so it stays open next to the device screen it is helping
/// with. One window at a time: re-opening brings it to the front instead of
/// stacking another.
/// </summary>
internal sealed class TroubleshootingWindow : Window
{
    readonly IDeviceBackend backend;
    readonly TroubleshootEngine engine;
    readonly ContentControl header = new();
    readonly ScrollViewer scroll = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

    /// <summary>Search box contents, kept across problem and back.</summary>
    string? query;

    public TroubleshootingWindow(IDeviceBackend backend, TroubleshootEngine engine)
    {
        this.backend = backend;
        this.engine = engine;

        Title = Localizer.T("troubleshoot.title");
        Width = 620;
        Height = 720;
        MinWidth = 480;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, sans-serif");
        Icon = AppAssets.AppIcon;
        WindowEffects.Apply(this);

        var body = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        body.Children.Add(header);
        Grid.SetRow(scroll, 1);
        body.Children.Add(scroll);
        Content = body;

        // Escape goes back to the start page while a problem is showing.
        KeyDown += (_, e) =>
        {
            // Only consumed on a problem page, so Escape on the start page passes through
            // unhandled.
            if (e.Key == Key.Escape && scroll.Content is ProblemPage)
            {
                e.Handled = true;
                ShowStart();
            }
        };

        ShowStart();
    }

    public void ShowStart()
    {
        header.Content = TroubleshootStyle.Header(null);
        var page = new StartPage(engine,
            () => HostStatus.From(backend.Status)?.RemoteEnabled ?? false,
            open: Open,
            contactSupport: ContactSupport,
            initial: query);
        scroll.Content = page;
        // Each page swap resets the scroll to the top so the new page doesn't open partway down.
        scroll.Offset = default;
        DetachQuery(page);
    }

    public void Open(Problem problem, string source)
    {
        // Captured before the start page is replaced, so the search text survives the trip to the
        // problem and back.
        if (scroll.Content is StartPage start) query = start.Query;

        var back = Components.Link("‹  " + Localizer.T("troubleshoot.back"), ShowStart, Brushes.White);
        back.FontSize = 13;
        header.Content = TroubleshootStyle.Header(back);

        var session = new ProblemSession(engine, problem, source);
        scroll.Content = new ProblemPage(session, ContactSupport);
        scroll.Offset = default;
        // The check is started without awaiting, so the page shows at once and fills in as the
        // session reports.
        session.CheckAsync();
    }

    void DetachQuery(StartPage start) =>
        start.DetachedFromVisualTree += (_, _) => query = start.Query;

    /// <summary>Composes a support e-mail with captured diagnostics and the troubleshooting log,
    /// each cut to the same number of newest lines so the link stays short enough.</summary>
    void ContactSupport() =>
        SupportEmail.ComposeAsync(this, entries => SupportDiagnostics.Capture(backend, entries) + "\n" + engine.Log.Text(entries));
}
