namespace FenlaTor.Core;

public sealed class SpeakerBook
{
	/// <summary>Similarity a turn needs to join an existing speaker.</summary>
	private const double
		Join = 0.55,
		JoinShort = 0.45,   // lower bar for short fragments
		NewFromShort = 0.3, // below this even a fragment is trusted to be a different voice
		FinalMerge = 0.55;
	private const int
		FinalMaxItems = 1500,                                    // beyond this the final O(n²) relabel is skipped
		Dim = 256;

	private sealed class Speaker
	{
		public double Weight;
		public readonly double[] Sum = new double[Dim];
	}

	private sealed record Item(string Key, float[]? Fingerprint, double Voiced, int Speaker);

	private readonly List<Speaker> _speakers = [];
	private int? _last;

	public int SpeakerCount => _speakers.Count;

	private readonly List<Item> _items = [];
	/// <summary>Provisional label for one turn; Finish is authoritative.</summary>
	public int Assign(string key, float[]? fingerprint, double voiced)
	{
		int index;
		if (fingerprint == null)
		{
			// nothing to judge by: a turn without a fingerprint can only belong where it was last said
			index = _last ?? Create(null, 0);
		}
		else
		{
			int best = -1;
			double bestScore = -2;
			for (int i = 0; i < _speakers.Count; i++)
			{
				// The running sum is renormalized on every comparison. Each turn's contribution is
				// weighted by its voiced seconds, capped at 10.
				double score = SpeakerMath.Dot(fingerprint, SpeakerMath.Normalize(_speakers[i].Sum));
				if (score <= bestScore) continue;
				bestScore = score;
				best = i;
			}
			// short fragments are noisy: a lower bar to join, and a weak match keeps the best speaker
			// instead of opening a new one unless it falls below NewFromShort
			bool shortPiece = voiced < 1.5;
			double join = shortPiece ? JoinShort : Join;
			// A strong match joins the speaker and updates its centroid. A weak match on a short
			// piece is labelled with that speaker without changing it.
			if (best >= 0 && bestScore >= join) { index = best; Add(best, fingerprint, voiced); }
			else if (best >= 0 && shortPiece && bestScore >= NewFromShort) index = best;
			else index = Create(fingerprint, voiced);
		}
		_last = index;
		_items.Add(new(key, fingerprint, voiced, index));
		return index;
	}

	private int Create(float[]? fingerprint, double voiced)
	{
		_speakers.Add(new());
		int index = _speakers.Count - 1;
		if (fingerprint != null) Add(index, fingerprint, voiced);
		return index;
	}

	private void Add(int i, float[] fingerprint, double voiced)
	{
		var speaker = _speakers[i];
		// The cap of 10 s keeps one long turn from dominating a speaker's centroid.
		double weight = Math.Min(voiced, 10);
		// the book's dim is fixed
		for (int d = 0; d < fingerprint.Length && d < Dim; d++) speaker.Sum[d] += fingerprint[d] * weight;
		speaker.Weight += weight;
	}

	public Dictionary<string, int> Finish()
	{
		var result = new Dictionary<string, int>();
		// only turns with a fingerprint and at least a second of speech vote in the clustering
		var speech = _items.Where(it => it.Fingerprint != null && it.Voiced >= 1).ToList();
		// With nothing to cluster, or with too many turns for the n² matrix, the provisional
		// labels stand and are only renumbered.
		if (speech.Count == 0 || speech.Count > FinalMaxItems)
		{
			foreach (var it in _items) result[it.Key] = it.Speaker;
			return Renumber(result);
		}

		// ---------- average linkage: every turn starts alone, the most similar pair merges while it clears FinalMerge ----------
		var n = speech.Count;
		var sim = new double[n * n];
		for (int i = 0; i < n; i++)
			for (int j = i + 1; j < n; j++)
			{
				double d = SpeakerMath.Dot(speech[i].Fingerprint!, speech[j].Fingerprint!);
				sim[i * n + j] = sim[j * n + i] = d;
			}
		var size = Enumerable.Repeat(1, n).ToArray();
		var alive = Enumerable.Repeat(true, n).ToArray();
		var members = Enumerable.Range(0, n).Select(i => new List<int> { i }).ToArray();
		while (true)
		{
			int a = -1, b = -1;
			double best = -2;
			for (int i = 0; i < n; i++)
			{
				if (!alive[i]) continue;
				for (int j = i + 1; j < n; j++)
					if (alive[j] && sim[i * n + j] > best) { best = sim[i * n + j]; a = i; b = j; }
			}
			// The loop stops once the closest surviving pair falls below FinalMerge, or when a
			// single cluster remains.
			if (a < 0 || best < FinalMerge) break;
			// average linkage, weighted by cluster size
			for (int k = 0; k < n; k++)
				if (alive[k] && k != a && k != b)
				{
					// The size-weighted mean of the two rows equals the mean similarity over all
					// member pairs. Merging sizes 3 and 1 with similarities 0.6 and 0.2 gives 0.5.
					double merged = (sim[a * n + k] * size[a] + sim[b * n + k] * size[b]) / (size[a] + size[b]);
					sim[a * n + k] = sim[k * n + a] = merged;
				}
			// Cluster b is folded into a; only a's row and column stay meaningful after this.
			size[a] += size[b];
			members[a].AddRange(members[b]);
			alive[b] = false;
		}

		// one center per cluster: the voiced-weighted sum of its fingerprints, L2-normalized
		var centers = new List<float[]>();
		for (int i = 0; i < n; i++)
		{
			if (!alive[i]) continue;
			var sum = new double[Dim];
			foreach (int m in members[i])
			{
				var fp = speech[m].Fingerprint!;
				double w = Math.Min(speech[m].Voiced, 10);
				for (int d = 0; d < Dim && d < fp.Length; d++) sum[d] += fp[d] * w;
			}
			centers.Add(SpeakerMath.Normalize(sum));
			// Cluster numbers follow the matrix index order here; Renumber later reorders them by
			// first appearance.
			foreach (int m in members[i]) result[speech[m].Key] = centers.Count - 1;
		}

		// ---------- turns left out of the clustering ----------
		// nearest center; without a fingerprint, the label of the turn before it
		int? nextLabel = null;
		foreach (var it in _items)
		{
			// Items are walked in arrival order, so a turn without a fingerprint inherits the
			// label of the turn just before it.
			if (result.TryGetValue(it.Key, out int label)) { nextLabel = label; continue; }
			if (it.Fingerprint != null)
			{
				int nearest = 0;
				double bestScore = -2;
				for (int i = 0; i < centers.Count; i++)
				{
					double d = SpeakerMath.Dot(it.Fingerprint, centers[i]);
					if (d <= bestScore) continue;
					bestScore = d;
					nearest = i;
				}
				result[it.Key] = nearest;
			}
			else result[it.Key] = nextLabel ?? 0;
			nextLabel = result[it.Key];
		}
		return Renumber(result);
	}

	/// <summary>
	/// Speakers are numbered in the order they are met — 0, 1, 2 — never by the number the
	/// clustering happened to hand them, so the page does not start 2, 0, 1.
	/// </summary>
	private Dictionary<string, int> Renumber(Dictionary<string, int> result)
	{
		var order = new Dictionary<int, int>();
		var final = new Dictionary<string, int>();
		foreach (var it in _items)
		{
			int label = result[it.Key];
			// Labels are numbered by first appearance over all items, in assignment order.
			if (!order.TryGetValue(label, out int n)) { n = order.Count; order[label] = n; }
			final[it.Key] = n;
		}
		return final;
	}
}
