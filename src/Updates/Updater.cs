using Velopack;
using Velopack.Sources;

namespace FenlaTor.Updates;

/// Checks for and installs updates through Velopack. Only the installed app updates: a
/// portable launch keeps no update manager and never checks.
#nullable enable
internal sealed class Updater
{
    /// <summary>
    /// Null for a portable launch or when creating the manager threw; every public member checks it
    /// before use, so the updater then does nothing.
    /// </summary>
    private readonly UpdateManager? _manager;
    private readonly Func<bool> _inMeeting;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Guards against overlapping checks, such as the timer firing while a check from the tray menu
    /// is still running; it is cleared in CheckAsync's finally.
    /// </summary>
    private bool _checking;

    public string Status { get; private set; }
    public bool CanCheck => _manager is not null && !_checking;
    public bool IsAvailable => _manager is not null;

    /// An update that is downloaded and waiting to be installed.
    public UpdateInfo? Pending { get; private set; }

    public event Action? Changed;
    public event Action<string>? Updated;

    public Updater(Func<bool> inMeeting)
    {
        _inMeeting = inMeeting;
        try
        {
            var manager = new UpdateManager(new SimpleWebSource("https://updates.example/downloads/windows/"));
            // A portable (non-installed) launch cannot update through Velopack, so it keeps
            // no manager.
            _manager = manager.IsInstalled ? manager : null;
        }
        catch (Exception ex)
        {
            Log.Write("Updates unavailable: " + ex.GetType().Name);
        }
        // Status is set only after the try block, so even a manager that failed to construct
        // leaves a readable message.
        Status = _manager is null
            ? "Updates come with the installed app (app-downloads.example)."
            : "FenlaTor " + AppConfig.Version + " is installed.";
    }

    public void Start()
    {
        // A self-test launch never starts the timer or records the running version.
        if (_manager is null || AppConfig.Launch.SelfTest is not null) return;
        NoteUpdated();
        // The first check runs one minute after Start and then every four hours; the timer is kept
        // in a field so Dispose can stop it.
        _timer = new System.Threading.Timer(
            _ => _ = CheckAsync(byPerson: false),
            null,
            TimeSpan.FromMinutes(1),   // after the window is up, not over its startup
            TimeSpan.FromHours(4));
    }

    /// Tells once per upgrade. LastRunVersion is always moved to the running version, but
    /// only a newer version than the last one raises Updated, so installing an old file never
    /// plays a "welcome back" for the update just left.
    private void NoteUpdated()
    {
        var prefs = Preferences.Shared;
        var previous = prefs.LastRunVersion;
        // Same version as last run: nothing to record or announce.
        if (previous == AppConfig.Version) return;

        // Saved before the comparison, so a downgrade or an unparsable version still moves
        // LastRunVersion and is not reconsidered next launch.
        prefs.LastRunVersion = AppConfig.Version;
        prefs.Save();

        // A first run (no previous version) or a version that does not parse stays silent; only a
        // strictly newer version, e.g. 1.4.0 after 1.3.2, raises Updated.
        if (previous is null
            || !Version.TryParse(previous, out var before)
            || !Version.TryParse(AppConfig.Version, out var now)
            || now <= before) return;

        Log.Write("Updated to " + AppConfig.Version + " from " + previous);
        Updated?.Invoke(AppConfig.Version);
    }

    /// Checks, and downloads an update when there is one. Silent by default; the tray
    /// menu turns `byPerson` on so the person can be answered.
    public async Task CheckAsync(bool byPerson)
    {
        // Taken atomically: the timer's check on a pool thread and the tray's on the UI thread
        // can't both pass.
        if (_manager is null || Interlocked.Exchange(ref _checking, true)) return;
        // A background check keeps the current status, so the person only sees progress they asked
        // for.
        Set(byPerson ? "Checking for updates…" : Status);
        try
        {
            // A downloaded update is not fetched again; the check just restates that it is ready.
            if (Pending is { } waiting)
            {
                Set($"FenlaTor {waiting.TargetFullRelease.Version} is ready: it installs when FenlaTor restarts.");
                return;
            }
            var update = await _manager.CheckForUpdatesAsync();
            if (update is null)
            {
                if (byPerson) Set("FenlaTor " + AppConfig.Version + " is the latest version.");
                return;
            }
            var version = update.TargetFullRelease.Version;
            Set($"Downloading FenlaTor {version}…");
            await _manager.DownloadUpdatesAsync(update, percent =>
            {
                // Reports only at whole tens, e.g. 10%, 20%, so listeners are not flooded with
                // every percent.
                if (percent % 10 == 0) Set($"Downloading FenlaTor {version}… {percent}%");
            });
            Pending = update;
            Log.Write($"Update {version} downloaded");
            Set($"FenlaTor {version} is ready: it installs when FenlaTor restarts.");
        }
        catch (Exception ex)
        {
            Log.Write("Update check failed: " + ex.GetType().Name + ": " + ex.Message);
            // A background failure is only logged and leaves the status as it was.
            if (byPerson) Set("Couldn't check for updates. Check your internet connection and try again.");
        }
        finally
        {
            _checking = false;
            // Raised after _checking is cleared, so listeners reading CanCheck see it as true
            // again.
            Changed?.Invoke();
        }
    }

    private void Set(string s)
    {
        Status = s;
        Changed?.Invoke();
    }

    /// Restarts into the downloaded update. Returns false when it cannot do so now.
    public bool RestartToUpdate()
    {
        // Never restarts during a meeting; the caller gets false and can try again later.
        if (_manager is null || Pending is null || _inMeeting()) return false;
        Log.Write($"Restarting to update to {Pending.TargetFullRelease.Version}");
        _manager.ApplyUpdatesAndRestart(Pending);
        return true;
    }

    /// Applies a downloaded update the next time FenlaTor is closed.
    public void ApplyOnQuit()
    {
        if (_manager is null || Pending is null) return;
        try
        {
            _manager.WaitExitThenApplyUpdates(Pending, silent: true, restart: false);
        }
        catch (Exception ex)
        {
            Log.Write("Update not applied: " + ex.GetType().Name);
        }
    }

    public void Dispose() => _timer?.Dispose();
}
