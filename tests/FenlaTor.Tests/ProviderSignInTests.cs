using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>The checks ProviderSignInFlow makes on a sign-in start URL and on the returning link.</summary>
public sealed class ProviderSignInTests
{
    /// <summary>
    /// 43 characters. The "C1" case below makes the challenge 44 long, and that is refused.
    /// </summary>
    private static readonly string Challenge = new('c', 43);
    private static readonly string Start = "https://note.fenlator.com/api/v1/auth/sso/google/start?client=app&challenge=" + Challenge;

    [Fact]
    public void WellFormedStartUrlIsOpened() =>
        Assert.Equal(new Uri(Start), ProviderSignIn.StartUrl(Start, "google", OriginRules.Production));

    /// <summary>
    /// Refused cases, in order: a provider other than google, no provider, a foreign host, a
    /// trailing slash, user info, a fragment, client=web, a 44-character challenge, a client with
    /// no value, and text that is not a URL.
    /// </summary>
    [Theory]
    [InlineData("github", "")]
    [InlineData(null, "")]
    [InlineData("apple", "")]
    [InlineData("google", "https://example.com/api/v1/auth/sso/google/start?client=app&challenge=C")]
    [InlineData("google", "https://note.fenlator.com/api/v1/auth/sso/google/start/?client=app&challenge=C")]
    [InlineData("google", "https://u:p@note.fenlator.com/api/v1/auth/sso/google/start?client=app&challenge=C")]
    [InlineData("google", "https://note.fenlator.com/api/v1/auth/sso/google/start?client=app&challenge=C#x")]
    [InlineData("google", "https://note.fenlator.com/api/v1/auth/sso/google/start?client=web&challenge=C")]
    [InlineData("google", "https://note.fenlator.com/api/v1/auth/sso/google/start?client=app&challenge=C1")]
    [InlineData("google", "https://note.fenlator.com/api/v1/auth/sso/google/start?client&challenge=C")]
    [InlineData("google", "not a url")]
    public void AnythingOffTheExpectedShapeIsRefused(string? provider, string url)
    {
        // An empty url stands for the good one, so the provider alone is what is wrong.
        var text = url.Length == 0 ? Start : url.Replace("=C", "=" + Challenge);
        Assert.Null(ProviderSignIn.StartUrl(text, provider, OriginRules.Production));
    }

    [Theory]
    [InlineData("fenlator://sign-in?code=abc", true)]
    [InlineData("FENLATOR://Sign-In?code=abc", true)]
    [InlineData("fenlator://sign-in", false)]
    [InlineData("fenlator://sign-in?", false)]
    [InlineData("fenlator://other?code=abc", false)]
    [InlineData("https://sign-in?code=abc", false)]
    [InlineData(null, false)]
    public void ReturnLinkIsOurSchemeSignInHostWithAQuery(string? link, bool ok) =>
        Assert.Equal(ok, ProviderSignIn.IsReturn(link));

    [Fact]
    public void OverlongReturnLinkIsRefused() =>
        Assert.False(ProviderSignIn.IsReturn("fenlator://sign-in?code=" + new string('a', 1001)));
}
