using FenlaTor.AudioHelper;
using FenlaTor.Bridge;
using FenlaTor.Core;
using FenlaTor.Speech;
using System.Text.Json.Nodes;

namespace FenlaTor.Audio;

/// <summary>
/// Meeting capture and recognition. System audio comes from the loopback capture, and the
/// microphone and room audio come from the page as PCM. All of it is fed to the local
/// transcription engines and kept per meeting on disk.
/// </summary>
internal sealed class MeetingAudio : IDisposable
{
    /// <summary>
    /// Cap on system audio held while the "them" stream is not running. The oldest chunks go first.
    /// </summary>
    private const int MaxBufferSamples = 19200000;

    private readonly LoopbackCapture _capture = new();
    private readonly SerialQueue _captureQueue = new("FenlaTor system audio");
    private readonly MoonshineTranscriber _moonshine = new();
    private readonly ParakeetTranscriber _parakeet = new();
    private readonly object _bufferGate = new();
    private readonly List<float[]> _themBuffer = [];
    private int _themBuffered;
    private DateTime _lastLevelSent = DateTime.MinValue;
    private volatile bool _framesToPage;
    private volatile bool _paused;

    /// <summary>
    /// Which engine is running now, chosen at model prepare.
    /// </summary>
    private bool _useParakeet;

    /// <summary>
    /// A stop in progress, so a start that races it waits for the engine to be gone rather
    /// than starting one the stop then throws away.
    /// </summary>
    private Task? _stopping;

    private BridgeHost? _owner;

    /// <summary>
    /// The audio of each meeting, kept on disk.
    /// </summary>
    private readonly MeetingAudioStore _kept =
        new(Path.Combine(AppConfig.DataDirectory, "Meetings"));

    public MeetingAudio()
    {
        _kept.Log = Log.Write;
        // The sweep runs off the constructor's thread, and it is logged only when something was
        // deleted.
        _ = Task.Run(() =>
        {
            var swept = _kept.Sweep();
            if (swept.Count > 0)
                Log.Write($"Deleted {swept.Count} meeting(s) kept over {MeetingAudioStore.KeepDays} days");
        });
        _capture.FrameReady += OnSystemFrame;
        _capture.Failed += message =>
            _owner?.Send("audio.error", new JsonObject
            {
                ["stream"] = "them",
                ["code"] = "device_error",
                ["message"] = message
            });
        _moonshine.Line += SendLine;
        _parakeet.Line += SendLine;
        _moonshine.Error += SendError;
        _parakeet.Error += SendError;
        _moonshine.Log = Log.Write;
        _parakeet.Log = Log.Write;
    }

    private void SendLine(TranscriptLine l)
    {
        var fields = new JsonObject
        {
            ["stream"] = l.Stream, ["lineId"] = l.LineId, ["text"] = l.Text,
            ["start"] = l.Start, ["end"] = l.End, ["final"] = l.Final
        };
        if (l.Speaker is int s) fields["speaker"] = s;   // absent, not -1, when not diarised
        // The stop message already left: the engine's shutdown can still deliver lines,
        // and the page has dropped the drain and must not start speaking them.
        if (Volatile.Read(ref _stopping) != null) return;
        _owner?.Send("transcribe.line", fields);
    }

    private void SendError(string? stream, string message)
    {
        var fields = new JsonObject { ["message"] = message };
        if (stream != null) fields["stream"] = stream;
        _owner?.Send("transcribe.error", fields);
    }

    public bool IsCapturing => _capture.IsRunning;
    public bool ParakeetLoaded => _parakeet.IsLoaded;
    public bool SmallerLoaded => _moonshine.AnyLoaded;

    /// <summary>
    /// Whether either engine has a stream running.
    /// </summary>
    public bool InMeeting =>
        _moonshine.ActiveStreamIds.Count > 0 || _parakeet.ActiveStreamIds.Count > 0;

    private bool IsStreaming(string id) => _useParakeet
        ? _parakeet.IsStreaming(id) : _moonshine.IsStreaming(id);

    /// <summary>
    /// The decoded PCM goes to disk first: the file has to cover everything the transcript
    /// covers.
    /// </summary>
    private void AddAudio(string id, float[] samples)
    {
        _kept.Append(id, samples);
        FeedEngine(id, samples);
    }

    private void FeedEngine(string id, float[] samples)
    {
        if (_useParakeet)
            _parakeet.AddAudio(id, samples);
        else
            _moonshine.AddAudio(id, samples);
    }

