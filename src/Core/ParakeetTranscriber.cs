using System.Diagnostics;
using System.Globalization;

namespace FenlaTor.Core;

/// <summary>
/// Adapter over the shared <see cref="SpeechPipeline"/>: lazily loads the model (on a utility
/// task, never the UI thread) and emits pipeline lines as <see cref="TranscriptLine"/>s.
/// </summary>
public sealed class ParakeetTranscriber : IDisposable
{
    /// <summary>
    /// Guards the model, speaker and pipeline fields and the generation counter; every read or
    /// write of them takes this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Serialises whole loads so two callers never load the recognizer or speaker models twice;
    /// held across the awaits, which a lock cannot be.
    /// </summary>
    private readonly SemaphoreSlim _loading = new(1, 1);
    private ParakeetRecognizer? _recognizer;
    private SpeakerModels? _speakers;
    private SpeechPipeline? _pipeline;
    private bool _speakersFailed;
    /// <summary>
    /// Bumped by every unload; a load that captured an older value discards what it built instead
    /// of publishing it after the unload.
    /// </summary>
    private int _generation;

    public event Action<TranscriptLine>? Line;
    public event Action<string, string>? Error; // (stream id, message)
    public Action<string>? Log { get; set; }

    public bool IsLoaded { get { lock (_gate) return _recognizer is not null; } }
    public bool SpeakersLoaded { get { lock (_gate) return _speakers is not null; } }

    public IReadOnlyCollection<string> ActiveStreamIds { get { lock (_gate) return _pipeline?.StreamIds ?? Array.Empty<string>(); } }
    public bool IsStreaming(string id) { lock (_gate) return _pipeline?.IsStreaming(id) == true; }
    public double QueuedSeconds { get { lock (_gate) return _pipeline?.QueuedSeconds ?? 0; } }

    /// <summary>
    /// Loads the model (if not loaded). The recognizer is published as soon as it's ready, so a
    /// caller awaiting this never waits on speaker identification. Speakers load best-effort
    /// afterwards (a failure is logged once); <paramref name="generation"/>
    /// rejects a load that raced an unload.
    /// </summary>
    /// <returns>Whether the requested models are ready.</returns>
    public async Task<bool> LoadAsync(string parakeetDir, string? speakersDir, bool speakers, int? generation = null)
    {
        await _loading.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!IsLoaded)
            {
                var sw = Stopwatch.StartNew();
                // The load runs on the thread pool, outside the gate, so status reads such as
                // IsLoaded don't block for the whole load.
                var recognizer = await Task.Run(() => ParakeetRecognizer.Load(parakeetDir, null)).ConfigureAwait(false);
                lock (_gate)
                {
                    // A warm-up that raced an unload must not resurrect the model; the freshly
                    // loaded recognizer is disposed and the call reports not ready.
                    if (generation is not null && generation != _generation)
                    {
                        recognizer.Dispose();
                        return false;
                    }
                    _recognizer = recognizer;
                }
                Log?.Invoke($"Loaded More Accurate in {sw.Elapsed.TotalSeconds:F1} s");
            }

