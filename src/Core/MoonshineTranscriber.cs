using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;

namespace FenlaTor.Core;

/// <summary>
/// One transcription line from moonshine, as returned from the native bridge.
/// </summary>
public sealed record MoonshineLine(
    ulong Id,
    string Text,
    float Start,
    float Duration,
    bool IsComplete,
    bool IsUpdated,
    bool IsNew,
    bool HasTextChanged,
    bool HaveSpeakersChanged,
    int? Speaker);

/// <summary>
/// One line of live transcript: microphone and system audio are transcribed as
/// separate streams so that every line has an unambiguous source.
/// <param name="Speaker">Which voice said it within the stream; null when not distinguished.</param>
/// </summary>
public sealed record TranscriptLine(
    string Stream,
    string LineId,
    string Text,
    double Start,
    double End,
    int? Speaker,
    bool Final);

/// <summary>
/// Single background thread processing work in submission order, so the native
/// calls (which are not thread-safe) never overlap.
/// </summary>
public sealed class SerialQueue : IDisposable
{
    /// <summary>
    /// The worker thread ends once CompleteAdding is called and the remaining jobs have run.
    /// </summary>
    private readonly BlockingCollection<Action> _work = new();
    private readonly Thread _thread;

    public SerialQueue(string name)
    {
        _thread = new Thread(() =>
        {
            foreach (var work in _work.GetConsumingEnumerable())
            {
                // The exception is swallowed here. Run surfaces failures through its task instead.
                try { work(); } catch { /* a failed job must not kill the queue */ }
            }
        })
        { IsBackground = true, Name = name };
        // The thread is a background thread, so it never holds the process open at exit.
        _thread.Start();
    }

    /// <summary>False when the queue was already disposed and the work will never run.</summary>
    public bool Post(Action work)
    {
        try { _work.Add(work); return true; }
        catch (InvalidOperationException) { return false; /* already disposed */ }
    }

    public Task Run(Action work)
    {
        // Awaiters continue elsewhere, not inline on the worker thread, so they cannot stall or
        // reenter the serial queue.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Work refused by a disposed queue fails its task rather than leaving it pending forever.
        if (!Post(() =>
        {
            try { work(); tcs.TrySetResult(); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        }))
            tcs.TrySetException(new ObjectDisposedException(nameof(SerialQueue)));
        return tcs.Task;
    }

    public void Dispose() => _work.CompleteAdding();
}

/// <summary>
/// Live transcription on the moonshine ONNX engine: a plain engine and an optional speaker-aware
/// variant. The mic and system audio are separate streams of the same engine.
///
/// All native calls run on a single background thread per engine; the UI thread never blocks.
/// </summary>
public sealed class MoonshineTranscriber : IDisposable
{
    /// <summary>Minimum seconds between transcription passes per stream.</summary>
    public const double UpdateInterval = 0.5;

    /// <summary>Upper bound on the adaptive cadence: passes slip back while the last one took
    /// long, up to this factor of <see cref="UpdateInterval"/>.</summary>
    private const double MaxUpdateFactor = 10;

    // A plain engine and an optional speaker-aware variant (separate keys, so switching the
    // speakers setting never rebuilds an engine).
    private readonly object _gate = new();
    private readonly Dictionary<string, Engine> _engines = new();
    private readonly Dictionary<string, ActiveStream> _streams = new();
    private readonly SemaphoreSlim _loading = new(1, 1);
    /// <summary>
    /// _generation is read and written only under _gate.
    /// </summary>
    private int _generation; // bumped by UnloadIfIdle: a slow in-flight load whose generation no
                             // longer matches discards its engine instead of resurrecting one.
    private bool _speakersAvailable = true;

    /// <summary>A finished or changed line (already filtered to events worth surfacing), for the UI.</summary>
    public event Action<TranscriptLine>? Line;

    /// <summary>A stream failed; the recording continues without live text.</summary>
    public event Action<string, string>? Error;

    public Action<string>? Log { get; set; }

    /// <summary>Whether the engine is loaded (with or without speaker identification).</summary>
    public bool IsLoaded(bool speakers) { lock (_gate) return _engines.ContainsKey(Key(speakers)); }
    public bool AnyLoaded { get { lock (_gate) return _engines.Count > 0; } }

