namespace FenlaTor.AudioHelper;

/// <summary>
/// What the server shows its host. A record so that an unchanged status compares equal and
/// raises no StatusChanged.
/// </summary>
/// <param name="CapturingFor">The origin of the page receiving audio.</param>
/// <param name="LastError">Why the last capture start or run failed.</param>
/// <param name="ServerError">Why the port could not be bound.</param>
public sealed record HelperStatus(
    bool Listening,
    string? CapturingFor,
    int Clients,
    string? LastError,
    string? ServerError);

/// <summary>
/// The engine's own log. The engine runs in two programs, so it writes to whatever sink the
/// host sets (the desktop app forwards to its log) and to nothing when none is set.
/// </summary>
public static class Log
{
    public static Action<string>? Sink { get; set; }

    /// <summary>A failing sink is ignored: logging must never break a connection.</summary>
    public static void Write(string message)
    {
        try { Sink?.Invoke(message); } catch { }
    }
}
