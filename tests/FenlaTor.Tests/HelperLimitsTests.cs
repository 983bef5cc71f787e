/*
 * Table-driven checks of the Host and Origin filters in HelperLimits, and of OriginPolicy matching
 * an origin against the built-in trusted list.
 */
using FenlaTor.AudioHelper;

namespace FenlaTor.Tests;

/// <summary>The Host and Origin checks every browser connection passes, and origin trust.</summary>
public sealed class HelperLimitsTests
{
    /// <summary>
    /// Only a loopback name passes, in any case; a port may follow once but must not be empty, and
    /// a loopback address used as the start of a longer name is refused.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1:52849", true)]
    [InlineData("LocalHost", true)]
    [InlineData("127.0.0.1.evil.example:52849", false)]
    [InlineData("localhost:", false)]
    [InlineData("localhost:52849:1", false)]
    [InlineData("rebound.example:52849", false)]
    public void HostMustBeALoopbackName(string host, bool allowed) =>
        Assert.Equal(allowed, HelperLimits.HostAllowed(host));

    /// <summary>
    /// Only a bare scheme, host and optional port passes; https is accepted, plain http only for
    /// localhost here, while a trailing slash, user info, the literal "null", empty text and other
    /// schemes fail.
    /// </summary>
    [Theory]
    [InlineData("https://note.fenlator.com", true)]
    [InlineData("http://localhost:3000", true)]
    [InlineData("http://note.fenlator.com", false)]
    [InlineData("null", false)]
    [InlineData("", false)]
    [InlineData("https://note.fenlator.com/", false)]
    [InlineData("https://user@note.fenlator.com", false)]
    [InlineData("chrome-extension://abcdef", false)]
    public void OriginMustBeAWellFormedSecureOrLoopbackOrigin(string origin, bool allowed) =>
        Assert.Equal(allowed, HelperLimits.OriginAllowed(origin));

    /// <summary>
    /// Matching ignores host case and an explicit 443 on https, but a different port, scheme, or
    /// longer host that starts with a trusted one fails.
    /// </summary>
    [Theory]
    [InlineData("https://NOTE.fenlator.com:443", true)]
    [InlineData("https://note.fenlator.com:8443", false)]
    [InlineData("http://note.fenlator.com", false)]
    [InlineData("https://note.fenlator.com.evil.example", false)]
    [InlineData("not an origin", false)]
    public void TrustComparesOriginsAsWebOriginsDo(string origin, bool allowed) =>
        Assert.Equal(allowed, OriginPolicy.IsAllowed(origin, HelperInfo.BuiltInOrigins));
}
