using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ZalreBex.Desktop.Views.Setup;

/// <summary>
/// A pictogram of the remote link: a <b>phone</b> and a <b>computer</b> joined through the web, with dots travelling both ways along each link.
/// </summary>
internal sealed class RemoteLinkPictogram : StackPanel
{
	private const double TrafficPeriod = 2.4;   // seconds for a dot to cross a link
	private const double PaintedAt = 0.5;
	private const double LinkWidth = 74;
	private const double TileSize = 58;

	private readonly Stopwatch clock = Stopwatch.StartNew();
	private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(33) };   // ~30 Hz
	private readonly List<(Ellipse Dot, bool Outbound, double Offset)> dots = [];

	public RemoteLinkPictogram(string name)
	{
		Orientation = Orientation.Horizontal;
		HorizontalAlignment = HorizontalAlignment.Center;
		AutomationProperties.SetName(this, name);

		Children.Add(Tile("Phone", null));
		Children.Add(Link(phase: 0));
		Children.Add(Tile("Globe", Components.Accent));
		Children.Add(Link(phase: 0.5));
		Children.Add(Tile("Pc", null));

		// Elapsed seconds fold into a 0 to 1 fraction of the period; at 3.6 s with a 2.4 s period
		// the phase is 0.5.
		timer.Tick += (_, _) => Update(clock.Elapsed.TotalSeconds % TrafficPeriod / TrafficPeriod);
		AttachedToVisualTree += (_, _) =>
		{
			// Without motion the dots are drawn once at mid-link and the timer never starts.
			if (!Motion.Enabled) { Update(PaintedAt); return; }        // a still that reads the same
			// Restarting the clock makes every attach begin from phase 0 rather than from time
			// spent detached.
			clock.Restart(); timer.Start();
		};
		DetachedFromVisualTree += (_, _) => timer.Stop();

		// Painting once here places the dots before the first attach or tick.
		Update(PaintedAt);
	}

	private void Update(double at)
	{
		foreach (var (dot, outbound, offset) in dots)
		{
			// Offsets keep the four dots spread out; the second link's pair is offset by half a
			// period from the first's.
			var t = (at + offset) % 1.0;
			if (!outbound) t = 1.0 - t;     // one stream out, one back

			// The dot's width is subtracted so its right edge stops at the link's end.
			Canvas.SetLeft(dot, t * (LinkWidth - dot.Width));
			// Dim close to an endpoint: a dot popping on and off at the edges would look like data dropping rather than arriving.
			dot.Opacity = Math.Min(1, Math.Min(t, 1.0 - t) * 6);
		}
	}

	private static Control Tile(string glyph, IBrush? ink) => new Border
	{
		Width = TileSize, Height = TileSize, CornerRadius = new CornerRadius(16),
		Background = Components.Fill,
		Child = Components.Icon(glyph, 28, ink),
	};

	private Control Link(double phase)
	{
		var canvas = new Canvas { Width = LinkWidth, Height = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0) };

		// The link itself, dashed.
		canvas.Children.Add(new Line
		{
			StartPoint = new Point(0, 6), EndPoint = new Point(LinkWidth, 6),
			Stroke = Components.Separator, StrokeThickness = 2, StrokeDashArray = [2, 2.5], StrokeLineCap = PenLineCap.Round,
		});

		// Two dots in opposite phases: the link is two-way, and the traffic is the point.
		foreach (var (outbound, tint, offset) in new[] { (true, Components.Accent, 0.0), (false, Components.Muted, 0.5) })
		{
			var dot = new Ellipse { Width = 8, Height = 8, Fill = tint };
			Canvas.SetTop(dot, 2); // centred on the line
			canvas.Children.Add(dot);
			// Dots are registered in the shared list that Update walks, so Link must run before
			// the first Update.
			dots.Add((dot, outbound, (phase + offset) % 1.0));
		}
		return canvas;
	}
}
