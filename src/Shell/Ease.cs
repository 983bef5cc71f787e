namespace FenlaTor.Shell;

/// <summary>A cubic bezier easing curve from (0, 0) to (1, 1), given by its two control points.</summary>
internal readonly record struct Ease(double X1, double Y1, double X2, double Y2) {
	/// <summary>
	/// Reversing swaps the control points and mirrors them through (0.5, 0.5), so playing backwards
	/// retraces the same curve.
	/// </summary>
	public Ease Reversed => new(1 - X2, 1 - Y2, 1 - X1, 1 - Y1);

	public static readonly Ease Linear = new(0, 0, 1, 1);
	public static readonly Ease In = new(0.42, 0, 1, 1);
	public static readonly Ease Out = new(0, 0, 0.58, 1);
	public static readonly Ease InOut = new(0.42, 0, 0.58, 1);
	/// <summary>
	/// Y1 above 1 makes the curve overshoot past 1 before settling.
	/// </summary>
	public static readonly Ease OutBack = new(0.34, 1.5, 0.64, 1);

	/// <summary>Finds the curve parameter for x by bisection, then returns y there.</summary>
	public double At(double x) {
		if (x <= 0) {
			return 0;
		}

		if (x >= 1) {
			return 1;
		}

		if (this == Linear) {
			return x;
		}

		double lo = 0;
		double hi = 1;
		double t = x;

		// Bisection assumes x rises with t, which holds while X1 and X2 stay within 0 to 1; 40
		// halvings reach far below the 1e-6 tolerance.
		for (int i = 0; i < 40; i++) {
			double v = B(t, X1, X2);

			if (Math.Abs(v - x) < 1e-6) {
				break;
			}

			if (v < x) {
				lo = t;
			} else {
				hi = t;
			}

			t = (lo + hi) / 2;
		}

		return B(t, Y1, Y2);
	}

	/// <summary>One coordinate of a cubic bezier starting at 0 and ending at 1.</summary>
	private static double B(double t, double p1, double p2) {
		double u = 1 - t;
		return 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t;
	}
}
