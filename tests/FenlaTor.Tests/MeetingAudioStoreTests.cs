/*
 * Exercises MeetingAudioStore over a temporary folder, where each meeting is a subfolder named by
 * its lowercase GUID and its streams are .pcm files inside it. Begin opens a meeting and makes it
 * Current, Append writes only while a meeting is open, End closes it, Read replays a stream in
 * chunks from a sample offset, Discard deletes a meeting, and Sweep removes meetings older than
 * KeepDays. Tests check the bytes and folders on disk rather than the store's own state.
 */
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>
/// The meeting's kept audio as MeetingAudio drives it: audio.keep (Begin), the captures' Append,
/// StopAll's End, audio.discard, transcribe.replay's Read and the startup Sweep.
/// </summary>
public sealed class MeetingAudioStoreTests : IDisposable
{
    private const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e", Other = "7c9e6679-7425-40de-944b-e07fc1f90ae7";

    /// <summary>
    /// A fresh temp folder per test instance, deleted with all its contents by Dispose.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("fenlator-meetings-").FullName;
    private readonly string _root;
    private readonly MeetingAudioStore _store;
    private readonly List<string> _log = [];

    public MeetingAudioStoreTests()
    {
        _root = Path.Combine(_temp, "audio", "meetings");
        _store = new MeetingAudioStore(_root) { Log = _log.Add };
    }

    public void Dispose()
    {
        // End runs first so the store lets go of its files before the folder is deleted.
        _store.End();
        Directory.Delete(_temp, recursive: true);
    }

    private string Pcm(string meeting, string stream) => Path.Combine(_root, meeting, stream + ".pcm");

    /// <summary>
    /// Evenly spaced values from -0.5 to just under 0.5; for n = 4 they are -0.5, -0.25, 0 and
    /// 0.25.
    /// </summary>
    private static float[] Ramp(int n) => Enumerable.Range(0, n).Select(i => (i - n / 2) / (float)n).ToArray();

    [Fact]
    public void BeginAppendEndWriteSixteenBitPcmPerStream()
    {
        // Only me and room produce files, and me holds five samples, so the speaker stream and the
        // Append after End wrote nothing.
        _store.Begin(Id);
        _store.Append("me", [0.5f, -1f]);
        _store.Append("me", [1f, 2f, float.NaN]);
        _store.Append("room", [-0.5f]);
        _store.Append("speaker", [0.5f]);
        _store.End();
        _store.Append("me", [0.25f]);

        Assert.Equal(new byte[] { 0xFF, 0x3F, 0x00, 0x80, 0xFF, 0x7F, 0xFF, 0x7F, 0, 0 }, File.ReadAllBytes(Pcm(Id, "me")));
        Assert.Equal(new byte[] { 0x00, 0xC0 }, File.ReadAllBytes(Pcm(Id, "room")));
        Assert.Equal(new[] { "me.pcm", "room.pcm" }, Directory.GetFiles(Path.Combine(_root, Id)).Select(Path.GetFileName).Order());
        Assert.Null(_store.Current);
    }

    [Fact]
    public void ANewMeetingTakesOverAndAnInvalidOneStartsNothing()
    {
        // Beginning Other closes Id after one sample (2 bytes); the invalid id starts nothing and
        // leaves Other open, so its last sample lands there too, giving 6 bytes.
        _store.Begin(Id);
        _store.Append("me", [0.1f]);
        _store.Begin(Other);
        _store.Append("me", [0.2f, 0.3f]);
        _store.Begin("../x");
        _store.Append("me", [0.4f]);

        Assert.Equal(2, new FileInfo(Pcm(Id, "me")).Length);
        Assert.Equal(6, new FileInfo(Pcm(Other, "me")).Length);
        Assert.Equal(Other, _store.Current);
    }

    [Fact]
    public void ReadFromASampleOffsetReturnsWhatWasKeptWhileRecording()
    {
        var samples = Ramp(40);
        _store.Begin(Id);
        _store.Append("me", samples[..25]);
        _store.Append("me", samples[25..]);
        var chunks = new List<float[]>();

        // Sample 10 of 40, read in chunks of 8, yields 30 samples as 8, 8, 8 and 6; the two
        // Appends are contiguous, and values match the originals within 0.0001 once rounded
        // through Encode and Decode.
        var fed = _store.Read(Id, "me", 10, chunk => { chunks.Add(chunk); return true; }, chunk: 8);

        Assert.Equal(30, fed);
        Assert.Equal(new[] { 8, 8, 8, 6 }, chunks.Select(c => c.Length));
        Assert.Equal(MeetingAudioStore.Decode(MeetingAudioStore.Encode(samples[10..])), chunks.SelectMany(c => c));
        Assert.All(chunks.SelectMany(c => c).Zip(samples[10..]), p => Assert.Equal(p.Second, p.First, 0.0001f));
    }

