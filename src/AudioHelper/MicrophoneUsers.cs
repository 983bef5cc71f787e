using Microsoft.Win32;

namespace FenlaTor.AudioHelper;

/// <summary>
/// Which apps hold the microphone now, from Windows' capability store: the same record the
/// privacy settings page shows. Reading it needs no permission and no audio API, and it names
/// desktop apps by exe path and Store apps by package family name.
/// </summary>
public static class MicrophoneUsers
{
    private const string StorePath = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
    private const string NonPackaged = "NonPackaged";

    /// <summary>Throws where the store can't be read (no such key, or no registry at all).</summary>
    public static List<string> Read() => InUse(Entries());

    /// <summary>For pollers that only act on what they find: an unreadable store finds nothing.</summary>
    public static IReadOnlyList<string> TryRead()
    {
        try { return Read(); }
        catch (Exception) { return []; }
    }

    /// <summary>How many apps the store records; -1 when it can't be read.</summary>
    public static int StoreEntries()
    {
        try { return Entries().Count; }
        catch (Exception) { return -1; }
    }

    /// <summary>
    /// The app ids of the entries in use. Desktop apps' key names are exe paths with '#' for
    /// '\'; an entry is in use while its LastUsedTimeStop is 0 (Windows writes the time there
    /// when the app lets go).
    /// </summary>
    internal static List<string> InUse(IEnumerable<(string Name, bool Desktop, object? Stop)> entries) =>
        entries.Where(e => e.Stop is long stop && stop == 0)
               .Select(e => e.Desktop ? e.Name.Replace('#', '\\') : e.Name)
               .ToList();

    private static List<(string Name, bool Desktop, object? Stop)> Entries()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The capability store is Windows's");
        using var store = Registry.CurrentUser.OpenSubKey(StorePath)
            ?? throw new InvalidOperationException("The microphone capability store is absent");
        var found = new List<(string, bool, object?)>();
        foreach (var name in store.GetSubKeyNames())
        {
            using var key = store.OpenSubKey(name);
            if (key == null) continue;
            if (name != NonPackaged)
            {
                found.Add((name, false, key.GetValue("LastUsedTimeStop")));
                continue;
            }
            foreach (var exe in key.GetSubKeyNames())
            {
                using var app = key.OpenSubKey(exe);
                found.Add((exe, true, app?.GetValue("LastUsedTimeStop")));
            }
        }
        return found;
    }
}
