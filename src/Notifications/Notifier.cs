using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

using FenlaTor.AudioHelper;
using FenlaTor.Core;

namespace FenlaTor.Notifications;

/// Action Center toasts (Windows App SDK) for "a meeting just started, capture it?" and for "the
/// page here" (agent replies, errors, notices, updates). Clicking a toast comes back into the app:
/// the event arrives on a thread-pool thread, so it's marshalled onto the dispatcher before raising
/// anything. All toasts are silenced when Preferences.Notifications is off.
internal sealed class Notifier(DispatcherQueue ui) {
    /// <summary>
    /// Every click handler runs through this queue; TryEnqueue drops the call silently if the
    /// dispatcher has shut down.
    /// </summary>
    private readonly DispatcherQueue _ui = ui;
    private bool _registered;
    private bool _listening;     // the click handler is attached once, however many attempts Register takes

    /// User clicked a toast offering to capture a meeting.
    public event Action<MeetingApp>? Capture;

    /// User clicked any other toast: the route (null if none) says what to open.
    public event Action<Route>? Open;

    public bool Registered => _registered;

    /// <summary>
    /// Idempotent: a second call is a no-op once registration succeeded, so a failed attempt may be
    /// retried.
    /// </summary>
    public void Register() {
        if (_registered) return;
        try
        {
            var manager = AppNotificationManager.Default;
            // The handler is attached before Register so a click that arrives during registration
            // is not lost, and only on the first attempt so a retry doesn't raise a click twice.
            if (!_listening)
                manager.NotificationInvoked += (_, args) =>
                    _ui.TryEnqueue(() => Invoked(args.Arguments));
            _listening = true;
            manager.Register("FenlaTor", new Uri(AppConfig.IconPath));
            // Stays false when registration throws; every toast method checks it and then shows
            // nothing.
            _registered = true;
        }
        catch (Exception ex)
        {
            Log.Write($"Notifications unavailable: {ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
        }
    }

    /// True only when notifications are turned off for this app or for the user in Windows settings.
    public static bool TurnedOffInSettings {
        get {
            try
            {
                // Any failure reading the setting counts as not turned off, so callers never block
                // on an unknown state.
                var s = AppNotificationManager.Default.Setting;
                return s == AppNotificationSetting.DisabledForApplication || s == AppNotificationSetting.DisabledForUser;
            }
            catch { return false; }
        }
    }

    /// Open Windows' notification settings page.
    public static void OpenSystemSettings() {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:notifications") { UseShellExecute = true }); }
      catch (Exception ex) { Log.Write("Notification settings didn't open: " + ex.GetType().Name); }
    }

    /// Unpackaged apps undo their notification registration when the process exits.
    public static void UnregisterAll() {
        // Failures are swallowed because this runs during process exit, when nothing can act on
        // them.
        try { AppNotificationManager.Default.UnregisterAll(); } catch { }
    }

    /// A toast we offered was clicked while the app wasn't running - the launch arguments carry
    /// the same kind of payload as a live click.
    public void HandleLaunchArguments(IDictionary<string, string> arguments)
        => _ui.TryEnqueue(() => Invoked(arguments));

    public void MeetingDetected(MeetingApp app) {
        // Both checks are needed: the preference silences toasts, and an unregistered manager
        // cannot show them.
        if (!Preferences.Shared.Notifications || !_registered) return;
        // A browser can have many meeting tabs (Meet, Teams, Zoom-web...) but only ONE audio client
        // carries the request, so the toast must say "a meeting in Chrome?" rather than naming a call
        // (or one of several candidate services) that isn't necessarily the one being captured.
        var body = app.Key == "browser" ? $"A meeting in {app.Name}?" : $"{app.Name} is using the microphone";
        Show(new AppNotificationBuilder()
            .AddArgument("kind", "meeting")
            .AddArgument("app", app.Key)
            .AddArgument("name", app.Name)
            .AddArgument("id", app.Id)
            .AddText(body)
            .AddText("Click to capture it in FenlaTor: a live transcript in today's note.")
#pragma warning disable CA1416 // Action Center groups are Windows-only (compiled for net10 base).
            // One toast per meeting (re-detection replaces it); everything stacks in the meeting
            // group, and it stays silent so it never ambushes mid-call.
            .SetTag(Tag(app.Id))
            .SetGroup("meeting")
#pragma warning restore CA1416
            .MuteAudio()
            .BuildNotification());
    }

    /// Agent replies and app notices. `route`, when given, is what a click opens; only errors
    /// make a sound.
    public void PageNotification(string kind, string title, string body, Route? route) {
        // Title and body are cut to 120 and 400 chars so an agent reply can't grow the toast
        // payload without limit.
        if (!Preferences.Shared.Notifications || !_registered) return;
        var b = new AppNotificationBuilder()
            .AddArgument("kind", "page")
            .AddText(Trim(title, 120))
            .AddText(Trim(body, 400));
        // Only non-null route fields become arguments; Invoked rebuilds the route from whichever
        // of them are present.
        if (route != null)
        {
            b.AddArgument("view", route.View);
            if (route.Date != null) b.AddArgument("date", route.Date);
            if (route.Tag != null) b.AddArgument("tag", route.Tag);
            if (route.Query != null) b.AddArgument("query", route.Query);
        }
        if (kind != "error") b.MuteAudio();
        Show(b.BuildNotification());
    }

    /// Tells the user an update was applied and the new version is running.
    public void Updated(string version) {
        if (!Preferences.Shared.Notifications || !_registered) return;
        Show(new AppNotificationBuilder()
            .AddArgument("kind", "page")
            .AddText($"FenlaTor updated to {version}")
            .AddText("The new version is running.")
            .SetTag("update.done")
            .MuteAudio()
            .BuildNotification());
    }

    /// <summary>
    /// Ids longer than 60 chars are cut, so two ids sharing their first 60 chars share a tag and
    /// replace each other.
    /// </summary>
    private static string Tag(string id) => id.Length <= 60 ? id : id[..60];

    /// <summary>
    /// Cuts by UTF-16 code units, so a surrogate pair at the boundary can be split.
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max];

