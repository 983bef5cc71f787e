/*
 * Drives MoonshineTranscriber with the library under MoonshineNativeTests.StandInDirectory, which
 * the constructor selects before each test. The Transcribe helper synthesises 4.2 s of audio with
 * two tone bursts, feeds the "them" stream in 0.1 s chunks, stops it and returns every Line event
 * raised. The tests check partial and final lines and speaker numbers, that a missing speakers
 * folder makes PrepareAsync return false, the library's own error text for a missing model folder,
 * starting before a load, and overlapping stops and starts on two streams.
 */
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>
/// The Smaller engine as MeetingAudio drives it (Prepare, Start, captured audio, Stop), on the
/// stand-in library, which cuts lines at silence and names them by their start and length.
/// </summary>
public sealed class MoonshineTranscriberTests : IDisposable
{
    /// <summary>
    /// Samples per second: a 0.1 s chunk is 1600 samples and the 4.2 s clip is 67,200.
    /// </summary>
    private const int Rate = 16000;

    /// <summary>
    /// Subfolders created here serve as model and speakers folders; the library used here loads
    /// them empty.
    /// </summary>
    private readonly DirectoryInfo _models = Directory.CreateTempSubdirectory("moonshine-models-");

    public MoonshineTranscriberTests() => MoonshineNative.UseDirectory(MoonshineNativeTests.StandInDirectory);

    public void Dispose() => _models.Delete(recursive: true);

    [Fact]
    public async Task PartialLinesThenFinalLinesWithSpeakersArriveThroughLine()
    {
        using var transcriber = new MoonshineTranscriber();
        var model = _models.CreateSubdirectory("small").FullName;
        var speakers = _models.CreateSubdirectory("speakers").FullName;

        // With a speakers folder, PrepareAsync reports speakers as available.
        Assert.True(await transcriber.PrepareAsync(model, speakers, new HashSet<bool> { true }));
        var lines = await Transcribe(transcriber);

        // The final lines match the synthesised bursts: 200 Hz from 0.5 s to 2.0 s and 400 Hz from
        // 3.0 s to 4.0 s, each with its own speaker number.
        Assert.Equal(
            [
                new TranscriptLine("them", "0", "speech at 0.50 s, 1.50 s long", 0.5, 2.0, 0, true),
                new TranscriptLine("them", "1", "speech at 3.00 s, 1.00 s long", 3.0, 4.0, 1, true),
            ],
            lines.Where(l => l.Final));
        // Each line shows up live, without a speaker yet, before its final form.
        foreach (var final in lines.Where(l => l.Final))
        {
            // The partials for a line are the earlier events with the same LineId.
            var partials = lines.TakeWhile(l => l != final).Where(l => l.LineId == final.LineId).ToList();
            Assert.NotEmpty(partials);
            Assert.All(partials, p => Assert.Equal((false, (int?)null, final.Start), (p.Final, p.Speaker, p.Start)));
        }
    }

    [Fact]
    public async Task WithoutASpeakersFolderSpeakersAreUnavailableAndLinesHaveNoSpeaker()
    {
        using var transcriber = new MoonshineTranscriber();

        Assert.False(await transcriber.PrepareAsync(_models.CreateSubdirectory("small").FullName, null, new HashSet<bool> { true }));
        var lines = await Transcribe(transcriber);

        Assert.Equal([(null, true), (null, true)], lines.Where(l => l.Final).Select(l => (l.Speaker, l.Final)));
    }

    [Fact]
    public async Task AMissingModelFolderFailsWithTheEnginesWords()
    {
        using var transcriber = new MoonshineTranscriber();
        var missing = Path.Combine(_models.FullName, "missing");

        var e = await Assert.ThrowsAsync<MoonshineException>(
            () => transcriber.PrepareAsync(missing, _models.FullName, new HashSet<bool> { false }));

        Assert.Equal("Failed to load the speech model: model directory not found", e.Message);
        Assert.True(e.Code < 0);
        // A failed load leaves nothing loaded, so later stream starts fail as in the next test.
        Assert.False(transcriber.AnyLoaded);
    }

    [Fact]
    public async Task StartingAStreamBeforeALoadFails()
    {
        using var transcriber = new MoonshineTranscriber();

        var e = await Assert.ThrowsAsync<MoonshineException>(() => transcriber.StartStreamAsync("them", true));

        Assert.Equal(("The speech model isn't loaded", -1), (e.Message, e.Code));
    }

    [Fact]
    public async Task AStreamStoppedTwiceIsFreedOnceAndAStreamStartedBetweenRunsOn()
    {
        using var transcriber = new MoonshineTranscriber();
        await transcriber.PrepareAsync(_models.CreateSubdirectory("small").FullName, null, new HashSet<bool> { false });
        var errors = new List<string>();
        transcriber.Error += (stream, _) => { lock (errors) errors.Add(stream); };
        using var hold = new ManualResetEventSlim();
        // Each Line event blocks the engine's queue until hold is set, which keeps the stop and
        // start calls below waiting in order.
        transcriber.Line += _ => hold.Wait();
        await transcriber.StartStreamAsync("me", false);

        // The first pass's line holds the engine's queue, so both stops are queued while "me" still runs.
        transcriber.AddAudio("me", Enumerable.Range(0, Rate).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * 200 * i / Rate))).ToArray());
        var first = transcriber.StopStreamAsync("me");
        var them = transcriber.StartStreamAsync("them", false);
        var second = transcriber.StopStreamAsync("me");
        hold.Set();
        await Task.WhenAll(first, them, second);
        // A tenth of a second of silence into "them" shows the stream started in between is still
        // running after both stops of "me".
        transcriber.AddAudio("them", new float[Rate / 10]);
        await transcriber.StopStreamAsync("them");

        // No Error event means the second stop of "me" found nothing left to free and failed
        // nothing.
        Assert.Empty(errors);
    }

    /// <summary>
    /// Runs the "them" stream over two voices (0.5 s silence, 1.5 s at 200 Hz, 1 s silence, 1 s at
    /// 400 Hz, 0.2 s silence) fed in 0.1 s chunks, and returns every line the transcriber raised.
    /// </summary>
    private static async Task<List<TranscriptLine>> Transcribe(MoonshineTranscriber transcriber)
    {
        var lines = new List<TranscriptLine>();
        transcriber.Line += l => { lock (lines) lines.Add(l); };
        await transcriber.StartStreamAsync("them", true);
        var audio = new float[(int)(4.2 * Rate)];
        for (var i = 0; i < audio.Length; i++)
        {
            var t = (double)i / Rate;
            // Frequency 0 makes every sample sin(0) = 0, so the gaps between bursts are exact
            // silence.
            var hz = t is >= 0.5 and < 2.0 ? 200 : t is >= 3.0 and < 4.0 ? 400 : 0;
            audio[i] = (float)(0.5 * Math.Sin(2 * Math.PI * hz * t));
        }
        // Chunk(1600) splits the clip into 42 equal chunks, the same as 0.1 s captured buffers.
        foreach (var chunk in audio.Chunk(Rate / 10))
        {
            transcriber.AddAudio("them", chunk);
        }
        await transcriber.StopStreamAsync("them");
        // Copied under the lock so the caller's list can't change under a late event.
        lock (lines) return lines.ToList();
    }
}
