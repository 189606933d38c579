using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using ZalreBex.Desktop.Services;
using static ZalreBex.Desktop.Views.Components;

namespace ZalreBex.Desktop.Views.Installer;

/// <summary>Chrome shared by the whole setup app: title bar, hero medallion, headings.</summary>
static class InstallerChrome
{
    /// <summary>Titlebar row — brand mark on the left; dragging it moves the window.</summary>
    public static Control Header(Window window)
    {
        var title = Medium("ZalreBex Companion", 13);
        title.VerticalAlignment = VerticalAlignment.Center;
        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(20, 0, 150, 0),
            Children =
            {
                new Image { Width = 22, Height = 22, Source = AppAssets.Logo, VerticalAlignment = VerticalAlignment.Center },
                title,
            }
        };
        // The transparent background makes the whole strip hit-testable, so presses on empty space
        // start a drag too; with no background only the logo and text would catch the pointer.
        var surface = new Border { Background = Brushes.Transparent, Child = brand };
        surface.PointerPressed += (_, e) =>
        {
            // Only a left press starts the drag; other buttons fall through to the usual handling.
            if (e.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
                window.BeginMoveDrag(e);
        };
        return surface;
    }

    /// <summary>88px hero (app glyph) with a badge bottom-right, 100×100 box so the bubble
    /// never sits above its parent.</summary>
    public static Control Hero(ContentControl badge)
    {
        // The badge slot is sized to match Badge's 30px puck and pinned bottom-right inside the
        // 100×100 box, so it overlaps the 88px icon by up to 24px without spilling outside the
        // panel.
        badge.Width = 30;
        badge.Height = 30;
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        badge.VerticalAlignment = VerticalAlignment.Bottom;
        // Opacity changes on the slot fade over 250ms, so callers can hide or show the badge by
        // setting Opacity.
        badge.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = System.TimeSpan.FromMilliseconds(250) },
        };
        return new Panel
        {
            Width = 100,
            Height = 100,
            Margin = new Thickness(0, 18, 0, 6),
            Children =
            {
                new Image { Width = 88, Height = 88, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center, Source = AppAssets.AppIconImage },
                badge,
            }
        };
    }

    /// <summary>A 30px badge puck — white card with an icon in a status colour.</summary>
    public static Control Badge(string icon, IBrush color) => new Border
    {
        Width = 30,
        Height = 30,
        CornerRadius = new CornerRadius(15),
        Background = Brushes.White,
        Child = BadgeIcon(icon, 30, color),
    };

    /// <summary>Centred heading — Medium 22.</summary>
    public static TextBlock Heading()
    {
        var heading = Medium("", 22);
        // The family list falls back in order: the display face first, then Segoe UI, then any
        // sans-serif.
        heading.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, sans-serif");
        heading.TextAlignment = TextAlignment.Center;
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        return heading;
    }

    /// <summary>Centred subheading — Regular 13, muted, wrapping.</summary>
    public static TextBlock Subheading()
    {
        var subheading = Text("", 13, Muted);
        subheading.TextAlignment = TextAlignment.Center;
        subheading.HorizontalAlignment = HorizontalAlignment.Center;
        // Capped at 440px so long text wraps into a readable column instead of spanning the
        // window.
        subheading.MaxWidth = 440;
        return subheading;
    }

    /// <summary>A centred column of muted icon + text rows.</summary>
    public static Control Facts(params (string icon, string text)[] facts)
    {
        var panel = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        foreach (var (icon, text) in facts)
        {
            var row = Row(Icon(icon, 14, Muted), Text(text, 12, Muted));
            row.Spacing = 8;
            panel.Children.Add(row);
        }
        return panel;
    }

    /// <summary>Auto-focus the last default button found under the root.</summary>
    public static void FocusDefault(Control root)
    {
        // LastOrDefault picks the deepest-last default button in visual order; with none present
        // nothing is focused.
        var button = root.GetVisualDescendants().OfType<Button>().LastOrDefault(b => b.IsDefault);
        button?.Focus();
    }
}