    /// <summary>Ids of the streams currently running.</summary>
    public IReadOnlyCollection<string> ActiveStreamIds { get { lock (_gate) return _streams.Keys.ToArray(); } }
    public bool IsStreaming(string id) { lock (_gate) return _streams.ContainsKey(id); }

    /// <summary>
    /// The two variants use distinct keys, so both can stay loaded side by side.
    /// </summary>
    private static string Key(bool speakers) => speakers ? "spk" : "plain";

    /// <summary>Loads the models (plus, with speakers on, the diarization model). Slow; runs on a
    /// worker thread. A no-op when the engine is already loaded;
    /// <paramref name="generation"/> guards late completions (see <see cref="UnloadIfIdle"/>).</summary>
    public async Task LoadAsync(string modelDir, string? speakersDir, bool speakers, int? generation = null)
    {
        string key = Key(speakers);
        if (IsLoaded(speakers)) return;
        // Loads are serialized, so two engines never load in parallel.
        await _loading.WaitAsync().ConfigureAwait(false);
        try
        {
            // This second check, made under the semaphore, stops concurrent callers from loading
            // the same engine twice.
            if (IsLoaded(speakers)) return;
            var options = new List<(string Name, string Value)> { ("decode_incomplete_lines", "false") };
            // Without a speakers directory, the engine is loaded without diarization but is still
            // stored under the speaker key.
            if (speakers && speakersDir != null)
            {
                options.Add(("identify_speakers", "true"));
                options.Add(("diarization_analyze_cadence", "2.0"));
                options.Add(("diarization_model_dir", speakersDir));
            }
            var started = Stopwatch.StartNew();
            int handle = await Task.Run(() => MoonshineNative.LoadTranscriber(modelDir, SpeechModels.ArchSmallStreaming, options))
                .ConfigureAwait(false);
            bool keep;
            lock (_gate)
            {
                // A load that started before UnloadIfIdle or UnloadAllAsync carries an older
                // generation. Its engine is discarded so an unload cannot be undone by a late
                // completion. Loads with a null generation are always kept.
                keep = generation is null || generation == _generation;
                if (keep) _engines[key] = new Engine(handle, key);
            }
            // The handle is freed outside the lock because it was never published to _engines, so
            // nothing else can be using it.
            if (!keep) MoonshineNative.moonshine_free_transcriber(handle);
            Log?.Invoke($"Loaded Smaller{(speakers ? " with speakers" : "")} in {started.Elapsed.TotalSeconds:F1} s" +
                     (keep ? "" : ", not kept (unloaded meanwhile)"));
        }
        finally { _loading.Release(); }
    }

    /// <summary>Loads the engine for <paramref name="speakers"/> (and drops a different one) so a
    /// later recording starts without the load delay. Fire and forget; never starts while recording.</summary>
    public void Warm(string modelDir, string? speakersDir, bool speakers)
    {
        int gen;
        lock (_gate)
        {
            // Engines are never swapped while recording, since streams hold references to them.
            if (_streams.Count > 0) return;
            foreach (string key in _engines.Keys.Where(k => k != Key(speakers)).ToList())
            {
                _engines[key].Dispose();
                _engines.Remove(key);
            }
            gen = _generation;
        }
        _ = Task.Run(async () =>
        {
            try { await LoadAsync(modelDir, speakersDir, speakers, gen).ConfigureAwait(false); }
            catch (Exception ex) { Log?.Invoke("Smaller warm-up failed: " + ex.Message); }
        });
    }

    /// <summary>
    /// Makes sure exactly the wanted engines exist and drops the rest (only while no recording
    /// is running). Returns whether speaker identification is available.
    /// </summary>
    public async Task<bool> PrepareAsync(string modelDir, string? speakersDir, ISet<bool> speakers)
    {
        bool spkOk = speakersDir != null;
        var wanted = speakers.Select(s => Key(s && spkOk)).ToHashSet();
        lock (_gate)
        {
            // While streams run, unwanted engines are kept because active streams may be using
            // them.
            if (_streams.Count == 0)
                foreach (string key in _engines.Keys.Where(k => !wanted.Contains(k)).ToList())
                {
                    _engines[key].Dispose();
                    _engines.Remove(key);
                }
        }
        // false sorts before true, so the plain engine loads first.
        foreach (bool spk in speakers.OrderBy(s => s)) // plain engine first: it serves the fallback
            await LoadAsync(modelDir, speakersDir, spk && spkOk).ConfigureAwait(false);
        // Speaker identification is reported unavailable only when it was requested and no
        // speakers directory was given.
        _speakersAvailable = spkOk || !speakers.Contains(true);
        return _speakersAvailable;
    }

