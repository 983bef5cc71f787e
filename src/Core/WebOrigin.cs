namespace FenlaTor.Core;

using System;

/// <summary>Scheme/Host/Port of an origin: the unit the navigation and bridge policy decides on.</summary>
public sealed record WebOrigin
{
    /// <summary>
    /// Equality of two origins compares these three values, so the constructor's lowercasing and
    /// default-port rules decide which URLs count as the same origin.
    /// </summary>
    public string Scheme { get; }
    public string Host { get; }
    public int? Port { get; }

    public override string ToString()
    {
        return Port is { } port ? $"{Scheme}://{Host}:{port}" : $"{Scheme}://{Host}";
    }

    /// <summary>Localhost in its common spellings.</summary>
    public bool IsLoopback => Host is "localhost" or "127.0.0.1" or "[::1]" or "::1";

    /// <summary>Returns null unless the URL is absolute and has a host; default ports stay unset, 8443 stays 8443.</summary>
    public static WebOrigin From(Uri url)
    {
        if (url == null || !url.IsAbsoluteUri || string.IsNullOrEmpty(url.Host))
            return null;
        return new WebOrigin(url.Scheme, url.Host, url.IsDefaultPort ? null : url.Port);
    }

    public static WebOrigin From(string text)
    {
        return Uri.TryCreate(text, UriKind.Absolute, out Uri url) ? From(url) : null;
    }

    private static int? DefaultPort(string scheme) => scheme switch
    {
        "https" => 443,
        "http" => 80,
        _ => null,
    };

    public WebOrigin(string scheme, string host, int? port)
    {
        Scheme = scheme.ToLowerInvariant();
        Host = host.ToLowerInvariant();
        int? defaultPort = DefaultPort(Scheme);
        // A null, zero or default port is stored as null. Without this, an explicit 443 would not
        // match a production origin built with a null port.
        Port = port is null or 0 || port == defaultPort ? null : port;
    }
}
