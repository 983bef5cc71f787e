/*
 * Feeds MeetingDetectorLogic and CallEndWatch lists of microphone users, with plain second counts
 * as the clock, so timing rules are checked without waiting. The detector offers an app once it
 * has held the microphone for the hold time, then stays quiet about it for the quiet time; the
 * watch reports a call's end once an app that held the microphone long enough has let go for the
 * off time. MicrophoneUsers turns raw store entries into those lists.
 */
using FenlaTor.AudioHelper;

namespace FenlaTor.Tests;

/// <summary>
/// Meeting offers and call ends, fed with the capability store's entries and clock values as
/// the detector and the call watches poll them.
/// </summary>
public sealed class MeetingDetectionTests
{
    private const string Zoom = @"C:\Users\ana\AppData\Roaming\Zoom\bin\Zoom.exe";
    private const string Chrome = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
    private const string Own = @"C:\Users\ana\AppData\Local\FenlaTor\FenlaTor.exe";
    private static readonly HashSet<string> None = [];

    /// <summary>
    /// The tests below show an offer after 5 seconds of holding and silence for 30 seconds after an
    /// offer.
    /// </summary>
    private readonly MeetingDetectorLogic _detector = new("FenlaTor.exe", 5, 30);
    /// <summary>
    /// The tests below show a use must last 15 seconds to count as a call, and the app must stay
    /// off 10 seconds before the end is reported.
    /// </summary>
    private readonly CallEndWatch _watch = new("FenlaTor.exe", 15, 10);

    [Fact]
    public void AMeetingAppIsOfferedOnceItHasHeldTheMicrophoneForTheHoldTime()
    {
        // Held from 0, nothing at 4, one offer at 5, and none later while the hold continues.
        Assert.Empty(_detector.Update([Zoom], 0, None, false));
        Assert.Empty(_detector.Update([Zoom], 4, None, false));

        var offer = Assert.Single(_detector.Update([Zoom], 5, None, false));

        Assert.Equal(new MeetingApp("zoom", "Zoom", Zoom), offer);
        Assert.Empty(_detector.Update([Zoom], 7, None, false));
    }

    [Fact]
    public void ABrowserIsOfferedByItsNameUnderTheBrowserKey()
    {
        _detector.Update([Chrome, "MSTeams_8wekyb3d8bbwe"], 0, None, false);
        var offers = _detector.Update([Chrome, "MSTeams_8wekyb3d8bbwe"], 5, None, false);

        // A browser is offered under the key browser with its display name, and a packaged app is
        // recognised by its package name.
        Assert.Equal([("browser", "Google Chrome"), ("teams", "Microsoft Teams")], offers.Select(o => (o.Key, o.Name)));
    }

    [Fact]
    public void ARejoinWithinTheQuietTimeIsNotOfferedAgain()
    {
        // The app lets go at 10 and returns at 12, but the offer at 5 keeps it silent until 35,
        // thirty seconds later.
        _detector.Update([Zoom], 0, None, false);
        Assert.Single(_detector.Update([Zoom], 5, None, false));
        _detector.Update([], 10, None, false);
        _detector.Update([Zoom], 12, None, false);

        Assert.Empty(_detector.Update([Zoom], 30, None, false));
        Assert.Single(_detector.Update([Zoom], 35, None, false));
    }

    [Fact]
    public void ALetGoRestartsTheHoldTime()
    {
        // Letting go at 3 and returning at 4 restarts the hold, so the offer comes at 9, not 5.
        _detector.Update([Zoom], 0, None, false);
        _detector.Update([], 3, None, false);
        _detector.Update([Zoom], 4, None, false);

        Assert.Empty(_detector.Update([Zoom], 8, None, false));
        Assert.Single(_detector.Update([Zoom], 9, None, false));
    }

