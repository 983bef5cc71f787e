namespace FenlaTor.Core;

internal static class SpeakerMath
{
	/// <summary>L2-normalizes into floats. All-zero vectors pass through as zeros.</summary>
	public static float[] Normalize(IReadOnlyList<float> v)
	{
		double sum = 0;
		for (int i = 0; i < v.Count; i++) sum += v[i] * v[i];
		double n = Math.Sqrt(sum);
		// A zero norm is replaced by 1 so an all-zero vector divides to zeros instead of NaN.
		if (n == 0) n = 1;
		var r = new float[v.Count];
		for (int i = 0; i < v.Count; i++) r[i] = (float)(v[i] / n);
		return r;
	}

	public static float[] Normalize(double[] v)
	{
		double sum = 0;
		foreach (double x in v) sum += x * x;
		double n = Math.Sqrt(sum);
		if (n == 0) n = 1;
		var r = new float[v.Length];
		for (int i = 0; i < v.Length; i++) r[i] = (float)(v[i] / n);
		return r;
	}

	/// <summary>Dot product over the length of <paramref name="a"/>; fingerprints are L2-normalized, so this is cosine similarity.</summary>
	public static double Dot(float[] a, float[] b)
	{
		double d = 0;
		// Reads b at every index of a, so b must be at least as long as a.
		for (int i = 0; i < a.Length; i++) d += a[i] * b[i];
		return d;
	}
}
