using System.Collections.Concurrent;
using Microsoft.ML.OnnxRuntime;

namespace FenlaTor.Core;

/// <summary>
/// Live and batch speech, entirely in-process: the Parakeet graph runs on this thread.
/// </summary>
public sealed class SpeechPipeline : IDisposable
{
	// Timestamps arrive in this rate, and every caller feeds 16 kHz mono.
	private const int Rate = 16000;

	// ONE recognizer and ONE queue for every call and file, in start order: segmentation
	// for all of them runs apart (a long call never delays a short one), then recognition
	// proceeds the way the microphone did - the SPEAKER books are the only per-stream state
	// recognition touches, and they see the same phrases in the same order as before.
	private readonly IPhraseRecognizer _recognizer;
	private readonly Action<PipelineLine> _onLine;
	private readonly Action<PipelineLine> _onSpeakers;
	private readonly Action<Exception, string> _onError;
	private readonly Thread _worker;
	private long _queuedSamples;

	public IPhraseSpeakers? Speakers { get; set; }
	public SpeechPipeline(ParakeetRecognizer recognizer, SpeakerModels? speakers,
		Action<PipelineLine> onLine, Action<PipelineLine> onSpeakers, Action<Exception, string> onError)
		: this(new RecognizerAdapter(recognizer), speakers == null ? null : new SpeakersAdapter(speakers),
			onLine, onSpeakers, onError) { }

	public SpeechPipeline(IPhraseRecognizer recognizer, IPhraseSpeakers? speakers,
		Action<PipelineLine> onLine, Action<PipelineLine> onSpeakers, Action<Exception, string> onError)
	{
		_recognizer = recognizer;
		Speakers = speakers;
		_onLine = onLine;
		_onSpeakers = onSpeakers;
		_onError = onError;
		_worker = new Thread(Drain) { IsBackground = true, Name = "FenlaTor speech (Parakeet)", Priority = ThreadPriority.AboveNormal };
		_worker.Start();
	}

	/// <summary>
	/// Installs the speaker models that arrived after startup.
	/// </summary>
	public void SetSpeakers(SpeakerModels? speakers)
	{
		Speakers = speakers == null ? null : new SpeakersAdapter(speakers);
	}

	// --- streams -------------------------------------------------------------

	private sealed class StreamState
	{
		public readonly string Id;
		public readonly object Gate = new();                //< the segmenter is push-fed from op threads
		public PhraseSegmenter Segmenter = null!;          //< assigned immediately after construction
		public long Count;
		public int Phrases;
		public readonly List<(PipelineLine Line, List<string> Turns)> Lines = new();
		public readonly SpeakerBook? Book;
		public bool Stopped;
		public StreamState(string id, bool speakers) { Id = id; Book = speakers ? new SpeakerBook() : null; }
	}

	private readonly ConcurrentDictionary<string, StreamState> _streams = new();
	private readonly BlockingCollection<Job> _queue = new();

	/// <summary>Completes once every item queued before the call has drained.</summary>
	private Task Idle()
	{
		var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		_queue.Add(new BarrierJob(done));
		return done.Task;
	}

	private abstract record Job;
	private sealed record PhraseJob(StreamState Stream, SpeechPhrase Phrase) : Job;
	private sealed record BarrierJob(TaskCompletionSource Done) : Job;

	public void StartStream(string id, bool speakers)
	{
		// The stream gets a book only if speaker models exist at start; models installed later do
		// not add one.
		var stream = new StreamState(id, speakers && Speakers != null);
		// Queued: each phrase's length counts toward the backlog until it is decoded.
		stream.Segmenter = new PhraseSegmenter(p =>
		{
			Interlocked.Add(ref _queuedSamples, p.Samples.Length);
			_queue.Add(new PhraseJob(stream, p));
		});
		// The old stream is marked stopped under its own gate so a concurrent push on it finishes
		// before emission stops.
		if (_streams.TryRemove(id, out var old))
			lock (old.Gate) old.Stopped = true;           //< a restart replaces: no further emission
		// The new stream is installed after the old one is stopped, so AddAudio never sees both
		// live.
		_streams[id] = stream;
	}

