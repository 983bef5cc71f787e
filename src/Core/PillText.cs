namespace FenlaTor.Core;

/// What the pill's face shows. Pure (clock gets `now` injected).
public static class PillText
{
    /// 0:07 under an hour, 1:02:09 past it. Advances between events only while
    /// recording and not paused; otherwise the clock holds at the reported elapsed time.
    public static string Clock(RecordingState s, DateTime nowUtc)
    {
        // Between events the clock adds the wall time since the state arrived, floored at zero so
        // a skewed clock never runs it backwards; 65 reported plus 2.4 elapsed shows 1:07.
        var seconds = s.Elapsed + (s.Phase == RecordingPhase.Recording && !s.Paused ? Math.Max(0, (nowUtc - s.ReceivedAt).TotalSeconds) : 0);
        var total = (int)seconds;
        return total < 3600 ? $"{total / 60}:{total % 60:00}" : $"{total / 3600}:{total / 60 % 60:00}:{total % 60:00}";
    }

    public static string Line(RecordingState s) => s.Phase == RecordingPhase.Stopping ? s.Status ?? "Finishing transcript…"
        : s.Paused ? "Paused"
        : s.LastLine ?? (s.Phase == RecordingPhase.Starting ? "Starting…" : "Listening…");

    /// <summary>
    /// Any stream other than "them" or "me" is labelled as the mic.
    /// </summary>
    public static string MeterLabel(string stream) => stream == "them" ? "Others" : stream == "me" ? "You" : "Mic";

    /// <summary>
    /// The square root lifts quiet levels: 0.01 maps to sqrt(0.12), about 0.35, and anything from
    /// about 0.083 upward fills the bar.
    /// </summary>
    public static double MeterFraction(double level) => Math.Min(1, Math.Sqrt(Math.Max(0, level) * 12));
}
