using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace FenlaTor.Core;

public sealed record SpeechOption(string Id, string Label, string Detail, long Bytes, bool BuiltIn, bool Installed, bool Available = true, string? Reason = null, bool Preferred = false);

/// <summary>Pure policy for the speech models the settings sheet offers: which one a meeting uses, and what we fall back to when it isn't there.</summary>
public static class SpeechChoice
{
    /// <summary>
    /// The order is a preferred option that is available and installed, then an available built-in,
    /// then any available option. Null when none is available.
    /// </summary>
    public static string? DefaultId(IReadOnlyList<SpeechOption> options) =>
        options.FirstOrDefault(o => o.Preferred && o.Available && o.Installed)?.Id
        ?? options.FirstOrDefault(o => o.BuiltIn && o.Available)?.Id
        ?? options.FirstOrDefault(o => o.Available)?.Id;

    /// <summary>Falls back from an unusable saved choice to the default.</summary>
    public static string? Resolve(string? saved, IReadOnlyList<SpeechOption> options) =>
        saved is not null && options.Any(o => o.Id == saved && o.Available) ? saved : DefaultId(options);

    /// <summary>The next usable model after <paramref name="id"/> that is already on disk, preferring the default.</summary>
    public static string? Fallback(string id, IReadOnlyList<SpeechOption> options)
    {
        // Only installed models count, so a fallback never triggers a download.
        var rest = options.Where(o => o.Id != id && o.Available && o.Installed).ToList();
        var def = DefaultId(options);
        // The default wins when it is among the rest; otherwise the first remaining option in list
        // order is used.
        return rest.FirstOrDefault(o => o.Id == def)?.Id ?? rest.FirstOrDefault()?.Id;
    }

    /// <summary>None when no model can be picked; WaitForDownload when the pick isn't installed and nothing else is.</summary>
    public static (string ModelId, bool Substituted, bool WaitForDownload)? MeetingModel(string? requested, string? saved, IReadOnlyList<SpeechOption> options)
    {
        // A requested id that isn't available falls back to the saved choice, and then to the
        // default.
        var asked = options.FirstOrDefault(o => o.Id == requested && o.Available)?.Id ?? Resolve(saved, options);
        if (asked is null || options.FirstOrDefault(o => o.Id == asked) is not { } pick) return null;
        if (pick.Installed) return (asked, false, false);
        // Substituted means another installed model is being used in place of the pick.
        // WaitForDownload keeps the pick because nothing else is installed.
        return Fallback(asked, options) is { } other ? (other, true, false) : (asked, false, true);
    }

    public static JsonObject Payload(IReadOnlyList<SpeechOption> options, string? saved, IReadOnlyDictionary<string, double> downloading)
    {
        var models = new JsonArray();
        var def = DefaultId(options);
        foreach (var o in options)
        {
            var entry = new JsonObject { ["id"] = o.Id, ["label"] = o.Label, ["detail"] = o.Detail, ["bytes"] = o.Bytes,
                ["builtIn"] = o.BuiltIn, ["installed"] = o.Installed, ["available"] = o.Available, ["default"] = o.Id == def };
            if (o.Reason is not null) entry["reason"] = o.Reason;
            // "downloading" is added only for ids present in the dictionary; its value is passed
            // through unchanged.
            if (downloading.TryGetValue(o.Id, out var p)) entry["downloading"] = p;
            models.Add(entry);
        }
        var body = new JsonObject { ["models"] = models };
        // "choice" is left out entirely when no option is available.
        if (Resolve(saved, options) is { } c) body["choice"] = c;
        return body;
    }
}
