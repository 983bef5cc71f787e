using System.Text.Json.Nodes;
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>The recording pill's face, as RecordingPill.Update and its ticker render it.</summary>
public sealed class PillTextTests
{
    /// <summary>
    /// The clock starts from "elapsed" as of ReceivedAt, the moment the report was read.
    /// </summary>
    private static RecordingState State(string phase, double elapsed = 0, bool paused = false, string? line = null, string? status = null) =>
        RecordingState.From(new BridgeMessage("recording", new JsonObject
        {
            ["state"] = phase, ["elapsed"] = elapsed, ["paused"] = paused, ["lastLine"] = line, ["status"] = status,
        }));

    [Fact]
    public void ClockRunsOnFromTheReportWhileRecording()
    {
        var s = State("recording", 65);

        // 65 + 2.4 = 67.4 s, shown as 1:07.
        Assert.Equal("1:07", PillText.Clock(s, s.ReceivedAt.AddSeconds(2.4)));
        // A "now" earlier than the report never winds the clock back below the reported elapsed
        // time.
        Assert.Equal("1:05", PillText.Clock(s, s.ReceivedAt.AddSeconds(-30)));
    }

    [Theory]
    [InlineData("recording", true)]
    [InlineData("starting", false)]
    [InlineData("stopping", false)]
    public void ClockHoldsUnlessRecordingAndNotPaused(string phase, bool paused)
    {
        // Whether paused while recording, starting or stopping, the clock stays at the reported 65
        // s.
        var s = State(phase, 65, paused);
        Assert.Equal("1:05", PillText.Clock(s, s.ReceivedAt.AddSeconds(10)));
    }

    [Fact]
    public void ClockShowsHoursPastOne()
    {
        var s = State("stopping", 3729.9);
        // 3729.9 s is 1 h 2 min 9.9 s. The fraction is dropped and an hours field appears.
        Assert.Equal("1:02:09", PillText.Clock(s, s.ReceivedAt));
    }

    /// <summary>
    /// A status shows only while stopping and not paused. "Paused" wins over the caption while
    /// recording.
    /// </summary>
    [Theory]
    [InlineData("stopping", false, "said", "Saving", "Saving")]
    [InlineData("stopping", true, "said", null, "Finishing transcript…")]
    [InlineData("recording", true, "said", null, "Paused")]
    [InlineData("recording", false, "said", null, "said")]
    [InlineData("recording", false, null, null, "Listening…")]
    [InlineData("starting", false, null, null, "Starting…")]
    public void LineFollowsPhasePauseAndCaption(string phase, bool paused, string? line, string? status, string text) =>
        Assert.Equal(text, PillText.Line(State(phase, paused: paused, line: line, status: status)));

    [Fact]
    public void MetersAreLabelledAndLiftedQuietLevels()
    {
        // The "room" stream is labelled Mic.
        Assert.Equal(("Others", "You", "Mic"), (PillText.MeterLabel("them"), PillText.MeterLabel("me"), PillText.MeterLabel("room")));
        // The scale is not linear: 0.01 lifts to about 0.346, 0.5 already fills the meter, and
        // negative levels read as 0.
        Assert.Equal(0.346, PillText.MeterFraction(0.01), 3);
        Assert.Equal(1, PillText.MeterFraction(0.5));
        Assert.Equal(0, PillText.MeterFraction(-1));
    }
}
