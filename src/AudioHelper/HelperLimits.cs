namespace FenlaTor.AudioHelper;

/// <summary>The checks every connection passes before the WebSocket handshake.</summary>
public static class HelperLimits
{
    /// <summary>
    /// Only the loopback names, with an optional port. A page on a rebound DNS name reaches
    /// 127.0.0.1 too, but its browser sends that name as Host, so it is refused here.
    /// </summary>
    public static bool HostAllowed(string hostHeader)
    {
        var colon = hostHeader.IndexOf(':');
        var name = colon < 0 ? hostHeader : hostHeader[..colon];
        if (colon >= 0)
        {
            var port = hostHeader[(colon + 1)..];
            if (port.Length is 0 or > 5 || !port.All(char.IsAsciiDigit)) return false;
        }
        return name == "127.0.0.1" || name.Equals("localhost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A serialized origin as a browser sends it: https, or http on a loopback host, with no
    /// path, query or user info. "null" (an opaque origin, or what the header reader writes
    /// for a doubled Origin) never passes. Whether the site is trusted is decided elsewhere.
    /// </summary>
    public static bool OriginAllowed(string origin)
    {
        if (origin.Length > 255 || !Uri.TryCreate(origin, UriKind.Absolute, out var url)) return false;
        if (url.Scheme != Uri.UriSchemeHttps && !(url.Scheme == Uri.UriSchemeHttp && url.IsLoopback)) return false;
        return url.UserInfo.Length == 0 && origin == url.GetLeftPart(UriPartial.Authority);
    }
}

/// <summary>
/// The pass a page may have to show before it starts a capture. Nothing in this code base
/// issues a pass or holds what would verify one (the page the standalone helper is launched
/// for brings it), so no origin requires one here and none can be confirmed.
/// </summary>
public static class HelperPass
{
    public static bool Required(string origin) => false;

    /// <summary>Null when the pass is good; "missing" when there is none; else why it failed.</summary>
    public static string? Check(string? pass, string origin) =>
        string.IsNullOrEmpty(pass) ? "missing" : "unverifiable";
}