    [Fact]
    public void NothingIsOfferedWhileCapturingForExcludedAppsOrForOurOwnExe()
    {
        _detector.Update([Zoom, Chrome, Own], 0, None, false);

        // Capturing suppresses every offer; with browser excluded only the other app is offered,
        // and our own exe never is.
        Assert.Empty(_detector.Update([Zoom, Chrome, Own], 6, None, true));
        Assert.Equal(["zoom"], _detector.Update([Zoom, Chrome, Own], 7, new HashSet<string> { "browser" }, false).Select(o => o.Key));
    }

    [Fact]
    public void ResetForgetsTheHoldAndTheLastOffer()
    {
        _detector.Update([Zoom], 0, None, false);
        Assert.Single(_detector.Update([Zoom], 5, None, false));

        // After Reset the hold restarts at 6, so the app is offered again at 11 despite the
        // earlier offer.
        _detector.Reset();

        Assert.Empty(_detector.Update([Zoom], 6, None, false));
        Assert.Single(_detector.Update([Zoom], 11, None, false));
    }

    [Fact]
    public void ACallEndsOnceAfterTheAppLetGoForTheOffTime()
    {
        // Our own exe holding the microphone throughout never counts; the app held it 16 seconds
        // and was gone by 18, so the end fires once at 28, ten seconds later.
        _watch.Update([Zoom, Own], 0);
        _watch.Update([Zoom, Own], 16);
        Assert.Empty(_watch.Update([Own], 18));
        Assert.Empty(_watch.Update([Own], 27));

        var ended = Assert.Single(_watch.Update([Own], 28));

        Assert.Equal(new MeetingApp("zoom", "Zoom", Zoom), ended);
        Assert.Empty(_watch.Update([], 40));
    }

    [Fact]
    public void AShortUseIsNoCallAndABriefLetGoNoEnd()
    {
        // The browser's 10 seconds are too short for a call; the app's let-go at 22 is undone at
        // 28, so only the let-go from 30 ends it at 40.
        _watch.Update([Chrome, Zoom], 0);
        _watch.Update([Zoom], 10);
        _watch.Update([Zoom], 20);
        _watch.Update([], 22);
        _watch.Update([Zoom], 28);

        Assert.Empty(_watch.Update([], 30));
        Assert.Empty(_watch.Update([], 39));
        Assert.Equal(["zoom"], _watch.Update([], 40).Select(a => a.Key));
    }

    [Fact]
    public void ResetForgetsTheCall()
    {
        _watch.Update([Zoom], 0);
        _watch.Update([Zoom], 20);

        // Reset drops the running call, so a let-go afterwards ends nothing.
        _watch.Reset();

        _watch.Update([], 21);
        Assert.Empty(_watch.Update([], 40));
    }

    [Fact]
    public void TheStoreListsEntriesInUseAsExePathsAndPackageNames()
    {
        // Each entry is a name with '#' for separators, a flag and a third value; only entries
        // whose third value is 0 are in use, paths get backslashes back and package names pass
        // unchanged.
        var inUse = MicrophoneUsers.InUse([
            ("C:#Program Files#Zoom#Zoom.exe", true, 0L),
            ("MSTeams_8wekyb3d8bbwe", false, 0L),
            ("C:#Windows#notepad.exe", true, 133_000_000_000_000_000L),
            ("Microsoft.WindowsSoundRecorder_8wekyb3d8bbwe", false, null),
        ]);

        Assert.Equal([@"C:\Program Files\Zoom\Zoom.exe", "MSTeams_8wekyb3d8bbwe"], inUse);
    }

    [Fact]
    public void OffWindowsTheStoreReadThrowsAndTheOthersStayQuiet()
    {
        // On Windows the test returns early; elsewhere Read throws, TryRead returns an empty list
        // and StoreEntries returns -1.
        if (OperatingSystem.IsWindows()) return;
        Assert.ThrowsAny<Exception>(() => MicrophoneUsers.Read());
        Assert.Empty(MicrophoneUsers.TryRead());
        Assert.Equal(-1, MicrophoneUsers.StoreEntries());
    }
}
