// STAND-IN: not real system audio. It replaces LoopbackCapture (WASAPI loopback through NAudio)
// where no Windows audio device is there, such as the tests on Linux. It plays a 16 kHz mono
// 16-bit WAV file in a loop, or a generated tone, as 20 ms frames paced like a device.
using System.Diagnostics;
using System.Runtime.InteropServices;
using FenlaTor.AudioHelper;
using FenlaTor.Core;

namespace FenlaTor.Stubs;

/// <summary>A system-audio source that needs no device: a WAV file or a tone, in real time.</summary>
public sealed class SystemAudioStandIn(string? wavPath = null, double toneHz = 440) : IAudioCapture
{
    private const int FrameSamples = Pcm.SampleRate / 50;
    private readonly object _gate = new();
    private CancellationTokenSource? _run;

    public event Action<byte[]>? FrameReady;
    public event Action<string>? Failed;

    public bool IsRunning { get { lock (_gate) return _run != null; } }

    public void Start()
    {
        lock (_gate)
        {
            if (_run != null) return;
            float[] samples;
            try { samples = wavPath == null ? Tone() : Pcm.ReadWav16(File.ReadAllBytes(wavPath)); }
            catch (IOException e) { throw new CaptureException("device_error", "No audio to play: " + e.Message); }
            if (samples.Length == 0) throw new CaptureException("device_error", "The WAV file holds no samples");
            var run = _run = new CancellationTokenSource();
            new Thread(() => Play(samples, run)) { IsBackground = true, Name = "System audio stand-in" }.Start();
        }
    }

    /// <summary>Flags the player thread and returns; never waits for it.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _run?.Cancel();
            _run = null;
        }
    }

    public void Dispose() => Stop();

    /// <summary>One second of a sine at a quarter of full scale, looped seamlessly at whole Hz.</summary>
    private float[] Tone() =>
        Enumerable.Range(0, Pcm.SampleRate)
                  .Select(i => 0.25f * (float)Math.Sin(2 * Math.PI * toneHz * i / Pcm.SampleRate)).ToArray();

    private void Play(float[] samples, CancellationTokenSource run)
    {
        var clock = Stopwatch.StartNew();
        long sent = 0;
        try
        {
            while (!run.IsCancellationRequested)
            {
                var frame = new float[FrameSamples];
                for (var i = 0; i < frame.Length; i++) frame[i] = samples[(sent + i) % samples.Length];
                sent += FrameSamples;
                FrameReady?.Invoke(MemoryMarshal.AsBytes(frame.AsSpan()).ToArray());
                // Paced by samples sent against the clock, as a device is, so no drift piles up.
                var due = TimeSpan.FromSeconds((double)sent / Pcm.SampleRate) - clock.Elapsed;
                if (due > TimeSpan.Zero) run.Token.WaitHandle.WaitOne(due);
            }
        }
        catch (Exception e)
        {
            lock (_gate) { if (_run == run) _run = null; }
            Failed?.Invoke(e.Message);
        }
    }
}
