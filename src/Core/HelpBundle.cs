using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenlaTor.Core;

/// <summary>
/// The in-app Help bundle: the topics manifest read from one local content
/// root, and the produced videos it maps. The reply gives the renderer the
/// stored topics in manifest order plus the video id mapping.
///
/// fenlator-help://video/&lt;hex-id&gt; resolves ONLY through the manifest's
/// video map, with zero path interpretation, and only to files inside Root.
/// </summary>
public sealed class HelpBundle
{
    public const string Scheme = "fenlator-help";
    readonly Dictionary<string, string> _videoFiles = new();
    readonly JsonArray? _topics;

    public string? Root { get; }

    /// <summary>True when the bundle carries a well-formed manifest.</summary>
    public bool Available => _topics is not null;

    /// <summary>The number of produced videos resolvable through the map.</summary>
    public int VideoCount => _videoFiles.Count;

    /// <summary>
    /// A null root, a missing file or a manifest with no topics leaves Available false and the
    /// video map empty.
    /// </summary>
    public HelpBundle(string? root)
    {
        Root = root;
        if (root is null)
        {
            return;
        }
        try
        {
            var path = Path.Combine(root, "topics.json");
            if (!File.Exists(path))
            {
                return;
            }
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject m
                || m["topics"] is not JsonArray topics || topics.Count == 0)
            {
                return;
            }
            _topics = topics;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An absent or malformed bundle is a Help absence, never a crash.
            return;
        }

        // The trailing separator stops a sibling such as "HelpX" from matching a root of "Help".
        var rootSlash = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var topic in _topics.OfType<JsonObject>())
        {
            if (topic["video"] is not JsonObject { } video
                || video.Str("id") is not { } id || !IsSafeId(id)
                || video.Str("file") is not { } file)
            {
                continue;
            }
            // Manifest paths use '/' and are normalised before the containment check, so
            // "../x.mp4" resolves outside Root and gets skipped.
            var resolved = Path.GetFullPath(Path.Combine(root, file.Replace('/', Path.DirectorySeparatorChar)));
            // The check is case-insensitive, in line with Windows paths. Files that do not exist
            // are left out of the map.
            if (resolved.StartsWith(rootSlash, StringComparison.OrdinalIgnoreCase) && File.Exists(resolved))
            {
                // When two topics share an id, the later one wins.
                _videoFiles[id] = resolved;
            }
        }
    }

    /// <summary>IDs are hex digits with optional dashes, at most 64 long.</summary>
    public static bool IsSafeId(string id) =>
        id.Length is > 0 and <= 64 && id.All(c => char.IsAsciiHexDigit(c) || c == '-');

    public static string VideoUrl(string id) => $"{Scheme}://video/{id}";

    /// <summary>The manifest reply the DOM consumes: topics in order with
    /// only resolvable video entries, plus the id-to-url map.</summary>
    public JsonObject Reply()
    {
        var topics = new JsonArray();
        foreach (var node in _topics ?? [])
        {
            if (node is not JsonObject topic)
            {
                continue;
            }
            // The stored manifest is never changed; each reply builds its output from clones.
            var copy = (JsonObject)topic.DeepClone();
            // A topic whose video did not resolve gets "video": null, so the page never sees a raw
            // file path.
            if (topic["video"] is JsonObject video && video.Str("id") is { } id && _videoFiles.ContainsKey(id))
            {
                var clean = new JsonObject { ["id"] = id, ["type"] = video.Str("type") ?? "video/mp4", ["url"] = VideoUrl(id) };
                // Only a positive whole number of seconds is passed on.
                if (video.Int("seconds") is > 0 and var seconds)
                {
                    clean["seconds"] = seconds;
                }
                copy["video"] = clean;
            }
            else
            {
                copy["video"] = null;
            }
            topics.Add(copy);
        }

        var videos = new JsonObject();
        // Ordinal ordering keeps the map stable from one call to the next.
        foreach (var id in _videoFiles.Keys.Order(StringComparer.Ordinal))
        {
            videos[id] = VideoUrl(id);
        }

        return new JsonObject { ["topics"] = topics, ["videos"] = videos };
    }

    /// <summary>The produced video for a scheme URL, or null. Any other host,
    /// malformed id, or unmapped id resolves to nothing.</summary>
    public string? VideoFile(string url)
    {
        // The scheme comparison is case-sensitive against Scheme, and Uri normalises the scheme to
        // lower case.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Scheme
            || uri.Host != "video")
        {
            return null;
        }
        // Only the path is used; the id still has to pass IsSafeId and appear in the map, so no
        // path from the URL ever reaches the disk.
        var id = uri.AbsolutePath.Trim('/');
        return IsSafeId(id) && _videoFiles.GetValueOrDefault(id) is { } file ? file : null;
    }

    public static string MimeType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".webm" => "video/webm",
        ".vtt" => "text/vtt",
        _ => "video/mp4",
    };

    /// <summary>
    /// RFC 7233 single-range parsing: start-end, start-, and the suffix form
    /// -N (the last N bytes, clamped to the file). Multi ranges and
    /// unsatisfiable starts return null.
    /// </summary>
    public static (long Start, long End)? ParseRange(string? range, long size)
    {
        // An empty file or several ranges give null, leaving the caller to decide how to answer.
        if (range is null || size <= 0 || !range.StartsWith("bytes=", StringComparison.Ordinal) || range.Contains(','))
        {
            return null;
        }
        var parts = range["bytes=".Length..].Split('-');
        if (parts.Length != 2)
        {
            return null;
        }
        if (parts[0].Length == 0)
        {
            // Suffix form "-N": the final N bytes, clamped to the file.
            return long.TryParse(parts[1], out var suffix) && suffix > 0
                ? (Math.Max(0, size - suffix), size - 1)
                : null;
        }
        // A start at or past the end cannot be satisfied, so with size 1000 "bytes=1000-" gives
        // null.
        if (!long.TryParse(parts[0], out var start) || start < 0 || start >= size)
        {
            return null;
        }
        long end;
        if (parts[1].Length == 0)
        {
            end = size - 1;
        }
        else if (!long.TryParse(parts[1], out end))
        {
            return null;
        }
        // An end past the file is clamped: with size 1000, "bytes=10-5000" gives (10, 999).
        end = Math.Min(end, size - 1);
        return end < start ? null : (start, end);
    }
}
