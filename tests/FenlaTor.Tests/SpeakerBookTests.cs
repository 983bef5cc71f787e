using FenlaTor.Core;

namespace FenlaTor.Tests;

public sealed class SpeakerBookTests
{
    private static readonly float[] A = [1, 0, 0], B = [0, 1, 0];

    /// <summary>A unit fingerprint whose cosine with A is <paramref name="cos"/>.</summary>
    private static float[] Near(double cos) => [(float)cos, (float)Math.Sqrt(1 - cos * cos), 0];

    [Fact]
    public void VoiceIsMatchedAgainAcrossTurns()
    {
        var book = new SpeakerBook();

        Assert.Equal([0, 1, 0], new[] { book.Assign("t0", A, 2), book.Assign("t1", B, 2), book.Assign("t2", A, 2) });
        Assert.Equal(new Dictionary<string, int> { ["t0"] = 0, ["t1"] = 1, ["t2"] = 0 }, book.Finish());
    }

    [Fact]
    public void TurnWithoutFingerprintStaysWithTheLastSpeaker()
    {
        var book = new SpeakerBook();

        Assert.Equal([0, 1, 1], new[] { book.Assign("t0", null, 0), book.Assign("t1", A, 2), book.Assign("t2", null, 0.3) });
    }

    [Theory]
    [InlineData(1.0, 0.4, 0)]  // a short fragment's weak match keeps the speaker
    [InlineData(2.0, 0.4, 1)]  // a longer turn with the same match is a new voice
    [InlineData(1.0, 0.2, 1)]  // below 0.3 even a fragment is a new voice
    public void ShortFragmentsJoinOnAWeakerMatch(double voiced, double cos, int expected)
    {
        var book = new SpeakerBook();
        book.Assign("t0", A, 2);

        Assert.Equal(expected, book.Assign("t1", Near(cos), voiced));
    }

    [Fact]
    public void FinishPlacesUnclusteredTurnsAndNumbersByFirstAppearance()
    {
        var book = new SpeakerBook();
        // Under a second of speech, t0 sits out the clustering and takes the nearest centre (B's).
        book.Assign("t0", B, 0.8);
        book.Assign("t1", A, 2);
        book.Assign("t2", B, 2);

        Assert.Equal(new Dictionary<string, int> { ["t0"] = 0, ["t1"] = 1, ["t2"] = 0 }, book.Finish());
    }
}
