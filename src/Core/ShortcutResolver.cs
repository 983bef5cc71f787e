namespace FenlaTor.Core;

/// <summary>
/// Resolves the web app's keyboard shortcuts: every request whose text parses
/// to a usable chord registers, in the requesting order (the Keyboard-section order); a chord
/// that doesn't parse, has neither a system modifier nor a function key, is reserved by the
/// platform, or is already claimed by an earlier request resolves to nothing.
/// </summary>
public static class ShortcutResolver
{
    /// <summary>
    /// Reserved chords are added to the used set, so a request for one silently resolves to
    /// nothing; taken lists chords already held elsewhere.
    /// </summary>
    public static Dictionary<string, Shortcut> Resolve(
        IEnumerable<(string Action, string? Text)> requests, IEnumerable<Shortcut> taken)
    {
        var used = new HashSet<Shortcut>(taken);
        used.UnionWith(Shortcut.Reserved);
        var result = new Dictionary<string, Shortcut>();
        foreach (var (action, text) in requests)
        {
            if (Shortcut.Parse(text) is not { } s) continue;
            // Global chords need a system modifier; function keys are exempt.
            bool globalOk = (s.Modifiers & (KeyModifiers.Ctrl | KeyModifiers.Alt)) != 0
                || s.IsFunctionKey;
            // HashSet.Add fails on a duplicate, so the first request wins a chord; a later action
            // requesting it keeps no mapping, and a repeated action name keeps its last win.
            if (globalOk && used.Add(s)) result[action] = s;
        }
        return result;
    }
}