            // After one failure speakers are not retried until an unload clears the flag, so every
            // LoadAsync doesn't pay for a model that won't load.
            if (speakers && !SpeakersLoaded && !_speakersFailed && speakersDir is not null)
            {
                try
                {
                    var loaded = await Task.Run(() => SpeakerModels.Load(speakersDir, null)).ConfigureAwait(false);
                    lock (_gate)
                    {
                        if (generation is not null && generation != _generation) loaded.Dispose();
                        else _speakers = loaded;
                        // An existing pipeline is handed the speaker models now, since it may have
                        // been built while they were still loading.
                        _pipeline?.SetSpeakers(_speakers);
                    }
                }
                catch (Exception e)
                {
                    // Written outside the gate; only the load path, serialised by the loading
                    // semaphore, reads it.
                    _speakersFailed = true;
                    Log?.Invoke("Speaker identification unavailable, continuing without it: " + e.Message);
                }
            }
            // When speakers weren't asked for, a loaded recognizer alone counts as ready; if they
            // were, a speaker failure reports false even though transcription works.
            return !speakers || SpeakersLoaded;
        }
        finally { _loading.Release(); }
    }

    /// <summary>Pre-warms in the background (e.g. when More Accurate is selected) without waiting
    /// for the load. A warm-up re-acquires the idle-unload window, so it never starts
    /// during a live recording.</summary>
    public void Warm(string parakeetDir, string? speakersDir, bool speakers)
    {
        int gen;
        lock (_gate)
        {
            // A live stream means a recording is in progress; warming then is pointless and would
            // take a generation meant for the unload check.
            if (_pipeline?.StreamIds.Count > 0) return;
            // Captured under the gate so an unload after this point makes the background load
            // discard its result.
            gen = _generation;
        }
        _ = Task.Run(async () =>
        {
            try { await LoadAsync(parakeetDir, speakersDir, speakers, gen).ConfigureAwait(false); }
            catch (Exception e) { Log?.Invoke("More Accurate warm-up failed: " + e.Message); }
        });
    }

    private SpeechPipeline Pipeline()
    {
        lock (_gate)
        {
            if (_recognizer is null) throw new InvalidOperationException("The speech model isn't loaded");
            // The pipeline is built once, on first stream start, with whatever speaker models
            // exist then; later speaker loads arrive through SetSpeakers.
            _pipeline ??= new SpeechPipeline(
                _recognizer,
                _speakers,
                l => Line?.Invoke(ToLine(l)),
                l => Line?.Invoke(ToLine(l)),
                (e, stream) => Error?.Invoke(stream, e.Message));
            return _pipeline;
        }
    }

    private static TranscriptLine ToLine(PipelineLine l) =>
        new(l.Stream, l.Id.ToString(CultureInfo.InvariantCulture), l.Text, l.Start, l.End, l.Speaker, true);

    // MARK: - API
    public Task StartStreamAsync(string id, bool speakers)
    {
        // Failures surface through the returned task rather than being thrown synchronously, so
        // callers handle them in one place. The stream starts under the gate, so an idle unload
        // can't dispose the pipeline between the two calls.
        try { lock (_gate) Pipeline().StartStream(id, speakers); return Task.CompletedTask; }
        catch (Exception e) { return Task.FromException(e); }
    }

    public void AddAudio(string id, float[] samples)
    {
        SpeechPipeline? pipeline;
        // The pipeline reference is taken under the gate but used outside it, so audio delivery
        // never holds the gate; after an unload the call is a no-op.
        lock (_gate) pipeline = _pipeline;
        pipeline?.AddAudio(id, samples);
    }

    public void Flush(string id)
    {
        SpeechPipeline? pipeline;
        lock (_gate) pipeline = _pipeline;
        pipeline?.Flush(id);
    }

    public Task StopStreamAsync(string id)
    {
        SpeechPipeline? pipeline;
        lock (_gate) pipeline = _pipeline;
        return pipeline?.StopStreamAsync(id) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Snapshots the stream ids first, so stopping streams doesn't change the collection being
    /// enumerated.
    /// </summary>
    public Task StopAllAsync() => Task.WhenAll(ActiveStreamIds.Select(StopStreamAsync));

    public void UnloadIfIdle()
    {
        bool unloaded;
        lock (_gate)
        {
            // Never unloads under an active stream; the caller retries on the next idle check.
            if (_pipeline?.StreamIds.Count > 0) return;
            // Invalidates any warm-up in flight even when nothing is loaded yet.
            _generation++;
            unloaded = _recognizer is not null;
            ReleaseLocked();
        }
        if (unloaded) Log?.Invoke("More Accurate unloaded (idle)");
    }

    public async Task UnloadAllAsync()
    {
        // Streams are stopped before the lock is taken, because stopping is asynchronous and must
        // not run while the gate is held.
        await StopAllAsync().ConfigureAwait(false);
        lock (_gate)
        {
            _generation++;
            ReleaseLocked();
        }
    }

    /// <summary>
    /// Caller must hold the gate. Disposes the pipeline before the models it uses, and clears the
    /// speaker failure so a later load retries them.
    /// </summary>
    private void ReleaseLocked()
    {
        _pipeline?.Dispose();
        _pipeline = null;
        _recognizer?.Dispose();
        _recognizer = null;
        _speakers?.Dispose();
        _speakers = null;
        _speakersFailed = false;
    }

    /// <summary>Bumps the generation too, so a warm-up still loading publishes nothing afterwards.</summary>
    public void Dispose() { lock (_gate) { _generation++; ReleaseLocked(); } }
}
