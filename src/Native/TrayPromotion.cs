using Microsoft.Win32;

namespace FenlaTor.Native;

/// <summary>Windows 11's notification area keeps *new* tray icons in the overflow flyout
/// (Settings → Taskbar → Other system tray icons, off) — so the mic control would be
/// "running, and not here" for every new user. The way to put an icon on the taskbar is the
/// same state Settings writes: its entry in NotifyIconSettings with IsPromoted = 1. This sets
/// ours once — after that, whatever the user does with the Settings switch is final.</summary>
internal static class TrayPromotion
{
    private const string SettingsKey = @"Control Panel\NotifyIconSettings";

    public static void PromoteOnce(int uid)
    {
        var prefs = Preferences.Shared;
        var exe = AppConfig.ExePath;
        // The promotion is recorded per executable path, so an install at a new path is promoted
        // again once. A matching path means the user's later choice stands.
        if (string.Equals(prefs.PromotedTrayIconFor, exe, StringComparison.OrdinalIgnoreCase)) return;
        // The entry for a new icon may only show up a little after Shell_NotifyIcon returns;
        // a few tries in the background cover it.
        _ = Task.Run(async () =>
        {
            // These are delays between tries, not times since start. The five waits add up to
            // about 105 seconds before giving up.
            foreach (var second in new[] { 1, 4, 10, 30, 60 })
            {
                await Task.Delay(TimeSpan.FromSeconds(second));
                try
                {
                    using var entry = FindEntry(writable: true, uid);
                    // No entry yet means try again after the next delay. Any exception stops
                    // retrying completely.
                    if (entry is null) continue;
                    entry.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                    // This is saved only after a successful write, so a run that never found the
                    // entry tries again at the next start.
                    prefs.PromotedTrayIconFor = exe;
                    prefs.Save();
                    Log.Write("Notification area: the icon is on the taskbar (once; Settings → Taskbar decides from now on)");
                    return;
                }
                catch (Exception ex) { Log.Write("Notification area: icon not promoted: " + ex.GetType().Name); return; }
            }
            Log.Write("Notification area: no entry for the icon (Windows 10, or Explorer hasn't made it yet)");
        });
    }

    /// <summary>NotifyIconSettings has an entry for each icon a tray host has heard of; ours is the
    /// one whose path and UID match this process — the UID tells copies apart, which is why the ID
    /// we pass to Shell_NotifyIcon has to match it.</summary>
    private static RegistryKey? FindEntry(bool writable, int uid)
    {
        using var root = Registry.CurrentUser.OpenSubKey(SettingsKey);
        if (root is null) return null;
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var name in root.GetSubKeyNames())
        {
            // The caller disposes the returned key. Every key that doesn't match is disposed here
            // before moving to the next one.
            var entry = root.OpenSubKey(name, writable);
            if (entry is null) continue;
            var path = entry.GetValue("ExecutablePath") as string;
            // UID is read as a REG_DWORD only. Any other type counts as no UID and is passed to
            // Matches as null.
            int? entryUid = entry.GetValue("UID") is int u ? u : null;
            if (Core.TrayIconEntry.Matches(path, entryUid, AppConfig.ExePath, localAppData, uid)) return entry;
            entry.Dispose();
        }
        return null;
    }
}
