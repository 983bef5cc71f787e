using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace FenlaTor.Core;

/// <summary>A continuous stretch where one speaker holds the floor. Start and End are seconds on the whole timeline.</summary>
/// <param name="Fingerprint">L2-normalized voice fingerprint; null when Voiced is below 0.6.</param>
/// <param name="Voiced">Seconds with enough speech in it to carry a fingerprint.</param>
public sealed record PhraseTurn(
    double Start,
    double End,
    float[]? Fingerprint,
    double Voiced)
{
	/// <summary>
	/// Settable so a short tail can stretch the last turn after it has been created.
	/// </summary>
	public double End { get; set; } = End;
	public double Start { get; set; } = Start;
}

/// <summary>
/// The two models that answer "who is speaking WHEN" for a whole take.
/// Segmentation splits the 10 s windows into per-voice runs; every voice in a window gets one
/// fingerprint, computed from the frames that voice holds.
/// </summary>
public sealed class SpeakerModels : IDisposable
{
	/// <summary>
	/// Window is 10 s at 16 kHz, so 160000 samples. The segmentation model is always fed exactly
	/// this many.
	/// </summary>
	private const int
		Rate = 16000,
		Window = 10 * Rate,                                      // 160000 samples
		SegFrames = 589;                                         // segmentation frames per window
	/// <summary>
	/// Frame i starts at i * SegStep, and its centre is at SegCenter + i * SegStep. Frame 100
	/// centres at about 1.72 s.
	/// </summary>
	private const double
		SegStep = 0.016875,                                      // seconds between segmentation frames
		SegCenter = 0.0309375,                                   // centre of frame 0 in seconds
		MinTurn = 0.4,                 // turns shorter than this merge into a neighbour
		MinVoiced = 0.6;               // enough speech to fingerprint

	/// <summary>A contiguous stretch where one voice index leads.</summary>
	private sealed class Run
	{
		public int Who;
		public double Start, End;
		public Run(int who, double start, double end) { Who = who; Start = start; End = end; }
	}

	private readonly InferenceSession _segmentation, _embedding;

