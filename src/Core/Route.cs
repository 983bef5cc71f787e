namespace FenlaTor.Core;

using System;
using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>What page is showing, reported by the WebView, replayed after a reload.</summary>
public sealed record Route(string View, string Date = null, string Tag = null, string Query = null, string Section = null)
{
    /// <summary>null when view is missing or overlong; date, tag and section that are not well formed are dropped, a long query is cut to 500 characters.</summary>
    public static Route From(JsonObject o)
    {
        string view = o?.Str("view");
        // The view must be 1 to 40 characters. Without one the whole route is rejected, and the
        // optional fields are never read.
        if (view == null || view.Length == 0 || view.Length > 40)
            return null;
        string date = o.Str("date");
        date = date != null && IsDay(date) ? date : null;
        string tag = o.Str("tag") is { Length: > 0 and <= 200 } tagText ? tagText : null;
        string query = o.Str("query");
        // An empty query is kept as is. Only one over 500 characters is cut.
        query = query != null && query.Length > 500 ? query[..500] : query;
        string section = o.Str("section") is { Length: > 0 and <= 40 } sectionText ? sectionText : null;
        return new Route(view, date, tag, query, section);
    }

    public JsonObject ToJson()
    {
        JsonObject json = new() { ["view"] = View };
        if (Date != null)
            json["date"] = Date;
        if (Tag != null)
            json["tag"] = Tag;
        if (Query != null)
            json["query"] = Query;
        if (Section != null)
            json["section"] = Section;
        return json;
    }

    /// <summary>yyyy-MM-dd with a year from 1900 to 2999; any day from 1 to 31 is accepted in every month.</summary>
    public static bool IsDay(string s)
    {
        // NumberStyles.None rejects signs, spaces and separators, so "+024-01-01" fails.
        // "2024-02-31" passes because days are not checked against the month.
        string[] parts = s.Split('-');
        return parts.Length == 3
            && parts[0].Length == 4 && parts[1].Length == 2 && parts[2].Length == 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int year) && year is >= 1900 and <= 2999
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int month) && month is >= 1 and <= 12
            && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int day) && day is >= 1 and <= 31;
    }

    public static string Day(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

/// <summary>The app-maintained Copy all button state.</summary>
public sealed record CopyState(bool Ready, bool Stale, int Notes);

/// <summary>Page state reported by the page over the bridge.</summary>
public sealed record PageState(bool SignedIn = false, Route Route = null, string Title = "", bool CanGoBack = false, bool CanGoForward = false, bool Recording = false, string Plan = null, CopyState Copy = null)
{
    /// <summary>The state before any page has reported one: no route yet.</summary>
    public static PageState None { get; } = new();

    public static PageState From(BridgeMessage m)
    {
        CopyState copy = null;
        if (m.Object("copy") is { } o)
            copy = new CopyState(o.Bool("ready") == true, o.Bool("stale") == true, Math.Max(0, o.Int("notes") ?? 0));
        string title = m.String("title") ?? "";
        // The title is cut to 200 characters. A route that fails validation becomes null without
        // rejecting the rest of the state.
        return new PageState(m.Bool("signedIn") == true, Route.From(m.Object("route")), title.Length > 200 ? title[..200] : title, m.Bool("canGoBack") == true, m.Bool("canGoForward") == true, m.Bool("recording") == true, m.String("plan"), copy);
    }
}
