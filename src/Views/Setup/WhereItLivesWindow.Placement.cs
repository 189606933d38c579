using Avalonia;
using ZalreBex.Desktop.Services;

namespace ZalreBex.Desktop.Views.Setup;

internal sealed partial class WhereItLivesWindow
{
    /// <summary>
    /// Puts the arrow's tip on the tray's spot, then keeps the whole window inside the working
    /// area, so on a small screen the card stays readable even if the arrow falls short.
    /// </summary>
    private void Place()
    {
        // The tip of the 34-pixel arrow, in its own coordinates, for each way it points.
        var tip = edge switch
        {
            TaskbarEdge.Top => new Point(17, 0),
            TaskbarEdge.Left => new Point(0, 17),
            TaskbarEdge.Right => new Point(34, 17),
            _ => new Point(17, 34),
        };
        if (arrow.TranslatePoint(tip, this) is not { } offset) return;
        var scale = RenderScaling;
        var width = (int)Math.Round(Bounds.Width * scale);
        var height = (int)Math.Round(Bounds.Height * scale);
        var x = target.X - (int)Math.Round(offset.X * scale);
        var y = target.Y - (int)Math.Round(offset.Y * scale);
        Position = new PixelPoint(
            Math.Clamp(x, work.X, Math.Max(work.X, work.Right - width)),
            Math.Clamp(y, work.Y, Math.Max(work.Y, work.Bottom - height)));
    }
}
