/*
 * Builds a centred hint showing where a feature can be found later: a caption above a row of
 * rounded chips joined by chevrons. The chips read as a path: the taskbar's overflow chevron with
 * the app logo, then an accent-filled settings icon, then the localized name of a menu entry. Chip
 * wraps each piece in the same rounded border and Arrow supplies the separator between chips. The
 * whole panel gets one accessible name and tooltip, both taken from the same localized string.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Automation;
using ZalreBex.Desktop.Localization;

namespace ZalreBex.Desktop.Views.Setup;

/// <summary>
/// A small caption showing where the Companion will live afterwards — the
/// taskbar icon and the path through its menu.
/// </summary>
internal static class TrayPathHint
{
    internal static Control Create()
    {
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };

        var taskbar = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 5 };
        taskbar.Children.Add(Components.Icon("ChevronUp", 10, Components.Muted));
        taskbar.Children.Add(new Avalonia.Controls.Image
        {
            Width = 15, Height = 15,
            Source = ZalreBex.Desktop.Services.AppAssets.Logo,
        });

        // A null background makes Chip fall back to Components.Fill; only the settings chip passes
        // its own brush.
        row.Children.Add(Chip(taskbar, null));
        row.Children.Add(Arrow());
        row.Children.Add(Chip(Components.Icon("Settings", 12, Brushes.White), Components.Accent));
        row.Children.Add(Arrow());
        // What that menu's entry is called now.
        row.Children.Add(Chip(Components.Medium(Localizer.T("menu.remoteDevice"), 11, null), null));

        var caption = Components.Text(Localizer.T("setup.remoteLater"), 11, Components.Muted);
        caption.HorizontalAlignment = HorizontalAlignment.Center;

        var panel = new StackPanel { Spacing = 7, HorizontalAlignment = HorizontalAlignment.Center };
        // The caption is added first so it sits above the chip row.
        panel.Children.Add(caption);
        panel.Children.Add(row);

        // Naming the panel gives assistive technology the path as one phrase instead of a run of
        // separate icons and chips.
        AutomationProperties.SetName(panel, Localizer.T("setup.remoteLaterPath"));
        ToolTip.SetTip(panel, Localizer.T("setup.remoteLaterPath"));
        return panel;
    }

    /// <summary>
    /// Vertical centring is set on the content and on the border, so chips of different heights
    /// line up in the horizontal row.
    /// </summary>
    private static Control Chip(Control content, IBrush? background)
    {
        content.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            Background = background ?? Components.Fill,
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(9, 5),
            MinHeight = 26,
            Child = content,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    private static Control Arrow()
    {
        var arrow = Components.Icon("Chevron", 9, Components.Tertiary);
        arrow.VerticalAlignment = VerticalAlignment.Center;
        return arrow;
    }
}
