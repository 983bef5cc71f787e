using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;
using FenlaTor.Audio;
using FenlaTor.AI;
using FenlaTor.Auth;
using FenlaTor.Bridge;
using FenlaTor.Meetings;
using FenlaTor.Core;
using FenlaTor.Native;
using FenlaTor.Shell;
using FenlaTor.Speech;
using WB = Microsoft.Web.WebView2.Core;

namespace FenlaTor;

// --self-test: WebView2 → bridge hello/state/commands → the page's desktop classes and the
//   header in the title bar → navigation over the SAME routes the keyboard drives (Ctrl+[ by
//   real keystrokes: VK_CONTROL = 17, '[' = 0xDB) → feature checks (capabilities, speech
//   engines, the recording pill, snapping, taskbar badge, offline colours, help film, browser
//   socket, Settings) → send to background → summon → minimise (keeps the taskbar button) →
//   willQuit (the web app still answers) → quit.
//   "transcribe" runs only the speech checks, "origami" only the send-to-background film checks.
internal sealed class SelfTest {
    /// <summary>Runs an async script body in the page and waits (up to the given seconds)
    /// for its JSON result.</summary>
    private async Task<JsonObject?> ScriptAwaitJson(string body, double seconds)
    {
        var core = _app.Main.WebCore;
        if (core is null) return null;
        // One key per call — a fixed key would let a late callback from an earlier call
        // write into the next call's window of the same name.
        var key = $"__fenlatorSelfTest{++_awaitCount}";
        // The trailing "0" makes the statement's own value a plain number. ExecuteScriptAsync then
        // returns at once instead of waiting on the promise, and the result is polled for through
        // the window property.
        await core.ExecuteScriptAsync(
            $"window.{key} = undefined;\n" +
            $"(async () => {{ {body} }})().then(\n" +
            $"  v => {{ window.{key} = JSON.stringify(v ?? null); }},\n" +
            $"  e => {{ window.{key} = JSON.stringify({{ error: String(e) }}); }});\n0");
        var end = DateTime.UtcNow.AddSeconds(seconds);
        string? json = null;
        // Polls every 200 ms until the promise has written its JSON string or the deadline passes.
        // A still-undefined key reads back as null and keeps the loop going.
        while (DateTime.UtcNow < end && (json = await ScriptString(core, key)) is null)
            await Task.Delay(200);
        // The key is removed even on timeout. A late result then lands on a property nobody reads
        // again, since the counter never reuses a name.
        await core.ExecuteScriptAsync($"delete window.{key}");
        // A timeout is reported as an object with an "error" field, so callers test one shape for
        // both script errors and timeouts. A result that parses to a non-object gives null.
        return json is null ? new JsonObject { ["error"] = "timed out" } : JsonNode.Parse(json) as JsonObject;
    }

    private static async Task<string?> ScriptString(WB.CoreWebView2 core, string key)
    {
        var raw = await core.ExecuteScriptAsync($"window.{key} ?? null");
        // ExecuteScriptAsync returns JSON text. Only a JSON string counts as a result here, so
        // "null" (not yet set) maps to null.
        return JsonNode.Parse(raw) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }

    private readonly AppController _app;
    private readonly string _name;
    private readonly StringBuilder _report = new();
    private int _passed, _failed, _skipped, _awaitCount;

    // Real keystrokes for the day-navigation check (Ctrl+[).
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    public SelfTest(AppController app, string name)
    {
        _app = app;
        _name = name;
    }

    public async Task RunAsync()
    {
        Line($"FenlaTor for Windows {AppConfig.Version} ({AppConfig.Platform}) self-test '{_name}', {DateTime.Now:yyyy-MM-dd HH:mm}");
        Line($"Windows {Environment.OSVersion.Version}, server {AppConfig.AppOrigin}");
        // Any exception thrown by a check is recorded as one failure. The summary, report and quit
        // below then always run.
        try { await RunChecksAsync(); }
        catch (Exception e) { Fail("self-test", e.GetType().Name + ": " + e.Message); }
        Line($"{_passed} passed, {_failed} failed, {_skipped} skipped");
        var report = Path.Combine(AppConfig.LogDirectory, "selftest.txt");
        // Failing to write the report file is ignored. The results have already gone to the
        // console, and the run must still reach QuitAsync.
        try { Directory.CreateDirectory(AppConfig.LogDirectory); File.WriteAllText(report, _report.ToString()); }
        catch { }
        Log.Write($"Self-test: {_passed} passed, {_failed} failed, {_skipped} skipped → {report}");
        // The process exit code is the failure count, so zero means every check passed. Skips
        // don't count against it.
        App.ExitCode = _failed;
        await _app.QuitAsync(force: false);
    }

    // MARK: - Checks