	/// <summary>One session per model, shared across every windowed call until Dispose.</summary>
	public static SpeakerModels Load(string dir, SessionOptions? options = null)
	{
		// These defaults are shared by both sessions unless the caller supplies options, and are
		// disposed on leaving, once the sessions hold their own copy.
		using var defaults = options is null ? new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL } : null;
		options ??= defaults!;
		var segmentation = new InferenceSession(Path.Combine(dir, "segmentation.ort"), options);
		// If the embedding model fails to load, the segmentation session already opened is
		// disposed before rethrowing.
		try
		{
			return new SpeakerModels(segmentation,
				new InferenceSession(Path.Combine(dir, "embedding.ort"), options));
		}
		catch
		{
			segmentation.Dispose();
			throw;
		}
	}

	private SpeakerModels(InferenceSession segmentation, InferenceSession embedding) =>
		(_segmentation, _embedding) = (segmentation, embedding);

	/// <summary>
	/// Who speaks when, for a whole buffer or chunk, taken in back-to-back 10-second windows.
	/// Frames where two voices overlap or nobody speaks decide no turn; they go to the neighbouring
	/// runs. A tail shorter than 0.4 s extends the last turn. Returns turns covering the buffer in
	/// order; empty only for an empty buffer.
	/// </summary>
	public List<PhraseTurn> Turns(float[] samples)
	{
		var turns = new List<PhraseTurn>();
		for (int off = 0; off < samples.Length; off += Window)
		{
			int n = Math.Min(samples.Length, off + Window) - off;
			// Fewer than 6400 samples (0.4 s) decide no window. The tail stretches the last turn,
			// or becomes one turn without a fingerprint when it is the whole buffer.
			if (n < Math.Round(MinTurn * Rate))
			{
				// a tail too short to decide a window on still belongs to a turn
				if (turns.Count > 0) turns[^1].End = (off + n) / (double)Rate;
				else turns.Add(new PhraseTurn(off / (double)Rate, (off + n) / (double)Rate, null, n / (double)Rate));
				continue;
			}
			turns.AddRange(WindowTurns(samples.AsSpan(off, n).ToArray(), off / (double)Rate));
		}
		return turns;
	}

	/// <summary>One window's turns; <paramref name="base"/> is the window's offset on the whole timeline.</summary>
	private List<PhraseTurn> WindowTurns(float[] piece, double @base)
	{
		// A shorter last window is zero-padded to the full model input length.
		var wave = new float[Window];
		piece.CopyTo(wave, 0);

		// ---- who is speaking on each 17 ms segmentation frame ---------------------------------------
		using var outputs = _segmentation.Run([
			NamedOnnxValue.CreateFromTensor("waveforms", new DenseTensor<float>(wave, [1, 1, Window]))]);
		var seg = outputs.First(v => v.Name == "segmentation").AsTensor<float>();
		var segValues = seg.ToArray();
		int slots = seg.Dimensions[2];
		// how much of this window is real audio; the tail is zeros and must not decide turns
		int usable = Math.Min(SegFrames, (int)Math.Ceiling(piece.Length / (double)Rate / SegStep));

		var label = new int[usable];
		for (int i = 0; i < usable; i++)
		{
			int who = -1;                                 // -1 silence, -2 overlap, >=0 the voice index
			for (int j = 0; j < slots; j++)
			{
				if (segValues[i * slots + j] <= 0.5f) continue;
				// A second voice above 0.5 on the same frame turns the label into overlap (-2),
				// and it stays -2.
				who = who == -1 ? j : -2;
			}
			label[i] = who;
		}

		// ---- group runs; a run too short to be a turn extends its left neighbour -------------------
		var runs = new List<Run>();
		for (int i = 0; i < usable; i++)
		{
			if (label[i] < 0) continue;                       // overlap and silence decide no turn here
			double t = i * SegStep;
			if (runs.Count > 0 && runs[^1].Who == label[i]) { runs[^1].End = t + SegStep; continue; }
			runs.Add(new Run(label[i], t, t + SegStep));
		}
		var smoothed = new List<Run>();
		foreach (var r in runs)
		{
			// A run shorter than MinTurn, or a repeat of the same voice once short runs have been
			// absorbed, stretches the previous kept run instead of opening a turn.
			if (smoothed.Count > 0 && (smoothed[^1].Who == r.Who || r.End - r.Start < MinTurn))
				smoothed[^1].End = r.End;
			else smoothed.Add(new Run(r.Who, r.Start, r.End));
		}
		// A short leading run had no left neighbour to join. It is dropped when a later run can
		// take its time through the midpoint and start rules.
		if (smoothed.Count > 1 && smoothed[0].End - smoothed[0].Start < MinTurn)
			smoothed.RemoveAt(0);
		double duration = piece.Length / (double)Rate;
		// With no voiced run at all, the whole window becomes one turn, fingerprinted on every
		// frame.
		if (smoothed.Count == 0)
		{
			var (all, allVoiced) = Fingerprint(piece, null);
			return [new PhraseTurn(@base, @base + duration, all, allVoiced)];
		}
		// Turns tile the window exactly, from 0 to its real duration, so successive windows leave
		// no holes.
		smoothed[0].Start = 0;
		for (int i = 1; i < smoothed.Count; i++)          // no gaps: midpoint rule between runs
		{
			double mid = (smoothed[i - 1].End + smoothed[i].Start) / 2;
			smoothed[i - 1].End = mid;
			smoothed[i].Start = mid;
		}
		smoothed[^1].End = duration;

		// ---- one fingerprint per voice: from all the audio that voice holds, weighted not clipped ---
		var prints = new Dictionary<int, (float[]? Fingerprint, double Voiced)>();
		// Each voice's fingerprint weights frames by whether that voice alone held the nearest
		// segmentation frame. It draws on every run of that voice, not on one turn's bounds, so
		// turns of the same voice share one fingerprint.
		foreach (int who in smoothed.Select(m => m.Who).Distinct())
			prints[who] = Fingerprint(piece, t =>
			{
				// The index is clamped to [0, usable-1] so frame times in the padding or before
				// the first centre still map to a real label.
				int f = Math.Min(usable - 1, Math.Max(0, (int)Math.Round((t - SegCenter) / SegStep, MidpointRounding.AwayFromZero)));
				return label[f] == who ? 1f : 0f;
			});

		return smoothed.Select(m =>
		{
			var p = prints[m.Who];
			return new PhraseTurn(@base + m.Start, @base + m.End, p.Fingerprint, p.Voiced);
		}).ToList();
	}

	/// <summary>
	/// Fingerprint of <paramref name="piece"/>, optionally weighted per frame (null = every frame counts).
	/// </summary>
	private (float[]? Fingerprint, double Voiced) Fingerprint(float[] piece, Func<double, float>? weightAt)
	{
		var fbank = Fbank.Compute(piece, out int frames);
		// Audio too short for a single fbank frame yields no fingerprint and zero voiced seconds.
		if (frames == 0) return (null, 0);
		var weights = new float[frames];
		double weightedSeconds = 0;
		for (int i = 0; i < frames; i++)
		{
			// Fbank frames are assumed to be 10 ms apart with centres offset by 12.5 ms. This maps
			// them onto segmentation time.
			weights[i] = weightAt == null ? 1f : weightAt(i * 0.01 + 0.0125);
			weightedSeconds += weights[i];
		}
		// Weights are 0 or 1 per 10 ms frame, so the sum times 0.01 gives speech seconds. 75
		// weighted frames make 0.75 s.
		weightedSeconds *= 0.01;
		// Below 0.6 s there is no model call; the voiced time is still reported.
		if (weightedSeconds < MinVoiced) return (null, weightedSeconds);

		using var embed = _embedding.Run([
			NamedOnnxValue.CreateFromTensor("fbank", new DenseTensor<float>(fbank, [1, frames, Fbank.Bins])),
			NamedOnnxValue.CreateFromTensor("weights", new DenseTensor<float>(weights, [1, frames]))]);
		return (SpeakerMath.Normalize(embed.First(v => v.Name == "embedding").AsTensor<float>().ToArray()),
			weightedSeconds);
	}

	public void Dispose()
	{
		_segmentation.Dispose();
		_embedding.Dispose();
	}
}
