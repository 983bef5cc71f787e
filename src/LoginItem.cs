using System;
using Microsoft.Win32;

namespace FenlaTor;

/// <summary>
/// Open at login, for the page's "startAtLogin" preference. The Run key is the
/// convention that Task Manager's Startup tab reads, so the switch and the
/// user's own toggle agree.
/// </summary>
internal static class LoginItem
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "FenlaTor";

    /// <summary>
    /// Quoted, so an install path containing spaces still launches; the flag marks the launch as a
    /// login start.
    /// </summary>
    private static string Command => "\"" + AppConfig.LaunchPath + "\" --background";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Any command that names the exe counts as on, even one with other arguments.
            return key?.GetValue(ValueName) is string command
                && command.Contains(AppConfig.ExeName, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// Deleting the value is what "disabled" is: the key stays, with whatever
    /// else is in it.
    public static void Remove()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch { }
    }

    public static void SetEnabled(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (on) key.SetValue(ValueName, Command);
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
            Log.Write("Login item " + (on ? "on" : "off"));
        }
        catch (Exception e) { Log.Write("Login item not changed: " + e.GetType().Name); }
    }

    /// <summary>
    /// Turned on at the first installed launch, never on its own afterwards: an
    /// update must not start FenlaTor at logins the user had turned it off for.
    /// </summary>
    public static void RegisterOnFirstInstalledRun()
    {
        if (!AppConfig.IsInstalled) return;
        var preferences = Preferences.Shared;
        // The flag is saved after the Run value is written; if saving fails, the next launch
        // writes the same value again.
        if (!preferences.AddedLoginItem)
        {
            SetEnabled(true);
            // A write that failed leaves the flag unsaved, so the next launch tries again.
            if (!IsEnabled) return;
            preferences.AddedLoginItem = true;
            preferences.Save();
            return;
        }

        // Afterwards, only a stored Run value that launches something else is put
        // right; one the user removed stays removed.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // A missing value means the user turned it off and it is left off; only a value pointing
        // elsewhere, such as an old install path, is rewritten.
        if (key?.GetValue(ValueName) is string command &&
            !command.Equals(Command, StringComparison.OrdinalIgnoreCase))
            SetEnabled(true);
    }

    /// <summary>Whether this launch came from the login item rather than a person.</summary>
    public static bool LaunchedAtLogin => AppConfig.Launch.Background;
}
