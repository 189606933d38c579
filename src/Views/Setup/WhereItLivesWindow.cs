/*
 * Shows a borderless, topmost, transparent window that points at the taskbar. It holds an arrow
 * docked on the taskbar's side and a card with a drawn taskbar sketch and a dismiss button.
 * Present picks a screen, and the constructor reads that screen's bounds and working area through
 * TrayLocation to get the taskbar edge and a target point. Opened and SizeChanged call Place, and
 * a 33 ms timer drives Animate from a stopwatch, so the bounce and pulse follow real time rather
 * than a tick count. A static field holds the one current overlay, which Present replaces and
 * Dismiss closes.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;

using ZalreBex.Desktop.Views.Icons;
namespace ZalreBex.Desktop.Views.Setup;

/// <summary>
/// A transparent overlay shown as setup's window closes: an arrow points
/// toward where the Companion's icon will appear, with a card saying so.
///
/// It is deliberately a window of its own — the setup window is about to
/// close, and this has to outlive it.
/// </summary>
internal sealed partial class WhereItLivesWindow : Window
{
    /// <summary>
    /// The one overlay on screen, or null; it is cleared in Closed only when the closing window is
    /// still this one.
    /// </summary>
    private static WhereItLivesWindow? current;

    /// <summary>
    /// Running from construction, it gives Animate elapsed seconds, so a late tick skips ahead
    /// instead of slowing the motion.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// Applied to the arrow's border and moved by Animate; pulse scales the ring around the sketch
    /// icon.
    /// </summary>
    private readonly TranslateTransform bounce = new();
    private readonly ScaleTransform pulse = new();
    private readonly Ellipse ring = new() { Width = 26, Height = 26, Stroke = Components.Accent, StrokeThickness = 2 };
    private readonly Control arrow;
    private readonly TaskbarEdge edge;
    private readonly PixelPoint target;
    private readonly PixelRect work;

    private WhereItLivesWindow(Avalonia.Platform.Screen screen)
    {
        work = screen.WorkingArea;
        edge = TrayLocation.Edge(screen.Bounds, work);
        target = TrayLocation.Target(screen.Bounds, work, screen.Scaling);

        WindowDecorations = WindowDecorations.None;
        Topmost = true;
        ShowInTaskbar = false;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // 376 is the card's 360 width plus its 8 margin on each side; when the taskbar is on the
        // left or right, the arrow docks beside the card and adds its 34, giving 410.
        Width = 376 + (edge is TaskbarEdge.Left or TaskbarEdge.Right ? 34 : 0);
        SizeToContent = SizeToContent.Height;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Background = Brushes.Transparent;
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, sans-serif");
        Title = Localizer.T("setup.livesHereTitle");

        arrow = Arrow();

        var panel = new DockPanel();
        // Bottom, and any edge not listed, docks the arrow below the card.
        DockPanel.SetDock(arrow, edge switch
        {
            TaskbarEdge.Top => Dock.Top,
            TaskbarEdge.Left => Dock.Left,
            TaskbarEdge.Right => Dock.Right,
            _ => Dock.Bottom,
        });
        panel.Children.Add(arrow);
        panel.Children.Add(Card());
        Content = panel;

        timer.Tick += (_, _) => Animate(clock.Elapsed.TotalSeconds);
        Opened += (_, _) =>
        {
            Place();
            // If Motion.Enabled is false the timer never starts, and the arrow and ring keep their
            // starting transforms.
            if (Motion.Enabled)
                timer.Start();
        };
        SizeChanged += (_, _) => Place();
        Closed += (_, _) =>
        {
            timer.Stop();
            // The reference check keeps an older overlay that closes late from clearing a newer
            // one.
            if (ReferenceEquals(current, this))
                current = null;
        };
    }

    public static void Present(Window owner)
    {
        // Any overlay already showing is closed first, so at most one exists.
        Dismiss();
        // Without a primary screen (as under X11) the first screen stands in, as in TrayPlacement;
        // with no screen at all there is nothing to measure against, so nothing is shown.
        var screen = owner.Screens.Primary ?? owner.Screens.All.FirstOrDefault();
        if (screen is null) return;

        DiagnosticLog.Append("Setup: showing where the Companion lives");
        current = new WhereItLivesWindow(screen);
        current.Show();
    }

    /// <summary>
    /// Does nothing when no overlay is showing.
    /// </summary>
    public static void Dismiss() => current?.Close();

    private Control Card()
    {
        var icon = new Avalonia.Controls.Image
        {
            Source = AppAssets.AppIconImage,
            Width = 40,
            Height = 40,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var title = Components.Medium(Localizer.T("setup.livesHereTitle"), 15, Brushes.White);
        title.VerticalAlignment = VerticalAlignment.Center;

        var head = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        head.Children.Add(icon);
        head.Children.Add(title);

        var body = Components.Text(Localizer.T("setup.livesHereText"), 12, Brush.Parse("#B8BBC4"));

        // Close dismisses the overlay; IsDefault lets Enter activate the button.
        var button = Components.Prominent(Localizer.T("setup.gotIt"), Close);
        button.MinWidth = 90;
        button.MinHeight = 30;
        button.IsDefault = true;
        button.HorizontalAlignment = HorizontalAlignment.Right;

        return new Border
        {
            Background = Brush.Parse("#F2202024"),
            BorderBrush = Brush.Parse("#3A3A42"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16),
            Margin = new Thickness(8),
            Width = 360,
            BoxShadow = BoxShadows.Parse("0 8 24 0 #66000000"),
            Child = new StackPanel { Spacing = 12, Children = { head, body, TaskbarSketch(), button } },
        };
    }

    /// <summary>
    /// A drawn cut of the taskbar, with the Companion's icon ringed by a pulse.
    /// </summary>
    private Control TaskbarSketch()
    {
        var icon = new Avalonia.Controls.Image
        {
            Source = AppAssets.Logo, Width = 16, Height = 16,
        };
        // Scaling from the centre makes the ring grow outward around the logo, which sits over it
        // in the same 30×30 panel.
        ring.RenderTransform = pulse;
        ring.RenderTransformOrigin = RelativePoint.Center;
        var landing = new Panel { Width = 30, Height = 30, Children = { ring, icon } };
        foreach (var centred in new Control[] { ring, icon })
        {
            centred.HorizontalAlignment = HorizontalAlignment.Center;
            centred.VerticalAlignment = VerticalAlignment.Center;
        }

        var chevron = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(5),
            Background = Brush.Parse("#2E2E36"),
            Child = Components.Icon("ChevronUp", 10, Brushes.White),
        };

        // The time is read once when the sketch is built and is not updated afterwards.
        var clock = Components.Text(System.DateTime.Now.ToShortTimeString(), 11, Brushes.White);
        clock.VerticalAlignment = VerticalAlignment.Center;

        var strip = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                chevron,
                Components.Icon("Wifi", 14, Brushes.White),
                landing,
                clock,
            },
        };
        foreach (var c in strip.Children)
            c.VerticalAlignment = VerticalAlignment.Center;

        return new Border
        {
            Background = Brush.Parse("#16161A"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 5),
            Child = strip,
        };
    }

    private Control Arrow()
    {
        var glyph = new Avalonia.Controls.Shapes.Path
        {
            Data = null,
            Stroke = Components.Accent,
            StrokeThickness = 4,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 34,
            Height = 34,
            RenderTransformOrigin = RelativePoint.Center,
        };

        // Drawn pointing down, then turned at rest to the taskbar's side.
        glyph.Data = Geometry.Parse("M 17,2 L 17,22 M 7,14 L 17,24 L 27,14");
        // Rotation is clockwise in screen coordinates: 180 turns the downward arrow up, 90 turns
        // it to the left, and -90 turns it to the right.
        glyph.RenderTransform = new RotateTransform(edge switch
        {
            TaskbarEdge.Top => 180,
            TaskbarEdge.Left => 90,
            TaskbarEdge.Right => -90,
            _ => 0,
        });

        // The bounce sits on this border rather than on the glyph, so the translation stays
        // separate from the glyph's fixed rotation.
        return new Border
        {
            Child = glyph,
            RenderTransform = bounce,
            Width = 34,
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
    }

    private void Animate(double t)
    {
        // A small bounce toward the taskbar, and an outward pulse around it.
        var travel = Math.Abs(Math.Sin(t * 3.2)) * 8;
        // Only the axis facing the taskbar moves; a top or bottom edge leaves X at 0, and a left
        // or right edge leaves Y at 0 below.
        bounce.X = edge switch { TaskbarEdge.Left => -travel, TaskbarEdge.Right => travel, _ => 0 };
        bounce.Y = edge switch { TaskbarEdge.Top => -travel, TaskbarEdge.Bottom => travel, _ => 0 };

        // pulseT climbs from 0 to 1 every 1.6 s; at t = 2.0 it is 0.25, giving scale 0.95 and
        // opacity 0.75, and it ends at scale 1.4 fully faded.
        var pulseT = (t % 1.6) / 1.6;
        pulse.ScaleX = pulse.ScaleY = 0.8 + pulseT * 0.6;
        ring.Opacity = 1 - pulseT;
    }
}
