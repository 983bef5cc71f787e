/*
 * Checks when a notification-area entry's path and icon id belong to this app. The brace
 * identifier prefix may replace the Local folder part, and casing, slash direction, outer spaces
 * and a trailing backslash are ignored. A null id matches.
 */
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>Which notification-area settings entry TrayPromotion takes for this app's icon.</summary>
public sealed class TrayIconEntryTests
{
    private const string Local = @"C:\Users\ana\AppData\Local\";
    private const string Exe = @"C:\Users\ana\AppData\Local\FenlaTorApp\current\FenlaTor.exe";

    [Theory]
    [InlineData(@"{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}\FenlaTorApp\current\FenlaTor.exe", 1)]
    [InlineData(@"{f1b32785-6fba-4fcf-9d55-7b8e7f157091}\fenlatorapp\current\FENLATOR.EXE", null)]
    [InlineData(@" C:/Users/ana/AppData/Local/FenlaTorApp/current/FenlaTor.exe\ ", 1)]
    public void EntryForThisExeAndIconMatches(string path, int? uid) =>
        Assert.True(TrayIconEntry.Matches(path, uid, Exe, Local, 1));

    /// <summary>
    /// These fail on a wrong icon id, the identifier away from the path start, another folder, and
    /// a blank or null path.
    /// </summary>
    [Theory]
    [InlineData(@"{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}\FenlaTorApp\current\FenlaTor.exe", 2)]
    [InlineData(@"C:\Other\{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}\FenlaTorApp\current\FenlaTor.exe", 1)]
    [InlineData(@"C:\Users\ana\AppData\Local\Other\FenlaTor.exe", 1)]
    [InlineData("  ", 1)]
    [InlineData(null, null)]
    public void OtherIconsPathsAndBlanksDoNotMatch(string? path, int? uid) =>
        Assert.False(TrayIconEntry.Matches(path, uid, Exe, Local, 1));
}
