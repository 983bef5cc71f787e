/*
 * Checks which page origins OriginRules lets reach the bridge, which server URL the window loads
 * in development and production, and how WebOrigin normalises scheme, host and port before
 * comparing.
 */
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>Which pages reach the bridge, and which server the window loads.</summary>
public sealed class OriginRulesTests
{
    /// <summary>
    /// Every source is checked as the main frame, so only the origin decides.
    /// </summary>
    private static bool SourceAllowed(OriginRules rules, string source) =>
        rules.BridgeAllowed(WebOrigin.From(source), isMainFrame: true);

    [Fact]
    public void ProductionPageReachesTheBridgeAndOthersDoNot()
    {
        var rules = new OriginRules(OriginRules.Production, allowDevelopment: false);

        Assert.True(SourceAllowed(rules, "https://note.fenlator.com/day/2024-05-01"));
        // A host that merely starts with the production host is a different origin.
        Assert.False(SourceAllowed(rules, "https://note.fenlator.com.example.com/"));
        Assert.False(SourceAllowed(rules, "http://note.fenlator.com/"));
        Assert.False(SourceAllowed(rules, "http://localhost:5173/"));
        Assert.False(SourceAllowed(rules, "not a url"));
        // Even the production origin is refused in a subframe.
        Assert.False(rules.BridgeAllowed(OriginRules.Production, isMainFrame: false));
    }

    [Theory]
    [InlineData("http://localhost:5173/", true)]
    [InlineData("http://127.0.0.1:8080/x", true)]
    [InlineData("https://localhost:5173/", false)]
    [InlineData("http://[::1]:5173/", false)]
    [InlineData("http://192.168.1.4:5173/", false)]
    public void DevelopmentAddsPlainLoopbackHttp(string source, bool allowed)
    {
        var rules = new OriginRules(WebOrigin.From("http://localhost:5173")!, allowDevelopment: true);
        Assert.Equal(allowed, SourceAllowed(rules, source));
    }

    /// <summary>
    /// A loopback http URL is used only with development on, and [::1] is accepted here although
    /// the bridge refuses it; any other request falls back to production.
    /// </summary>
    [Theory]
    [InlineData("http://localhost:5173/day", true, "http://localhost:5173/")]
    [InlineData("http://[::1]:8080/", true, "http://[::1]:8080/")]
    [InlineData("http://localhost:5173/", false, "https://note.fenlator.com/")]
    [InlineData("https://localhost:5173/", true, "https://note.fenlator.com/")]
    [InlineData("http://example.com/", true, "https://note.fenlator.com/")]
    [InlineData("nonsense", true, "https://note.fenlator.com/")]
    public void ServerUrlFallsBackToProduction(string requested, bool dev, string expected) =>
        Assert.Equal(expected, OriginRules.ServerUrl(requested, dev).AbsoluteUri);

    [Fact]
    public void OriginsCompareByNormalisedSchemeHostAndPort()
    {
        Assert.Equal(new WebOrigin("http", "x", null), new WebOrigin("HTTP", "X", 80));
        Assert.Equal(new WebOrigin("https", "x", null), new WebOrigin("https", "x", 0));
        Assert.NotEqual(WebOrigin.From("http://x:443/"), WebOrigin.From("https://x/"));
        Assert.Equal("https://note.fenlator.com:8443", WebOrigin.From("https://Note.fenlator.com:8443/a")!.ToString());
        Assert.Null(WebOrigin.From("file:///tmp/x"));
        Assert.Null(WebOrigin.From((Uri)null!));
    }
}
