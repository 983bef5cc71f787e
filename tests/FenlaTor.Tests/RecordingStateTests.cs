using System.Text.Json.Nodes;
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>The page's "recording" report, read as MainWindow.HandleEvent does for the pill and tray.</summary>
public sealed class RecordingStateTests
{
    private static RecordingState From(JsonObject payload) =>
        RecordingState.From(new BridgeMessage("recording", payload));

    [Fact]
    public void RecordingReportIsReadWithClampedLevelsAndAction()
    {
        var s = From(new JsonObject
        {
            ["state"] = "recording", ["title"] = "Standup", ["elapsed"] = 65.5, ["paused"] = true,
            ["levels"] = new JsonObject { ["them"] = 1.5, ["me"] = -0.2, ["mic"] = "loud" },
            ["lastLine"] = new string('l', 310), ["status"] = "ignored while recording",
            ["action"] = new JsonObject { ["id"] = "meeting.keep", ["title"] = new string('k', 40) },
        });

        Assert.Equal((RecordingPhase.Recording, "Standup", 65.5, true, true), (s.Phase, s.Title, s.Elapsed, s.Paused, s.IsActive));
        // Levels are clamped to 0..1, and a level that is not a number is left out.
        Assert.Equal(new Dictionary<string, double> { ["them"] = 1, ["me"] = 0 }, s.Levels);
        // lastLine is cut to 300 characters.
        Assert.Equal(300, s.LastLine!.Length);
        // Status is read only while stopping, so it is dropped here.
        Assert.Null(s.Status);
        // The action title is cut to 30 characters.
        Assert.Equal(new RecordingAction("meeting.keep", new string('k', 30)), s.Action);
    }

    [Theory]
    [InlineData("starting", RecordingPhase.Starting, true)]
    [InlineData("stopping", RecordingPhase.Stopping, true)]
    [InlineData("paused", RecordingPhase.Idle, false)]
    [InlineData(null, RecordingPhase.Idle, false)]
    public void PhaseComesFromStateAndOnlyIdleIsInactive(string? state, RecordingPhase phase, bool active)
    {
        var s = From(new JsonObject { ["state"] = state });
        Assert.Equal((phase, active), (s.Phase, s.IsActive));
        // A missing elapsed or paused reads as 0 and false.
        Assert.Equal((0.0, false), (s.Elapsed, s.Paused));
    }

    [Theory]
    [InlineData("  Saving notes  ", "Saving notes")]
    [InlineData("   ", null)]
    public void StoppingStatusIsTrimmedAndBlankDropped(string status, string? expected) =>
        Assert.Equal(expected, From(new JsonObject { ["state"] = "stopping", ["status"] = status }).Status);

    [Fact]
    public void StoppingStatusIsCappedAtSixty() =>
        Assert.Equal(60, From(new JsonObject { ["state"] = "stopping", ["status"] = new string('s', 70) }).Status!.Length);

    [Theory]
    [InlineData("Meeting.keep", "Keep")]
    [InlineData("note.delete", "Delete")]
    [InlineData("meeting.keep", "")]
    [InlineData(null, "Keep")]
    public void ActionNeedsMeetingIdAndTitle(string? id, string title) =>
        Assert.Null(RecordingAction.From(new JsonObject { ["id"] = id, ["title"] = title }));
}