    /// <summary>
    /// Starts a transcription stream (<paramref name="id"/> = "mic" or "sys") on the engine
    /// picked for <paramref name="speakers"/> (falling back to the other variant if that one
    /// failed to load; replacing any stream with the same id, e.g. a restart).
    /// </summary>
    public Task StartStreamAsync(string id, bool speakers)
    {
        Engine? engine;
        lock (_gate)
        {
            // The requested variant is tried first, then the plain engine, then the speaker
            // engine. A stream starts on whatever loaded.
            bool spk = speakers && _speakersAvailable;
            engine = _engines.GetValueOrDefault(Key(spk))
                  ?? _engines.GetValueOrDefault(Key(false))
                  ?? _engines.GetValueOrDefault(Key(true));
        }
        // The call fails fast through the task instead of throwing synchronously.
        if (engine is null)
            return Task.FromException(new MoonshineException("The speech model isn't loaded", -1));
        return engine.Queue.Run(() =>
        {
            ActiveStream? previous;
            // The old stream with the same id is closed on its own engine's thread, at once when
            // that is this engine, before the new one is created. Native calls never overlap.
            lock (_gate) _streams.Remove(id, out previous);
            if (previous is not null)
                if (previous.Engine == engine) Close(previous); else previous.Engine.Queue.Post(() => Close(previous));
            // Creating and starting the stream happens on the engine's queue thread; a stream that
            // fails to start is freed.
            int handle = MoonshineNative.CreateStream(engine.Handle);
            try { MoonshineNative.StartStream(engine.Handle, handle); }
            catch { MoonshineNative.FreeStream(engine.Handle, handle); throw; }
            lock (_gate) _streams[id] = new ActiveStream(id, engine, handle);
        });
    }

    private static void Close(ActiveStream s)
    {
        // A failing stop is ignored so the stream is still freed.
        try { MoonshineNative.StopStream(s.Engine.Handle, s.Handle); } catch (MoonshineException) { }
        MoonshineNative.FreeStream(s.Engine.Handle, s.Handle);
    }

    /// <summary>
    /// Queues newly captured audio (16 kHz samples) and lets the transcriber work on its own queue.
    /// </summary>
    public void AddAudio(string id, float[] samples)
    {
        if (samples.Length == 0) return;
        // This assumes 16 kHz mono, so 8000 samples are 0.5 s.
        double seconds = samples.Length / (double)Pcm.SampleRate;
        ActiveStream? s;
        lock (_gate)
        {
            if (!_streams.TryGetValue(id, out s)) return;
            s.Queued += seconds;
        }
        s.Engine.Queue.Post(() =>
        {
            try
            {
                lock (_gate)
                    if (!_streams.TryGetValue(id, out var cur) || !ReferenceEquals(cur, s)) return;
                MoonshineNative.AddAudio(s.Engine.Handle, s.Handle, samples);
                s.StreamTime += seconds;
                // Adaptive cadence: at least half a second apart, slipping back while the last
                // pass took long (see MaxUpdateFactor).
                double interval = Math.Min(Math.Max(UpdateInterval, s.LastPass), MaxUpdateFactor * UpdateInterval);
                // The comparison uses stream time (seconds of audio fed), not wall time. A backlog
                // of queued chunks therefore still triggers passes at the same audio spacing.
                if (s.StreamTime - s.LastUpdate >= interval)
                {
                    Pass(s);
                    // The next pass is measured from the audio position of this pass.
                    s.LastUpdate = s.StreamTime;
                }
            }
            catch (Exception ex) { Error?.Invoke(id, ex.Message); }
            finally { lock (_gate) s.Queued -= seconds; }
        });
    }

    /// <summary>Seconds of audio handed over for a stream but not yet fed to the transcriber.</summary>
    public double QueuedSeconds(string id)
    {
        lock (_gate) return _streams.TryGetValue(id, out var s) ? s.Queued : 0;
    }