    /// <summary>
    /// Parakeet reports one queue length whatever the stream id.
    /// </summary>
    private double QueuedSeconds(string id) => _useParakeet
        ? _parakeet.QueuedSeconds : _moonshine.QueuedSeconds(id);

    /// <summary>
    /// Only the owning page's departure ends the meeting.
    /// </summary>
    public void PageGone(BridgeHost host) { if (ReferenceEquals(_owner, host)) StopAll(); }

    /// <summary>
    /// Stop runs on the capture queue, in order with Start and Dispose. The caller does not wait
    /// for it.
    /// </summary>
    private void StopCapture() => _captureQueue.Post(_capture.Stop);

    public void StopAll()
    {
        StopCapture();
        var stopping = Task.WhenAll(_moonshine.StopAllAsync(), _parakeet.StopAllAsync());
        // Published before anything else is torn down. From here on, SendLine drops late lines and
        // Start waits for the engines to finish stopping.
        Volatile.Write(ref _stopping, stopping);
        // Cleared only if no later stop has replaced it.
        _ = stopping.ContinueWith(_ => Interlocked.CompareExchange(ref _stopping, null, stopping),
            TaskScheduler.Default);
        _kept.End();
        ClearBuffer();
        _framesToPage = false;
        _paused = false;
        _owner = null;
    }

    public async Task UnloadModelsAsync()
    {
        await _moonshine.UnloadAllAsync();
        await _parakeet.UnloadAllAsync();
    }

    public Task<JsonObject>? HandleRequest(BridgeHost host, BridgeMessage m) => m.Type switch
    {
        "audio.start" => AudioStart(host, m),
        "transcribe.prepare" => Prepare(host, m),
        "transcribe.start" => Start(host, m),
        "transcribe.stop" => Stop(m),
        "transcribe.replay" => Replay(host, m),
        "audio.stop" => Task.FromResult(AudioStop(host)),
        "speech.models" => Task.FromResult(SpeechLibrary.Shared.Payload()),
        "speech.choose" => Guard(() => { SpeechLibrary.Shared.Choose(m.String("model") ?? ""); return SpeechLibrary.Shared.Payload(); }),
        "speech.download" => Download(host, m),
        "speech.remove" => RemoveModel(m),
        _ => null
    };

    /// <summary>
    /// Not async, so a failure throws from HandleRequest itself rather than inside the returned
    /// task. Only SpeechLibraryException is mapped to its code.
    /// </summary>
    private static Task<JsonObject> Guard(Func<JsonObject> f)
    {
        try { return Task.FromResult(f()); }
        catch (SpeechLibraryException e) { throw new BridgeFailure(e.Code); }
    }

    public bool HandleEvent(BridgeHost host, BridgeMessage m)
    {
        switch (m.Type)
        {
            case "audio.keep":
                if (m.String("meeting") is { } k) _kept.Begin(k);
                return true;
            case "audio.discard":
                if (m.String("meeting") is { } d) _kept.Discard(d);
                return true;
            case "audio.stop":
                AudioStop(host);
                return true;
            case "transcribe.audio":
                // Only the owning page may feed audio, and only as "me" or "room". "them" comes
                // from loopback capture.
                if (!ReferenceEquals(_owner, host) || m.String("stream") is not ("me" or "room")) return true;
                var local = Pcm.Decode(m.String("b64"));
                // A failed decode or a chunk over 80000 samples is dropped without reply.
                if (local is not { Length: <= 80000 }) return true;
                AddAudio(m.String("stream")!, local);
                return true;
            case "transcribe.pause":
                // Repeated pauses add only one second of silence, since _paused blocks the rest.
                if (!ReferenceEquals(_owner, host) || _paused) return true;
                AddAudio("them", new float[Pcm.SampleRate]);   // one second of silence at the pause
                _paused = true;
                return true;
            case "transcribe.resume":
                if (ReferenceEquals(_owner, host)) _paused = false; return true;
            case "transcribe.warm":
                Warm(m);
                return true;
            case "speech.cancel":
                SpeechLibrary.Shared.Cancel(m.String("model") ?? "");
                return true;
            case "audio.strayMicrophones":
                Log.Write($"The page stopped {m.Int("count") ?? 0} microphone(s) left open after a meeting");
                return true;
            default:
                return false;
        }
    }

