using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

using Shape = Microsoft.UI.Xaml.Shapes.Shape;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using UiVisibility = Microsoft.UI.Xaml.Visibility;

namespace FenlaTor.Shell;

/// <summary>A Path that can be partially drawn with a trim end.</summary>
internal sealed class OrigamiShape {
	private readonly SolidColorBrush _fill;
	private readonly SolidColorBrush _stroke;

	public OrigamiShape() {
		View = new() { StrokeLineJoin = PenLineJoin.Round,
			StrokeStartLineCap = PenLineCap.Round,
			StrokeEndLineCap = PenLineCap.Round
		};
		_fill = new();
		_stroke = new();
	}

	public readonly Path View;
	/// <summary>The polylines, one figure each.</summary>
	public Point[][] Lines = [];
	public bool Closed = true;
	public Color? Fill = null;
	public Color? Stroke = null;
	public double LineWidth = 1;
	/// <summary>The fraction of the total length that is drawn; the segment at that point is cut short.</summary>
	public double StrokeEnd = 1;
	public double Opacity = 1;
	public Point Offset;

	/// <summary>Shifts a point by the offset and negates its y.</summary>
	private Point Flip(Point p) => new(p.X + Offset.X, -(p.Y + Offset.Y));

	/// <summary>The total length of a polyline.</summary>
	private static double Length(Point[] line) {
		double n = 0;

		for (int i = 1; i < line.Length; i++) {
			n += Math.Sqrt((line[i].X - line[i - 1].X) * (line[i].X - line[i - 1].X)
				+ (line[i].Y - line[i - 1].Y) * (line[i].Y - line[i - 1].Y));
		}

		return n;
	}

	public void Render() {
		View.Opacity = Opacity;

		// Near-zero opacity collapses the view and skips building the geometry, so a faded-out
		// shape costs no layout or drawing.
		if (Opacity <= 0.001) {
			View.Visibility = UiVisibility.Collapsed;
			return;
		}

		View.Visibility = UiVisibility.Visible;
		var geometry = new PathGeometry();
		// At a full stroke the budget is unbounded so rounding in the summed lengths cannot clip
		// the last point; a negative StrokeEnd is clamped to zero, drawing nothing.
		double left = StrokeEnd >= 1 ? double.MaxValue : Lines.Sum(Length) * Math.Max(0, StrokeEnd);

		foreach (var line in Lines) {
			// Once the budget is spent, later polylines are left out entirely rather than added as
			// empty figures.
			if (line.Length == 0 || left <= 0) {
				continue;
			}

			// Only closed figures are filled, so open polylines draw as strokes alone; a trimmed
			// stroke stays open, with no chord from its cut end back to the start.
			var figure = new PathFigure { StartPoint = Flip(line[0]), IsClosed = Closed && StrokeEnd >= 1, IsFilled = Closed };
			var seg = new PolyLineSegment();

			for (int i = 1; i < line.Length && left > 0; i++) {
				var a = line[i - 1];
				var b = line[i];
				double d = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

				// The segment that crosses the budget ends at the interpolated point; e.g. left 3
				// on a segment of length 12 stops a quarter of the way along.
				if (d > left) {
					double frac = left / d;
					seg.Points.Add(Flip(new(a.X + (b.X - a.X) * frac, a.Y + (b.Y - a.Y) * frac)));
					left = 0;
					break;
				}

				left -= d;
				seg.Points.Add(Flip(b));
			}

			figure.Segments.Add(seg);
			geometry.Figures.Add(figure);
		}

		View.Data = geometry;

		// A colour with zero alpha clears the fill instead of painting a transparent brush.
		if (Fill is { } f && f.A > 0) {
			_fill.Color = f;
			View.Fill = _fill;
		} else {
			View.Fill = null;
		}

		// Both a colour and a positive width are needed for a stroke; otherwise it is removed.
		if (Stroke is { } s && LineWidth > 0) {
			_stroke.Color = s;
			View.Stroke = _stroke;
			View.StrokeThickness = LineWidth;
		} else {
			View.Stroke = null;
		}
	}
}
