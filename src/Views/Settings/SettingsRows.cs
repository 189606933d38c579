/*
 * Builds the pieces of a settings page from code. Section stacks a semibold header over a list of
 * rows, and Row lays out one card: a text column on the left and a trailing control in an
 * auto-sized right column. Switch and Action build controls meant to be passed to Row as that
 * trailing control. Both card brushes are static, so every card shares the same two brush
 * instances.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZalreBex.Desktop.Views.Settings;

internal static class SettingsRows
{
    private static readonly IBrush CardFill = new SolidColorBrush(Color.FromArgb(0x1A, 0x80, 0x80, 0x80));
    private static readonly IBrush CardBorder = new SolidColorBrush(Color.FromArgb(0x14, 0x80, 0x80, 0x80));

    /// <summary>
    /// A section header above a stack of rows — a bold category label.
    /// </summary>
    public static StackPanel Section(string title, params Control[] rows)
    {
        var header = Components.Text(title, 14, null);
        header.FontWeight = FontWeight.SemiBold;
        header.Margin = new Thickness(2, 0, 0, 4);
        var stack = new StackPanel { Spacing = 3 };
        stack.Children.Add(header);
        // Rows are added after the header in the order given; with no rows the stack holds only
        // the header.
        foreach (var r in rows)
            stack.Children.Add(r);
        return stack;
    }

    /// <summary>
    /// One row card: a title, an optional caption, and a trailing control.
    /// </summary>
    public static Border Row(string title, string? caption, Control control, params Control[] extra)
    {
        // Title, then the caption if present, then each extra control, all stacked in the left
        // column.
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Components.Text(title, 14, null));
        if (caption is not null)
            text.Children.Add(Components.Text(caption, 12, Components.Muted));
        foreach (var e in extra)
            text.Children.Add(e);

        // "*,Auto" lets the text take whatever width the control leaves, so long titles wrap or
        // clip instead of pushing the control off the card.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16,
            MinHeight = 36,
        };
        grid.Children.Add(text);

        // With a null control the grid holds only the text column, and the Auto column takes no
        // width.
        if (control is not null)
        {
            control.VerticalAlignment = VerticalAlignment.Center;
            // A ToggleSwitch or ComboBox with no accessible name of its own is given the row
            // title, so a screen reader announces what it controls; a name set beforehand is kept.
            if ((control is ToggleSwitch or ComboBox) && string.IsNullOrEmpty(AutomationProperties.GetName(control)))
                AutomationProperties.SetName(control, title);
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
        }

        return new Border
        {
            Background = CardFill,
            BorderBrush = CardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 12),
            Child = grid,
        };
    }

    public static ToggleSwitch Switch(bool value, Action<bool> changed)
    {
        // Clearing the on and off labels and the minimum width keeps the switch compact in the
        // row's Auto column.
        var toggle = new ToggleSwitch { IsChecked = value, OnContent = null, OffContent = null, MinWidth = 0 };
        // IsChecked is set in the initializer before this handler is attached, so building the
        // switch never calls changed; an unset IsChecked is reported as false.
        toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked == true);
        return toggle;
    }

    public static Button Action(string content, Action action)
    {
        var button = Components.Button(content, action);
        button.MinWidth = 120;
        button.MinHeight = 32;
        return button;
    }
}