    [Fact]
    public void ReadStopsWhenAskedAndAtTheEndAndDropsATornSample()
    {
        _store.Begin(Id);
        _store.Append("room", Ramp(20));
        _store.End();
        // One stray byte leaves the file ending in half a sample, which Read must ignore.
        File.AppendAllBytes(Pcm(Id, "room"), [0x7F]);

        // A callback returning false stops after the first chunk of 5; a negative offset reads
        // from the start, all 20; an offset at the end, an unknown stream and an invalid id read
        // nothing.
        Assert.Equal(5, _store.Read(Id, "room", 0, _ => false, chunk: 5));
        Assert.Equal(20, _store.Read(Id, "room", -3, _ => true, chunk: 100));
        Assert.Equal(0, _store.Read(Id, "room", 20, _ => true));
        Assert.Equal(0, _store.Read(Id, "them", 0, _ => true));
        Assert.Equal(0, _store.Read("../" + Id, "room", 0, _ => true));
    }

    [Fact]
    public void DiscardOfTheCurrentMeetingClosesAndDeletesIt()
    {
        _store.Begin(Id);
        _store.Append("me", Ramp(10));

        // Discarding the open meeting also closes it, so the next Append neither recreates the
        // folder nor logs.
        _store.Discard(Id);
        _store.Append("me", Ramp(10));

        Assert.False(Directory.Exists(Path.Combine(_root, Id)));
        Assert.Null(_store.Current);
        Assert.Empty(_log);
    }

    [Fact]
    public void DiscardOfAnotherMeetingKeepsRecordingAndOfAnInvalidIdDoesNothing()
    {
        _store.Begin(Id);
        _store.Append("me", Ramp(10));
        _store.End();
        _store.Begin(Other);

        // The current meeting is left alone: '..' is ignored, and the uppercase form of Other is
        // invalid rather than a match.
        _store.Discard(Id);
        _store.Discard("..");
        _store.Discard(Other.ToUpperInvariant());
        _store.Append("me", Ramp(10));

        Assert.Equal(new[] { Other }, _store.Kept());
        Assert.Equal(Other, _store.Current);
        Assert.Empty(_log);
    }

    [Fact]
    public void SweepRemovesOnlyOldMeetingsThatAreNotBeingRecorded()
    {
        var now = DateTime.UtcNow;
        // One day past KeepDays, so the age limit is clearly exceeded.
        var old = now.AddDays(-MeetingAudioStore.KeepDays - 1);
        string stale = Guid.NewGuid().ToString(), fresh = Guid.NewGuid().ToString(), appended = Guid.NewGuid().ToString();
        // File and folder times are set separately: stale and Id are old in both, fresh is new in
        // both, appended has an old folder but a new file, and Other is old but will be current.
        foreach (var (id, file, folder) in new[] { (stale, old, old), (fresh, now, now), (appended, now, old), (Id, old, old), (Other, old, old) })
        {
            _store.Begin(id);
            _store.Append("me", Ramp(4));
            File.SetLastWriteTimeUtc(Pcm(id, "me"), file);
            Directory.SetLastWriteTimeUtc(Path.Combine(_root, id), folder);
        }
        _store.End();
        _store.Begin(Other);
        var upper = Guid.NewGuid().ToString().ToUpperInvariant();
        foreach (var name in new[] { "notes", upper })
        {
            Directory.CreateDirectory(Path.Combine(_root, name));
            Directory.SetLastWriteTimeUtc(Path.Combine(_root, name), old);
        }

        // Only stale and Id go: appended survives by its recent file, Other because it is being
        // recorded, and folders whose names are not valid ids are left even when old.
        var swept = _store.Sweep(now);

        Assert.Equal(new[] { stale, Id }.Order(StringComparer.Ordinal), swept.Order(StringComparer.Ordinal));
        Assert.Equal(new[] { fresh, appended, Other }.Order(StringComparer.Ordinal), _store.Kept());
        Assert.True(Directory.Exists(Path.Combine(_root, "notes")));
        Assert.True(Directory.Exists(Path.Combine(_root, upper)));
    }

    /// <summary>
    /// Only the lowercase, hyphenated form is valid; uppercase, no hyphens, braces, a path segment
    /// and null are not.
    /// </summary>
    [Theory]
    [InlineData(Id, true)]
    [InlineData("..", false)]
    [InlineData("0F8FAD5B-D9CB-469F-A165-70867728950E", false)]
    [InlineData("0f8fad5bd9cb469fa16570867728950e", false)]
    [InlineData("{0f8fad5b-d9cb-469f-a165-70867728950e}", false)]
    [InlineData("0f8fad5b-d9cb-469f-a165-70867728950../", false)]
    [InlineData(null, false)]
    public void ValidMeetingIsALowercaseGuidOnly(string? id, bool valid) =>
        Assert.Equal(valid, MeetingAudioStore.ValidMeeting(id));
}
