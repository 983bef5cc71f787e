using System.Globalization;

namespace FenlaTor.Core;

/// <summary>
/// Bits combine, so a chord like ctrl+shift is a single value and records compare by the whole set.
/// </summary>
[Flags]
public enum KeyModifiers
{
    None = 0,
    Ctrl = 1 << 0,
    Alt = 1 << 1,
    Shift = 1 << 2,
    Win = 1 << 3,
}

/// <summary>
/// A keyboard shortcut parsed from the web app's canonical text: modifiers
/// ctrl/alt/shift/win (cmd, command, control and meta alias ctrl; option and opt alias alt;
/// super aliases win), the key lower-cased, "+" itself written as "++".
/// A key is the "character" it produces — "-", "."/">", "tab" — so this is pure text-to-Win32:
/// the modifier set, plus a virtual-key code when one is known (VirtualKey is 0 otherwise).
/// </summary>
public sealed record Shortcut(string Key, KeyModifiers Modifiers)
{
    /// <summary>
    /// "=" and "+" share one virtual key, since both sit on the same physical key; "+" is only
    /// reachable through the "++" spelling.
    /// </summary>
    private static readonly Dictionary<string, int> NamedKeys = new()
    {
        ["space"] = 0x20, ["return"] = 0x0D, ["escape"] = 0x1B, ["tab"] = 0x09,
        ["backspace"] = 0x08, ["delete"] = 0x2E, ["left"] = 0x25, ["up"] = 0x26,
        ["right"] = 0x27, ["down"] = 0x28, ["home"] = 0x24, ["end"] = 0x23,
        ["pageup"] = 0x21, ["pagedown"] = 0x22,
        ["["] = 0xDB, ["]"] = 0xDD, [","] = 0xBC, ["."] = 0xBE, ["-"] = 0xBD, ["="] = 0xBB,
        ["+"] = 0xBB, ["/"] = 0xBF, [";"] = 0xBA, ["'"] = 0xDE, ["`"] = 0xC0, ["\\"] = 0xDC,
    };

    /// <summary>
    /// Combinations Windows and WinUI own: copy, paste, cut, undo, redo and select-all on ctrl,
    /// redo on shift+ctrl+z, alt+f4/alt+tab/alt+space for closing, task switching and the window
    /// menu, ctrl+escape, ctrl+shift+escape and ctrl+alt+delete. Binding any of these would eat
    /// that behaviour system-wide, so they are never registered.
    /// </summary>
    public static readonly HashSet<Shortcut> Reserved = new(
        "cvxzya".Select(c => new Shortcut(c.ToString(), KeyModifiers.Ctrl))
        .Concat([
            new("f4", KeyModifiers.Alt),
            new("tab", KeyModifiers.Alt),
            new("space", KeyModifiers.Alt),
            new("escape", KeyModifiers.Ctrl),
            new("escape", KeyModifiers.Ctrl | KeyModifiers.Shift),
            new("delete", KeyModifiers.Ctrl | KeyModifiers.Alt),
            new("z", KeyModifiers.Ctrl | KeyModifiers.Shift),
        ]));

    public static Shortcut? Parse(string? text)
    {
        string t = (text ?? "").Trim().ToLowerInvariant();
        // Over-long input is refused before splitting, bounding the work on text from the web app.
        if (t.Length == 0 || t.Length > 40) return null;
        // Example: "ctrl+shift+y" splits into ["ctrl","shift","y"]; the last part is the key and
        // the rest must all be modifiers.
        var parts = t.Split('+');
        // Trailing "++" is the plus key: split sees ["key","" ,""].
        if (t.EndsWith("++", StringComparison.Ordinal))
            parts = parts.Take(parts.Length - 2).Concat(["+"]).ToArray();
        string key = parts[^1];
        // A trailing single "+", as in "ctrl+", leaves an empty key and is refused.
        if (key.Length == 0) return null;
        KeyModifiers m = KeyModifiers.None;
        foreach (var mod in parts.Take(parts.Length - 1))
        {
            var flag = mod switch
            {
                "ctrl" or "control" or "cmd" or "command" or "meta" => KeyModifiers.Ctrl,
                "alt" or "option" or "opt" => KeyModifiers.Alt,
                "shift" => KeyModifiers.Shift,
                "win" or "super" => KeyModifiers.Win,
                _ => (KeyModifiers?)null,
            };
            // One unknown modifier word rejects the whole chord rather than ignoring it; repeated
            // modifiers are harmless.
            if (flag is null) return null;
            m |= flag.Value;
        }
        // Aliases collapse to one spelling so equality, Reserved and KeyId see "enter" and
        // "return" as the same key.
        key = key switch { "return" or "enter" => "return", "esc" => "escape", _ => key };
        return VirtualKeyOf(key) is null ? null : new Shortcut(key, m);
    }

