using Microsoft.UI.Dispatching;

namespace FenlaTor.Shell;

/// <summary>
/// A restartable one-shot timer on a dispatcher queue: each Restart pushes the tick back by the
/// interval, so a burst of changes (moves, progress reports) acts once after it settles. Holding
/// the timer here keeps it alive between restarts.
/// </summary>
internal sealed class DispatcherQueueTimerHolder
{
    private readonly DispatcherQueueTimer _timer;

    public DispatcherQueueTimerHolder(DispatcherQueue queue, TimeSpan interval, Action tick)
    {
        _timer = queue.CreateTimer();
        _timer.Interval = interval;
        _timer.IsRepeating = false;
        _timer.Tick += (_, _) => tick();
    }

    public void Restart()
    {
        _timer.Stop();
        _timer.Start();
    }
}

internal static class DispatcherQueueExtensions
{
    /// <summary>
    /// Runs the action on the queue after the delay. The delay is waited out off the queue, so
    /// nothing has to be kept alive meanwhile; a queue shut down by then drops the action.
    /// </summary>
    public static void TryEnqueueAfter(this DispatcherQueue queue, TimeSpan delay, Action action) =>
        _ = Task.Delay(delay).ContinueWith(_ => queue.TryEnqueue(() => action()), TaskScheduler.Default);
}