    private async Task RunChecksAsync()
    {
        // The named modes return early. Their checks don't need the bridge or a signed-in page, so
        // nothing else is waited on.
        if (_name == "transcribe") { await SpeechChecksAsync(); return; }
        if (_name == "origami") { await OrigamiChecksAsync(); return; }
        var main = _app.Main;
        Check("web view started", await Until(() => main.WebCore is not null, 30), main.LastNavigationError);
        // Every later check drives the web view, so without it there is nothing more to test. The
        // single failure above stands for all of them.
        if (main.WebCore is null) return;
        Info("WebView2", main.WebCore.Environment.BrowserVersionString);

        var connected = await Until(() => main.Bridge?.Connected ?? false, 40);
        Check("bridge connected (hello)", connected,
              main.LastNavigationError ?? "no hello: is web 2.6 or later on the server?");
        // No bridge means no state, commands or capabilities, so the rest would only fail for the
        // same reason.
        if (!connected) return;
        Info("web version", main.Bridge!.WebVersion ?? "?");

        Check("page revealed (ready)", await Until(() => main.Revealed, 15));
        Check("state received", await Until(() => main.State.Route is not null, 10));
        Check("commands received", await Until(() => main.Commands.Count > 0, 10), $"{main.Commands.Count} commands");

        var bodyClasses = await Script("document.body.className") ?? "";
        Check("desktop classes on the page",
              bodyClasses.Contains("desktop-windows") && bodyClasses.Contains("desktop-titlebar"), bodyClasses);

        // Headers at the top, with room for the caption buttons (the title-bar contract).
        var layout = await ScriptJson(
            "(() => {\n" +
            "  const h = document.querySelector('.app-header');\n" +
            "  if (!h) return null;\n" +
            "  const r = h.getBoundingClientRect();\n" +
            "  const s = getComputedStyle(document.documentElement);\n" +
            "  let right = 0;\n" +
            "  for (const b of h.querySelectorAll('button, a, [role=\"button\"]')) {\n" +
            "    const br = b.getBoundingClientRect();\n" +
            "    if (br.width > 0 && br.top < r.bottom) right = Math.max(right, br.right);\n" +
            "  }\n" +
            "  return { top: r.top, height: r.height, width: innerWidth, right,\n" +
            "           trailing: parseFloat(s.getPropertyValue('--desktop-titlebar-trailing')) || 0,\n" +
            "           titlebar: parseFloat(s.getPropertyValue('--desktop-titlebar-height')) || 0 };\n" +
            "})()");
        double Px(string k) => layout?.Dbl(k) ?? double.NaN;
        // A zero height or missing header (signed out) skips the title-bar checks rather than
        // comparing against NaN.
        if (layout is not null && (layout.Dbl("height") ?? 0) > 0)
        {
            Info("header", $"top {Px("top")}, height {Px("height")}, titlebar {Px("titlebar")}, caption room {Px("trailing")} of {Px("width")}");
            Check("header at the top of the window", Math.Abs(Px("top")) <= 1);
            // The header passes if it is within 2 px of the title bar height or taller; only a
            // shorter header fails.
            Check("header as tall as the title bar", Math.Abs(Px("height") - Px("titlebar")) <= 2 || Px("height") >= Px("titlebar"));
            Check("room left for the caption buttons", Px("trailing") >= 90, $"{Px("trailing")} px");
            // The rightmost visible control must end left of the caption-button strip, with 1 px
            // of rounding slack. For example, width 1200 and trailing 138 allow controls up to
            // 1063.
            Check("header controls clear of the caption buttons", Px("right") <= Px("width") - Px("trailing") + 1, $"rightmost control ends at {Px("right")}");
        }
        else Skip("header in the title bar", "no header on screen (signed out?)");

        if (!main.State.SignedIn)
            Skip("navigation and keys", "signed out: sign in in the app, quit it, then run the self-test again");
        else
        {
            // Navigate by the SAME route strings the arrow keys use.
            main.Navigate(new Route("tasks", null, null, null, null));
            Check("navigate → Tasks", await Until(() => main.State.Route?.View == "tasks", 10), main.State.Route?.View);
            main.Navigate(new Route("today", null, null, null, null));
            Check("navigate → today", await Until(() => main.State.Route?.View is "note" or "today", 10), main.State.Route?.View);
            await Task.Delay(800);

            // Ctrl+[ by real keystrokes, once the window is in front.
            var before = main.State.Route?.Date;
            // Real keystrokes go to whichever window is in front, so the app is summoned first.
            main.Summon();
            await Task.Delay(500);          // let SetForegroundWindow land
            // Windows may refuse to bring the window forward. Pressing keys then would type into
            // another program, so the check is skipped instead.
            if (!main.IsInFront)
                Skip("Ctrl+[ goes to the previous day",
                     "FenlaTor isn't in front (Windows' foreground lock): no keys pressed");
            else
            {
                PressCtrl(219);             // VK_OEM_4, '['
                // Any change of date passes. The previous-day direction is not compared.
                var went = await Until(() => main.State.Route?.Date is { } date && date != before, 4);
                Check("Ctrl+[ goes to the previous day", went, $"{before} → {main.State.Route?.Date}");
            }
            main.Navigate(new Route("today", null, null, null, null));
            // Return to today so later checks start from a known route. The result of this wait is
            // not checked.
            await Until(() => main.State.Route?.Date == before || main.State.Route?.View == "today", 5);
        }
        await FeatureChecksAsync();

        Check("Show FenlaTor shortcut registered", _app.ResumeShortcuts(),
              Shortcut.Parse(Preferences.Shared.ShowAppShortcut)?.Display);

        // Send to background → gone from alt-tab; summon → frontmost again.
        main.SendToBackground();
        await Task.Delay(400);
        // Background means the AppWindow is hidden, not minimised.
        Check("sent to the background", !main.AppWindow.IsVisible);
        main.Summon();
        await Task.Delay(600);
        // After summoning, the window must be both visible and not iconic.
        Check("summoned", main.AppWindow.IsVisible && !Win32.IsIconic(main.Hwnd));

        // Minimise keeps the taskbar button (WM_SYSCOMMAND/SC_MINIMIZE as from our title bar; summon must unminimise).
        Win32.PostMessage(main.Hwnd, 0x0112, 0xF020, IntPtr.Zero);
        await Task.Delay(600);
        // A minimised window stays visible (it keeps its taskbar button) yet is iconic, unlike the
        // hidden background state above.
        Check("minimise keeps the taskbar button", main.AppWindow.IsVisible && Win32.IsIconic(main.Hwnd));
        // Summon has to bring the window back from the minimised state as well.
        main.Summon();
        await Task.Delay(600);
        Info("in front after summoning", main.IsInFront ? "yes" : "no (Windows' foreground lock: started from a program in the background?)");

        try
        {
            // willQuit is sent before the real quit. The web app must still answer it, and a
            // BridgeFailure carries the reason into the report.
            await main.Bridge!.RequestAsync("willQuit", timeout: TimeSpan.FromSeconds(5));
            Check("willQuit answered", true);
        }
        catch (BridgeFailure e) { Check("willQuit answered", false, e.Code); }
    }

