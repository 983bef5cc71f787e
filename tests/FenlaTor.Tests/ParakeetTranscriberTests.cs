using System.Collections.Concurrent;
using FenlaTor.Core;
using static FenlaTor.Tests.Signal;

namespace FenlaTor.Tests;

/// <summary>The "More Accurate" path through ONNX Runtime, on tiny graphs with the real inputs and outputs.</summary>
public sealed class ParakeetTranscriberTests(ParakeetTranscriberTests.Models models) : IClassFixture<ParakeetTranscriberTests.Models>
{
    public sealed class Models : IDisposable
    {
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "tiny-speech-" + Guid.NewGuid().ToString("N"));
        public Models() => TinyOnnx.WriteModels(Dir);
        public void Dispose() => Directory.Delete(Dir, true);
    }

    [Fact]
    public async Task StreamGivesFinalLinesWithTextTimesAndSpeakerAndStopDrains()
    {
        using var transcriber = new ParakeetTranscriber();
        var lines = new ConcurrentQueue<TranscriptLine>();
        transcriber.Line += lines.Enqueue;
        Assert.True(await transcriber.LoadAsync(models.Dir, models.Dir, speakers: true));
        await transcriber.StartStreamAsync("room", speakers: true);

        // Two phrases; the second ends in speech, so only the stop's flush can close it.
        Feed(Join(Silence(1), Tone(2), Silence(1.5), Tone(2)), chunk => transcriber.AddAudio("room", chunk));
        await transcriber.StopStreamAsync("room");

        Assert.Collection(lines,
            l => Assert.Equal(("room", "1", "hello world", 0, true), (l.Stream, l.LineId, l.Text, l.Speaker, l.Final)),
            l => Assert.Equal(("room", "2", "hello world", 0, true), (l.Stream, l.LineId, l.Text, l.Speaker, l.Final)));
        var (first, second) = (lines.First(), lines.Last());
        // Each line runs from its lead-in (nine 30 ms frames) to the end of the phrase plus 0.21 s kept silence.
        Assert.Equal(0.72, first.Start, 3);
        Assert.Equal(3.21, first.End, 3);
        Assert.Equal(4.23, second.Start, 3);
        Assert.Equal(6.51, second.End, 3);
        Assert.False(transcriber.IsStreaming("room"));
    }

    [Fact]
    public void RecognizerTimesPiecesByEncoderColumn()
    {
        using var recognizer = ParakeetRecognizer.Load(models.Dir);

        var result = recognizer.Transcribe(Join(Silence(1), Tone(1)));

        // The tone starts in column 12 (0.96 s); "hello" holds the column, "world" moves on.
        Assert.Equal("hello world", result.Text);
        Assert.Equal([(" hello", 0.96), (" world", 0.96)], result.Tokens.Select(t => (t.Text, Math.Round(t.Time, 2))));
        Assert.Equal("", recognizer.Transcribe(Tone(0.09)).Text);
    }

    [Fact]
    public void TwoVoicesGiveTwoTilingTurnsWithOppositeFingerprints()
    {
        using var speakers = SpeakerModels.Load(models.Dir);

        var turns = speakers.Turns(Join(Tone(1.5), Tone(1.5, 0.05f)));

        Assert.Equal(2, turns.Count);
        Assert.Equal((0, 3), (turns[0].Start, turns[1].End));
        Assert.Equal(turns[0].End, turns[1].Start);
        Assert.Equal(1.5, turns[0].End, 1);
        Assert.All(turns, t => Assert.Equal(1.5, t.Voiced, 1));
        Assert.True(SpeakerMath.Dot(turns[0].Fingerprint!, turns[1].Fingerprint!) < -0.9);
    }

    [Fact]
    public void ShortTailPastAWindowStretchesTheLastTurn()
    {
        using var speakers = SpeakerModels.Load(models.Dir);

        var turns = speakers.Turns(Tone(10.2));

        var turn = Assert.Single(turns);
        Assert.Equal((0, 10.2), (turn.Start, turn.End));
        Assert.NotNull(turn.Fingerprint);
    }
}
