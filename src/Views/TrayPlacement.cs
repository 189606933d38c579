using Avalonia;
using ZalreBex.Desktop.Services;

namespace ZalreBex.Desktop.Views;

/// <summary>
/// Where the notification area is: the taskbar sits on the edge where the working area is inset
/// from the screen, and the tray is at that taskbar's far end (right, or bottom on a side bar).
/// </summary>
internal static class TrayLocation
{
    /// <summary>The tray icons sit about this far in from the taskbar's end, before the clock.</summary>
    private const int TrayInset = 120;

    public static TaskbarEdge Edge(PixelRect bounds, PixelRect workingArea) =>
        workingArea.Y > bounds.Y ? TaskbarEdge.Top
        : workingArea.X > bounds.X ? TaskbarEdge.Left
        : workingArea.Right < bounds.Right ? TaskbarEdge.Right
        // A bottom taskbar, or one that hides itself and so insets nothing.
        : TaskbarEdge.Bottom;

    /// <summary>The point on the taskbar's inner edge nearest the tray icons, in pixels.</summary>
    public static PixelPoint Target(PixelRect bounds, PixelRect workingArea, double scaling)
    {
        var inset = (int)Math.Round(TrayInset * scaling);
        return Edge(bounds, workingArea) switch
        {
            TaskbarEdge.Top => new PixelPoint(workingArea.Right - inset, workingArea.Y),
            TaskbarEdge.Left => new PixelPoint(workingArea.X, workingArea.Bottom - inset),
            TaskbarEdge.Right => new PixelPoint(workingArea.Right, workingArea.Bottom - inset),
            _ => new PixelPoint(workingArea.Right - inset, workingArea.Bottom),
        };
    }
}

/// <summary>
/// Opens the popup as a flyout from the tray: in the working area's corner next to the taskbar,
/// no taller than the working area.
/// </summary>
internal static class TrayPlacement
{
    private const int Gap = 12;

    public static void Show(MainWindow popup, bool activate)
    {
        // Under X11 no screen may be marked primary; the first one stands in for it.
        if ((popup.Screens.Primary ?? popup.Screens.All.FirstOrDefault()) is { } screen)
        {
            var work = screen.WorkingArea;
            var scale = screen.Scaling;
            var gap = (int)Math.Round(Gap * scale);
            popup.FitToContent((work.Height - 2 * gap) / scale);
            var width = (int)Math.Round(popup.Width * scale);
            var height = (int)Math.Round(popup.Height * scale);
            // The popup hugs the corner where the tray is: top right under a top taskbar, bottom
            // left beside a left one, bottom right otherwise.
            var edge = TrayLocation.Edge(screen.Bounds, work);
            var x = edge == TaskbarEdge.Left ? work.X + gap : work.Right - width - gap;
            var y = edge == TaskbarEdge.Top ? work.Y + gap : work.Bottom - height - gap;
            popup.Position = new PixelPoint(x, y);
        }
        popup.Show();
        if (activate) popup.Activate();
    }
}
