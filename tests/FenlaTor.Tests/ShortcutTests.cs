using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>The show/hide chord and the page's shortcuts, parsed and keyed as the app registers them.</summary>
public sealed class ShortcutTests
{
    [Fact]
    public void DefaultShowShortcutRegistersAsCtrlAltSpace()
    {
        // As AppController.RegisterShowShortcut: parse the preference, check it may be global.
        var s = Shortcut.Parse(" Ctrl+Alt+Space ");

        Assert.NotNull(s);
        Assert.True(s.IsUsableAsGlobalHotKey);
        // A KeyId is the modifier letters, a colon, then the virtual key in decimal. 0x20 is 32.
        Assert.Equal(("ca:32", "Ctrl+Alt+Space", 0x20), (s.KeyId, s.Display, s.VirtualKey));
    }

    [Fact]
    public void AliasesCollapseToOneSpelling()
    {
        // cmd, meta and option become ctrl and alt, super becomes win, and enter and esc become
        // return and escape.
        Assert.Equal(new Shortcut("return", KeyModifiers.Ctrl | KeyModifiers.Alt), Shortcut.Parse("cmd+option+enter"));
        Assert.Equal(new Shortcut("escape", KeyModifiers.Ctrl | KeyModifiers.Win), Shortcut.Parse("control+super+esc"));
        Assert.Equal("Ctrl+Alt+Enter", Shortcut.Parse("meta+opt+return")!.Display);
        // ToString always orders modifiers as ctrl, alt, shift, win, whatever the input order.
        Assert.Equal("ctrl+alt+shift+win+k", Shortcut.Parse("win+shift+alt+ctrl+k")!.ToString());
    }

    [Fact]
    public void PlusKeyIsWrittenDoubled()
    {
        // The final "+" is the key itself.
        var s = Shortcut.Parse("ctrl+shift++");

        Assert.Equal(new Shortcut("+", KeyModifiers.Ctrl | KeyModifiers.Shift), s);
        // The "+" key shares 187 with "=", as in the script's table below.
        Assert.Equal(("cs:187", "Ctrl+Shift++"), (s!.KeyId, s.Display));
    }

    [Theory]
    [InlineData("")]
    [InlineData("ctrl+")]
    [InlineData("hyper+k")]
    [InlineData("ctrl+f25")]
    [InlineData("ctrl+f0")]
    [InlineData("alt+f04")]
    [InlineData("ctrl+é")]
    [InlineData("control+shift+option+super+control+shift+k")]
    public void UnknownOrMalformedChordsAreRefused(string? text) => Assert.Null(Shortcut.Parse(text));

    [Theory]
    [InlineData("shift+k")]
    [InlineData("ctrl+c")]
    [InlineData("ctrl+shift+z")]
    [InlineData("alt+f4")]
    public void GlobalChordNeedsSystemModifierAndIsNotReserved(string text) =>
        Assert.False(Shortcut.Parse(text)!.IsUsableAsGlobalHotKey);

    [Fact]
    public void KeyIdsMatchTheForwarderScriptKeyCodes()
    {
        // The script builds (c)(a)(s)(w):event.keyCode; these are the browser's keyCodes.
        var expected = new Dictionary<string, string>
        {
            ["ctrl+,"] = "c:188", ["ctrl+-"] = "c:189", ["ctrl+."] = "c:190", ["ctrl+/"] = "c:191",
            ["ctrl+`"] = "c:192", ["ctrl+["] = "c:219", ["ctrl+\\"] = "c:220", ["ctrl+]"] = "c:221",
            ["ctrl+'"] = "c:222", ["ctrl+;"] = "c:186", ["ctrl+="] = "c:187", ["alt+shift+1"] = "as:49",
            ["ctrl+win+y"] = "cw:89", ["f1"] = ":112", ["shift+f24"] = "s:135", ["ctrl+pagedown"] = "c:34",
        };

        Assert.Equal(expected, expected.Keys.ToDictionary(k => k, k => Shortcut.Parse(k)!.KeyId));
        // KeyIdOf writes the letters in c, a, s, w order no matter how the flags are combined.
        Assert.Equal("casw:75", Shortcut.KeyIdOf(KeyModifiers.Win | KeyModifiers.Shift | KeyModifiers.Alt | KeyModifiers.Ctrl, 75));
    }

    [Fact]
    public void PageShortcutsResolveAroundHostKeysReservedAndEarlierClaims()
    {
        // As MainWindow.RebuildAccelerators: host keys are taken first, then page commands in order.
        var taken = new[] { Shortcut.Parse("ctrl+,")!, Shortcut.Parse("f11")! };
        var requests = new (string, string?)[]
        {
            ("settings", "ctrl+,"), ("find", "ctrl+f"), ("find.again", "Ctrl+F"), ("plain", "k"),
            ("win", "win+k"), ("refresh", "f5"), ("copy", "ctrl+c"), ("bad", "nope+x"), ("none", null),
            ("full", "f11"), ("jump", "alt+j"),
        };

        var resolved = ShortcutResolver.Resolve(requests, taken);

        // settings and full lose to host keys. find.again repeats find's chord in another case, so
        // the earlier claim wins. A bare letter, win+k, ctrl+c, unknown or missing chords are
        // dropped, while a bare F5 is kept.
        Assert.Equal(["find", "jump", "refresh"], resolved.Keys.Order());
        Assert.Equal(("c:70", ":116", "a:74"), (resolved["find"].KeyId, resolved["refresh"].KeyId, resolved["jump"].KeyId));
    }
}
