using System.Text.Json.Nodes;

namespace FenlaTor.Core;

public sealed record RecordingState(RecordingPhase Phase = RecordingPhase.Idle,
    string? Title = null, double Elapsed = 0, bool Paused = false,
    IReadOnlyDictionary<string, double>? Levels = null, string? LastLine = null,
    // The pill's one-shot question about the recording — the rule lives on `RecordingAction`.
    RecordingAction? Action = null,
    // The page's caption while finishing. Meaningful only while `Stopping`;
    // capped to 60 chars.
    string? Status = null)
{
    /// Stamped when the state is built; the pill's clock advances from here.
    public DateTime ReceivedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Starting and stopping both count as active, not just recording.
    /// </summary>
    public bool IsActive => Phase != RecordingPhase.Idle;

    public static RecordingState From(BridgeMessage m)
    {
        // An unknown or missing state reads as idle.
        var phase = m.String("state") switch
        {
            "starting" => RecordingPhase.Starting,
            "recording" => RecordingPhase.Recording,
            "stopping" => RecordingPhase.Stopping,
            _ => RecordingPhase.Idle,
        };
        // Keep only numeric levels, clamped to a 0..1 fraction.
        var levels = new Dictionary<string, double>();
        if (m.Object("levels") is { } lv)
        {
            foreach (var (key, _) in lv)
            {
                // Non-numeric level values are skipped rather than read as zero.
                if (lv.Dbl(key) is { } v)
                {
                    levels[key] = Math.Clamp(v, 0, 1);
                }
            }
        }
        // The last caption line is capped at 300 chars.
        var line = m.String("lastLine");
        // Text only meaningful while finishing — don't cache a stray status for the next run.
        var status = phase == RecordingPhase.Stopping ? m.String("status")?.Trim() : null;
        // A missing elapsed time reads as 0, a missing paused flag as false, and the status is
        // trimmed before its 60-char cap, so a blank status becomes null.
        return new RecordingState(phase, m.String("title"), m.Double("elapsed") ?? 0,
            m.Bool("paused") ?? false, levels, line is { Length: > 300 } ? line[..300] : line,
            RecordingAction.From(m.Object("action")), status is { Length: > 0 } ? status[..Math.Min(status.Length, 60)] : null);
    }
}

/// The pill's one-shot question about what happens to the recording.
/// Only `meeting.` ids are accepted; the title is capped to 30 chars.
public sealed record RecordingAction(string Id, string Title)
{
    public static RecordingAction? From(JsonObject? o)
    {
        // The id must be 1 to 80 chars and carry the ordinal, case-sensitive "meeting." prefix.
        var id = o?.Str("id");
        // Any other id drops the question whole.
        if (id is not { Length: > 0 and <= 80 } || !id.StartsWith("meeting.", StringComparison.Ordinal))
        {
            return null;
        }
        var title = o!.Str("title");
        // An empty or missing title drops the action even when the id is valid.
        return title is { Length: > 0 } ? new RecordingAction(id, title[..Math.Min(title.Length, 30)]) : null;
    }
}

/// <summary>
/// Where the page's recording is; Starting and Stopping are their own phases so the pill and the
/// tray can show a recording that is not yet, or no longer, taking audio.
/// </summary>
public enum RecordingPhase
{
    Idle,
    Starting,
    Recording,
    Stopping,
}
