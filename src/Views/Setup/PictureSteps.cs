using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using ZalreBex.Desktop.Views.Icons;

namespace ZalreBex.Desktop.Views.Setup;

/// <summary>
/// A step <b>flow</b> for picture guidance: numbered step glyphs joined by chevrons, each with a caption beneath.
/// </summary>
internal static class PictureSteps
{
	/// <summary>One glyph in a <see cref="Create"/> flow, with its caption beneath.</summary>
	internal readonly record struct Step(string Glyph, string Label);

	/// <param name="contentWidth">The flow's width. Equal columns: each tile is centred within its share, so a chevron always lands between two tiles regardless of caption length.</param>
	internal static Control Create(double contentWidth, params Step[] steps)
	{
		// The grid takes a fixed width so the star columns split it evenly; an empty step list
		// yields a grid with no columns or children.
		var grid = new Grid { Width = contentWidth, HorizontalAlignment = HorizontalAlignment.Center };
		for (var i = 0; i < steps.Length; i++)
		{
			if (i > 0)
			{
				// Chevron columns are sized to the chevron, so only the tile columns share the
				// remaining width.
				grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
				var chevron = Components.Icon("Chevron", 11, Components.Tertiary);
				chevron.VerticalAlignment = VerticalAlignment.Top;
				chevron.Margin = new Thickness(2, 24, 2, 0);    // level with the tiles, not the captions
				// Columns alternate tile, chevron, tile, so step i sits in column 2i and its
				// chevron in column 2i-1.
				Grid.SetColumn(chevron, grid.ColumnDefinitions.Count - 1);
				grid.Children.Add(chevron);
			}

			grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
			var tile = Tile(i + 1, steps[i]);
			Grid.SetColumn(tile, grid.ColumnDefinitions.Count - 1);
			grid.Children.Add(tile);
		}

		return grid;
	}

	/// <summary>
	/// The number is 1-based, as shown on the badge.
	/// </summary>
	private static Control Tile(int number, Step step)
	{
		var circle = new Border
		{
			Width = 54, Height = 54,
			CornerRadius = new CornerRadius(14),            // rounded, not a circle: these are UI tiles
			Background = Components.Fill,
			Child = Components.Icon(step.Glyph, 24, Components.Accent),
		};

		var badge = new Border
		{
			Width = 19, Height = 19, CornerRadius = new CornerRadius(10), Background = Components.Accent,
			HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
			Margin = new Thickness(-6, -6, 0, 0),
			Child = new TextBlock
			{
				Text = number.ToString(CultureInfo.InvariantCulture), FontSize = 10.5,
				FontWeight = FontWeight.Bold, Foreground = Brushes.White,
				HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
			},
		};

		// The badge overlaps the tile's corner, so both share one fixed box rather than
		// the tile sizing itself around the badge.
		var glyph = new Panel { Width = 54, Height = 54, HorizontalAlignment = HorizontalAlignment.Center };
		glyph.Children.Add(circle);
		glyph.Children.Add(badge);

		var caption = Components.Text(step.Label, 11.5);
		caption.FontWeight = FontWeight.Medium;
		caption.TextAlignment = TextAlignment.Center;
		caption.HorizontalAlignment = HorizontalAlignment.Center;

		var tile = new StackPanel { Spacing = 8 };
		tile.Children.Add(glyph);
		tile.Children.Add(caption);
		// The step number is in the accessible name because the badge text alone would not say
		// which step the caption belongs to.
		AutomationProperties.SetName(tile, $"{number}. {step.Label}");
		return tile;
	}
}
