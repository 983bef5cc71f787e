namespace FenlaTor.Shell;

/// <summary>A property at times, eased between them. The total is set by the animation, played or reversed.</summary>
internal abstract class FoldKey {
	/// <summary>Same values, times total minus theirs; timing reversed.</summary>
	public abstract FoldKey Reversed(double total);

	/// <summary>The same keys, with the times and the total scaled by the speed; holdFirst holds the beginning through the delay.</summary>
	public abstract IAnim Play(double total, double speed, double delay, bool holdFirst);
}

/// <summary>A property at times, eased between them. The total is set by the animation, played or reversed.</summary>
internal sealed class FoldKey<T>(Action<T> set, T[] values, double[] times, Ease[] timing, Func<T, T, double, T> lerp) : FoldKey {
	private T[] Values => values;
	private Ease[] Timing => timing;
	private Action<T> Set => set;
	private Func<T, T, double, T> Lerp => lerp;

	/// <summary>Same values, times total minus theirs; timing reversed.</summary>
	public override FoldKey Reversed(double total) => new FoldKey<T>(set,
		[.. values.Reverse()],
		[.. times.Reverse().Select(t => total - t)],
		[.. timing.Reverse().Select(e => e.Reversed)],
		lerp);

	/// <summary>The same keys, with the times and the total scaled by the speed; holdFirst holds the beginning through the delay.</summary>
	public override IAnim Play(double total, double speed, double delay, bool holdFirst)
		=> new Played(this, [.. times.Select(t => t * speed)], total * speed, delay, holdFirst);

	/// <summary>
	/// Times and total are already scaled by the speed; delay is not.
	/// </summary>
	private sealed class Played(FoldKey<T> key, double[] times, double total, double delay, bool holdFirst) : IAnim {
		public void Apply(double t) {
			var values = key.Values;
			double e = t - delay;
			T v;

			if (e < 0) {
				// Before the delay starts, the value is the end one unless holdFirst is set or
				// there is no delay.
				v = delay > 0 && !holdFirst ? values[^1] : values[0];
			} else if (e >= Math.Min(total, times[^1])) {
				v = values[^1];
			} else if (e <= times[0]) {
				v = values[0];
			} else {
				int i = 0;

				// Finds the span containing e; i stays at most length minus two so i + 1 is always
				// valid.
				while (i < times.Length - 2 && e >= times[i + 1]) {
					i++;
				}

				double span = times[i + 1] - times[i];
				// A zero-length span jumps straight to its end value instead of dividing by zero.
				double f = span <= 0 ? 1 : Math.Clamp((e - times[i]) / span, 0, 1);
				// Spans beyond the timing array are interpolated linearly.
				v = key.Lerp(values[i], values[i + 1], i < key.Timing.Length ? key.Timing[i].At(f) : f);
			}

			key.Set(v);
		}
	}
}

/// <summary>One animated property; the stage drives every one from a single clock, so each only needs the time.</summary>
internal interface IAnim {
	/// <summary>t is seconds since the run began; each applies its own delay.</summary>
	void Apply(double t);
}
