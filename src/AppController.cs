using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using FenlaTor.AI;
using FenlaTor.Audio;
using FenlaTor.AudioHelper;
using FenlaTor.Auth;
using FenlaTor.Bridge;
using FenlaTor.Core;
using FenlaTor.Meetings;
using FenlaTor.Native;
using FenlaTor.Notifications;
using FenlaTor.Recording;
using FenlaTor.Shell;
using FenlaTor.Updates;
using Microsoft.UI.Dispatching;
using Windows.Networking.Connectivity;
using Microsoft.Windows.System.Power;
using Microsoft.UI.Xaml;

namespace FenlaTor;

/// <summary>
/// FenlaTor for Windows. Native Windows UI, audio and notifications around the
/// web app, which it talks to through the bridge. The window shell is native;
/// the app in it is not, and can be replaced without shipping this app again.
/// </summary>
internal sealed class AppController
{
    private const int ShowHotKeyId = 1;
    private const int TrayToggle = 1, TraySettings = 2, TrayQuit = 3, TrayStopMeeting = 4,
        TrayHelp = 5, TrayCapture = 6, TrayRestartUpdate = 7, TrayToday = 8,
        TrayPauseMeeting = 9, TrayTranscript = 10, TrayCheckUpdates = 11, TrayMeetingAction = 12;
    private const int SM_CXSMICON = 49;

    public static AppController? Current { get; private set; }

    private readonly DispatcherQueue _ui;
    private NativeHost? _native;
    private SettingsWindow? _settings;
    public MainWindow? Main { get; private set; }
    public RecordingPill Pill { get; private set; }
    public Notifier Notifier { get; }
    public MeetingDetector Detector { get; }
    public CallEndMonitor CallEnds { get; }
    public ProviderSignInFlow SignIn { get; }
    public Updater Updater { get; }
    /// Read by the close-to-tray path: the red button hides the window unless the
    /// app is really going away.
    public bool IsQuitting { get; private set; }

    /// <summary>The meeting audio, which the page drives through the bridge.</summary>
    public MeetingAudio Audio { get; } = new MeetingAudio();

    /// <summary>The bundled help. Installed beside the exe; absent in loose dev runs.</summary>
    public HelpBundle Help { get; } = new HelpBundle(
        Directory.Exists(AppConfig.HelpDirectory) ? AppConfig.HelpDirectory : null);

    public HelperService Helper { get; } = new HelperService();
    public LocalAIBridge LocalAI { get; } = new LocalAIBridge();

    public AppController(DispatcherQueue ui)
    {
        _ui = ui;
        Current = this;
        Notifier = new Notifier(ui);
        Detector = new MeetingDetector(ui);
        CallEnds = new CallEndMonitor(ui);
        SignIn = new ProviderSignInFlow(ui);
        // The updater is handed a question rather than a flag, so it asks at the moment it wants
        // to act whether a capture or a meeting in the page is running.
        Updater = new Updater(() => (Main?.Recording.IsActive ?? false) || Audio.InMeeting);
    }

