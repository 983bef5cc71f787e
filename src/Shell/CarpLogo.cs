/*
 * Fixed logo geometry as point arrays: four open crease lines, three closed outlines (fin, tail
 * and body), an eye centre with its radius, and a box that encloses every point.
 */
using Windows.Foundation;

namespace FenlaTor.Shell;

/// <summary>The origami koi logo in layout pixels, y down.</summary>
internal static class CarpLogo {
	public const double EyeRadius = 1.8;

	public static readonly Point[][] FaintLines = [
		[new(22, 7), new(18, 21), new(40, 12)],
		[new(4, 21), new(18, 21), new(20, 33)],
		[new(18, 21), new(46, 20.5)],
		[new(45, 20.5), new(54, 20.5)]];

	public static readonly Point[] Fin =
		[new(22, 7), new(30, 2.5), new(33.5, 9.5)];

	public static readonly Point[] Tail =
		[new(45, 20.5), new(58, 9), new(54, 20.5), new(58, 32)];

	public static readonly Point[] Body =
		[new(4, 21), new(22, 7), new(40, 12), new(46, 20.5), new(36, 31), new(20, 33)];

	public static readonly Point Eye = new(11.6, 19.2);
	/// <summary>
	/// The last two values are width and height, so the box spans x 2 to 60 and y 0.5 to 35.
	/// </summary>
	public static readonly Rect Box = new(2, 0.5, 58, 34.5);
}