    private async Task<JsonObject> AudioStart(BridgeHost host, BridgeMessage m)
    {
        var previous = _owner;
        // Taking over happens only while capture runs. The old page is told before StopAll,
        // because StopAll clears _owner.
        if (previous != null && !ReferenceEquals(previous, host) && _capture.IsRunning)
        {
            previous.Send("audio.error", new JsonObject { ["stream"] = "them", ["code"] = "taken_over", ["message"] = "Another FenlaTor window started capturing." });
            StopAll();
        }
        _owner = host;
        // Frames go to the page unless the page asks otherwise.
        _framesToPage = m.Bool("frames") ?? true;
        _paused = false;
        // Audio held from an earlier session must not be flushed into the new "them" stream.
        ClearBuffer();
        try
        {
            await _captureQueue.Run(_capture.Start);
            return new JsonObject { ["ok"] = true };
        }
        catch (CaptureException e)
        {
            Log.Write("System audio didn't start: " + e.Code);
            throw new BridgeFailure(e.Code);
        }
    }

    private JsonObject AudioStop(BridgeHost host)
    {
        // A non-owner's stop is ignored while another page owns capture.
        if (ReferenceEquals(_owner, host) || _owner == null)
        {
            StopCapture();
            ClearBuffer();
        }
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>
    /// Resolves the meeting's model, settles it on disk and loads it while the page waits.
    /// </summary>
    private async Task<JsonObject> Prepare(BridgeHost host, BridgeMessage m)
    {
        void Progress(string phase, double f) =>
            host.Send("transcribe.progress", new JsonObject { ["phase"] = phase, ["fraction"] = f });

        // Prepare claims ownership for this page without any takeover check.
        _owner = host;
        var speakers = new HashSet<bool>();
        foreach (var s in m.Array("streams") ?? [])
            if (s is JsonObject o) speakers.Add(o.Bool("speakers") ?? false);
        // With no streams listed, one non-diarised stream is assumed.
        if (speakers.Count == 0) speakers.Add(false);
        // The requested model counts only when speechChoice is true. Otherwise the library picks.
        var choice = m.Bool("speechChoice") == true ? m.String("model") : null;
        if (SpeechLibrary.Shared.MeetingModel(choice) is not { } pick)
            throw new BridgeFailure("model_error:No speech model is available on this PC.");
        if (pick.fellBack)
            Log.Write($"Speech model {choice ?? "chosen"} isn't downloaded: this meeting uses {pick.id}");
        var store = ModelStore.Shared;
        try
        {
            if (SpeechModels.IsParakeet(pick.id))
            {
                _useParakeet = true;
                // Switching engines unloads the other one only if it has no stream running.
                _moonshine.UnloadIfIdle();
                if (pick.download)
                    await SpeechLibrary.Shared.DownloadAsync(
                        pick.id,
                        m.String("modelBase") is { Length: > 0 } b ? b : AppConfig.ModelsBase,
                        f => Progress("download", f));
                // Captured before loading, so the payload tells whether the page had to wait.
                var ready = _parakeet.IsLoaded;
                Progress("load", 0);
                var parakeetSpeakersDir = store.ParakeetSpeakersInstalled
                    ? store.DirectoryFor(SpeechModels.Speakers) : null;
                var loaded = await _parakeet.LoadAsync(store.DirectoryFor(SpeechModels.Parakeet),
                    parakeetSpeakersDir, speakers.Contains(true));
                Progress("load", 1);
                return PreparedPayload(ready, loaded, pick);
            }
            _useParakeet = false;
            _parakeet.UnloadIfIdle();
            // Ready only if the loaded model matches whether any stream wants speakers.
            var wasReady = store.SmallerInstalled && _moonshine.IsLoaded(speakers.Contains(true));
            if (!store.SmallerInstalled)
            {
                var modelBase = m.String("modelBase") is { Length: > 0 } b ? b : AppConfig.ModelsBase;
                await store.DownloadAsync("small_streaming", modelBase,
                    new Progress<double>(f => Progress("download", f)));
            }
            Progress("load", 0);
            var speakersDir = store.IsInstalled(SpeechModels.Speakers)
                ? store.MoonshineDirectoryFor(SpeechModels.Speakers) : null;
            var diarised = await _moonshine.PrepareAsync(store.MoonshineDirectoryFor(SpeechModels.Small), speakersDir, speakers);
            Progress("load", 1);
            return PreparedPayload(wasReady, diarised, pick);
        }
        catch (BridgeFailure) { throw; }
        catch (Exception e)
        {
            Log.Write("Speech model load failed: " + e.GetType().Name + ": " + e.Message);
            throw new BridgeFailure("model_error:" + e.Message);
        }
    }

    private async Task<JsonObject> Start(BridgeHost host, BridgeMessage m)
    {
        if (!ReferenceEquals(_owner, host)
            || m.String("stream") is not ("me" or "them" or "room")) throw new BridgeFailure("bad_request");
        var stream = m.String("stream")!;
        var speakers = m.Bool("speakers") ?? false;
        // A start racing a stop waits for that stop. Its failure is ignored, because only its
        // completion matters here.
        if (Volatile.Read(ref _stopping) is { } stopping)
            try { await stopping; } catch { }
        try
        {
            if (_useParakeet)
                await _parakeet.StartStreamAsync(stream, speakers);
            else
                await _moonshine.StartStreamAsync(stream, speakers);
        }
        catch (Exception e) { throw new BridgeFailure("stream_error:" + e.Message); }
        // System audio held while the stream was not running goes in first.
        if (stream == "them") FlushThemBuffer();
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>
    /// Everything down to now, from the meeting's own audio file, back through the engine:
    /// the page uses this when the model comes ready after the toggle was already on, so the
    /// earlier speech gets the same transcript as if the model had been ready from the start.
    /// </summary>
    private async Task<JsonObject> Replay(BridgeHost host, BridgeMessage m)
    {
        if (!ReferenceEquals(_owner, host)
            || m.String("meeting") is not { } meeting || !MeetingAudioStore.ValidMeeting(meeting)
            || m.String("stream") is not { } stream || !IsStreaming(stream))
            throw new BridgeFailure("bad_request");
        // A negative start is treated as 0.
        var from = Math.Max(0, m.Int("from") ?? 0);
        // The file read and the engine feed share one lambda so the 30 s back-pressure
        // reads the same "is it still running" the engine will be judged by.
        var fed = await Task.Run(() => _kept.Read(meeting, stream, from, chunk =>
        {
            // Returning false ends the file read, so replay stops as soon as the stream does.
            if (!IsStreaming(stream)) return false;
            FeedEngine(stream, chunk);
            // Back-pressure keeps at most about 30 s queued, checking every 100 ms. The wait ends
            // early once the stream stops.
            for (; QueuedSeconds(stream) > 30.0 && IsStreaming(stream);)
                Thread.Sleep(100);
            return true;
        }, MeetingAudioStore.Rate));
        return new JsonObject { ["ok"] = true, ["fed"] = fed };
    }

    private async Task<JsonObject> Stop(BridgeMessage m)
    {
        if (m.String("stream") is not { } id) throw new BridgeFailure("bad_request");
        // Stopped on both engines, since the stream may be running on either.
        await Task.WhenAll(_moonshine.StopStreamAsync(id), _parakeet.StopStreamAsync(id));
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>
    /// Brings the model for the coming meeting into memory while recording runs, for a page
    /// that prepares late: the transcript is ready at the meeting's start rather than a
    /// turnaround in. There is no page progress for this: the load happens out of sight, and
    /// a turnaround that meets an unfinished load simply waits it out.
    /// </summary>
    private void Warm(BridgeMessage m)
    {
        // Mid-meeting there is nothing to warm: UnloadIfIdle below would unload the engine
        // while the next line is decoding in it.
        if (InMeeting) return;
        var speakers = m.Bool("speakers") ?? false;
        var choice = m.Bool("speechChoice") == true ? m.String("model") : null;
        // Resolve here just as prepare does so a late-prepared page's warmed model is the one its
        // streams will ask for: unresolvable ids leave what is already loaded standing.
        if (SpeechLibrary.Shared.MeetingModel(choice) is not (var model, _, false)) return;
        var store = ModelStore.Shared;
        if (SpeechModels.IsParakeet(model))
        {
            _moonshine.UnloadIfIdle();
            _parakeet.Warm(store.DirectoryFor(SpeechModels.Parakeet),
                store.ParakeetSpeakersInstalled ? store.DirectoryFor(SpeechModels.Speakers) : null,
                speakers);
        }
        else if (store.SmallerInstalled)
        {
            _parakeet.UnloadIfIdle();
            _moonshine.Warm(store.MoonshineDirectoryFor(SpeechModels.Small),
                store.IsInstalled(SpeechModels.Speakers) ? store.MoonshineDirectoryFor(SpeechModels.Speakers) : null,
                speakers);
        }
    }

    private async Task<JsonObject> Download(BridgeHost host, BridgeMessage m)
    {
        var id = m.String("model") ?? "";
        var modelBase = m.String("modelBase") is { Length: > 0 } b ? b : AppConfig.ModelsBase;
        try
        {
            await SpeechLibrary.Shared.DownloadAsync(id, modelBase,
                f => host.Send("speech.progress", new JsonObject { ["model"] = id, ["fraction"] = f }));
            return SpeechLibrary.Shared.Payload();
        }
        catch (SpeechLibraryException e) { throw new BridgeFailure(e.Code); }
        catch (OperationCanceledException) { throw new BridgeFailure("cancelled"); }
        catch (Exception e) { throw new BridgeFailure("download_error:" + e.Message); }
    }

    private async Task<JsonObject> RemoveModel(BridgeMessage m)
    {
        var id = m.String("model") ?? "";
        try
        {
            // A model in use by a stream cannot be removed. An idle loaded copy is unloaded before
            // its files go.
            if (id == "small_streaming")
            {
                if (_moonshine.ActiveStreamIds.Count > 0)
                    throw new BridgeFailure("busy");
                await _moonshine.UnloadAllAsync();
            }
            if (id == "parakeet_tdt_v2")
            {
                if (_parakeet.ActiveStreamIds.Count > 0)
                    throw new BridgeFailure("busy");
                await _parakeet.UnloadAllAsync();
            }
            SpeechLibrary.Shared.Remove(id);
            return SpeechLibrary.Shared.Payload();
        }
        catch (SpeechLibraryException e) { throw new BridgeFailure(e.Code); }
        catch (IOException e) { throw new BridgeFailure("failed:" + e.Message); }
    }

    /// <summary>
    /// A system audio frame either goes to the page as it is, or is measured and then fed
    /// to the engine, or held until the "them" stream starts.
    /// </summary>
    private void OnSystemFrame(byte[] data)
    {
        if (_framesToPage)
        {
            // Frames sent to the page skip levels, buffering, disk and the engine.
            _owner?.Send("audio.frame", new JsonObject { ["stream"] = "them", ["b64"] = Pcm.Encode(data) });
            return;
        }
        var floats = Pcm.Floats(data);
        var now = DateTime.UtcNow;
        // Levels go out at most once per 90 ms, about 11 a second. They are measured before the
        // pause check, so the meter keeps moving while paused.
        if (now - _lastLevelSent >= TimeSpan.FromMilliseconds(90))
        {
            _lastLevelSent = now;
            _owner?.Send("audio.levels", new JsonObject { ["them"] = Math.Round(Pcm.Rms(floats), 4) });
        }
        // While paused, frames are dropped rather than held.
        if (_paused) return;
        lock (_bufferGate)
        {
            // Frames go straight to the engine only when nothing is held. Otherwise they queue
            // behind the held chunks, and FlushThemBuffer drains them under the same lock, so the
            // "them" audio keeps its order.
            if (IsStreaming("them") && _themBuffer.Count == 0)
            {
                AddAudio("them", floats);
                return;
            }
            _themBuffer.Add(floats);
            _themBuffered += floats.Length;
            // The newest chunk always stays, even when it alone is over the cap. For example, at
            // 19,200,100 samples with a 480-sample oldest chunk, that chunk goes and 19,199,620
            // remain.
            while (_themBuffered > MaxBufferSamples && _themBuffer.Count > 1)
            {
                _themBuffered -= _themBuffer[0].Length;
                _themBuffer.RemoveAt(0);
            }
        }
    }

    private void FlushThemBuffer()
    {
        lock (_bufferGate)
        {
            foreach (var chunk in _themBuffer) AddAudio("them", chunk);
            _themBuffer.Clear();
            _themBuffered = 0;
        }
    }

    private void ClearBuffer()
    {
        lock (_bufferGate)
        {
            _themBuffer.Clear();
            _themBuffered = 0;
        }
    }

    public void Dispose()
    {
        // Capture is disposed on its own queue, waiting at most 3 s, before the queue itself.
        _captureQueue.Run(_capture.Dispose).Wait(TimeSpan.FromSeconds(3));
        _captureQueue.Dispose();
        _moonshine.Dispose();
        _parakeet.Dispose();
    }

    /// <summary>
    /// "speakers" says whether diarisation is available. pick.download is not reported.
    /// </summary>
    internal static JsonObject PreparedPayload(bool ready, bool speakers,
        (string id, bool fellBack, bool download) pick) => new()
    {
        ["ok"] = true,
        ["modelWasReady"] = ready,
        ["speakersAvailable"] = speakers,
        ["model"] = pick.id,
        ["fellBack"] = pick.fellBack
    };
}