    private static int? VirtualKeyOf(string key)
    {
        if (NamedKeys.TryGetValue(key, out int named)) return named;
        // Letters and digits map to their upper-case ASCII code, which is the Win32 virtual key;
        // example: "y" gives 0x59.
        if (key.Length == 1 && key[0] is >= 'a' and <= 'z') return char.ToUpperInvariant(key[0]);
        if (key.Length == 1 && key[0] is >= '0' and <= '9') return key[0];
        // Example: "f5" gives 0x70 + 5 - 1 = 0x74; "f0", "f25" and "f05"-style three-character
        // misses fall outside 1–24 and give null.
        if (key.Length is 2 or 3 && key[0] == 'f' && key[1] != '0' && int.TryParse(key.AsSpan(1),
            NumberStyles.None, CultureInfo.InvariantCulture, out int fn) && fn is >= 1 and <= 24)
            return 0x70 + fn - 1;
        return null;
    }

    /// <summary>Windows virtual-key code, 0 when the key isn't one this build knows.</summary>
    public int VirtualKey => VirtualKeyOf(Key) ?? 0;

    /// <summary>
    /// Only looks at the first two characters, so it relies on Parse having accepted just f1–f24
    /// among keys starting with "f" and a digit.
    /// </summary>
    public bool IsFunctionKey => Key.Length > 1 && Key[0] == 'f' && char.IsAsciiDigit(Key[1]);

    /// <summary>Preference key ("c?a?s?w?:virtualkey").</summary>
    public string KeyId => KeyIdOf(Modifiers, VirtualKey);

    /// <summary>
    /// Modifiers appear in a fixed c, a, s, w order; example: ctrl+shift+y gives "cs:89".
    /// </summary>
    public static string KeyIdOf(KeyModifiers m, int virtualKey) =>
        $"{(m.HasFlag(KeyModifiers.Ctrl) ? "c" : "")}{(m.HasFlag(KeyModifiers.Alt) ? "a" : "")}" +
        $"{(m.HasFlag(KeyModifiers.Shift) ? "s" : "")}{(m.HasFlag(KeyModifiers.Win) ? "w" : "")}:{virtualKey}";

    public override string ToString()
    {
        var parts = new List<string>();
        if (Modifiers.HasFlag(KeyModifiers.Ctrl)) parts.Add("ctrl");
        if (Modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("alt");
        if (Modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("shift");
        if (Modifiers.HasFlag(KeyModifiers.Win)) parts.Add("win");
        parts.Add(Key);
        return string.Join('+', parts);
    }

    /// <summary>Display form for the tray and shortcut chips ("Ctrl+Shift+Y").</summary>
    public string Display
    {
        get
        {
            var parts = new List<string>();
            if (Modifiers.HasFlag(KeyModifiers.Ctrl)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(KeyModifiers.Win)) parts.Add("Win");
            parts.Add(Key switch
            {
                "space" => "Space", "return" => "Enter", "escape" => "Esc", "tab" => "Tab",
                "backspace" => "Backspace", "delete" => "Del", "left" => "Left", "right" => "Right",
                "up" => "Up", "down" => "Down", "home" => "Home", "end" => "End",
                "pageup" => "PgUp", "pagedown" => "PgDn", _ => Key.ToUpperInvariant(),
            });
            return string.Join('+', parts);
        }
    }

    /// <summary>Whether this shortcut can carry the global toggle chord: it needs a system
    /// modifier (ctrl or alt) — a global shortcut without one would swallow ordinary typing —
    /// and it must not be a combination Windows or WinUI own (copy, cut, undo, redo, alt+f4…).</summary>
    public bool IsUsableAsGlobalHotKey =>
        (Modifiers & (KeyModifiers.Ctrl | KeyModifiers.Alt)) != 0 && !Reserved.Contains(this);
}
