using FenlaTor.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace FenlaTor.AudioHelper;

// NAudio's WASAPI types are Windows-only; every use below follows Start's check.
#pragma warning disable CA1416

/// <summary>
/// System audio on Windows: WASAPI loopback of the default output device, through NAudio's
/// recorder. The shared-mode engine is asked for 16 kHz mono float32 itself (it inserts its
/// own channel mixer and resampler), so what arrives is already the wire format.
/// </summary>
public sealed class LoopbackCapture : IAudioCapture
{
    private readonly object _gate = new();
    private WasapiRecorder? _recorder;

    public event Action<byte[]>? FrameReady;
    public event Action<string>? Failed;

    public bool IsRunning { get { lock (_gate) return _recorder != null; } }

    public void Start()
    {
        lock (_gate)
        {
            if (_recorder != null) return;
            if (!OperatingSystem.IsWindows()) throw new CaptureException("device_error", "System audio capture needs Windows.");
            WasapiRecorder? recorder = null;
            try
            {
                // Built here, not in the constructor: the constructor runs at app start and
                // must stay cheap, and each start gets the device that is the default now.
                recorder = new WasapiRecorderBuilder()
                    .WithLoopbackCapture()
                    .WithFormat(WaveFormat.CreateIeeeFloatWaveFormat(Pcm.SampleRate, 1))
                    .Build();
                var r = recorder;
                r.DataAvailable += (data, flags, _, _) => OnData(r, data, flags);
                r.RecordingStopped += (_, e) => OnStopped(r, e.Exception);
                r.StartRecording();
                _recorder = r;
            }
            catch (Exception e)
            {
                try { recorder?.Dispose(); } catch { }
                throw new CaptureException("device_error", "Could not start system audio capture (" + e.Message + ").");
            }
        }
    }

    public void Stop()
    {
        WasapiRecorder? r;
        lock (_gate) { r = _recorder; _recorder = null; }
        if (r == null) return;
        // StopRecording only flags the capture thread; the join in Dispose happens on the pool,
        // so a caller holding the lock a Failed handler needs never waits for that thread.
        r.StopRecording();
        Release(r);
    }

    private void OnData(WasapiRecorder r, ReadOnlySpan<byte> data, AudioClientBufferFlags flags)
    {
        if (!ReferenceEquals(Volatile.Read(ref _recorder), r)) return;   // stopped meanwhile
        // A silent packet's bytes are undefined; its length still counts as time.
        FrameReady?.Invoke((flags & AudioClientBufferFlags.Silent) != 0 ? new byte[data.Length] : data.ToArray());
    }

    private void OnStopped(WasapiRecorder r, Exception? error)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_recorder, r)) return;   // our own Stop
            _recorder = null;
        }
        Release(r);
        Failed?.Invoke(error?.Message ?? "the audio device stopped");
    }

    private static void Release(WasapiRecorder r) =>
        ThreadPool.QueueUserWorkItem(_ => { try { r.Dispose(); } catch { } });

    public void Dispose()
    {
        try { Stop(); } catch { }
    }
}