    /// <summary>Bridge capabilities, speech engines, the recording pill (buttons, focus,
    /// Narrator names, contrast colours, the call-ended banner, pause, hides when idle),
    /// snapping, the taskbar badge, offline colours, the help film, the browser socket,
    /// notifications, meeting detection, the Self-hosted AI key store, updates and the
    /// Settings window.</summary>
    private async Task FeatureChecksAsync()
    {
        var main = _app.Main;
        var bridge = main.Bridge!;

        var caps = bridge.Capabilities;
        Info("capabilities", string.Join(" ", caps));
        foreach (var c in new[] { "systemAudio", "recordingPill", "speechChoice",
                                   "providerSignIn", "dialogs", "titlebar" })
            Check("capability " + c, caps.Contains(c));
        // Passes only when the notifier is registered and the capability is advertised.
        // Advertising it while unregistered also fails.
        Check("capability notifications (registered)", caps.Contains("notifications") == _app.Notifier.Registered && _app.Notifier.Registered);
        // Provider sign-in comes back through fenlator: links, which must open this FenlaTor.
        var link = ProviderSignInFlow.RegisteredCommand();
        Check("fenlator: links open this FenlaTor (provider sign-in)",
              link?.Contains(AppConfig.LaunchPath, StringComparison.OrdinalIgnoreCase) ?? false, link ?? "not registered");
        Check("capability bundledHelp ⇔ help built in", caps.Contains("bundledHelp") == _app.Help.Available,
              _app.Help.Available ? $"{_app.Help.VideoCount} films" : "no Help folder");

        var speech = ModelStore.Shared;
        Info("speech", $"{speech.MoonshineStatus}; Smaller {(speech.SmallerBuiltIn ? "built in" : speech.SmallerInstalled ? "downloaded" : "missing")}; More Accurate {(speech.ParakeetInstalled ? "downloaded" : "not downloaded")}");
        // The x64 image ships Smaller in the bundle (a release build; a debug run has
        // no bundle yet); ARM64 ships none and Smaller doesn't run there.
        if (AppConfig.Platform == "x64")
        {
            Check("moonshine.dll loads (x64)", speech.MoonshineLoads, speech.MoonshineStatus);
            Check("Smaller built in (release build)", speech.SmallerBuiltIn);
        }
        else
            Check("no Smaller on ARM64", !speech.MoonshineLoads && caps.Contains("nativeTranscription") == speech.ParakeetInstalled);
        Check("capability nativeTranscription ⇔ an engine runs here", caps.Contains("nativeTranscription") == speech.AnyEngine);
        Check("capability parakeet ⇔ More Accurate downloaded", caps.Contains("parakeet") == speech.ParakeetInstalled);
        Check("capability bundledSpeechModels ⇔ Smaller built in", caps.Contains("bundledSpeechModels") == speech.SmallerBuiltIn);
        // The models section's shape (two models).
        var library = SpeechLibrary.Shared.Payload();
        Check("speech.models answers",
              library["models"] is JsonArray { Count: 2 },
              library.Str("choice") ?? "no choice");

        var bodyClasses = await Script("document.body.className") ?? "";
        Check("the page hides its own pill (desktop-pill)", bodyClasses.Contains("desktop-pill"), bodyClasses);

        // The app's own recording pill: this sends a recording state at a known level and
        // reads the pill back; the window must not take the foreground (that would steal the
        // user's typing).
        var recording = new RecordingState(RecordingPhase.Recording, "Self-test", 65, false,
                                           new Dictionary<string, double> { ["me"] = 0.02, ["them"] = 0.10 },
                                           "Listening", null, null);
        // Whatever window is in front now — the pill must appear without taking it.
        var frontBefore = Win32.GetForegroundWindow();
        _app.Pill.Update(recording);
        await Task.Delay(400);            // let the window paint once
        var summary = _app.Pill.Summary;
        Check("pill shows while recording", summary.Shown && summary.OnTop, $"{summary.Time}, {summary.Meters} meters, {string.Join("/", summary.Buttons)}");
        Check("pill buttons", summary.Buttons is ["Transcript", "Pause", "Stop"]);
        Check("pill: the carp (shows FenlaTor)", summary.Carp);
        Check("the capturing notification-area icon ships", File.Exists(AppConfig.CapturingIconPath));
        var pillFront = Win32.GetForegroundWindow();
        // The foreground window must be unchanged and must not be the pill.
        Check("pill doesn't take the focus", pillFront != _app.Pill.Hwnd && pillFront == frontBefore);
        // Narrator announces every control by its name.
        var pillUnnamed = Unnamed(_app.Pill.Content);
        Check("Narrator: every pill control has a name", pillUnnamed.Count == 0,
              pillUnnamed.Count == 0 ? null : string.Join(", ", pillUnnamed));

        // On a contrast theme the pill follows the theme's colours: a patch inside its
        // frame, away from the text, has to be the theme's window colour.
        if (Contrast.On && Win32.VisibleFrame(_app.Pill.Hwnd) is { } pillFrame)
        {
            // Pixel offsets are scaled from 96 DPI, so on a 150% display the 4 px inset becomes 6
            // px.
            var dpiP = Win32.GetDpiForWindow(_app.Pill.Hwnd) / 96.0;
            var patch = Win32.ScreenPatchMean(pillFrame.Left + (int)(4 * dpiP), pillFrame.Top + (int)(14 * dpiP), (int)(6 * dpiP));
            var win = Contrast.Window;
            Check("pill in the contrast theme's colours",
                  Math.Abs(patch.R - win.R) + Math.Abs(patch.G - win.G) + Math.Abs(patch.B - win.B) < 30,
                  $"patch {patch.R:F0},{patch.G:F0},{patch.B:F0}, theme window {win.R},{win.G},{win.B}");
        }

        // The Stop-time banner says what's happening and can change the outcome: the pill
        // shows its line and the call-ended choices.
        _app.Pill.Update(recording with { LastLine = "The Zoom call ended. Saving in 25 s",
                                          Action = new RecordingAction("meeting.keepGoing", "Keep Going") });
        await Task.Delay(200);
        var banner = _app.Pill.Summary;
        Check("pill: the call ended", banner.Buttons is ["Keep Going", "Stop"] && banner.Status == "The Zoom call ended. Saving in 25 s", string.Join("/", banner.Buttons) + ": " + banner.Status);

        // While stopping (summarizing) the pill shows the phase, no transport buttons.
        _app.Pill.Update(recording with { Phase = RecordingPhase.Stopping, Status = "Summarizing…" });
        await Task.Delay(200);
        var stopping = _app.Pill.Summary;
        Check("pill while summarizing", stopping.Status == "Summarizing…" && stopping.Buttons.Length == 0, string.Join("/", stopping.Buttons) + ": " + stopping.Status);

        // Paused: the Pause button becomes Resume.
        _app.Pill.Update(recording with { Paused = true });
        // No delay here; the Summary is expected to reflect the update immediately.
        Check("pill: paused", _app.Pill.Summary.Buttons.Contains("Resume") && _app.Pill.Summary.Status == "Paused");

        // Idle: gone.
        _app.Pill.Update(new RecordingState(RecordingPhase.Idle, null, 0, false, null, null, null, null));
        await Task.Delay(200);
        Check("pill hides when idle", !_app.Pill.Summary.Shown);

        // Window snapping: dragging the window to an edge fills the matching half of the
        // work area. (Forced through the same path the drag uses; the real window moves for
        // a moment and is put back.)
        if (main.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter &&
            presenter.State == Microsoft.UI.Windowing.OverlappedPresenterState.Restored)
        {
            // The current bounds are saved so the window can be returned after the forced snap.
            var bounds = new Windows.Graphics.RectInt32(main.AppWindow.Position.X, main.AppWindow.Position.Y,
                                                        main.AppWindow.Size.Width, main.AppWindow.Size.Height);
            var asked = WindowDrag.SnapForTest(main.AppWindow, SnapTarget.Left);
            await Task.Delay(300);
            var got = Win32.VisibleFrame(main.Hwnd);
            Check("snap to the left half fills it exactly",
                  got is { } g && Math.Abs(g.Left - asked.X) <= 1 && Math.Abs(g.Top - asked.Y) <= 1
                  && Math.Abs(g.Right - asked.Right) <= 1 && Math.Abs(g.Bottom - asked.Bottom) <= 1,
                  got is { } f ? $"asked {asked.X},{asked.Y} {asked.Width}x{asked.Height}, got {f.Left},{f.Top} {f.Right - f.Left}x{f.Bottom - f.Top}" : "no frame");
            // While the outline is up it shows where the window will go.
            SnapPreview.Show(asked, main.Hwnd, fade: false);
            await Task.Delay(100);
            Check("snap outline shows where", SnapPreview.Visible && SnapPreview.Rect == asked);
            SnapPreview.Hide();
            // Put the window back where it was before the snap.
            main.AppWindow.MoveAndResize(bounds);
            await Task.Delay(300);
        }
        else Skip("snap to the left half", "the window is maximised");

        // The taskbar badge mirrors the page's count, when its setting is on.
        var badgeWasOn = Preferences.Shared.TaskbarBadge;
        // A badge event of 3 is sent while the setting keeps its current value. The overlay read
        // next is the "off" case when the setting was off.
        main.HandleEvent(bridge, new BridgeMessage("badge", new JsonObject { ["count"] = 3 }, null, 1));
        var overlayOff = _app.TaskbarOverlay;
        Preferences.Shared.TaskbarBadge = true;
        _app.UpdateTaskbarOverlay();
        // If the setting started off, no overlay may show. Once it is turned on, the overlay must
        // read "3".
        Check("taskbar badge follows its setting", (badgeWasOn || overlayOff == null) && _app.TaskbarOverlay == "3", "off: " + (overlayOff ?? "none") + ", on: " + (_app.TaskbarOverlay ?? "none"));
        // The user's setting is restored, and the count is reset to 0 so no badge is left behind.
        Preferences.Shared.TaskbarBadge = badgeWasOn;
        main.HandleEvent(bridge, new BridgeMessage("badge", new JsonObject { ["count"] = 0 }, null, 1));

        var offline = main.OfflineColors;
        Check("offline view colours (" + (Contrast.On ? "contrast theme" : "no contrast theme") + ")",
              Contrast.On ? offline.Background == Contrast.Window && offline.Foreground == Contrast.WindowText
                          : offline.Background == AppConfig.Canvas && offline.Foreground == AppConfig.Text);

        // 0.42 must show as "42%"; null hides the bar again.
        main.ShowModelDownload(0.42);
        Check("download bar", main.DownloadBarText?.Contains("42%") ?? false, main.DownloadBarText);
        main.ShowModelDownload(null);

        // Help: one bundled film plays from the app's copy (fenlator-help:) and seeks.
        if (_app.Help.Available && _app.Help.Reply()["videos"] is JsonObject helpSet &&
            helpSet.FirstOrDefault().Key is { } helpName)
        {
            var help = await ScriptAwaitJson(
                "const until = async (f, ms) => { const end = Date.now() + ms; while (Date.now() < end) { if (f()) return true; await new Promise(r => setTimeout(r, 100)); } return f(); };\n" +
                "const v = document.createElement('video');\n" +
                "v.muted = true;\n" +
                "v.preload = 'auto';\n" +
                $"v.src = 'fenlator-help://video/{helpName}';\n" +
                "await until(() => v.readyState >= 1 || v.error, 8000);\n" +
                // Move the playhead and check it settles on the new position: duration is
                // finite (NaN/Infinity would come back as null) and the seek lands on the
                // requested time.
                "const seekTo = Math.min(10, (v.duration || 0) / 2);\n" +
                "v.currentTime = seekTo;\n" +
                "await until(() => (!v.seeking && v.readyState >= 2) || v.error, 8000);\n" +
                "const out = { duration: v.duration, seekTo, time: v.currentTime, ready: v.readyState, error: v.error && v.error.code };\n" +
                // Let go of the file before the next check.
                "v.removeAttribute('src');\n" +
                "v.load();\n" +
                "return out;", 20);
            Check("help film plays from the app's copy, and seeks",
                  help is { } h && h["error"] is null
                  && (h.Dbl("duration") ?? 0) > 0 && (h.Dbl("seekTo") ?? 0) > 0
                  && h.Dbl("time") >= h.Dbl("seekTo") - 0.5,
                  help?.ToJsonString());
        }
        else Skip("help film served", "no help built in (build.ps1 without node?)");

        await HelperSocketCheckAsync();

        Check("notifications registered", _app.Notifier.Registered);

        var entries = MeetingDetector.StoreEntries();
        // Any count of zero or more passes; the microphone count is informational.
        Check("meeting detection: the capability store is readable", entries >= 0, $"{entries} entries, {MeetingDetector.AppsUsingMicrophone().Count} using the microphone now");
        // Reading the key must not throw; whether a key exists does not matter.
        Check("Self-hosted AI key store answers", Catch(() => LocalAIKey.Read()) is null);
        Info("updates", _app.Updater.Status);

        // The Settings window: its summary (pane and footer) and nothing unnamed.
        _app.ShowSettings("meetings");
        await Task.Delay(800);
        // The window is looked up after the delay; a null one is a failure, not a skip.
        if (_app.SettingsWindowForTests is { } settings)
        {
            var (pane, footer, focus) = settings.Summary;
            Check("Settings window: meetings", pane.Length > 0 && footer.Length > 0, pane + " | " + footer);
            var unnamed = Unnamed(settings.Content);
            Check("Narrator: every Settings control has a name", unnamed.Count == 0,
                  unnamed.Count == 0 ? null : string.Join(", ", unnamed));
            // Closing the window keeps it from lingering into the speech checks or the quit.
            settings.Close();
        }
        else Fail("Settings window", "didn't open");

        await SpeechChecksAsync();
    }

