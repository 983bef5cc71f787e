using FenlaTor.Core;
using static FenlaTor.Tests.Signal;

namespace FenlaTor.Tests;

public sealed class SpeechPipelineTests
{
    /// <summary>Answers phrases in arrival order from a script; a null entry throws.</summary>
    private sealed class ScriptedRecognizer(params ParakeetResult?[] script) : IPhraseRecognizer
    {
        private int _next;
        public ParakeetResult Transcribe(float[] samples) => script[_next++] ?? throw new InvalidOperationException("decode failed");
    }

    private sealed class ScriptedSpeakers(params List<PhraseTurn>[] script) : IPhraseSpeakers
    {
        private int _next;
        public List<PhraseTurn> Turns(float[] samples) => script[_next++];
    }

    private static ParakeetResult Words(params (string Text, double Time)[] tokens) =>
        new(SpeechText.Join(tokens.Select(t => t.Text)), tokens.Select(t => new SpeechToken(t.Text, t.Time)).ToList());

    private static List<PhraseTurn> Turn(float[] print) => [new(0, 1, print, 2)];

    /// <summary>One second of speech then enough silence to close it as a phrase.</summary>
    private static readonly float[] Phrase = Join(Tone(1), Silence(1));

    private readonly List<PipelineLine> _lines = [], _corrections = [];
    private readonly List<string> _errors = [];

    private SpeechPipeline Pipeline(IPhraseRecognizer recognizer, IPhraseSpeakers? speakers = null) =>
        new(recognizer, speakers, _lines.Add, _corrections.Add, (_, stream) => _errors.Add(stream));

    [Fact]
    public async Task PhrasesDecodeInArrivalOrderAcrossStreams()
    {
        using var pipeline = Pipeline(new ScriptedRecognizer(Words((" first", 0)), Words(), null, Words((" fourth", 0))));
        pipeline.StartStream("me", speakers: false);
        pipeline.StartStream("room", speakers: false);

        foreach (var stream in new[] { "me", "room", "me", "room" }) pipeline.AddAudio(stream, Phrase);
        await Task.WhenAll(pipeline.StopStreamAsync("me"), pipeline.StopStreamAsync("room"));

        // An empty transcript emits nothing and takes no line id; a failure is reported per
        // stream and the queue goes on.
        Assert.Equal([new("me", 1, "first", 0, 1.23, null), new("room", 1, "fourth", 1.83, 3.21, null)],
            _lines.Select(l => l with { End = Math.Round(l.End, 2), Start = Math.Round(l.Start, 2) }));
        Assert.Equal(["me"], _errors);
        Assert.Equal(0, pipeline.QueuedSeconds);
    }

    [Fact]
    public async Task TurnsSplitLinesAtWordStartsAndMergeOneSpeaker()
    {
        float[] a = [1, 0, 0], d = [0, 0, 1];
        var speakers = new ScriptedSpeakers(new List<PhraseTurn> { new(0, 0.5, a, 2), new(0.5, 1, a, 2), new(1, 2, d, 2) });
        using var pipeline = Pipeline(new ScriptedRecognizer(Words((" one", 0.2), (" two", 0.7), ("x", 1.1), (" three", 1.5))), speakers);
        pipeline.StartStream("me", speakers: true);

        pipeline.AddAudio("me", Join(Silence(2), Phrase));
        await pipeline.StopStreamAsync("me");

        // The phrase starts at 1.71 s (its lead-in); "x" continues a word, so it stays with "two".
        Assert.Equal([new("me", 1, "one twox", 1.71, 2.71, 0), new("me", 2, "three", 2.71, 3.71, 1)],
            _lines.Select(l => l with { Start = Math.Round(l.Start, 2), End = Math.Round(l.End, 2) }));
        Assert.Empty(_corrections);
    }

