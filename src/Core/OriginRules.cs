namespace FenlaTor.Core;

using System;

/// <summary>Which origins may use the bridge.
/// Exactly the production origin, plus plain loopback http when development is allowed.</summary>
public sealed class OriginRules
{
    /// <summary>The one production origin.</summary>
    public static readonly WebOrigin Production = new("https", "note.fenlator.com", null);

    public OriginRules(WebOrigin appOrigin, bool allowDevelopment)
    {
        AppOrigin = appOrigin;
        AllowDevelopment = allowDevelopment;
    }

    public WebOrigin AppOrigin { get; }
    public bool AllowDevelopment { get; }

    /// <summary>The navigation target for a server URL: the requested one in development only, and only when it is loopback http.</summary>
    public static Uri ServerUrl(string requested, bool allowDevelopment)
    {
        // This is the fallback for every rejected request: development off, an unparsable URL, or
        // an origin that is neither production nor loopback http.
        Uri production = new("https://" + Production.Host + "/");
        WebOrigin origin = allowDevelopment ? WebOrigin.From(requested) : null;
        if (origin == null)
            return production;
        if (origin == Production)
            return production;
        if (origin.Scheme == "http" && origin.IsLoopback)
            return new Uri($"{origin}/");
        return production;
    }

    /// <summary>Main frame only.</summary>
    public bool BridgeAllowed(WebOrigin origin, bool isMainFrame)
    {
        // Subframes never reach the bridge, even on the production origin.
        if (!isMainFrame || origin == null)
            return false;
        if (origin == Production)
            return true;
        // Unlike IsLoopback, the IPv6 loopback spellings are not accepted here.
        return AllowDevelopment && origin.Scheme == "http" && origin.Host is "localhost" or "127.0.0.1";
    }
}