	public bool IsStreaming(string id) => _streams.ContainsKey(id);
	public IReadOnlyCollection<string> StreamIds => _streams.Keys.ToArray();

	public void AddAudio(string id, ReadOnlySpan<float> chunk)
	{
		if (!_streams.TryGetValue(id, out var stream)) return;     //< already stopped: drop
		lock (stream.Gate) { if (!stream.Stopped) stream.Segmenter.Push(chunk); }
	}

	public void Flush(string id)
	{
		if (!_streams.TryGetValue(id, out var stream)) return;
		lock (stream.Gate) stream.Segmenter.Flush();
	}

	/// <summary>Audio queued and not yet decoded, in seconds — the overload gauge's input.</summary>
	public double QueuedSeconds => Interlocked.Read(ref _queuedSamples) / (double)Rate;

	// --- the queue -----------------------------------------------------------

	private void Drain()
	{
		foreach (var job in _queue.GetConsumingEnumerable())
		{
			// A barrier completes only when reached, after every job queued before it.
			if (job is BarrierJob barrier) { barrier.Done.TrySetResult(); continue; }
			if (job is not PhraseJob it) continue;
			try { Process(it.Stream, it.Phrase); }
			catch (Exception ex) { _onError(ex, it.Stream.Id); }
			finally { Interlocked.Add(ref _queuedSamples, -it.Phrase.Samples.Length); }
		}
	}

	// --- recognition ---------------------------------------------------------

	private void Process(StreamState stream, SpeechPhrase phrase)
	{
		var transcript = _recognizer.Transcribe(phrase.Samples);
		// An empty transcript emits nothing and does not advance the phrase index.
		if (transcript.Text.Length == 0)
			return;

		var speakers = Speakers;
		if (stream.Book == null || speakers == null)
		{
			Emit(stream, phrase.Start, phrase.End, transcript.Text, null, new List<string>());
			return;
		}

		var turns = speakers.Turns(phrase.Samples);
		if (turns.Count == 0)
		{
			// no turns: publish unspeakered
			Emit(stream, phrase.Start, phrase.End, transcript.Text, null, new List<string>());
			return;
		}
		// The index counts only phrases that reach the speaker book, keeping turn keys unique per
		// stream.
		var phraseIndex = stream.Phrases++;

		var groups = new List<(int Turn, List<SpeechToken> Tokens)>();
		foreach (var token in transcript.Tokens)
		{
			// Tokens are placed by their time against each turn's end: a token at 1.2 s with turns
			// ending at 0.8 and 2.0 goes to turn 1.
			var index = turns.FindIndex(t => token.Time < t.End);
			if (index < 0) index = turns.Count - 1;            //< a token past the last turn's end
			// A bundle only splits at a word start, so a word whose tokens straddle a turn
			// boundary stays whole under the turn its first token fell in.
			if (groups.Count == 0 || (index != groups[^1].Turn && token.StartsWord))
				groups.Add((index, new List<SpeechToken>()));  //< a new bundle
			groups[^1].Tokens.Add(token);
		}

		// consecutive groups under one assigned speaker merge into ONE line: the book may hand back
		// the same speaker for neighbouring turns. Its time range runs from the first turn grouped
		// into it to the last.
		var lines = new List<(int Index, List<SpeechToken> Tokens, double Start, double End, List<string> TurnKeys)>();
		foreach (var (index, tokens) in groups)
		{
			var turn = turns[index];
			// The key names stream, phrase and turn, e.g. "mic:t3.1"; the final revision looks
			// lines up by these keys.
			var key = $"{stream.Id}:t{phraseIndex}.{index}";
			var speaker = stream.Book!.Assign(key, turn.Fingerprint, turn.Voiced);
			// Only neighbouring lines merge: speakers A, B, A stay three lines.
			if (lines.Count > 0 && lines[^1].Index == speaker)
			{
				var last = lines[^1];
				last.Tokens.AddRange(tokens);
				last.TurnKeys.Add(key);
				lines[^1] = last with { End = turn.End };
			}
			else lines.Add((speaker, tokens.ToList(), turn.Start, turn.End, new List<string> { key }));
		}

		foreach (var (speaker, tokens, start, end, turnKeys) in lines)
		{
			var text = SpeechText.Join(tokens.Select(t => t.Text));
			if (text.Length > 0) Emit(stream, phrase.Start + start, phrase.Start + end, text, speaker, turnKeys);
		}
	}