    [Fact]
    public async Task SpeakerIsMatchedAgainAndRevisedAtStop()
    {
        // b is 0.5 from a (a new voice at first), c 0.7 from both: the final clustering joins all three.
        float[] a = [1, 0, 0], b = [0.5f, 0.8660254f, 0], c = [0.7f, 0.40414518f, 0.58878406f];
        var word = Words((" hi", 0.1));
        using var pipeline = Pipeline(new ScriptedRecognizer(word, word, word), new ScriptedSpeakers(Turn(a), Turn(b), Turn(c)));
        pipeline.StartStream("room", speakers: true);

        pipeline.AddAudio("room", Join(Phrase, Phrase, Phrase));
        await pipeline.StopStreamAsync("room");

        Assert.Equal([0, 1, 0], _lines.Select(l => l.Speaker));
        var revised = Assert.Single(_corrections);
        Assert.Equal((2, 0), (revised.Id, revised.Speaker));
    }

    [Fact]
    public async Task StreamWithoutSpeakersOrTurnsIsUnspeakered()
    {
        var word = Words((" hi", 0.1));
        using var pipeline = Pipeline(new ScriptedRecognizer(word, word), new ScriptedSpeakers(new List<PhraseTurn>()));
        pipeline.StartStream("me", speakers: false);
        pipeline.StartStream("room", speakers: true);

        pipeline.AddAudio("me", Phrase);
        pipeline.AddAudio("room", Phrase);
        await Task.WhenAll(pipeline.StopStreamAsync("me"), pipeline.StopStreamAsync("room"));

        Assert.Equal([null, null], _lines.Select(l => l.Speaker));
    }

    [Fact]
    public async Task DisposeLeavesADecodeSlowerThanItsWaitToDrainTheQueue()
    {
        using var go = new ManualResetEventSlim();
        var pipeline = Pipeline(new SlowRecognizer(go));
        pipeline.StartStream("me", speakers: false);
        pipeline.AddAudio("me", Phrase);
        var stopped = pipeline.StopStreamAsync("me");

        pipeline.Dispose();
        go.Set();
        await stopped.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(["late"], _lines.Select(l => l.Text));
    }

    /// <summary>Holds each decode until released, past the five seconds Dispose waits.</summary>
    private sealed class SlowRecognizer(ManualResetEventSlim go) : IPhraseRecognizer
    {
        public ParakeetResult Transcribe(float[] samples)
        {
            go.Wait();
            return Words((" late", 0));
        }
    }
}

public sealed class PhraseSegmenterTests
{
    private static List<SpeechPhrase> Cut(float[] audio)
    {
        var phrases = new List<SpeechPhrase>();
        var segmenter = new PhraseSegmenter(phrases.Add);
        Signal.Feed(audio, chunk => segmenter.Push(chunk));
        segmenter.Flush();
        return phrases;
    }

    private static (double, double)[] Spans(float[] audio) =>
        Cut(audio).Select(p => (Math.Round(p.Start, 2), Math.Round(p.End, 2))).ToArray();

    [Fact]
    public void SilenceCutsPhrasesWithLeadInAndShortTail() =>
        // Speech at 1-2 s and 3-4 s: a phrase opens up to nine frames early (only silence after the
        // last phrase counts) and keeps 0.21 s of silence.
        Assert.Equal([(0.72, 2.22), (2.82, 4.23)], Spans(Join(Silence(1), Tone(1), Silence(1), Tone(1), Silence(1))));

    [Fact]
    public void TooLittleSpeechIsDropped() =>
        Assert.Empty(Cut(Join(Tone(0.5), Silence(1))));

    [Theory]
    [InlineData(5, 1)]   // a 0.4 s pause is too short for an ordinary phrase
    [InlineData(16, 2)]  // past 15 s it ends the phrase
    public void LongPhrasesEndAtShorterPauses(double speech, int count) =>
        Assert.Equal(count, Cut(Join(Tone(speech), Silence(0.4), Tone(1))).Count);

    [Fact]
    public void UnbrokenSpeechIsCutAtThirtySeconds() =>
        // Flush pads the last part-frame to a whole 30 ms.
        Assert.Equal([(0, 30), (30, 31.02)], Spans(Tone(31)));
}