    private void Pass(ActiveStream s)
    {
        var sw = Stopwatch.StartNew();
        var lines = MoonshineNative.Transcribe(s.Engine.Handle, s.Handle);
        // This wall-clock duration feeds the adaptive interval above.
        s.LastPass = sw.Elapsed.TotalSeconds;
        Notify(s.Id, lines);
    }

    private void Notify(string id, IReadOnlyList<MoonshineLine> lines)
    {
        foreach (var l in lines)
        {
            // Completed lines when updated or when their speakers changed; partial lines
            // whenever their text changed (so incomplete lines show up live).
            bool completed = l.IsComplete && l.IsUpdated, reassigned = l.HaveSpeakersChanged && l.IsComplete;
            bool partial = l.HasTextChanged && !l.IsComplete;
            if (!(completed || reassigned || partial)) continue;
            string t = l.Text.Trim();
            if (t.Length == 0) continue;
            Line?.Invoke(new TranscriptLine(
                id, l.Id.ToString(CultureInfo.InvariantCulture), t, l.Start, l.Start + l.Duration, l.Speaker,
                Final: !partial));
        }
    }

    /// <summary>Stops a stream: flushes the tail of the audio, transcribes it, emits the remaining lines.</summary>
    public Task StopStreamAsync(string id)
    {
        ActiveStream? s;
        lock (_gate) s = _streams.GetValueOrDefault(id);
        // Stopping an unknown or already stopped id is a no-op.
        if (s is null) return Task.CompletedTask;
        return s.Engine.Queue.Run(() =>
        {
            // Only the job that takes this stream out of the table stops and frees it: a second
            // stop, or a restart that closed it meanwhile, finds it gone.
            lock (_gate) { if (!ReferenceEquals(_streams.GetValueOrDefault(id), s)) return; _streams.Remove(id); }
            // The final Transcribe after StopStream flushes the tail that no periodic pass has
            // covered yet.
            try { MoonshineNative.StopStream(s.Engine.Handle, s.Handle); Notify(id, MoonshineNative.Transcribe(s.Engine.Handle, s.Handle)); }
            catch (MoonshineException ex) { Log?.Invoke("Stream stop failed: " + ex.Message); }
            // Freeing happens even when stop or transcribe failed.
            MoonshineNative.FreeStream(s.Engine.Handle, s.Handle);
        });
    }

    public Task StopAllAsync() => Task.WhenAll(ActiveStreamIds.Select(StopStreamAsync));

    /// <summary>
    /// Drops the engines once no recording is running, freeing the memory they hold. Use
    /// <see cref="UnloadAllAsync"/> on shutdown.
    /// </summary>
    public void UnloadIfIdle()
    {
        int count;
        lock (_gate)
        {
            // Unloading is skipped while any stream is running.
            if (_streams.Count > 0) return;
            // Bumping the generation invalidates loads already in flight, including those started
            // by Warm.
            _generation++; // any load still in flight must not resurrect an engine
            count = _engines.Count;
            foreach (var e in _engines.Values) e.Dispose();
            _engines.Clear();
        }
        if (count > 0) Log?.Invoke("Smaller unloaded (idle)");
    }

    /// <summary>Stops everything and drops the engines.</summary>
    public async Task UnloadAllAsync()
    {
        await StopAllAsync().ConfigureAwait(false);
        lock (_gate)
        {
            // Streams are stopped first, so no stream references a disposed engine.
            _generation++;
            foreach (var e in _engines.Values) e.Dispose();
            _engines.Clear();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var e in _engines.Values) e.Dispose();
            _engines.Clear();
        }
    }

    private sealed class Engine : IDisposable
    {
        public readonly int Handle;
        public readonly SerialQueue Queue;
        public Engine(int handle, string key)
        {
            Handle = handle;
            Queue = new SerialQueue("FenlaTor speech (Moonshine " + key + ")");
        }
        public void Dispose()
        {
            // The free is posted before CompleteAdding, so it runs on the worker thread after
            // every job already queued for this engine. The native handle is never released while
            // a call on it is still pending.
            Queue.Post(() => MoonshineNative.moonshine_free_transcriber(Handle));
            Queue.Dispose();
        }
    }

    private sealed class ActiveStream
    {
        public readonly string Id;
        public readonly Engine Engine;
        public readonly int Handle;
        public double StreamTime, LastUpdate, LastPass, Queued;
        public ActiveStream(string id, Engine engine, int handle) { Id = id; Engine = engine; Handle = handle; }
    }
}
