/*
 * Checks how PageState.From and Route.From read the page's "state" report: field limits, defaults,
 * and the date rule in Route.IsDay.
 */
using System.Text.Json.Nodes;
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>The page's "state" report and the route inside it, read as MainWindow.HandleEvent does.</summary>
public sealed class PageStateTests
{
    /// <summary>
    /// Builds the wire form with version 1, so each test passes through BridgeMessage.Parse as a
    /// real message does.
    /// </summary>
    private static BridgeMessage Message(string type, string payload) =>
        BridgeMessage.Parse($$"""{"v":1,"type":"{{type}}","payload":{{payload}}}""");

    [Fact]
    public void StateReportIsReadWithItsRoute()
    {
        var state = PageState.From(Message("state", """
            {"signedIn":true,"title":"Monday","canGoBack":true,"recording":true,"plan":"pro",
             "route":{"view":"day","date":"2024-05-01","section":"tasks"},
             "copy":{"ready":true,"stale":false,"notes":-3}}
            """));

        Assert.Equal((true, "Monday", true, false, true, "pro"),
            (state.SignedIn, state.Title, state.CanGoBack, state.CanGoForward, state.Recording, state.Plan));
        Assert.Equal(new Route("day", "2024-05-01", Section: "tasks"), state.Route);
        // A negative note count comes back as 0, and canGoForward, absent from the report, reads
        // false.
        Assert.Equal(new CopyState(true, false, 0), state.Copy);
    }

    [Fact]
    public void LongTitleIsCutAndBadRouteDropsAloneWithoutCopy()
    {
        // A 250-character title is cut to 200; a route with no view is dropped on its own while
        // the rest of the report is still read.
        var state = PageState.From(Message("state", $$$"""{"title":"{{{new string('t', 250)}}}","route":{"date":"2024-05-01"}}"""));

        Assert.Equal(200, state.Title.Length);
        Assert.Null(state.Route);
        Assert.Null(state.Copy);
        Assert.False(state.SignedIn);
    }

    [Fact]
    public void RouteFieldsAreCheckedOneByOne()
    {
        var route = Route.From(new JsonObject
        {
            ["view"] = "search", ["date"] = "2024-5-01", ["tag"] = new string('g', 201),
            ["query"] = new string('q', 600), ["section"] = new string('s', 41),
        });

        // A bad date, a 201-character tag and a 41-character section each become null without
        // dropping the route; the 600-character query is cut to 500.
        Assert.Equal(new Route("search", null, null, new string('q', 500), null), route);
        Assert.Null(Route.From(new JsonObject { ["view"] = new string('v', 41), ["date"] = "2024-05-01" }));
        Assert.Null(Route.From(new JsonObject { ["view"] = "" }));
        Assert.Null(Route.From(null!));
        // An empty query is kept as empty, unlike an empty view, which drops the route.
        Assert.Equal("", Route.From(new JsonObject { ["view"] = "x", ["query"] = "" })!.Query);
    }

    [Fact]
    public void RouteSurvivesToJsonAndBackWithoutEmptyFields()
    {
        var full = new Route("day", "2024-05-01", "work", "q", "tasks");

        Assert.Equal(full, Route.From(full.ToJson()));
        // Null fields are left out of the JSON, so a view-only route writes just "view".
        Assert.Equal("""{"view":"notes"}""", new Route("notes").ToJson().ToJsonString());
    }

    /// <summary>
    /// Only zero-padded yyyy-MM-dd text in the years 1900 to 2999 passes; 2024-02-31 is accepted
    /// even though February has no 31st.
    /// </summary>
    [Theory]
    [InlineData("2024-02-31", true)]
    [InlineData("1899-12-31", false)]
    [InlineData("3000-01-01", false)]
    [InlineData("2024-13-01", false)]
    [InlineData("2024-01-00", false)]
    [InlineData("+024-01-01", false)]
    [InlineData("2024-1-01", false)]
    [InlineData("2024-01-01-01", false)]
    public void IsDayTakesWellFormedDaysOnly(string text, bool day) =>
        Assert.Equal(day, Route.IsDay(text));
}
