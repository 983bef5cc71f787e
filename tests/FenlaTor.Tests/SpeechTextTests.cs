using FenlaTor.Core;
using static FenlaTor.Tests.Signal;

namespace FenlaTor.Tests;

public sealed class SpeechTextTests
{
    [Fact]
    public void JoinCollapsesSpacesAndTucksInClosingPunctuation() =>
        Assert.Equal("hello world, (yes)! 50% done…",
            SpeechText.Join([" hello", " \t world", " ,", " (yes", " )", " !", " 50", " %", "  done", " …", " "]));

    [Fact]
    public void VocabIsIndexedByIdWithWordStartsAsSpaces() =>
        // Split at the last space; a line without an id is skipped, a repeated id keeps the later one.
        Assert.Equal(["", " y", "", "a b"], ParakeetRecognizer.ParseVocab("a b 3\n▁x 1\nno-id\n\n▁y 1\r\n"));
}

public sealed class FbankTests
{
    [Fact]
    public void ToneThenSilenceGivesTenMillisecondRowsOfEightyMeanFreeBins()
    {
        var features = Fbank.Compute(Join(Tone(0.5), Silence(0.5)), out var frames);

        // 25 ms frames every 10 ms: 1 + (16000 - 400) / 160.
        Assert.Equal(98, frames);
        Assert.Equal(98 * 80, features.Length);
        // Every bin has its utterance mean removed.
        for (var m = 0; m < 80; m++)
            Assert.Equal(0, Enumerable.Range(0, frames).Average(f => features[f * 80 + m]), 3);
        // 440 Hz is 549.6 mel: bin 14 of 80 steps of 34.7 mel from 20 Hz (31.8 mel) centres at 551.7.
        var first = features.AsSpan(0, 80).ToArray();
        Assert.Equal(14, Array.IndexOf(first, first.Max()));
        Assert.Equal(0, Fbank.Compute(Silence(0.024), out var none).Length + none);
    }
}
