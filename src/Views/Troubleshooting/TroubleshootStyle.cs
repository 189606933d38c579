using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Services.Troubleshooting;

namespace ZalreBex.Desktop.Views.Troubleshooting;

/// <summary>
/// Visual vocabulary that is unique to this one window. The badge marks, the status pill and the
/// troubleshoot header all have to match each other, so they are defined once, here.
///
/// Everything else (text, accent, card fill, okay-grey, padding) is zalrebex.desktop.css via
/// Components – never redefined.
/// </summary>
internal static class TroubleshootStyle
{
    /// <summary>
    /// Both fills are semi-transparent grey, so the card tint works on both light and dark window
    /// backgrounds.
    /// </summary>
    private static readonly IBrush CardFill = Brush.Parse("#1A808080");
    private static readonly IBrush CardBorder = Brush.Parse("#14808080");

    /// <summary>Info = “for your information”: blue, never an error colour (headings: “Up-to-date firmware”).</summary>
    internal static readonly IBrush InfoBlue = Brush.Parse("#3B82F6");

    // ----- containers ------------------------------------------------------

    /// <summary>The rounded tinted card the handbook uses everywhere (handbook.css .card).</summary>
    public static Border Card(Control child, double padding = 14) => new()
    {
        Background = CardFill,
        BorderBrush = CardBorder,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(padding),
        Child = child,
    };

    /// <summary>Section heading above a card (handbook .section h3).</summary>
    public static TextBlock Heading(string text)
    {
        var heading = Components.Medium(text, 14);
        // The small left and top margin sets the heading slightly apart from the card above it.
        heading.Margin = new Thickness(2, 6, 0, 0);
        return heading;
    }

    // ----- marks and pills -------------------------------------------------

    /// <summary>Status glyph, painted with the brushes the handbook React prototype uses.</summary>
    public static Control Mark(CheckStatus status, double size = 20)
    {
        // Any status not listed falls back to a neutral dash in the tertiary colour rather than
        // throwing, so a newly added status still renders.
        var (glyph, fill) = status switch
        {
            CheckStatus.Ok => ("✓", Components.Green),
            CheckStatus.Warning => ("!", Components.Orange),
            CheckStatus.Fail => ("×", Components.Red),
            CheckStatus.Info => ("i", InfoBlue),
            _ => ("–", Components.Tertiary),
        };

        // The glyph is scaled from the badge size so it stays inside the circle; at the default
        // size of 20 it renders at 12.4.
        var label = Components.Text(glyph, size * 0.62, Brushes.White);
        label.FontWeight = FontWeight.Bold;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.TextAlignment = TextAlignment.Center;

        // Top alignment keeps the badge level with the first line of text beside it when that text
        // wraps onto several lines.
        var badge = new Panel { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Top };
        badge.Children.Add(new Ellipse
        {
            Width = size,
            Height = size,
            Fill = fill,
        });
        // The label is added after the ellipse so that it is drawn on top of the circle.
        badge.Children.Add(label);

        // The glyph is painted, not spoken, so anyone navigating by screen reader learns about the
        // device from the line next to it (handbook.md +: badges must carry a label of their own).
        AutomationProperties.SetName(badge, Localizer.T("troubleshoot.status." + TroubleshootDecoder.StatusName(status)));
        return badge;
    }

    /// <summary>The window header with the ZalreBex mark (handbook-app.css <c>.ht__header</c>).
    /// <paramref name="end"/> (normally the help entry) is pressed against the trailing edge.</summary>
    public static Control Header(Control? end)
    {
        var mark = new Image { Width = 22, Height = 22, Source = AppAssets.Logo, VerticalAlignment = VerticalAlignment.Center };
        var title = Components.Text(Localizer.T("troubleshoot.title"), 15, Brushes.White);
        title.FontWeight = FontWeight.SemiBold;
        title.VerticalAlignment = VerticalAlignment.Center;

        // Fixed left block, free middle column, end pinned right – so nothing jumps
        // when the About link only appears later.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            ColumnSpacing = 10,
            Margin = new Thickness(20, 12),
        };
        // The mark takes column 0 by default, so only the title and the end control need an
        // explicit column.
        content.Children.Add(mark);
        Grid.SetColumn(title, 1);
        content.Children.Add(title);

        // With no end control the star column stays empty and the header keeps the same left
        // layout.
        if (end is not null)
        {
            // Right alignment inside the star column keeps the end control against the trailing
            // edge instead of stretching across the free space.
            end.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(end, 2);
            content.Children.Add(end);
        }

        return new Border
        {
            Background = Components.Accent,
            Child = content,
            MinHeight = 52,
        };
    }

    /// <summary>A row that opens the handbook. Optional leading visual + caption.</summary>
    public static Button ProblemRow(string title, string? caption, Action open, Control? leading = null)
    {
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(Components.Text(title, 13.0));
        // The caption line is left out entirely when it is null or empty, so no blank gap appears
        // below the title.
        if (!string.IsNullOrEmpty(caption))
        {
            text.Children.Add(Components.Text(caption, 11, Components.Muted));
        }

        var chevron = Components.Text("›", 18, Components.Muted);
        chevron.VerticalAlignment = VerticalAlignment.Center;

        // The text takes the star column so long titles wrap or shrink there, while the optional
        // leading visual and the chevron keep their natural width on the right.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 10,
        };
        row.Children.Add(text);
        // Without a leading visual, column 1 collapses to zero width, and the column spacing still
        // sits between the text and the chevron.
        if (leading is not null)
        {
            leading.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(leading, 1);
            row.Children.Add(leading);
        }

        Grid.SetColumn(chevron, 2);
        row.Children.Add(chevron);

        var button = new Button
        {
            Content = row,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 7),
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
        };

        // Screen readers announce the row by its title, so the help stays connected to it.
        AutomationProperties.SetName(button, title);
        // Clicking the row only calls the supplied delegate; any navigation to the help page comes
        // from the caller.
        button.Click += (_, _) => open();
        return button;
    }

    /// <summary>Value chip at the right end of a row (handbook-app.css .two-up__card p).</summary>
    public static Control Pill(string text)
    {
        var label = Components.Text(text, 11.0, Components.Muted);
        // Tabular figures give every digit the same width, so numeric values keep their width when
        // they change.
        label.FontFeatures = FontFeatureCollection.Parse("tnum");

        // The corner radius of 9 together with the small vertical padding gives an 11-point label
        // the rounded pill shape.
        return new Border
        {
            Background = Components.Fill,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 1),
            Child = label,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
}