    public void Start()
    {
        Log.Write($"FenlaTor for Windows {AppConfig.Version} ({AppConfig.Platform}) starting; server {AppConfig.AppOrigin}"
            + (AppConfig.Launch.Background ? ", in the background" : ""));

        LoginItem.RegisterOnFirstInstalledRun();
        ProviderSignInFlow.RegisterLinks();
        AudioHelper.Log.Sink = m => Log.Write("Audio: " + m);
        Log.Write($"Speech: {Speech.ModelStore.Shared.MoonshineStatus}; " +
                  $"Smaller {(Speech.ModelStore.Shared.SmallerBuiltIn ? "built in" : Speech.ModelStore.Shared.SmallerInstalled ? "downloaded" : "not here")}; " +
                  $"More Accurate {(Speech.ModelStore.Shared.ParakeetInstalled ? "downloaded" : "not here")}; " +
                  $"help {(Help.Available ? $"built in ({Help.VideoCount} films)" : "not built in")}");

        _native = new NativeHost();
        _native.TrayActivated += ToggleMain;
        _native.TrayMenu = TrayMenu;
        _native.TrayCommand += OnTrayCommand;
        // The plain-named icon first, so nothing shows while the window is being
        // built; changed to the capturing icon when a meeting starts.
        _native.ShowTrayIcon("FenlaTor");
        // Only if never asked before and the user hasn't pinned the icon off;
        // see TrayPromotion for why HKCU and when.
        TrayPromotion.PromoteOnce(NativeHost.TrayIconId);
        RegisterShowShortcut();
        Notifier.Register();
        Notifier.Capture += CaptureDetectedMeeting;
        Notifier.Open += route => { Main.Summon(); if (route != null) Main.Navigate(route); };

        Pill = new RecordingPill();
        Pill.Command += RunMeetingCommand;
        Pill.ShowApp += () => { if (!Main.IsInFront) Main.Summon(); };
        Main = new MainWindow(this);
        Main.StateChanged += UpdateRecordingIndicators;
        Main.TaskbarButtonCreated += UpdateTaskbarOverlay;
        // Once the first page reveals, the one-time offers may be made.
        Main.FirstReveal += PrimaryRevealed;

        // Hidden start needs all three: a login launch, the preference, and no self-test, so a
        // test run always gets a visible window.
        var startHidden = AppConfig.Launch.Background && Preferences.Shared.StartHiddenAtLogin
                          && AppConfig.Launch.SelfTest == null;
        if (startHidden)
        {
            // Have the page render, then take it away: the window goes at login
            // without a frame on screen, and shows properly when called.
            Win32.Cloak(Main.Hwnd, true);
            // The window is cloaked before it is activated, so the page can lay out without a
            // frame flashing on screen; it is uncloaked only after it has been hidden.
            Main.LoadedInBackground();
            Main.Activate();
            // Low priority lets the activation and first layout run before the hide, so the page
            // has rendered once when it is later shown.
            _ui.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                Main.AppWindow.Hide();
                Win32.Cloak(Main.Hwnd, false);
            });
        }
        else
        {
            Main.Summon(false);
        }

        // Waking from sleep and network changes are passed on to the window.
        PowerManager.SystemSuspendStatusChanged += (_, _) =>
        {
            var s = PowerManager.SystemSuspendStatus;
            if (s is Microsoft.Windows.System.Power.SystemSuspendStatus.AutoResume
                or Microsoft.Windows.System.Power.SystemSuspendStatus.ManualResume)
                _ui.TryEnqueue(() => Main.Woke());
        };
        NetworkInformation.NetworkStatusChanged += _ => _ui.TryEnqueue(() =>
            Main.NetworkChanged(NetworkInformation.GetInternetConnectionProfile()
                ?.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess));


        // The speech engines. The window comes first, so the opening render isn't
        // competing with a download.
        Speech.SpeechLibrary.Shared.Attach(_ui);
        // Leftovers go before the auto-download starts, so a partial file from an earlier run is
        // not taken as installed.
        Speech.ModelStore.Shared.RemoveLeftovers();
        Speech.ModelAutoDownload.Shared.Progress += percent => Main.ShowModelDownload(percent);
        // Smaller arrives with the window, not after a delay. Explicit, so that is
        // not hostage to the default argument changing.
        Speech.ModelAutoDownload.Shared.Start(_ui, false);

        // FenlaTor for Windows captures meetings itself; the standalone helper,
        // which listens on the same port, is the fallback, not the rival.
        Helper.StartIfPossible(ignoringStandalone: AppConfig.Launch.SelfTest != null
                               && Preferences.Shared.HelperPort != HelperSettings.Current.Port);

        // Offer to look out for calls starting — a tray reminder and, if asked,
        // a notification. Off unless the user turned it on; see MeetingDetector.
        Detector.IsCapturing = () => Main.Recording.IsActive;
        Detector.Detected += app => Notifier.MeetingDetected(app);
        // A call ending is passed on to the page.
        CallEnds.Ended += app =>
            Main.Bridge?.Send("callEnded", new JsonObject { ["app"] = app.Key, ["name"] = app.Name, ["id"] = app.Id });
        UpdateMeetingDetection();

        // May promise a restart on quit — so nothing starts during a meeting.
        Updater.Updated += version => Notifier.Updated(version);
        Updater.Start();

    }

    /// <summary>Where the tray icon sits on screen, while there is one.</summary>
    public Win32.RECT? TrayIconRect => _native?.TrayIconRect;

    /// <summary>Called when a second copy of FenlaTor is launched in the same place.</summary>
    public void ActivateFromSecondInstance()
        => _ui.TryEnqueue(() => Main.Summon());

    /// <summary>
    /// The app being started again by a Windows notification click; the Notifier
    /// reads what was clicked.
    /// </summary>
    public void NotificationLaunch(IDictionary<string, string> arguments)
        => Notifier.HandleLaunchArguments(arguments);

    /// Once the first page has revealed the window: notes which one-time offers
    /// are due and makes them shortly after.
    private void PrimaryRevealed()
    {
        // Only notes the offer here; the flag is cleared when the offer runs, so an offer skipped
        // because the window was hidden is tried again on the next toggle.
        if (AppConfig.Launch.SelfTest == null
            && !Preferences.Shared.OfferedHelperRemoval
            && HelperService.StandaloneHelperPath != null)
            _helperOfferPending = true;
        // Notifications: offered once, when they are on here but Windows has them
        // turned off for the app.
        if (AppConfig.Launch.SelfTest == null
            && Preferences.Shared.Notifications
            && !Preferences.Shared.OfferedNotifications
            && Notifier.TurnedOffInSettings)
            _notificationOfferPending = true;
        // The delay gives the first page time to paint before a dialog can open over it.
        OfferPendingSoon(TimeSpan.FromSeconds(1.5));
    }

    /// <summary>
    /// Ask once the window has had a moment — long enough for a first page to
    /// appear, which keeps the dialog from opening over a window that has not
    /// shown yet. If the window is not up, it does nothing, and the intent stays
    /// for later.
    /// </summary>
    private void OfferPendingSoon(TimeSpan delay)
    {
        // With nothing pending, no work is queued, so toggling the window repeatedly costs
        // nothing.
        if (!_helperOfferPending && !_notificationOfferPending) return;
        _ui.TryEnqueueAfter(delay, async () =>
        {
            // A hidden window leaves both flags set, which keeps the offers for the next time the
            // window is summoned.
            if (!Main.AppWindow.IsVisible) return;
            if (_helperOfferPending) await OfferHelperRemovalAsync();
            if (_notificationOfferPending) await OfferNotificationsAsync();
        });
    }

    private async System.Threading.Tasks.Task OfferHelperRemovalAsync()
    {
        // Cleared before the await, so a second scheduled call that arrives while the dialog is
        // open does not ask again.
        _helperOfferPending = false;
        var path = HelperService.StandaloneHelperPath;
        // The helper may have gone since the offer was noted; nothing is recorded then, so the
        // offer is not used up.
        if (path == null) return;
        // Asked once, whichever way it goes — it is an offer, not a prompt that
        // comes back until someone says no.
        Preferences.Shared.OfferedHelperRemoval = true;
        Preferences.Shared.Save();

        var remove = await Dialogs.ConfirmAsync(Main.Content.XamlRoot,
            "FenlaTor now captures system audio itself",
            "You no longer need the separate FenlaTor Audio Helper: FenlaTor for Windows captures meetings and serves FenlaTor in your browser while it runs. Remove FenlaTor Audio Helper? It goes to the Recycle Bin.",
            confirmLabel: "Remove It", danger: false, cancelLabel: "Keep It");
        // Only a result of false counts as failure; any other result from the removal shows no
        // alert.
        if (remove && Helper.RemoveStandaloneHelper(path) == false)
            await Dialogs.AlertAsync(Main.Content.XamlRoot, "Couldn't remove the Audio Helper",
                "Delete it yourself from " + System.IO.Path.GetDirectoryName(path) + ".", error: true);
    }

    /// <summary>
    /// The one question FenlaTor asks about notifications: that Windows has them
    /// turned off for it, and whether to open Settings to turn them back on.
    /// </summary>
    private async System.Threading.Tasks.Task OfferNotificationsAsync()
    {
        _notificationOfferPending = false;
        // Checked again when the offer runs, because the user may have turned notifications on in
        // Windows in the meantime.
        if (!Notifier.TurnedOffInSettings) return;

        Preferences.Shared.OfferedNotifications = true;
        Preferences.Shared.Save();

        var open = await Dialogs.ConfirmAsync(Main.Content.XamlRoot,
            "Turn on notifications?",
            "FenlaTor lets you know when a Zoom, Teams or Google Meet call starts, so one click captures it, and when a meeting's summary is ready.\n\n" +
            "Windows has them turned off for FenlaTor: turn FenlaTor on in Settings → System → Notifications.",
            confirmLabel: "Open Settings", danger: false, cancelLabel: "Not Now");
        if (open) Notifier.OpenSystemSettings();
    }
    private bool _helperOfferPending;
    private bool _notificationOfferPending;

    /// Toggle from the tray icon.
    public void ToggleMain() => ToggleMain(false);

    /// Where a toggle was initiated. The key shortcut raises the window where the
    /// attention is (the screen under the pointer) rather than back on whichever
    /// screen it last sat on.
    public void ToggleMain(bool followPointer)
    {
        if (Main.IsInFront)
        {
            Main.SendToBackground();
            return;
        }

        Main.Summon(followPointer);
        // A shorter delay than at first reveal, since the page is already loaded and only the
        // window is coming back.
        OfferPendingSoon(TimeSpan.FromSeconds(0.8));
    }

    /// Registers (or, with no new shortcut, re-registers) the main window's
    /// show/hide key from the chosen Preference. Returns whether it took: a key
    /// another app holds refuses, and Settings shows that rather than pretending.
    private bool RegisterShowShortcut()
    {
        if (_native == null) return false;
        // Unregistered first, so a changed shortcut never leaves the old key held as well.
        _native.UnregisterHotKey(ShowHotKeyId);
        var shortcut = Shortcut.Parse(Preferences.Shared.ShowAppShortcut);
        // An empty or unusable shortcut leaves no key registered and reports false.
        if (shortcut == null || !shortcut.IsUsableAsGlobalHotKey) return false;
        return _native.RegisterHotKey(ShowHotKeyId, shortcut, () =>
            _ui.TryEnqueue(() => ToggleMain(true)));
    }

    /// <summary>While Settings records a chord, the rest of the app steps out,
    /// so a focused menu or the old key can't grab it before it's chosen.</summary>
    public void PauseShortcuts() => _native?.UnregisterHotKey(ShowHotKeyId);

    /// <summary>Back to acting on the chosen keys; returns whether the show key took.</summary>
    public bool ResumeShortcuts() => RegisterShowShortcut();

    public void ShowSettings(string? section = null)
    {
        if (_settings == null)
        {
            _settings = new SettingsWindow(this);
            // Cleared on close, so the next call builds a new window instead of presenting a
            // closed one.
            _settings.Closed += (_, _) => _settings = null;
        }
        _settings.Present(section);
    }

    /// The open Settings window, for tests.
    public SettingsWindow? SettingsWindowForTests => _settings;

    public void UpdateMeetingDetection()
    {
        if (Preferences.Shared.MeetingDetection && AppConfig.Launch.SelfTest == null)
            Detector.Start();
        else
            Detector.Stop();
    }

    /// A notification's ask to capture a detected meeting: the window comes in and
    /// the page is told which app, so it runs its own capture.
    private void CaptureDetectedMeeting(MeetingApp app)
    {
        Main.Summon();
        Main.SendWhenReady("meetingDetected", new JsonObject
        {
            ["app"] = app.Key,
            ["bundleId"] = app.Id
        });
    }

    // MARK: - Tray

    private IReadOnlyList<TrayMenuItem> TrayMenu()
    {
        var shortcut = Shortcut.Parse(Preferences.Shared.ShowAppShortcut)?.Display;
        // The label is worked out each time the menu opens, so it follows whether the window is in
        // front right now.
        var showLabel = Main.IsInFront ? "Hide FenlaTor" : "Show FenlaTor";
        var items = new List<TrayMenuItem>
            { new(TrayToggle, shortcut == null ? showLabel : showLabel + "\t" + shortcut, true) };
        items.Add(new TrayMenuItem(TrayToday, "Today", Main.Bridge?.Connected ?? false));
        if (Main.Recording.IsActive)
        {
            var state = Main.Recording;
            // The page's action is hidden while stopping; its title comes from the current command
            // list when one has the same id, otherwise from the action itself.
            if (state.Action is { } act && state.Phase != RecordingPhase.Stopping)
            {
                var label = Main.Commands.FirstOrDefault(c => c.Id == act.Id)?.Title ?? act.Title;
                items.Add(new TrayMenuItem(TrayMeetingAction, label, true));
            }
            if (state.Phase == RecordingPhase.Recording)
                items.Add(new TrayMenuItem(TrayPauseMeeting,
                    state.Paused ? "Resume Capture" : "Pause Capture",
                    Main.IsCommandEnabled("meeting.pause")));
            if (state.Phase != RecordingPhase.Stopping)
                items.Add(new TrayMenuItem(TrayTranscript, "Show Transcript",
                    Main.IsCommandEnabled("meeting.open")));
            items.Add(new TrayMenuItem(TrayStopMeeting, "Stop and Save Meeting",
                Main.IsCommandEnabled("meeting.stop")));
        }
        else
        {
            items.Add(new TrayMenuItem(TrayCapture, "Capture Meeting…", Main.IsCommandEnabled("meeting.capture")));
        }

        items.Add(TrayMenuItem.Separator);
        items.Add(new TrayMenuItem(TraySettings, "Settings…", true));
        items.Add(new TrayMenuItem(TrayHelp, "FenlaTor Help", true));
        if (Updater.Pending != null)
            items.Add(new TrayMenuItem(TrayRestartUpdate, "Restart to Update",
                                        !Main.Recording.IsActive));
        else if (Updater.IsAvailable)
            items.Add(new TrayMenuItem(TrayCheckUpdates, "Check for Updates…", Updater.CanCheck));
        items.Add(TrayMenuItem.Separator);
        items.Add(new TrayMenuItem(TrayQuit, "Quit FenlaTor", true));
        return items;
    }

    private void OnTrayCommand(int id)
    {
        switch (id)
        {
            case TrayToggle: ToggleMain(); break;
            case TrayToday:
                Main.Summon();
                Main.Run("go.today");
                break;
            case TraySettings: ShowSettings(); break;
            case TrayHelp: MainWindow.OpenExternal(AppConfig.HelpUrl); break;
            case TrayStopMeeting: Main.Run("meeting.stop"); break;
            case TrayPauseMeeting: Main.Run("meeting.pause"); break;
            case TrayTranscript: RunMeetingCommand("meeting.open"); break;
            case TrayMeetingAction:
                if (Main.Recording.Action is { } action) RunMeetingCommand(action.Id);
                break;
            // Settings opens on the updates section first, so the check's progress has somewhere
            // to show.
            case TrayCheckUpdates: ShowSettings("updates"); Updater.CheckAsync(true); break;
            case TrayCapture: Main.Summon(); Main.Run("meeting.capture"); break;
            // Discarded on purpose: the menu handler cannot wait, and both methods guard against
            // running twice.
            case TrayRestartUpdate: _ = RestartToUpdateAsync(); break;
            case TrayQuit: _ = QuitAsync(); break;
        }
    }

    private void RunMeetingCommand(string id)
    {
        if (id == "meeting.open" && !Main.IsInFront)
        {
            // The transcript is asked for, so the window comes in first; logged
            // from where.
            Log.Write("Transcript: the window comes in (" + (!Main.AppWindow.IsVisible ? "from the notification area" : Win32.IsIconic(Main.Hwnd) ? "minimised" : "behind another window") + ")");
            Main.Summon(false);
            // A second later, whether it did reach the front.
            _ui.TryEnqueueAfter(TimeSpan.FromSeconds(1), () => Log.Write("Transcript: window " + (Main.IsInFront ? "in front" : "shown, not in front")));
        }
        Main.Run(id);
    }

    private bool _wasRecording;

    private void UpdateRecordingIndicators()
    {
        var state = Main.Recording;
        Pill.Update(state);
        // Pill updates on every state change; the rest runs only when capture starts or stops, so
        // wake locks and monitors are not started again.
        if (state.IsActive == _wasRecording) return;
        _wasRecording = state.IsActive;
        // A meeting should not be the thing that puts the computer to sleep; a
        // finished one releases it.
        Win32.KeepSystemAwake(state.IsActive);
        // The end of the call is watched for only while capturing.
        if (state.IsActive && AppConfig.Launch.SelfTest == null)
            CallEnds.Start();
        else
            CallEnds.Stop();
        var icon = state.IsActive ? AppConfig.CapturingIconPath : AppConfig.IconPath;
        var tip = state.IsActive ? "FenlaTor: capturing a meeting" : "FenlaTor";
        _native?.SetTrayIcon(icon, tip);
        UpdateTaskbarOverlay();
    }

    /// What was last put on the taskbar button — "●" while capturing, else the
    /// badge number/dot or null. Kept so a test can ask what it says now.
    public string? TaskbarOverlay { get; private set; }

    /// The taskbar button's overlay: the small recording circle while capturing,
    /// otherwise the page's badge.
    public void UpdateTaskbarOverlay()
    {
        // Can be reached from the taskbar button event before Main is assigned.
        if (Main == null) return;
        if (Main.Recording.IsActive)
        {
            TaskbarOverlay = "●";
            Win32.SetTaskbarOverlay(Main.Hwnd, AppConfig.RecordingIconPath, "Capturing a meeting");
        }
        else
        {
            TaskbarOverlay = TaskBadge.Text(_badgeCount, Preferences.Shared.TaskbarBadge, false);
            // No badge text gives a zero handle, which takes the overlay away.
            nint icon = TaskbarOverlay is { } text
                ? BadgeIcon.For(text, Win32.GetSystemMetrics(Win32.SM_CXSMICON)) : 0;
            Win32.SetTaskbarOverlayIcon(Main.Hwnd, icon, TaskBadge.Description(_badgeCount));
        }
    }

    private int _badgeCount;

    // MARK: - Bridge

    /// <summary>What this shell can do for this page, recomputed when it asks — a
    /// newer shell behind an older page needs nothing pushed
    /// (see <see cref="Capabilities"/>).</summary>
    public void ConfigureBridge(BridgeHost bridge)
        => bridge.CapabilityProvider = () => Capabilities(bridge);

    private IEnumerable<string> Capabilities(BridgeHost bridge)
    {
        var store = Speech.ModelStore.Shared;
        var caps = new List<string>(BridgeHost.BaseCapabilities)
        {
            "systemAudio", "recordingPill", "speechChoice", "providerSignIn"
        };
        if (Notifier.Registered) caps.Add("notifications");
        // Local AI only for a page new enough to use it.
        var web = WebVersion(bridge);
        // A page with no parseable version is treated as too old.
        if (web != null && web >= MinWebForLocalAI) caps.Add("localAI");
        if (Help.Available) caps.Add("bundledHelp");
        // Transcription in the app, once a speech engine is installed.
        if (store.AnyEngine)
        {
            caps.Add("nativeTranscription");
            caps.Add("meetingAudioKeep");
        }
        if (store.ParakeetInstalled) caps.Add("parakeet");
        // Smaller ships in the installer.
        if (store.SmallerBuiltIn) caps.Add("bundledSpeechModels"); // Smaller ships in the installer
        return caps;
    }

    /// The page's version as System.Version — both sides only ever use x.y.z.
    private static Version? WebVersion(BridgeHost bridge)
        => Version.TryParse((bridge.WebVersion ?? "").Split('-', '+')[0], out var v) ? v : null;

    public System.Threading.Tasks.Task<JsonObject> HandleRequest(BridgeHost host, BridgeMessage m)
    {
        if (m.Type == "help.bundle")
            return Help.Available
                ? System.Threading.Tasks.Task.FromResult(Help.Reply())
                : System.Threading.Tasks.Task.FromException<JsonObject>(new BridgeFailure("unavailable"));
        // Each handler returns null for a type it doesn't own; audio is last and takes whatever
        // remains.
        return LocalAI.HandleRequest(m) ?? SignIn.HandleRequest(m) ?? Audio.HandleRequest(host, m);
    }

    public void HandleEvent(BridgeHost host, BridgeMessage m)
    {
        switch (m.Type)
        {
            case "notify":
                // Missing fields get defaults, so a partial notify from the page still shows
                // something.
                Notifier.PageNotification(m.String("kind") ?? "info", m.String("title") ?? "FenlaTor", m.String("body") ?? "", Route.From(m.Object("route")));
                break;
            case "badge":
                // Negative or huge counts from the page are clamped to 0–100000 before being
                // drawn.
                _badgeCount = Math.Clamp(m.Int("count") ?? 0, 0, 100000);
                UpdateTaskbarOverlay();
                break;
            default:
                Audio.HandleEvent(host, m);
                break;
        }
    }

    public void PageGone()
    {
        if (Main?.Bridge is { } bridge) Audio.PageGone(bridge);
    }

    /// <summary>
    /// Applies the downloaded package and restarts into it — the one thing the
    /// page cannot ask for, because the running app is what would have to do the
    /// applying. Refused while recording.
    /// </summary>
    public async System.Threading.Tasks.Task RestartToUpdateAsync()
    {
        // A second restart, one during a quit, one while recording, or one with no pending update
        // does nothing.
        if (IsQuitting || Main.Recording.IsActive || Updater.Pending == null) return;
        // The page saves what it holds first.
        await SaveBeforeLeavingAsync();
        _native?.HideTrayIcon();
        bool started;
        try { started = Updater.RestartToUpdate(); }
        catch (Exception e) { Log.Write("Restart to update failed: " + e.GetType().Name); started = false; }
        // Started means the process is exiting, so the tray icon and IsQuitting are left as they
        // are.
        if (started) return; // closing now; IsQuitting stays set
        // A failed restart undoes what SaveBeforeLeavingAsync set, so the window closes to the
        // tray again and quitting works.
        IsQuitting = false;
        _native?.ShowTrayIcon(Main.Recording.IsActive ? "FenlaTor: capturing a meeting" : "FenlaTor");
    }

    /// Asks the page to save or forget whatever it holds, over the bridge. Shared
    /// by Quit and the restart, which are both places the app goes out.
    private async System.Threading.Tasks.Task SaveBeforeLeavingAsync()
    {
        // Set before awaiting the page, so a close that arrives in the meantime is treated as
        // going away rather than hiding to the tray.
        IsQuitting = true;
        try
        {
            if (Main.Bridge?.Connected == true)
                await Main.Bridge.RequestAsync("willQuit", null, TimeSpan.FromSeconds(4));
        }
        catch (BridgeFailure f) { Log.Write("willQuit: " + f.Code); }
        Main.SaveBounds();
    }

    // MARK: - Quit

    /// <summary>
    /// Really going away, not closing to the tray. The page gets the bridge first,
    /// so unsaved edits are written down while the connection still exists.
    /// Confirms before it ends a capture.
    /// </summary>
    public async System.Threading.Tasks.Task QuitAsync(bool force = false)
    {
        // Repeated Quit commands while one is in progress are ignored.
        if (IsQuitting) return;
        if (!force && Main.Recording.IsActive)
        {
            Main.Summon();
            if (!await Dialogs.ConfirmAsync(Main.Content.XamlRoot,
                "A meeting is being captured",
                "Quitting stops the capture. The transcript so far is saved.",
                confirmLabel: "Quit", danger: true, cancelLabel: "Cancel")) return;
        }

        Log.Write("Quitting");
        await SaveBeforeLeavingAsync();
        Audio.StopAll();
        Helper.Dispose();
        Detector.Stop();
        CallEnds.Stop();
        // Applied after the page has saved and capture has stopped, and before the updater is
        // disposed.
        Updater.ApplyOnQuit();
        Updater.Dispose();
        _settings?.Close();
        Pill.Close();
        Audio.Dispose();
        LocalAI.Dispose();
        _native?.Dispose();
        _native = null;
        // Native host disposed first, so the tray icon is gone before the process exits.
        Application.Current.Exit();
    }

    /// <summary>The web app that first shipped local AI.</summary>
    private static readonly Version MinWebForLocalAI = new(2, 8, 7);
}
