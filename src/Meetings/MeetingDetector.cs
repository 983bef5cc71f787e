using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using FenlaTor.Core;
using FenlaTor.AudioHelper;
using Windows.Foundation;
using MeetingApp = FenlaTor.AudioHelper.MeetingApp;

namespace FenlaTor.Meetings;

/// <summary>
/// Watches Windows itself for an application asking to use the microphone. The registry
/// read and the throttling around it are platform-independent and live in the engine
/// (MicrophoneUsers + MeetingDetectorLogic) so they are written and tested once.
/// </summary>
internal sealed class MeetingDetector
{
    private readonly DispatcherQueue _ui;
    private DispatcherQueueTimer? _timer;
    /// <summary>
    /// The 5 and 30 are handed to the engine's throttling logic, whose meaning is defined there.
    /// </summary>
    private readonly FenlaTor.AudioHelper.MeetingDetectorLogic _logic = new(AppConfig.ExeName, 5, 30);
    private readonly DateTime _started = DateTime.UtcNow;

    /// <summary>Nothing is offered while a recording is already in progress.</summary>
    public Func<bool> IsCapturing { get; set; } = () => false;

    public event Action<MeetingApp>? Detected;

    public MeetingDetector(DispatcherQueue ui) => _ui = ui;
    public bool Running => _timer?.IsRunning == true;

    public void Start()
    {
        if (_timer != null)
        {
            return;
        }
        _timer = _ui.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(2);
        _timer.IsRepeating = true;
        // Ticks run on the UI dispatcher, so Detected is raised on the UI thread.
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
        // Reset on stop, so a later Start judges apps afresh instead of against stale state.
        _logic.Reset();
    }

    private void Poll()
    {
        List<string> apps;
        try
        {
            apps = MicrophoneUsers.Read();
        }
        catch (Exception e)
        {
            // Windows 10 keeps no such store, and the registry key can never appear once
            // it is absent, so polling stops rather than reporting every two seconds.
            Log.Write("Meeting detection: the capability store isn't readable (" + e.GetType().Name + ")");
            Stop();
            return;
        }
        var elapsed = (DateTime.UtcNow - _started).TotalSeconds;
        // The empty set and the capture flag are passed on every poll; while capturing, no offer
        // should be raised.
        foreach (var found in _logic.Update(apps, elapsed, new HashSet<string>(),
                     IsCapturing()))
        {
            Detected?.Invoke(found);
        }
    }

    public static List<string> AppsUsingMicrophone() => MicrophoneUsers.Read();

    /// <summary>How many entries the per-app key holds.</summary>
    public static int StoreEntries() => MicrophoneUsers.StoreEntries();
}

/// <summary>
/// Reports calls whose app has stopped using the microphone, read from the capability store
/// every two seconds.
/// </summary>
internal sealed class CallEndMonitor
{
    private readonly DispatcherQueue _ui;
    private DispatcherQueueTimer? _timer;
    private readonly CallEndWatch _watch = new(AppConfig.ExeName, 15, 10);
    private readonly DateTime _started = DateTime.UtcNow;

    public event Action<MeetingApp>? Ended;

    public CallEndMonitor(DispatcherQueue ui) => _ui = ui;
    public bool Running => _timer?.IsRunning == true;

    public void Start()
    {
        if (_timer != null)
        {
            return;
        }
        // Reset before the first poll, so calls seen in an earlier run are not reported as ended.
        _watch.Reset();
        _timer = _ui.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(2);
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
        // Polls once at once, so the state is recorded without waiting two seconds for the first
        // tick.
        Poll();
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
        _watch.Reset();
    }

    private void Poll()
    {
        var elapsed = (DateTime.UtcNow - _started).TotalSeconds;
        // TryRead is used here, so an unreadable store does not stop this monitor the way it stops
        // the detector.
        foreach (var app in _watch.Update(MicrophoneUsers.TryRead(), elapsed))
        {
            Log.Write("Call ended: " + app.Name);
            Ended?.Invoke(app);
        }
    }
}
