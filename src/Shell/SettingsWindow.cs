/*
 * Builds every settings control in code, sets each one from the shared Preferences before
 * attaching its handler, and then saves on each user change, often also calling into the app
 * controller. Refresh rewrites every status text, visibility and button label from current state.
 * It runs on activation, after some toggles and model actions, and through QueueRefresh when the
 * speech library, helper, updater or auto-download report changes, possibly off the UI thread;
 * Closed removes those subscriptions. Shortcut capture is a small state machine on _recording:
 * StartRecording pauses the app's shortcuts, OnKeyDown builds a combination from key events
 * bubbling to the scroll viewer, and each way out resumes them. Present shows the window and can
 * scroll to a heading that Section registered.
 */
using FenlaTor.Core;
using FenlaTor.Native;
using FenlaTor.Notifications;
using FenlaTor.Speech;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace FenlaTor.Shell;

// Every setting, in one window: General (with the shortcut), Meetings (with the
// speech models) and Updates. Built in code. Coming to the front refreshes it,
// so a change made anywhere else is never shown stale here.
internal sealed class SettingsWindow : Window
{
    /// <summary>
    /// The controller this window reaches for the helper, updater, audio capture, taskbar overlay,
    /// meeting detection and shortcut pause/resume.
    /// </summary>
    private readonly AppController _app;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Filled only by Section during construction and read only by Present; a repeated id would
    /// replace the earlier heading.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _sections = [];

    // General.
    private readonly ToggleSwitch _login;
    private readonly ToggleSwitch _background;
    private readonly ToggleSwitch _keep;
    private readonly ToggleSwitch _notifications;
    private readonly TextBlock _notificationsOff;
    private readonly Button _openNotifications;
    private readonly ToggleSwitch _badge;
    private readonly ComboBox _animation;
    private readonly Button _shortcut;
    private readonly TextBlock _shortcutNote;
    /// <summary>
    /// True from StartRecording until Escape, a captured combination, deactivation, lost focus or
    /// Closed. The app's shortcuts stay paused while it is true, so every path that clears it also
    /// calls ResumeShortcuts.
    /// </summary>
    private bool _recording;

    // Meetings.
    private readonly ToggleSwitch _detection;
    private readonly ToggleSwitch _browsers;
    private readonly TextBlock _browserStatus;

    // Speech models.
    private readonly TextBlock _models;
    private readonly TextBlock _modelsNote;
    private readonly Button _modelButton;
    private readonly ProgressBar _modelProgress;

    // Updates.
    private readonly TextBlock _updateStatus;
    private readonly Button _checkUpdates;
    private readonly Button _restartUpdate;

    public SettingsWindow(AppController app)
    {
        _app = app;
        Title = "FenlaTor Settings";
        if (File.Exists(AppConfig.IconPath)) AppWindow.SetIcon(AppConfig.IconPath);
        // Scale turns effective pixels into physical ones by the window's DPI, so at 144 DPI this
        // asks for 900 by 1080.
        AppWindow.Resize(new(Scale(600), Scale(720)));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMinimizable = false;
            presenter.IsMaximizable = false;
        }
        SystemBackdrop = new MicaBackdrop();

