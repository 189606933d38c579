using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Views;
using Components = ZalreBex.Desktop.Views.Components;

namespace ZalreBex.Desktop.Views.RemoteDevice;

// The Remote Device dialog's building blocks, in one place so the layout stays consistent.
internal static class RemoteDeviceParts
{
    /// <summary>
    /// Tints share a 0.14 opacity so the three colours sit at the same weight behind icons and
    /// bands.
    /// </summary>
    private static readonly IBrush AccentTint = new SolidColorBrush(Color.Parse("#E40000"), 0.14);
    private static readonly IBrush GreenTint = new SolidColorBrush(Color.Parse("#30B850"), 0.14);
    private static readonly IBrush OrangeTint = new SolidColorBrush(Color.Parse("#F59E0B"), 0.14);
    /// <summary>
    /// The alpha byte 14 makes the row fill a faint grey that reads on light and dark themes alike.
    /// </summary>
    private static readonly IBrush RowFill = Brush.Parse("#14808080");

    /// Wizard progress — a track with one segment per step, filled up to *active*. The track
    /// carries an automation name (step n of total).
    public static Control Progress(int active, int total)
    {
        // Segments sit in one Grid row whose star columns share the width evenly, with 6 units
        // between them; the track is 4 high.
        var track = new Grid
        {
            ColumnSpacing = 6,
            Height = 4,
        };
        // Segments with index up to and including active are filled, so active is zero-based:
        // active 1 of total 4 fills two segments. Total 0 yields an empty track.
        for (var i = 0; i < total; i++)
        {
            track.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var segment = new Border
            {
                CornerRadius = new CornerRadius(2),
                Background = i <= active ? Components.Accent : Components.Fill,
            };
            Grid.SetColumn(segment, i);
            track.Children.Add(segment);
        }
        // The spoken name adds one to active to make it one-based, so active 1 of total 4 reads as
        // step 2 of 4.
        Avalonia.Automation.AutomationProperties.SetName(track, Localizer.F("remote.stepOf", active + 1, total));
        return track;
    }

    /// A wizard step's header: the accent tile and its title, side by side.
    public static Control StepTitle(string icon, string title)
    {
        var text = Components.Medium(title, 18);
        text.VerticalAlignment = VerticalAlignment.Center;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14 };
        row.Children.Add(Tile(icon, 44));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    /// The accent-tinted square behind an icon.
    public static Border Tile(string icon, double size) => new()
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size * 0.27),
        Background = AccentTint,
        Child = Components.Icon(icon, size * 0.5, Components.Accent),
    };

    /// A step's options: a borderless icon beside a title and detail, each grouped in a soft row.
    public static Control IconRow(string icon, string title, string? detail = null)
    {
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Components.Text(title, 13));
        // A null detail adds no second line, so the row holds the title alone; an empty string
        // still adds an empty line.
        if (detail is not null)
        {
            text.Children.Add(Components.Text(detail, 11, Components.Muted));
        }
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        // A fixed 22-wide glyph column keeps titles aligned across rows, whatever the icon's own
        // width.
        var glyph = Components.Icon(icon, 18, null);
        glyph.Width = 22;
        row.Children.Add(glyph);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        return new Border
        {
            Child = row,
            Background = RowFill,
            CornerRadius = new CornerRadius(10),
            Padding = new Avalonia.Thickness(12, 10),
        };
    }

    /// A column of rows with even spacing.
    public static Control IconRows(params Control[] rows)
    {
        var column = new StackPanel { Spacing = 6 };
        foreach (var row in rows)
        {
            column.Children.Add(row);
        }
        return column;
    }

    /// A condition with its state — a filled pill rather than a mark and a number.
    public static Control CheckPill(bool ok, string title)
    {
        var mark = ok ? Components.BadgeIcon("CheckMark", 14, Components.Green) : Components.Icon("Circle", 14, Components.Muted);
        // Unmet conditions keep their title and append the localized "not yet" note, so the pill
        // still names what is missing.
        var text = Components.Text(ok ? title : $"{title} — {Localizer.T("remote.notYet")}", 12, ok ? Components.Green : Components.Muted);
        text.VerticalAlignment = VerticalAlignment.Center;
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        content.Children.Add(mark);
        Grid.SetColumn(text, 1);
        content.Children.Add(text);
        // Left alignment lets the pill hug its text instead of stretching across the column.
        return new Border
        {
            Child = content,
            Background = ok ? GreenTint : RowFill,
            CornerRadius = new CornerRadius(14),
            Padding = new Avalonia.Thickness(10, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    /// The tinted band that says where setup stands — a green confirmation or a soft warning.
    public static Control Banner(bool ok, string text, Control? button = null)
    {
        // When ok is true the banner shows a green check; otherwise an orange error mark on an
        // orange tint.
        var mark = ok ? Components.BadgeIcon("CheckMark", 18, Components.Green) : Components.BadgeIcon("ErrorFill", 18, Components.Orange);
        var label = Components.Text(text, 13);
        label.VerticalAlignment = VerticalAlignment.Center;
        // The third Auto column stays empty and takes no width when no button is given.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
        row.Children.Add(mark);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        if (button is not null)
        {
            Grid.SetColumn(button, 2);
            row.Children.Add(button);
        }
        return new Border
        {
            Child = row,
            Background = ok ? GreenTint : OrangeTint,
            CornerRadius = new CornerRadius(10),
            Padding = new Avalonia.Thickness(12, 10),
        };
    }
}
