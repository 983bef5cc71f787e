namespace FenlaTor.Core;

/// <summary>Desktop-side checks on the provider sign-in a web app asked the desktop to drive.
/// The desktop re-verifies every claim rather than trusting the web app's say-so.</summary>
public static class ProviderSignIn
{
    public const string CallbackScheme = "fenlator";

    /// <summary>The three OAuth providers. Anything else is refused,
    /// not patched over.</summary>
    public static readonly IReadOnlySet<string> Providers =
        new HashSet<string> { "apple", "google", "microsoft" };

    /// <summary>Validates a URL the web app asked us to open before handing it to the system
    /// browser: the app's own origin, the provider's own start endpoint (never the site root),
    /// the app's client id and challenge present and well-formed (no embedded credentials,
    /// no fragment). Returns null when anything doesn't check out.</summary>
    public static Uri? StartUrl(string? text, string? provider, WebOrigin appOrigin)
    {
        // Provider is checked first, because it is concatenated into the expected path below.
        if (provider is null || !Providers.Contains(provider)) return null;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var url)) return null;
        // The URL must point at the app's own origin; a link to any other host is refused even
        // with the right path.
        if (WebOrigin.From(url) != appOrigin) return null;
        // Exact, case-sensitive path match: no trailing slash, extra segments or other provider's
        // endpoint.
        if (url.AbsolutePath != "/api/v1/auth/sso/" + provider + "/start") return null;
        // Credentials or a fragment in the URL are refused outright, even when everything else
        // matches.
        if (url.UserInfo.Length > 0 || url.Fragment.Length > 0) return null;
        // Query pairs are split on the first "=" only; pairs with no "=" are dropped, and values
        // are compared undecoded.
        var parts = url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2, StringSplitOptions.None)).Where(p => p.Length == 2).ToList();
        bool hasClient = parts.Any(p => p[0] == "client" && p[1] == "app");
        // The challenge must be exactly 43 characters; its content is not checked beyond that.
        bool hasChallenge = parts.Any(p => p[0] == "challenge" && p[1].Length == 43);
        if (!hasClient || !hasChallenge) return null;
        return url;
    }

    /// <summary>fenlator://sign-in?... — the desktop's own callback entry, with a query and of
    /// bounded length.</summary>
    public static bool IsReturn(string? text)
    {
        // The length cap is checked before parsing, so an oversized string is never parsed; a bare
        // "?" does not count as a query.
        return text is { Length: <= 1024 }
            && Uri.TryCreate(text, UriKind.Absolute, out var url)
            && url.Scheme.Equals(CallbackScheme, StringComparison.OrdinalIgnoreCase)
            && url.Host.Equals("sign-in", StringComparison.OrdinalIgnoreCase)
            && url.Query.Length > 1;
    }
}
