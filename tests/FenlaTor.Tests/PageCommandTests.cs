/*
 * Checks PageCommand.List on the items of a "commands" bridge message: which entries are kept and
 * how they are trimmed and defaulted.
 */
using System.Text.Json.Nodes;
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>The page's "commands" list that feeds the menus and page shortcuts.</summary>
public sealed class PageCommandTests
{
    /// <summary>
    /// Wraps the array as the "items" field of a "commands" payload, the shape List reads.
    /// </summary>
    private static List<PageCommand> List(JsonArray items) =>
        PageCommand.List(new BridgeMessage("commands", new JsonObject { ["items"] = items }));

    [Fact]
    public void CommandsAreReadAndBadEntriesDropped()
    {
        // Only two entries survive: a missing id, an 81-character id, an empty title, a string and
        // null are dropped. A 90-character title is cut to 80, and the unknown group "nope"
        // becomes "note".
        var commands = List(new JsonArray(
            new JsonObject { ["id"] = "note.new", ["title"] = "New Note", ["group"] = "file", ["shortcut"] = "ctrl+n", ["checked"] = true },
            new JsonObject { ["id"] = "view.x", ["title"] = new string('t', 90), ["group"] = "nope", ["enabled"] = false },
            new JsonObject { ["title"] = "No id" },
            new JsonObject { ["id"] = new string('i', 81), ["title"] = "Long id" },
            new JsonObject { ["id"] = "empty.title", ["title"] = "" },
            "not an object",
            null));

        Assert.Equal(2, commands.Count);
        Assert.Equal(new PageCommand("note.new", "New Note", "file", "ctrl+n", true, true), commands[0]);
        Assert.Equal(new PageCommand("view.x", new string('t', 80), "note", null, false, null), commands[1]);
    }

    [Fact]
    public void AtMostTwoHundredEntriesAreRead()
    {
        var items = new JsonArray();
        for (var i = 0; i < 201; i++)
        {
            items.Add(new JsonObject { ["id"] = $"c{i}", ["title"] = "T" });
        }

        // Of 201 entries only the first 200 are read, and a message with no payload gives an empty
        // list.
        Assert.Equal(200, List(items).Count);
        Assert.Empty(PageCommand.List(new BridgeMessage("commands")));
    }
}
