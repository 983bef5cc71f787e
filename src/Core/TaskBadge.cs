namespace FenlaTor.Core;

/// Tray badge text for today's open tasks. Pure so the ≥100 ceiling and the
/// enabled/recording gate are pinned.
public static class TaskBadge
{
    /// null hides. The badge being disabled and an active recording both force it
    /// off — zero open tasks hides too, it's never a "0".
    public static string? Text(int count, bool enabled, bool recording) =>
        enabled && !recording && count > 0 ? (count <= 99 ? count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "99+") : null;

    /// <summary>
    /// Singular only for exactly one, so zero reads "0 open tasks today".
    /// </summary>
    public static string Description(int count) => count == 1 ? "1 open task today" : $"{count} open tasks today";
}
