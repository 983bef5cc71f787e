using FenlaTor.AudioHelper;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace FenlaTor.Audio;

// Runs the helper server inside the desktop app. If a standalone helper is running, it wins
// and this server stays stopped; every 10 s the service checks again and starts or stops
// its own server when the standalone helper appears or goes away.
internal sealed class HelperService : IDisposable {
    const string HelperProcess = "FenlaTorAudioHelper";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string HelperRunValue = "FenlaTorAudioHelper";

    HelperServer? _server;
    readonly System.Threading.Timer _watch;
    bool _standaloneWasRunning;     // ownership transition, checked every 10 s in both directions
    bool _ignoringStandalone;       // the last start was told to ignore it, so the watch leaves the server be
    bool _disposed;                 // set with the last Stop, so a tick still running starts nothing after it

    public HelperStatus Status { get; private set; } = new(false, null, 0, null, null);
    public event Action? Changed;

    public HelperService() => _watch = new System.Threading.Timer(_ => {
        bool standalone = StandaloneHelperRunning;
        // Only a change in the standalone helper's presence acts; a steady state leaves the server
        // as it is, so a stopped or disabled server isn't restarted each tick.
        if (_ignoringStandalone || standalone == _standaloneWasRunning) return;
        _standaloneWasRunning = standalone;
        if (standalone) Stop(); else StartIfPossible();
    }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    public static bool StandaloneHelperRunning {
        get { var p = Process.GetProcessesByName(HelperProcess); foreach (var x in p) x.Dispose(); return p.Length > 0; }
    }
    public static string? StandaloneHelperPath {
        get {
            try {
                using var run = Registry.CurrentUser.OpenSubKey(RunKey);
                if (run?.GetValue(HelperRunValue) is string v) {
                    // A quoted Run value is read up to the closing quote so paths with spaces
                    // survive; an unquoted one is cut at the first space. A value with a lone
                    // opening quote throws and is caught below, yielding null.
                    string exe = v.StartsWith('"') ? v.Substring(1, v.IndexOf('"', 1) - 1)
                        : v.Split(' ')[0];
                    if (File.Exists(exe)) return exe;
                }
                // Falls back to a running helper's image path when the Run entry is missing or
                // points to no file; processes that deny access are skipped.
                foreach (var p in Process.GetProcessesByName(HelperProcess)) using (p) {
                    try { if (p.MainModule?.FileName is string f && File.Exists(f)) return f; }
                    catch { /* no access to this one */ }
                }
            } catch { }
            return null;
        }
    }

    public void StartIfPossible(bool ignoringStandalone = false) {
        lock (this) {
            if (_disposed) return;
            _ignoringStandalone = ignoringStandalone;
            // With serving turned off, any running server is stopped as well as none started.
            if (!Preferences.Shared.ServeBrowsers) { StopLocked(); return; }
            // A running standalone helper serves browsers; this server steps aside for it.
            if (!ignoringStandalone && StandaloneHelperRunning) {
                Log.Write("The standalone Audio Helper is running; it serves browsers");
                // Recorded so the timer sees no change now and restarts this server only when the
                // helper goes away.
                _standaloneWasRunning = true;
                StopLocked();
                return;
            }
            // Already running: starting twice would bind the port twice.
            if (_server != null) return;
            var info = new HelperHost("desktop", AppConfig.Version,
                () => Preferences.Shared.HelperPort,
                origin => OriginPolicy.IsAllowed(origin, HelperInfo.BuiltInOrigins),
                MicrophoneUsers.TryRead);
            var server = new HelperServer(new LoopbackCapture(), info);
            server.StatusChanged += st => {
                Status = st;
                Changed?.Invoke();
            };
            server.Start();
            _server = server;
        }
    }

    public void Stop() {
        lock (this) StopLocked();
    }

    void StopLocked() {
        // Changed is raised only when a server actually stopped, though Status is always reset.
        bool changed = _server is not null;
        _server?.Dispose();
        _server = null;
        Status = new HelperStatus(false, null, 0, null, null);
        if (changed) Changed?.Invoke();
    }

    public void Restart() {
        Stop();
        StartIfPossible();
    }

    public string Description() {
        if (!Preferences.Shared.ServeBrowsers) return "Off";
        if (StandaloneHelperRunning) return "Served by FenlaTor Audio Helper";
        var st = Status;
        if (st.ServerError is { } e) return e;
        if (!st.Listening) return "Starting…";
        if (st.CapturingFor is { } origin)
            return "Sending system audio to " +
                (Uri.TryCreate(origin, UriKind.Absolute, out var u) ? u.Host : "FenlaTor");
        return $"Ready on port {Preferences.Shared.HelperPort}";
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    // Stops the standalone helper, removes its Run entry and moves its file to the Recycle
    // Bin (FOF_ALLOWUNDO); true when the file was moved.
    public bool RemoveStandaloneHelper(string path) {
        foreach (var process in Process.GetProcessesByName(HelperProcess)) using (process) {
            try { process.Kill(); process.WaitForExit(3000); }
            catch { /* elevated or already gone; the Run entry removal still applies */ }
        }
        try {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, true);
            run?.DeleteValue(HelperRunValue, throwOnMissingValue: false);
        } catch { }
        bool recycled = Recycle(path);
        Log.Write(recycled
            ? "Moved the standalone Audio Helper to the Recycle Bin"
            : "Couldn't move the standalone Audio Helper to the Recycle Bin");
        // Reset before StartIfPossible so the timer doesn't see a transition and stop the server
        // just started; the helper may still be running if Kill failed, in which case
        // StartIfPossible steps aside again.
        _standaloneWasRunning = false;      // it was stopped here; this server takes over
        StartIfPossible();
        return recycled;
    }

    static bool Recycle(string path) {
        var op = new SHFILEOPSTRUCT {
            wFunc = 0x0003, pFrom = path + "\0\0", fFlags = 0x0040 | 0x0010 | 0x0004 | 0x0400,
        };
        // Success also requires the file to be gone, because the call can report zero while an
        // operation was cancelled.
        return SHFileOperation(ref op) == 0 && op.fAnyOperationsAborted == 0 && !File.Exists(path);
    }

    public void Dispose() {
        // The timer is disposed first, and a tick already running sees _disposed, so nothing
        // starts the server again after Stop.
        _watch.Dispose();
        lock (this) { _disposed = true; StopLocked(); }
    }
}