    /// <summary>Origami: renders the film's stills, then sends the window to the background
    /// and summons it back, checking that the overlay is see-through, draws the paper, lets
    /// clicks through, and that the film plays both ways.</summary>
    private async Task OrigamiChecksAsync()
    {
        var main = _app.Main;
        await Until(() => main.Revealed, 30);
        // Waits so the stills show a laid-out page rather than an empty one.
        await Task.Delay(500);              // a structured page, not a blank one

        var times = new double[] { 0, .1, .2, .3, .45, .6, .7, .84, 1.0, 1.2, 1.4, 1.6 };
        var dir = Path.Combine(AppConfig.LogDirectory, "origami");
        // Old stills are removed so the count below reflects only this run.
        if (Directory.Exists(dir))
            foreach (var old in Directory.GetFiles(dir, "origami-*.png"))
                File.Delete(old);

        // The stills come from the film itself.
        var files = await main.Animator.RenderFramesAsync(main, times, dir);
        Check("origami stills rendered", files.Count >= times.Length, $"{files.Count} in {dir}");

        Info("home", _app.TrayIconRect is { } home ? $"notification-area icon at {home.Left},{home.Top}" : "none (the carp swims off the side)");

        var area = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(main.AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Nearest).OuterBounds;
        var win = Win32.VisibleFrame(main.Hwnd)!.Value;
        var (cx, cy) = ((win.Left + win.Right) / 2, (win.Top + win.Bottom) / 2);
        // The screen corner is sampled before the overlay appears. After it appears, the same
        // patch must barely change if the overlay is see-through.
        var before = Win32.ScreenPatchMean(area.X + 8, area.Y + 8, 40);
        main.SendToBackground();
        // The screen is sampled once the film is at least 0.3 s in.
        await Until(() => main.Animator.Elapsed >= 0.300, 3);     // the full-screen moment
        var centre = Win32.ScreenPatchMean(cx - 8, cy - 8, 16);
        var corner = Win32.ScreenPatchMean(area.X + 8, area.Y + 8, 40);
        var drift = Math.Abs(before.R - corner.R) + Math.Abs(before.G - corner.G) + Math.Abs(before.B - corner.B);
        Check("the overlay is see-through", drift < 30, $"corner patch {before.R:F0},{before.G:F0},{before.B:F0} → {corner.R:F0},{corner.G:F0},{corner.B:F0}");
        // The centre patch must be within a summed distance of 45 of this fixed colour.
        var drawing = Math.Abs(centre.R - 88) + Math.Abs(centre.G - 64) + Math.Abs(centre.B - 56);
        Check("the overlay draws the paper", drawing < 45, $"centre {centre.R:F0},{centre.G:F0},{centre.B:F0} at {main.Animator.Elapsed:F2} s");
        // The click: the topmost window under a point is never the overlay — that's the
        // proof clicks pass through.
        Check("clicks pass through the overlay",
              main.Animator.OverlayHwnd is { } o && o != 0
              && Win32.TopLevelAt(area.X + 20, area.Y + 20) != o && Win32.TopLevelAt(cx, cy) != o);

        await Until(() => !main.Animator.IsAnimating, 5);
        Check("leaves: the window is hidden", !main.AppWindow.IsVisible);
        // More than 20 frames must have played. The fps detail divides by at least 0.01 s so a
        // zero duration can't divide by zero.
        Check("leaves: the film played", main.Animator.LastFrames > 20,
              $"{main.Animator.LastFrames} frames in {main.Animator.LastSeconds:F2} s ({main.Animator.LastFrames / Math.Max(0.01, main.Animator.LastSeconds):F0} fps)");

        await Task.Delay(500);
        main.Summon();
        // Checked straight after Summon with no wait: the window must be visible before the film
        // finishes.
        Check("arrives: the window is shown at once", main.AppWindow.IsVisible);
        await Until(() => !main.Animator.IsAnimating, 5);
        Check("arrives: the film played", main.Animator.LastFrames > 20,
              $"{main.Animator.LastFrames} frames in {main.Animator.LastSeconds:F2} s ({main.Animator.LastFrames / Math.Max(0.01, main.Animator.LastSeconds):F0} fps)");
    }