        var prefs = Preferences.Shared;
        _login = new() { Header = "Open FenlaTor when you sign in to Windows" };
        _background = new() { Header = "…in the background, ready to summon" };
        _keep = new()
        { Header = "Closing the window keeps FenlaTor in the notification area" };
        _notifications = new() { Header = "Show notifications" };
        _notificationsOff = new()
        {
            Text = "Windows has notifications turned off for FenlaTor, so it can't tell you when a " +
                "meeting starts. Turn FenlaTor on in Settings → System → Notifications.",
            Opacity = .7,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        _openNotifications = new() { Content = "Open Notification Settings" };
        _badge = new() { Header = "Show today's open tasks on the taskbar button" };
        _animation = new();
        _animation.Items.Add("Origami");
        _animation.Items.Add("None");
        _animation.MinWidth = 180;
        _shortcut = new() { MinWidth = 180 };
        _shortcutNote = Note();
        _detection = new()
        {
            Header = "Offer to capture when a call starts " +
            "(Zoom, Teams, Meet in a browser…)",
        };
        _browsers = new()
        {
            Header = "Provide system audio to FenlaTor in your web browsers"
        };
        _browserStatus = Note();
        _models = new() { TextWrapping = TextWrapping.Wrap };
        _modelsNote = Note();
        _modelButton = new();
        _modelProgress = new() { Minimum = 0, Maximum = 1, Width = 220, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left };
        _updateStatus = Note();
        _checkUpdates = new() { Content = "Check for Updates" };
        _restartUpdate = new() { Content = "Restart to Update" };

        // Initial values are set before any Toggled or SelectionChanged handler is attached, so
        // loading them never writes back to Preferences or calls the controller.
        _login.IsOn = LoginItem.IsEnabled;
        _background.IsOn = prefs.StartHiddenAtLogin;
        // Kept in step with the login switch here and again in its Toggled handler.
        _background.IsEnabled = _login.IsOn;
        _keep.IsOn = prefs.KeepInTray;
        _notifications.IsOn = prefs.Notifications;
        _detection.IsOn = prefs.MeetingDetection;
        _browsers.IsOn = prefs.ServeBrowsers;
        // Any stored value other than "none" selects Origami at index 0, and the handler below
        // writes back only "none" or "origami".
        _animation.SelectedIndex = prefs.WindowAnimation == "none" ? 1 : 0;
        _badge.IsOn = prefs.TaskbarBadge;
        ShowShortcut();

        _login.Toggled += (_, _) =>
        {
            LoginItem.SetEnabled(_login.IsOn);
            _background.IsEnabled = _login.IsOn;    // Starting in the background only applies at sign-in.
        };
        _background.Toggled += (_, _) =>
        {
            prefs.StartHiddenAtLogin = _background.IsOn;
            prefs.Save();
        };
        _keep.Toggled += (_, _) =>
        {
            prefs.KeepInTray = _keep.IsOn;
            prefs.Save();
        };
        // Refresh follows because the blocked-notifications warning depends on this preference.
        _notifications.Toggled += (_, _) =>
        {
            prefs.Notifications = _notifications.IsOn;
            prefs.Save();
            Refresh();
        };
        _openNotifications.Click += (_, _) => Notifier.OpenSystemSettings();
        _badge.Toggled += (_, _) =>
        {
            prefs.TaskbarBadge = _badge.IsOn;
            prefs.Save();
            _app.UpdateTaskbarOverlay();
        };
        // Fires on the first activation too, so Refresh runs whenever the window comes to the
        // front.
        Activated += (_, e) =>
        {
            if (e.WindowActivationState != WindowActivationState.Deactivated) Refresh();
            else CancelRecording();     // Focus left: don't strand the shortcut paused.
        };
        _animation.SelectionChanged += (_, _) =>
        {
            prefs.WindowAnimation = _animation.SelectedIndex == 1 ? "none" : "origami";
            prefs.Save();
        };
        _shortcut.Click += (_, _) => StartRecording();
        // StartRecording moves focus to this button, so focus leaving it is the signal to end
        // recording.
        _shortcut.LostFocus += (_, _) => CancelRecording();     // Focus left: don't strand it paused.
        _detection.Toggled += (_, _) =>
        {
            prefs.MeetingDetection = _detection.IsOn;
            prefs.Save();
            _app.UpdateMeetingDetection();
        };
        _browsers.Toggled += (_, _) =>
        {
            prefs.ServeBrowsers = _browsers.IsOn;
            prefs.Save();
            _app.Helper.Restart();      // Start or stop serving the browsers.
            Refresh();
        };
        // The click starts the task without awaiting it; the dialogs and removal run inside
        // ModelButtonAsync.
        _modelButton.Click += (_, _) => ModelButtonAsync();
        _checkUpdates.Click += (_, _) => _app.Updater.CheckAsync(byPerson: true);
        _restartUpdate.Click += (_, _) => _app.RestartToUpdateAsync();

        var page = new StackPanel { Spacing = 16 };
        // The first Section call gets a heading with no top margin, because the page is still
        // empty when it runs.
        Section(page, "general", "General", _login, _background, _keep,
            Labeled("Show FenlaTor from anywhere",
            [
                 _shortcut,
                 _shortcutNote
            ]),
            Labeled("Animation",
            [
                _animation,
                new TextBlock
                {
                    Text = "How the window comes and goes from the notification area. " +
                        "With Windows' animation effects off it fades.",
                    Opacity = .7,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                }
            ]),
            _notifications, _notificationsOff, _openNotifications, _badge);
        Section(page, "meetings", "Meetings",
            _detection, new TextBlock
            {
                Text = "A notification asks when a call starts; click it " +
                    "to capture the meeting. It needs notifications on (General).",
                Opacity = .7,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            },
            Labeled("System audio",
                new TextBlock
                {
                    Text = "Windows lets FenlaTor hear what your PC plays " +
                        "(Zoom, Teams, Meet in a browser…) without asking. Nothing " +
                        "is recorded or stored: the audio is transcribed and dropped.",
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = .85,
                }),
            _browsers, _browserStatus,
            Labeled("Speech models", _models, _modelsNote, _modelProgress, _modelButton));
        Section(page, "updates", "Updates", _updateStatus,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _checkUpdates, _restartUpdate } });
        page.Children.Add(new TextBlock { Text = $"FenlaTor for Windows {AppConfig.Version} ({AppConfig.Platform}). On-device speech: Moonshine (MIT) and NVIDIA Parakeet (CC-BY-4.0). Updates by Velopack.", Opacity = .6, FontSize = 12, Margin = new(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap });
        _scroll = new()
        {
            Content = new Border { Padding = new(28, 24, 28, 24), Child = page },
            RequestedTheme = ElementTheme.Dark,
        };
        // While the shortcut button has focus, its key presses bubble up to here, which is where
        // OnKeyDown captures the new combination.
        _scroll.KeyDown += OnKeyDown;
        Content = _scroll;

        // Names for the controls that don't carry their meaning in their text.
        AutomationProperties.SetName(_animation, "Animation");
        AutomationProperties.SetName(_modelProgress, "More Accurate download");
        // Polite live regions let screen readers announce the rejection messages and update status
        // when they replace the text.
        AutomationProperties.SetLiveSetting(_shortcutNote, AutomationLiveSetting.Polite);
        AutomationProperties.SetLiveSetting(_updateStatus, AutomationLiveSetting.Polite);

        // High contrast is read once at construction, and only the TextBlocks that Undim can reach
        // lose their dimming.
        if (new AccessibilitySettings().HighContrast) Undim(page);

        // One refresh path for everything: settings and model changes call back on
        // their own threads, so they marshal to the window's.
        SpeechLibrary.Shared.Changed += QueueRefresh;
        app.Helper.Changed += QueueRefresh;
        app.Updater.Changed += QueueRefresh;
        // The lambda is kept in a local so Closed can unsubscribe the same delegate instance; a
        // second identical lambda would not match and would stay subscribed.
        Action<double?> onProgress = _ => QueueRefresh();
        ModelAutoDownload.Shared.Progress += onProgress;
        Closed += (_, _) =>
        {
            // Closing mid-capture would otherwise leave the app's shortcuts paused, because Closed
            // does not go through CancelRecording.
            if (_recording) _app.ResumeShortcuts();
            ModelAutoDownload.Shared.Progress -= onProgress;
            SpeechLibrary.Shared.Changed -= QueueRefresh;
            app.Helper.Changed -= QueueRefresh;
            app.Updater.Changed -= QueueRefresh;
        };
        // Fills the texts before the first show, so the window does not open blank.
        Refresh();
    }

    /// <summary>
    /// Effective pixels times DPI over 96, truncated: 600 at 120 DPI gives 750.
    /// </summary>
    private int Scale(int epx) => (int)(epx * Win32.GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0);
    private static TextBlock Note() => new() { Opacity = .7, FontSize = 12, TextWrapping = TextWrapping.Wrap };

    // High contrast wants text at full strength, so the notes lose their dimming.
    private static void Undim(Panel panel)
    {
        // Recurses only into Panels, so a TextBlock inside a Border or other non-panel content
        // control is not reached.
        foreach (UIElement child in panel.Children)
        {
            if (child is TextBlock t) t.Opacity = 1;
            else if (child is Panel p) Undim(p);
        }
    }

    // A section's heading is what Present scrolls to, by the section's id.
    private void Section(StackPanel into, string id, string title, params UIElement[] children)
    {
        // Headings after the first get 12 pixels of top margin to separate sections.
        var heading = new TextBlock
        {
            Text = title,
            FontSize = 20,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Margin = new(0, into.Children.Count == 0 ? 0 : 12, 0, 0),
        };
        _sections[id] = heading;
        into.Children.Add(heading);
        foreach (var child in children) into.Children.Add(child);
    }

    /// <summary>
    /// Stacks a plain label above its controls. Unlike Section, it registers nothing for Present.
    /// </summary>
    private static StackPanel Labeled(string label, params UIElement[] children)
    {
        var row = new StackPanel { Spacing = 6 };
        row.Children.Add(new TextBlock { Text = label });
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    /// <summary>
    /// Posts Refresh to this window's dispatcher queue so event callbacks from other threads never
    /// touch controls directly. The bool that TryEnqueue returns is not checked.
    /// </summary>
    private void QueueRefresh() => DispatcherQueue.TryEnqueue(Refresh);

    /// <summary>
    /// Rebuilds every derived text and visibility from current state. It has no memory of earlier
    /// runs, so calling it extra times only repeats the same result, but it must run on the UI
    /// thread.
    /// </summary>
    private void Refresh()
    {
        // The warning appears only when FenlaTor's own setting is on but Windows has blocked it.
        // With the setting off, there is nothing to warn about.
        bool off = Preferences.Shared.Notifications && Notifier.TurnedOffInSettings;
        // The chained assignment gives the warning and its button the same visibility.
        _notificationsOff.Visibility = _openNotifications.Visibility = off ? Visibility.Visible : Visibility.Collapsed;
        _browserStatus.Text = _app.Helper.Description();

        var library = SpeechLibrary.Shared;
        var choice = library.Choice;
        // Null when no download is running, otherwise a fraction from 0 to 1, which matches the
        // progress bar's range.
        var parakeetProgress = library.DownloadProgress("parakeet_tdt_v2");
        // More Accurate counts as downloaded only when both the model and its speakers part are
        // installed; a partial install shows as not downloaded.
        bool parakeet = ModelStore.Shared.ParakeetInstalled && ModelStore.Shared.ParakeetSpeakersInstalled;
        List<string> parts = [];
        // When Smaller is not built in but does load, no Smaller sentence is added at all.
        if (ModelStore.Shared.SmallerBuiltIn) parts.Add("Smaller (Moonshine small) is built in");
        else if (!ModelStore.Shared.MoonshineLoads)
            parts.Add(ModelStore.MoonshineSupported
                ? "Smaller isn't available (Moonshine didn't load)"
                : "Smaller doesn't run on ARM PCs");
        // Progress is truncated to a whole percent, so 0.437 shows as "43%".
        parts.Add(parakeet ? "More Accurate (NVIDIA Parakeet) is downloaded" +
        $" ({Megabytes(ModelStore.Shared.ParakeetBytes)})"
        : parakeetProgress is { } p
        ? $"More Accurate is downloading… {(int)(p * 100)}%"
        : $"More Accurate isn't downloaded (about {Megabytes(SpeechModels.Parakeet.TotalBytes)})");
        // Parts are joined into sentences, so two parts "A" and "B" become "A. B."
        _models.Text = string.Join(". ", parts) + ".";
        _modelsNote.Text = choice is null
            ? "No speech model runs on this PC yet: meetings use " +
                "FenlaTor's own on-device engine in the page."
            : $"Meetings use {(SpeechModels.IsParakeet(choice) ? "More Accurate" : "Smaller")}. Choose in FenlaTor's " +
                "Settings → Meeting Capture.";
        _modelProgress.Visibility = parakeetProgress is null ? Visibility.Collapsed : Visibility.Visible;
        _modelProgress.Value = parakeetProgress ?? 0;
        // The label follows the same order of checks as ModelButtonAsync: downloading, then
        // installed, then missing.
        _modelButton.Content = parakeetProgress is not null ? "Cancel Download"
            : parakeet ? "Remove More Accurate" : "Download More Accurate";
        _updateStatus.Text = _app.Updater.Status;
        _checkUpdates.IsEnabled = _app.Updater.CanCheck;
        _restartUpdate.Visibility = _app.Updater.Pending is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Uses decimal megabytes and round-half-to-even: 2,500,000 bytes gives "2 MB", and
    /// 1,234,567,890 gives "1,235 MB" with a group separator.
    /// </summary>
    private static string Megabytes(long bytes) => $"{Math.Round(bytes / 1e6):N0} MB";

    /// <summary>
    /// Acts on the state the button's label showed. It cancels a running download, removes an
    /// installed model after confirmation, or starts a download.
    /// </summary>
    private async Task ModelButtonAsync()
    {
        var library = SpeechLibrary.Shared;
        // The same id is written as a literal in Refresh, so the two must change together.
        string id = "parakeet_tdt_v2";
        if (library.IsDownloading(id))
        {
            library.Cancel(id);
            return;
        }
        var store = ModelStore.Shared;
        if (store.ParakeetInstalled && store.ParakeetSpeakersInstalled)
        {
            // Removal is refused during capture, because the model would have to be unloaded
            // mid-meeting.
            if (_app.Audio.InMeeting)
            {
                await Dialogs.AlertAsync(Content.XamlRoot, "A meeting is being captured",
                    "Remove More Accurate after the meeting.", error: false);
                return;
            }
            // Uses SmallerInstalled, while Refresh's Smaller line checks SmallerBuiltIn and
            // MoonshineLoads.
            string keeps = store.SmallerInstalled ? "Meetings use Smaller, built into FenlaTor."
                          : "Meetings use FenlaTor's own on-device engine in the page.";
            bool ok = await Dialogs.ConfirmAsync(Content.XamlRoot,
                "Remove More Accurate from this PC?",
                $"It frees about {Megabytes(store.ParakeetBytes)}. {keeps} " +
                "More Accurate isn't downloaded again by itself: download it " +
                "here or in FenlaTor's Settings → Meeting Capture.",
                confirmLabel: "Remove", danger: true, cancelLabel: "Cancel");
            if (!ok) return;
            try
            {
                await _app.Audio.UnloadModelsAsync();   // Its file is in use while loaded.
                // Runs only after the unload finishes; a failure in either step is shown in the
                // dialog instead of propagating.
                library.Remove(id);
            }
            catch (Exception e)
            {
                await Dialogs.AlertAsync(Content.XamlRoot, "Couldn't remove More Accurate", e.Message, error: true);
            }
            // Runs whether removal succeeded or failed, so the summary and button label match what
            // is really on disk.
            Refresh();
            return;
        }
        // byPerson is passed because the user asked for the download from here.
        ModelAutoDownload.Shared.Start(DispatcherQueue, byPerson: true);
        // If the download started, progress is already reported, so the bar and "Cancel Download"
        // appear at once.
        Refresh();
    }

    /// <summary>
    /// A null note restores the default help text. A preference that Parse rejects shows as "None".
    /// The automation name and help text are rewritten together so they match what is on screen.
    /// </summary>
    private void ShowShortcut(string? note = null)
    {
        var shortcut = Shortcut.Parse(Preferences.Shared.ShowAppShortcut);
        _shortcut.Content = shortcut?.Display ?? "None";
        _shortcutNote.Text = note ?? "Brings the window in, or sends it back when it's " +
            "in front. Click to change it, then press the new keys (Esc cancels).";
        AutomationProperties.SetName(_shortcut, "Show FenlaTor shortcut: " + (shortcut?.Display ?? "none"));
        AutomationProperties.SetHelpText(_shortcut, _shortcutNote.Text);
    }

    /// <summary>
    /// Focusing the button makes its key presses reach OnKeyDown and lets LostFocus end the
    /// capture.
    /// </summary>
    private void StartRecording()
    {
        _recording = true;
        _app.PauseShortcuts();      // So the current shortcut doesn't fire while choosing a new one.
        _shortcut.Content = "Press the keys…";
        AutomationProperties.SetName(_shortcut, "Press the keys for the new Show FenlaTor shortcut, or Escape to cancel");
        _shortcut.Focus(FocusState.Programmatic);
    }

    private void CancelRecording()
    {
        // The guard keeps repeated calls from Deactivated and LostFocus from resuming shortcuts a
        // second time.
        if (!_recording) return;
        _recording = false;
        _app.ResumeShortcuts();
        ShowShortcut();
    }

    /// <summary>
    /// Acts only while recording and does nothing otherwise. Escape cancels, lone modifiers keep
    /// waiting, and a named key with held modifiers becomes a candidate shortcut. The candidate is
    /// checked, saved and registered, or rejected with a note.
    /// </summary>
    private void OnKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (!_recording) return;
        // Every key is consumed while recording, including modifiers and keys with no name, so
        // none of them act on the window.
        e.Handled = true;
        // Reads live modifier state for this thread, since the event carries only the key that was
        // pressed.
        static bool Down(VirtualKey k) => Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(k)
            .HasFlag(CoreVirtualKeyStates.Down);

        if (e.Key == VirtualKey.Escape) { CancelRecording(); return; }
        if (e.Key is VirtualKey.Control or VirtualKey.LeftControl or VirtualKey.RightControl
            or VirtualKey.Menu or VirtualKey.LeftMenu or VirtualKey.RightMenu
            or VirtualKey.Shift or VirtualKey.LeftShift or VirtualKey.RightShift
            or VirtualKey.LeftWindows or VirtualKey.RightWindows) return;    // A lone modifier isn't a combination yet.

        // Modifiers are always added as ctrl, alt, shift, so holding Ctrl and Shift and pressing K
        // gives "ctrl+shift+k". Windows keys are never added.
        List<string> modifiers = [];
        if (Down(VirtualKey.Control)) modifiers.Add("ctrl");
        if (Down(VirtualKey.Menu)) modifiers.Add("alt");
        if (Down(VirtualKey.Shift)) modifiers.Add("shift");
        // A key with no name, or text that Parse rejects, returns with recording still on, so the
        // user can try another key.
        if (KeyName(e.Key) is not { } key || Shortcut.Parse(string.Join('+', [.. modifiers, key])) is not { } shortcut) return;
        // Cleared before any resume, so a later CancelRecording from focus loss does not resume
        // shortcuts again.
        _recording = false;
        if (!shortcut.IsUsableAsGlobalHotKey)    // It would save fine and never work.
        {
            _app.ResumeShortcuts();
            ShowShortcut($"{shortcut.Display} can't be used: a shortcut needs Ctrl or Alt, " +
                         "and can't be one Windows keeps for itself.");
            return;
        }
        // The new value is set before ResumeShortcuts so that registration uses it. The bool from
        // ResumeShortcuts decides whether to save it or to put the previous value back and resume
        // again. Save happens only on success, so a failed attempt never reaches disk.
        string previous = Preferences.Shared.ShowAppShortcut;
        Preferences.Shared.ShowAppShortcut = shortcut.ToString();
        if (_app.ResumeShortcuts()) { Preferences.Shared.Save(); ShowShortcut(); }
        else
        {
            Preferences.Shared.ShowAppShortcut = previous;
            _app.ResumeShortcuts();
            ShowShortcut($"{shortcut.Display} is already used by another app. Try another combination.");
        }
    }

    // The name the shortcut preference uses for each key. The punctuation keys
    // are the OEM key codes, which VirtualKey doesn't name.
    private static string? KeyName(VirtualKey k) => (int)k switch
    {
        >= (int)VirtualKey.A and <= (int)VirtualKey.Z => ((char)('a' + ((int)k - (int)VirtualKey.A))).ToString(),
        >= (int)VirtualKey.Number0 and <= (int)VirtualKey.Number9 => ((char)('0' + ((int)k - (int)VirtualKey.Number0))).ToString(),
        >= (int)VirtualKey.F1 and <= (int)VirtualKey.F24 => $"f{(int)k - (int)VirtualKey.F1 + 1}",
        (int)VirtualKey.Space => "space",
        (int)VirtualKey.Enter => "return",
        (int)VirtualKey.Tab => "tab",
        (int)VirtualKey.Back => "backspace",
        (int)VirtualKey.Delete => "delete",
        (int)VirtualKey.Left => "left",
        (int)VirtualKey.Right => "right",
        (int)VirtualKey.Up => "up",
        (int)VirtualKey.Down => "down",
        (int)VirtualKey.Home => "home",
        (int)VirtualKey.End => "end",
        (int)VirtualKey.PageUp => "pageup",
        (int)VirtualKey.PageDown => "pagedown",
        0xBC => ",",
        0xBE => ".",
        0xBD => "-",
        0xBB => "=",
        0xBF => "/",
        0xBA => ";",
        0xDE => "'",
        0xC0 => "`",
        0xDB => "[",
        0xDD => "]",
        0xDC => "\\",
        _ => null,
    };

    /// <summary>
    /// Show and Activate raise Activated, which refreshes the window. The scroll is queued so it
    /// runs after the window is shown. An unknown or null section only brings the window forward. A
    /// ratio of 0 puts the heading at the top of the view.
    /// </summary>
    public void Present(string? section = null)
    {
        AppWindow.Show();
        Activate();
        if (section is not null && _sections.TryGetValue(section, out var el))
            DispatcherQueue.TryEnqueue(() => el.StartBringIntoView(new BringIntoViewOptions
            {
                VerticalAlignmentRatio = 0,
            }));
    }

    // What a reader of the window would find: the model summary, the
    // browsers' status and the update status.
    public (string Models, string Browsers, string Updates) Summary =>
        (_models.Text, _browserStatus.Text, _updateStatus.Text);
}
