using Windows.Foundation;
using Windows.UI;

namespace FenlaTor.Shell;

/// <summary>Interpolation of the value kinds the origami is made of.</summary>
internal static class Lerp {
	/// <summary>A number, as the beginning plus the distance times the fraction.</summary>
	public static double Number(double a, double b, double f) => a + (b - a) * f;

	/// <summary>A colour, channel by channel, between the endpoints' channels.</summary>
	public static Color Colour(Color a, Color b, double f) => Color.FromArgb(
		(byte)Math.Clamp(Math.Round(a.A + (b.A - a.A) * f), 0, 255),
		(byte)Math.Clamp(Math.Round(a.R + (b.R - a.R) * f), 0, 255),
		(byte)Math.Clamp(Math.Round(a.G + (b.G - a.G) * f), 0, 255),
		(byte)Math.Clamp(Math.Round(a.B + (b.B - a.B) * f), 0, 255));

	/// <summary>A point list, point by point, over the lowest number of points of either list.</summary>
	public static Point[] Points(Point[] a, Point[] b, double f) {
		// Lists of different lengths are cut to the shorter one, so extra points of either end are
		// dropped during the whole interpolation.
		int n = Math.Min(a.Length, b.Length);
		var r = new Point[n];

		for (int i = 0; i < n; i++) {
			r[i] = new(a[i].X + (b[i].X - a[i].X) * f, a[i].Y + (b[i].Y - a[i].Y) * f);
		}

		return r;
	}
}
