using FenlaTor.Core;

namespace FenlaTor.AudioHelper;

/// <summary>Facts about the engine that do not depend on a host.</summary>
public static class HelperInfo
{
    /// <summary>The engine assembly's version: the standalone build has no other.</summary>
    public static string Version { get; } = typeof(HelperInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The FenlaTor sites every build trusts without being told.</summary>
    public static IReadOnlyList<string> BuiltInOrigins { get; } = ["https://note.fenlator.com"];
}

/// <summary>Whether a page's origin is one of a list of trusted ones.</summary>
public static class OriginPolicy
{
    /// <summary>
    /// Compared as <see cref="WebOrigin"/> values, so case and an explicit default port don't
    /// make a trusted site look foreign.
    /// </summary>
    public static bool IsAllowed(string origin, IReadOnlyList<string> builtIn)
    {
        var page = WebOrigin.From(origin);
        return page != null && builtIn.Any(o => page.Equals(WebOrigin.From(o)));
    }
}

/// <summary>
/// The standalone helper's profile. Its settings store belongs to that program, which is not
/// part of this code base; here it is the default port and the built-in origins.
/// </summary>
public sealed class HelperSettings
{
    public static HelperSettings Current { get; } = new();

    public int Port { get; } = 52849;

    public bool IsOriginAllowed(string origin) => OriginPolicy.IsAllowed(origin, HelperInfo.BuiltInOrigins);
}
