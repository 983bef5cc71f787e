namespace FenlaTor.Core;

using System;

/// <summary>Explicit schemes only: every other URL is cancelled, external ones handed to the OS.</summary>
public static class NavigationPolicy
{
    private static readonly string[] ExternalSchemes = { "http", "https", "mailto", "tel" };

    public static NavigationDecision Decide(Uri url, bool isMainFrame, WebOrigin appOrigin)
    {
        if (!url.IsAbsoluteUri)
            return NavigationDecision.Cancel;
        string scheme = url.Scheme.ToLowerInvariant();
        switch (scheme)
        {
            case "about":
                // Only the standard new-document spellings: about:blank and about:srcdoc.
                return url.OriginalString is "about:blank" or "about:srcdoc"
                    ? NavigationDecision.Allow
                    : NavigationDecision.Cancel;
            case "blob":
            case "data":
                return NavigationDecision.Allow;
            case "http":
            case "https":
                // Only the main frame leaving the app origin goes to the OS. Foreign http(s)
                // subframes load in place.
                return WebOrigin.From(url) == appOrigin
                    ? NavigationDecision.Allow
                    : isMainFrame ? NavigationDecision.OpenExternally : NavigationDecision.Allow;
            case "mailto":
            case "tel":
                return NavigationDecision.OpenExternally;
            default:
                // javascript:, ms-appx:, custom protocols.
                return NavigationDecision.Cancel;
        }
    }

    /// <summary>Whether a URL may be handed to the OS.</summary>
    public static bool IsSafeExternal(Uri url)
    {
        // The span's Contains compares strings ordinally, so the scheme is lowercased first.
        return url.IsAbsoluteUri && ((ReadOnlySpan<string>)ExternalSchemes).Contains(url.Scheme.ToLowerInvariant());
    }

    /// <summary>The openExternal bridge message accepts web links only.</summary>
    public static bool IsAllowedOpenExternal(Uri url)
    {
        // Unlike IsSafeExternal, this check has no lowercasing, so the scheme must already be
        // lowercase, as Uri reports it.
        return url != null && url.IsAbsoluteUri && url.Scheme == "https" && !string.IsNullOrEmpty(url.Host);
    }
}

/// <summary>What the web view does with a navigation: let it run, stop it, or stop it and hand the URL to the OS.</summary>
public enum NavigationDecision
{
    Allow,
    Cancel,
    OpenExternally,
}