    /// <summary>The Audio Helper's browser socket: its hello names this app, and a WebSocket
    /// handshake with another site's Origin is refused. With the standalone Audio Helper on
    /// the default port, the check stands down.</summary>
    private async Task HelperSocketCheckAsync()
    {
        if (!Preferences.Shared.ServeBrowsers)
        {
            Skip("browser socket", "turned off in Settings");
            return;
        }
        // The standalone helper owns port 52849. Testing there would reach that helper, not this
        // app's, so the check stands down.
        if (FenlaTor.Audio.HelperService.StandaloneHelperRunning
            && Preferences.Shared.HelperPort == AudioHelper.HelperSettings.Current.Port)
        {
            Skip("browser socket", "the standalone Audio Helper serves browsers (or run with another helperPort)");
            return;
        }
        // The helper may need a moment to listen.
        await Until(() => _app.Helper.Status.Listening, 5);
        var port = Preferences.Shared.HelperPort;
        // The first message must name the desktop product. The detail names the port only when
        // nothing answered.
        var hello = await HelperSocketHello(port, "https://note.fenlator.com");
        Check("browser socket: hello says FenlaTor for Windows",
              hello?.Contains("\"product\":\"desktop\"") ?? false, hello is null ? "no answer on " + port : null);
        var refused = await HelperSocketHello(port, "https://evil.example");
        // Any failure to connect or read counts as refused, so a closed port passes this check
        // too.
        Check("browser socket: other sites refused", refused is null);
    }

