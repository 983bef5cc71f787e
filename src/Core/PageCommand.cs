using System.Text.Json.Nodes;

namespace FenlaTor.Core;

/// One command the page offers for a menu or a search hit.
/// Validation: id up to 80 chars (non-empty), title non-empty and truncated to 80 chars,
/// group from the fixed set (default "note"), shortcut an opaque display string,
/// enabled default true, checked a nullable bool.
public sealed record PageCommand(string Id, string Title, string Group, string? Shortcut, bool Enabled, bool? Checked)
{
    /// Group ids a command may belong to.
    public static readonly HashSet<string> Groups = ["file", "edit", "view", "go", "note", "meeting", "help"];

    /// <summary>
    /// Returns null for a null object or a bad id or title, and the list drops those entries.
    /// </summary>
    public static PageCommand? From(JsonObject? o)
    {
        var id = o?.Str("id");
        // A missing id, an empty one or one over 80 chars rejects the whole command rather than
        // truncating it.
        if (id is not { Length: > 0 and <= 80 })
        {
            return null;
        }

        var title = o!.Str("title");
        if (title is not { Length: > 0 })
        {
            return null;
        }

        // An unknown group falls back to "note" instead of rejecting the command.
        var group = o.Str("group") ?? "note";
        return new PageCommand(id, title.Length > 80 ? title[..80] : title,
            Groups.Contains(group) ? group : "note",
            o.Str("shortcut"), o.Bool("enabled") ?? true, o.Bool("checked"));
    }

    /// The page's whole command set as `setPageCommands` sends it.
    public static List<PageCommand> List(BridgeMessage m) =>
        (m.Array("items") ?? []).Take(200).Select(n => From(n as JsonObject)).OfType<PageCommand>().ToList();
}