    private static void Show(AppNotification n) {
        try { AppNotificationManager.Default.Show(n); }
      catch (Exception ex) { Log.Write("Notification not shown: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Arguments come either from a live click or from launch arguments, so every key is optional
    /// and read with TryGetValue.
    /// </summary>
    private void Invoked(IDictionary<string, string> a) {
        var kind = a.TryGetValue("kind", out var k) ? k : null;
        Log.Write("Notification clicked (" + (kind ?? "?") + (a.TryGetValue("view", out var view) ? ", " + view : "") + ")");
        if (kind == "meeting")
        {
            // A meeting toast without both app and id is ignored rather than raising Capture with
            // a partial MeetingApp.
            if (!a.TryGetValue("app", out var key) || !a.TryGetValue("id", out var id)) return;
            // An "action" argument of "never" suppresses capture, even though the meeting toast is
            // otherwise handled.
            if (a.TryGetValue("action", out var act) && act == "never") return;
            // Falls back to the key as display name when "name" is absent.
            var name = a.TryGetValue("name", out var n) ? n : key;
            Capture?.Invoke(new MeetingApp(key, name, id));
            return;
        }
        // A view longer than 40 chars or empty is rejected and the whole route becomes null; a
        // malformed date is dropped while the rest of the route is kept.
        Route? route = a.TryGetValue("view", out var v) && v is { Length: > 0 and <= 40 }
            ? new Route(v,
                a.TryGetValue("date", out var day) && Route.IsDay(day) ? day : null,
                a.TryGetValue("tag", out var tag) ? tag : null,
                a.TryGetValue("query", out var query) ? query : null)
            : null;
        // Open is raised with null when no valid view was found, as the event's doc says.
        Open?.Invoke(route!);
    }
}