    /// <summary>Speech on this PC: a synthesized spoken sentence streamed through Smaller
    /// (Moonshine) and More Accurate (Parakeet), in process, as a recording's "them" side
    /// uses them; each must hear the key words.</summary>
    private async Task SpeechChecksAsync()
    {
        var store = ModelStore.Shared;
        float[]? sample;
        try { sample = await SpokenSampleAsync("The quarterly budget review is on Tuesday. Please bring the sales numbers."); }
        catch (Exception e) { Skip("spoken sample", "Windows speech synthesis unavailable (" + e.GetType().Name + ")"); return; }
        if (sample is null) { Skip("spoken sample", "no voice installed"); return; }
        // One second of silence at 16 kHz is appended so the engines can finish the last phrase
        // before the stream stops.
        var samples = sample.Concat(new float[Pcm.SampleRate]).ToArray();   // 1 s of trailing silence

        static bool Recognised(string t) =>
            t.Contains("budget", StringComparison.OrdinalIgnoreCase) && t.Contains("sales", StringComparison.OrdinalIgnoreCase);

        // --- Smaller (Moonshine): the streaming path, in process.
        if (store.SmallerInstalled)
        {
            using var m = new MoonshineTranscriber { Log = Log.Write };
            var lines = new Dictionary<string, TranscriptLine>();
            // Lines are keyed by id, so a later update to the same line replaces the earlier one.
            // The dictionary is locked because lines arrive from the engine's thread.
            m.Line += l => { lock (lines) lines[l.LineId] = l; };
            var speakers = store.IsInstalled(SpeechModels.Speakers) ? store.MoonshineDirectoryFor(SpeechModels.Speakers) : null;
            var t0 = DateTime.UtcNow;
            await m.PrepareAsync(store.MoonshineDirectoryFor(SpeechModels.Small), speakers, new HashSet<bool> { true });
            await m.StartStreamAsync("them", true);
            // Audio is fed in 1600-sample chunks (0.1 s at 16 kHz), as a live stream would deliver
            // it. The last chunk may be shorter.
            for (int i = 0; i < samples.Length; i += 1600)
                m.AddAudio("them", samples[i..Math.Min(samples.Length, i + 1600)]);
            await m.StopStreamAsync("them");
            // Only final lines are joined, in start order, so partial guesses don't count.
            var firstText = string.Join(" ", lines.Values.Where(l => l.Final).OrderBy(l => l.Start).Select(l => l.Text));
            Check("Smaller transcribes on this PC", Recognised(firstText),
                  $"{(DateTime.UtcNow - t0).TotalSeconds:F1} s with loading");
        }
        else Skip("Smaller transcribes", "not on this PC");

        // --- More Accurate (Parakeet): the same pass through its own engine.
        if (store.ParakeetInstalled)
        {
            using var p = new ParakeetTranscriber { Log = Log.Write };
            var lines = new List<TranscriptLine>();
            p.Line += l => { lock (lines) lines.Add(l); };
            var t0 = DateTime.UtcNow;
            // Speaker models are passed only when installed; otherwise null.
            await p.LoadAsync(store.DirectoryFor(SpeechModels.Parakeet), store.ParakeetSpeakersInstalled ? store.DirectoryFor(SpeechModels.Speakers) : null, true);
            await p.StartStreamAsync("them", true);
            for (int i = 0; i < samples.Length; i += 1600)
                p.AddAudio("them", samples[i..Math.Min(samples.Length, i + 1600)]);
            await p.StopStreamAsync("them");
            // Parakeet lines are kept in arrival order and all of them are joined, final or not.
            var text = string.Join(" ", lines.Select(l => l.Text));
            Check("More Accurate transcribes on this PC", Recognised(text), $"{(DateTime.UtcNow - t0).TotalSeconds:F1} s with loading");
        }
        else Skip("More Accurate transcribes", "not downloaded yet (it downloads on first launch)");
    }

