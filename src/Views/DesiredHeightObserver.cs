using Avalonia;
using Avalonia.Controls;

namespace ZalreBex.Desktop.Views;

/// <summary>
/// Holds the popup's content and tells when the height it wants changes, so the popup can grow
/// or shrink with it instead of leaving the scroll viewer to absorb the difference.
/// </summary>
internal sealed class DesiredHeightObserver : Decorator
{
    private double lastHeight = double.NaN;

    public event Action? Changed;

    protected override Size MeasureOverride(Size availableSize)
    {
        var size = base.MeasureOverride(availableSize);
        if (!size.Height.Equals(lastHeight))
        {
            lastHeight = size.Height;
            Changed?.Invoke();
        }
        return size;
    }
}