	private void Emit(StreamState stream, double start, double end, string text, int? speaker, List<string> turnKeys)
	{
		// Count increases by one per emitted line on the single worker thread, so numbering is
		// gapless per stream.
		var line = new PipelineLine(stream.Id, ++stream.Count, text, start, end, speaker);
		stream.Lines.Add((line, turnKeys));
		_onLine(line);
	}

	// --- lifecycle -----------------------------------------------------------

	/// <summary>
	/// Flushes the stream's tail (a pause in the audio is the segment boundary a live stop
	/// provides — the final partial phrase must be decoded, not dropped), waits for the
	/// shared queue to work through it, then corrects final lines whose speaker changed
	/// once every turn was seen.
	/// </summary>
	public async Task StopStreamAsync(string id)
	{
		if (!_streams.TryGetValue(id, out var stream)) return;

		lock (stream.Gate)
		{
			stream.Segmenter.Flush();
			// After this no audio is pushed and AddAudio drops chunks, but phrases already queued
			// still decode and emit.
			stream.Stopped = true;                            //< the drain past this point is for correction only
		}
		// The barrier is queued after the flushed tail, so every phrase of this stream is
		// processed before correction starts.
		await Idle().ConfigureAwait(false);

		// the speaker book may revise once every phrase was seen: lines cite their turn records,
		// and a line takes the speaker most of its turns now map to.
		if (stream.Book != null)
		{
			var now = stream.Book.Finish();
			for (var i = 0; i < stream.Lines.Count; i++)
			{
				var (line, keys) = stream.Lines[i];
				var counts = new Dictionary<int, int>();
				foreach (var key in keys)
					if (now.TryGetValue(key, out var speaker)) counts[speaker] = counts.GetValueOrDefault(speaker) + 1;
				if (counts.Count == 0) continue;
				// Ties between speakers fall to whichever count the dictionary enumerates first; a
				// line none of whose turn keys appear in the finished book keeps its speaker.
				var revised = counts.OrderByDescending(v => v.Value).First().Key;
				if (revised == line.Speaker) continue;
				var corrected = line with { Speaker = revised };
				stream.Lines[i] = (corrected, keys);
				_onSpeakers(corrected);
			}
		}

		// Removes only if the entry is still this stream, so a restart under the same id during
		// the await is not torn down.
		_streams.TryRemove(new System.Collections.Generic.KeyValuePair<string, StreamState>(id, stream));
	}

	public void Dispose()
	{
		_queue.CompleteAdding();
		// The wait is bounded: a recognizer stuck past five seconds is abandoned while the
		// background thread is still alive, and the queue it still drains is left undisposed.
		if (_worker.Join(TimeSpan.FromSeconds(5))) _queue.Dispose();
	}
}

/// <summary>
/// Recognises one phrase. An interface so the pipeline's ordering and speaker rules can run
/// without the Parakeet graphs.
/// </summary>
public interface IPhraseRecognizer
{
	ParakeetResult Transcribe(float[] samples);
}

/// <summary>
/// Splits one phrase into speaker turns, time-ordered; an empty list means no speaker.
/// </summary>
public interface IPhraseSpeakers
{
	List<PhraseTurn> Turns(float[] samples);
}
