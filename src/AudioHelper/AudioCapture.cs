namespace FenlaTor.AudioHelper;

/// <summary>
/// A system-audio source as the helper server and meeting capture drive it. Frames are
/// float32-LE mono 16 kHz (the shape FenlaTor.Core.Pcm speaks), a new array each time,
/// because the server queues them for a page without copying.
/// </summary>
public interface IAudioCapture : IDisposable
{
    /// <summary>Raised on the capture's own thread.</summary>
    event Action<byte[]> FrameReady;

    /// <summary>
    /// The source stopped by itself and will not recover; <see cref="IsRunning"/> is already
    /// false, so a handler can tell this from a capture that was started again meanwhile.
    /// </summary>
    event Action<string> Failed;

    bool IsRunning { get; }

    /// <summary>Synchronous; does nothing while running; throws <see cref="CaptureException"/>.</summary>
    void Start();

    /// <summary>Safe when stopped; never waits on the thread that raises <see cref="Failed"/>,
    /// because callers hold the lock that a Failed handler takes.</summary>
    void Stop();
}

/// <summary>A start that failed; <see cref="Code"/> goes verbatim to the page.</summary>
public sealed class CaptureException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
