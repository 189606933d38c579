using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalreBex.Desktop.Views.Icons;

namespace ZalreBex.Desktop.Views;

/// <summary>Tiny constructors for the small controls used throughout the window.</summary>
internal static class Components
{
    internal static readonly IBrush Muted = Brush.Parse("#888888");
    /// <summary>
    /// Alpha-prefixed grey brushes (#AARRGGBB) blend with the background, so they work on light and
    /// dark themes alike.
    /// </summary>
    internal static readonly IBrush Tertiary = Brush.Parse("#70808080");
    internal static readonly IBrush Fill = Brush.Parse("#24808080");
    internal static readonly IBrush SubtleFill = Brush.Parse("#16808080");
    internal static readonly IBrush Separator = Brush.Parse("#33808080");
    internal static readonly IBrush Accent = Brush.Parse("#E40000");
    internal static readonly IBrush Green = Brush.Parse("#30B850");
    internal static readonly IBrush Orange = Brush.Parse("#F59E0B");
    /// <summary>
    /// Kept distinct from Orange so errors and warnings read differently.
    /// </summary>
    internal static readonly IBrush Red = Brush.Parse("#E5484D");    // error red, distinct from the orange warning

    internal static TextBlock Text(string text, double size = 12, IBrush? color = null)
    {
        // Wrapping is on by default; callers that need a single line must turn it off.
        var t = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        if (color != null) t.Foreground = color;
        return t;
    }

    internal static TextBlock Medium(string text, double size = 13, IBrush? color = null)
    {
        var t = Text(text, size, color);
        t.FontWeight = FontWeight.SemiBold;
        return t;
    }

    internal static GlyphIcon Icon(string name, double size, IBrush? color = null)
    {
        var icon = new GlyphIcon(name, size) { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        if (color != null) icon.Foreground = color;
        return icon;
    }

    /// <summary>Status badges are drawn as <b>filled</b> glyphs — the same shapes as the outline variants but solid.</summary>
    internal static Control BadgeIcon(string name, double size, IBrush color)
        => Icon(name == "CheckMark" ? "CheckFill" : name, size, color);

    internal static StackPanel Stack(params Control[] children)
    { var s = new StackPanel { Spacing = 8 }; foreach (var c in children) s.Children.Add(c); return s; }

    internal static StackPanel Row(params Control[] children)
    { var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }; foreach (var c in children) s.Children.Add(c); return s; }

    /// <summary>A card is a flat low-contrast tile rather than a dark elevated panel.</summary>
    internal static Border Card(Control child) => new()
    {
        Background = Fill, CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Child = child,
        Margin = new Thickness(16, 0),
    };

    internal static Border Divider(double leftInset = 0) => new() { Height = 1, Background = Separator, Margin = new Thickness(leftInset, 0, 0, 0) };

    internal static Button Button(string text, Action click)
    {
        var b = new Button
        {
            Content = text,
            MinHeight = 28,
            FontSize = 12,
            Padding = new Thickness(12, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // The click action is called with no arguments; an async callback passed here is
        // fire-and-forget and its exceptions are not observed by the button.
        b.Click += (_, _) => click();
        return b;
    }

    internal static Button Prominent(string text, Action click)
    {
        var b = Button(text, click);
        // The "accent" class relies on the theme's styling for that class name.
        b.Classes.Add("accent");
        return b;
    }

    /// <summary>A text link: no fill, accent-coloured text — for footer actions that belong next to, not instead of, the primary buttons.</summary>
    internal static Button Link(string text, Action click, IBrush? color = null)
    {
        var b = Button(text, click);
        b.Background = Brushes.Transparent; b.BorderThickness = new Thickness(0);
        // MinHeight is reset to 0 so a link can be shorter than the 28 px standard button.
        b.Foreground = color ?? Accent; b.Padding = new Thickness(4, 2); b.MinHeight = 0;
        b.Cursor = new Cursor(StandardCursorType.Hand);
        return b;
    }

    /// <summary>An indeterminate spinner — a rotating 270° arc with rounded ends. Used to report "something is running" without any measurable progress.</summary>
    internal static Control Spinner(double size = 16)
    {
        var arc = new Avalonia.Controls.Shapes.Arc
        {
            Width = size, Height = size, StartAngle = 0, SweepAngle = 270,
            Stroke = Muted, StrokeThickness = Math.Max(1.5, size / 9), StrokeLineCap = PenLineCap.Round,
        };
        var rotation = new RotateTransform();
        arc.RenderTransform = rotation;
        // Dispatcher timer: advance one 7.5° step per tick at roughly 60fps, only while the arc is on screen.
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        // 7.5° per 16 ms tick is 48 ticks per turn, about 0.77 s per revolution; the modulo keeps
        // the angle within 0–360.
        timer.Tick += (_, _) => rotation.Angle = (rotation.Angle + 7.5) % 360;
        // The timer runs only while attached, so detached spinners cost no ticks; re-attaching
        // restarts it from the current angle.
        arc.AttachedToVisualTree += (_, _) => timer.Start();
        arc.DetachedFromVisualTree += (_, _) => timer.Stop();
        return arc;
    }
}