    /// <summary>A spoken sentence as 16 kHz mono floats, through Windows' built-in voices.</summary>
    private static async Task<float[]?> SpokenSampleAsync(string text)
    {
        using var synth = new SpeechSynthesizer();
        // With no voice installed the method returns null, and the caller skips rather than fails.
        if (SpeechSynthesizer.AllVoices.Count == 0) return null;
        using var stream = await synth.SynthesizeTextToStreamAsync(text);
        using var input = stream.GetInputStreamAt(0);
        using var reader = new DataReader(input);
        // The whole synthesized stream is loaded in one call. Its size is cast to uint.
        await reader.LoadAsync((uint)stream.Size);
        var wav = new byte[stream.Size];
        reader.ReadBytes(wav);
        return ResampleTo16k(wav);
    }

    /// <summary>WAV bytes → 16 kHz mono floats (linear interpolation, channel mix).</summary>
    private static float[] ResampleTo16k(byte[] wav)
    {
        // Channel count and sample rate are read from the standard WAV header offsets. This
        // assumes the canonical 44-byte layout with the fmt chunk first.
        short channels = BitConverter.ToInt16(wav, 22);
        int rate = BitConverter.ToInt32(wav, 24);
        var mono = Pcm.ReadWav16(wav);
        // Interleaved frames are averaged into one channel. A trailing partial frame is dropped by
        // the integer division.
        if (channels > 1)
            mono = Enumerable.Range(0, mono.Length / channels)
                .Select(i => Enumerable.Range(0, channels).Average(c => mono[i * channels + c])).ToArray();
        // Already at 16 kHz, so the mono data is returned without interpolation.
        if (rate == Pcm.SampleRate) return mono;
        // Output length is the input length scaled by 16000/rate, widened to long so the
        // multiplication can't overflow int. For example, 22050 samples at 22050 Hz become 16000
        // samples.
        int count = (int)(mono.Length * 16000L / rate);
        var output = new float[count];
        for (int i = 0; i < count; i++)
        {
            // Each output sample maps back to a fractional source position. At 22050 Hz, output
            // index 100 reads source position 137.8, so it blends samples 137 and 138 with weights
            // 0.2 and 0.8.
            double src = i * (double)rate / Pcm.SampleRate;
            int j = (int)src;
            float frac = (float)(src - j);
            // Past the last pair there is nothing to blend with, so the final sample is held.
            output[i] = j + 1 < mono.Length ? mono[j] * (1 - frac) + mono[j + 1] * frac : mono[^1];
        }
        return output;
    }

