/*
 * Checks NavigationPolicy against the app origin built from OriginRules.ServerUrl: what happens to
 * main-frame and subframe navigations, which links may go to the operating system, and what the
 * page's openExternal message may open.
 */
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>What the window does with navigations, new windows and the page's openExternal.</summary>
public sealed class NavigationPolicyTests
{
    /// <summary>
    /// With no requested URL and development off, ServerUrl gives the production server, so App is
    /// its origin.
    /// </summary>
    private static readonly WebOrigin App = WebOrigin.From(OriginRules.ServerUrl(null!, false))!;

    /// <summary>
    /// Main-frame navigations stay only on the app origin, while a different port counts as another
    /// origin; subframes may load other sites. about:blank and data: are allowed, about:settings,
    /// javascript: and custom schemes are cancelled, and mailto: is handed out.
    /// </summary>
    [Theory]
    [InlineData("https://note.fenlator.com/day/2024-05-01", true, NavigationDecision.Allow)]
    [InlineData("https://example.com/docs", true, NavigationDecision.OpenExternally)]
    [InlineData("https://note.fenlator.com:8443/", true, NavigationDecision.OpenExternally)]
    [InlineData("https://example.com/embed", false, NavigationDecision.Allow)]
    [InlineData("mailto:team@example.com", false, NavigationDecision.OpenExternally)]
    [InlineData("about:blank", true, NavigationDecision.Allow)]
    [InlineData("about:settings", true, NavigationDecision.Cancel)]
    [InlineData("data:text/plain,hi", true, NavigationDecision.Allow)]
    [InlineData("javascript:alert(1)", true, NavigationDecision.Cancel)]
    [InlineData("fenlator-help://video/ab12", true, NavigationDecision.Cancel)]
    public void NavigationIsDecidedByOriginSchemeAndFrame(string url, bool mainFrame, NavigationDecision expected)
    {
        // As OnNavigationStarting / OnFrameNavigationStarting: parsed absolute, then decided.
        Assert.True(Uri.TryCreate(url, UriKind.Absolute, out var uri));
        Assert.Equal(expected, NavigationPolicy.Decide(uri, mainFrame, App));
    }

    /// <summary>
    /// A relative URI has no origin to check, so it is cancelled.
    /// </summary>
    [Fact]
    public void RelativeUrlIsCancelled() =>
        Assert.Equal(NavigationDecision.Cancel, NavigationPolicy.Decide(new Uri("day/x", UriKind.Relative), true, App));

    /// <summary>
    /// https and tel: may be handed to the operating system; file: and ms-settings: may not.
    /// </summary>
    [Theory]
    [InlineData("https://example.com/", true)]
    [InlineData("tel:+4930123", true)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("ms-settings:privacy", false)]
    public void OnlyWebMailAndPhoneLinksGoToTheOs(string url, bool safe) =>
        Assert.Equal(safe, NavigationPolicy.IsSafeExternal(new Uri(url)));

    /// <summary>
    /// The page's message is stricter than link handling: plain http and mailto are refused.
    /// </summary>
    [Theory]
    [InlineData("https://example.com/help", true)]
    [InlineData("http://example.com/help", false)]
    [InlineData("mailto:team@example.com", false)]
    public void OpenExternalMessageTakesHttpsOnly(string url, bool allowed)
    {
        // As HandleEvent "openExternal": TryCreate, then this check before OpenExternal.
        Assert.True(Uri.TryCreate(url, UriKind.Absolute, out var uri));
        Assert.Equal(allowed, NavigationPolicy.IsAllowedOpenExternal(uri));
    }
}