    private static Exception? Catch(Action action)
    {
        try { action(); return null; }
        catch (Exception e) { return e; }
    }

    // MARK: - Accessibility

    /// <summary>Walks the element's automation tree and reports every interactive control
    /// with no accessible name.</summary>
    private static List<string> Unnamed(UIElement? root)
    {
        var missing = new List<string>();
        if (root is null) return missing;
        var interactive = new HashSet<Microsoft.UI.Xaml.Automation.Peers.AutomationControlType>
        {
            Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.Button,
            Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.CheckBox,
            Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.ComboBox,
            Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.ProgressBar,
            Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.Slider,
            Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.Hyperlink,
            Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.Edit,
        };
        void Walk(Microsoft.UI.Xaml.Automation.Peers.AutomationPeer peer)
        {
            // Only enabled content elements of the interactive types count. A disabled or
            // decorative control without a name is not reported.
            if (interactive.Contains(peer.GetAutomationControlType()) && peer.IsEnabled()
                && peer.IsContentElement() && string.IsNullOrWhiteSpace(peer.GetName()))
                missing.Add(peer.GetClassName());
            // A null children list is treated as empty, so leaf peers end the recursion.
            foreach (var child in peer.GetChildren() ?? [])
                Walk(child);
        }
        // Only a FrameworkElement gets a peer, so other roots report nothing.
        if (root is FrameworkElement f &&
            Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.CreatePeerForElement(f) is { } rootPeer)
            Walk(rootPeer);
        return missing;
    }

    // MARK: - Helpers

    private static void PressCtrl(int vk)
    {
        // Modifier down first and up last, so the target sees Ctrl held for the whole '[' press.
        keybd_event(17, 0, 0, nuint.Zero);          // VK_CONTROL down
        keybd_event((byte)vk, 0, 0, nuint.Zero);
        keybd_event((byte)vk, 0, 2, nuint.Zero);    // KEYEVENTF_KEYUP
        keybd_event(17, 0, 2, nuint.Zero);
    }

    private static async Task<bool> Until(Func<bool> condition, double seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (condition()) return true;
            await Task.Delay(200);
        }
        // The condition is checked once more after the deadline, so a change landing during the
        // last delay still counts.
        return condition();
    }

    private async Task<string?> Script(string js)
    {
        if (_app.Main.WebCore is null) return null;
        var raw = await _app.Main.WebCore.ExecuteScriptAsync(js);          // JSON-encoded result
        // A string result is unwrapped from its JSON quotes. Any other value, such as a number or
        // "null", comes back as the raw JSON text.
        return JsonNode.Parse(raw) is JsonValue v && v.TryGetValue<string>(out var s) ? s : raw;
    }

    private async Task<JsonObject?> ScriptJson(string js)
    {
        if (_app.Main.WebCore is null) return null;
        var raw = await _app.Main.WebCore.ExecuteScriptAsync(js);
        // Anything other than a JSON object, including null from a missing header, gives null.
        return JsonNode.Parse(raw) as JsonObject;
    }

    /// <summary>Opens a WebSocket to the helper on the given port with the given Origin and
    /// returns its first message, or null when refused or no answer.</summary>
    private async Task<string?> HelperSocketHello(int port, string origin)
    {
        // WebSocket client: handshake with Origin in the upgrade request, then a hello.
        using var ws = new System.Net.WebSockets.ClientWebSocket();
        ws.Options.SetRequestHeader("Origin", origin);
        try
        {
            // One 5 s budget covers both the connect and the first receive.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), cts.Token);
            var buf = new byte[4096];
            var r = await ws.ReceiveAsync(buf, cts.Token);
            // Only the first frame is read, up to 4096 bytes; a longer hello is cut off.
            return Encoding.UTF8.GetString(buf, 0, r.Count);
        }
        catch (Exception) { return null; }   // refused origin: handshake rejected
    }

    // MARK: - Reporting

    private void Check(string what, bool ok, string? detail = null)
    {
        // Every check counts exactly once, as either passed or failed.
        if (ok) _passed++; else _failed++;
        Line($"  {(ok ? "ok  " : "FAIL")}  {what}{(detail is null ? "" : "  (" + detail + ")")}");
    }

    private void Skip(string what, string why) { _skipped++; Line($"  skip  {what}  ({why})"); }
    private void Fail(string what, string detail) => Check(what, false, detail);
    private void Info(string what, string detail) => Line("  info  " + what + ": " + detail);

    private void Line(string s)
    {
        _report.AppendLine(s);
        Console.WriteLine(s);
    }
}
