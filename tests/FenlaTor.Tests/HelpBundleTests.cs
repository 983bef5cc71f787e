using System.Text.Json.Nodes;
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>The bundled help: the manifest reply, the fenlator-help video lookup and the Range replies.</summary>
public sealed class HelpBundleTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("help-").FullName;
    private readonly string _root;
    private readonly string _intro;

    public HelpBundleTests()
    {
        _root = Directory.CreateDirectory(Path.Combine(_dir, "Help")).FullName;
        Directory.CreateDirectory(Path.Combine(_root, "films"));
        // HelpX shares the "Help" prefix, so a root check by plain string prefix would let
        // "../HelpX/x.mp4" through. The reply test expects that topic to lose its video.
        Directory.CreateDirectory(Path.Combine(_dir, "HelpX"));
        _intro = Path.Combine(_root, "films", "intro.mp4");
        // Each byte is its offset mod 256, so bytes 100–199 read back as 100–199. The 1000-byte
        // size is the one the Range cases assume.
        File.WriteAllBytes(_intro, Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray());
        File.WriteAllText(Path.Combine(_root, "films", "tour.webm"), "w");
        File.WriteAllText(Path.Combine(_dir, "outside.mp4"), "o");
        File.WriteAllText(Path.Combine(_dir, "HelpX", "x.mp4"), "x");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private HelpBundle Bundle(params JsonObject?[] topics)
    {
        // The manifest is rewritten before each HelpBundle is built, so each bundle sees only the
        // topics given here.
        File.WriteAllText(Path.Combine(_root, "topics.json"), new JsonObject { ["topics"] = new JsonArray(topics) }.ToJsonString());
        return new HelpBundle(_root);
    }

    private static JsonObject Topic(string title, string id, string file, JsonNode? seconds = null) =>
        new() { ["title"] = title, ["video"] = new JsonObject { ["id"] = id, ["file"] = file, ["seconds"] = seconds } };

    [Fact]
    public void ReplyListsTopicsInOrderWithOnlyResolvedFilms()
    {
        // One topic per case: negative seconds, escaping the root, escaping into a sibling folder,
        // an id that is refused, a file that doesn't exist, and no video at all.
        var help = Bundle(
            Topic("Start", "a1", "films/intro.mp4", 42),
            Topic("Tour", "0b-2", "films/tour.webm", -5),
            Topic("Escape", "c3", "../outside.mp4"),
            Topic("Sibling", "c4", "../HelpX/x.mp4"),
            Topic("Bad id", "zz", "films/intro.mp4"),
            Topic("Missing", "d5", "films/none.mp4"),
            new JsonObject { ["title"] = "Text only" });

        var reply = help.Reply();
        var topics = reply["topics"]!.AsArray();

        Assert.True(help.Available);
        Assert.Equal(["Start", "Tour", "Escape", "Sibling", "Bad id", "Missing", "Text only"], topics.Select(t => (string)t!["title"]!));
        // The reply carries an id, a MIME type and a fenlator-help URL, never the file path.
        Assert.Equal("""{"id":"a1","type":"video/mp4","url":"fenlator-help://video/a1","seconds":42}""", topics[0]!["video"]!.ToJsonString());
        Assert.Null(topics[1]!["video"]!["seconds"]);
        Assert.All(topics.Skip(2), t => Assert.Null(t!["video"]));
        // The videos map is keyed in ordinal order, so "0b-2" comes before "a1" whatever the topic
        // order.
        Assert.Equal("""{"0b-2":"fenlator-help://video/0b-2","a1":"fenlator-help://video/a1"}""", reply["videos"]!.ToJsonString());
        Assert.DoesNotContain("films/", reply.ToJsonString());
    }

    /// <summary>
    /// Scheme and host match without case and a trailing slash is allowed. Only ids in the map
    /// resolve, so a path sent as an id, or an unknown id, gives null.
    /// </summary>
    [Theory]
    [InlineData("fenlator-help://video/a1", true)]
    [InlineData("FENLATOR-HELP://video/a1/", true)]
    [InlineData("fenlator-help://other/a1", false)]
    [InlineData("https://video/a1", false)]
    [InlineData("fenlator-help://video/films%2Fintro.mp4", false)]
    [InlineData("fenlator-help://video/ff", false)]
    public void VideoUrlResolvesOnlyThroughTheMap(string url, bool found) =>
        Assert.Equal(found ? _intro : null, Bundle(Topic("Start", "a1", "films/intro.mp4")).VideoFile(url));

    [Theory]
    [InlineData(null)]
    [InlineData("{\"topics\":[]}")]
    [InlineData("{\"topics\":")]
    [InlineData("[1]")]
    public void MissingOrMalformedManifestLeavesHelpUnavailable(string? manifest)
    {
        if (manifest != null)
        {
            File.WriteAllText(Path.Combine(_root, "topics.json"), manifest);
        }
        var help = new HelpBundle(_root);

        Assert.False(help.Available);
        Assert.Equal("""{"topics":[],"videos":{}}""", help.Reply().ToJsonString());
        // A null root is unavailable too.
        Assert.False(new HelpBundle(null).Available);
    }

    [Theory]
    [InlineData("a/b.WEBM", "video/webm")]
    [InlineData("a.vtt", "text/vtt")]
    [InlineData("a.mov", "video/mp4")]
    public void MimeTypeFollowsExtension(string file, string mime) => Assert.Equal(mime, HelpBundle.MimeType(file));

    /// <summary>
    /// Against 1000 bytes: a suffix "-100" means the last 100 (900–999), an end past the size
    /// clamps to 999, and "-5000" clamps to 0. A start at or past the size, a reversed range, "-0",
    /// several ranges or another unit give null.
    /// </summary>
    [Theory]
    [InlineData("bytes=0-99", 0L, 99L)]
    [InlineData("bytes=900-", 900L, 999L)]
    [InlineData("bytes=10-5000", 10L, 999L)]
    [InlineData("bytes=-100", 900L, 999L)]
    [InlineData("bytes=-5000", 0L, 999L)]
    [InlineData("bytes=1000-", null, null)]
    [InlineData("bytes=5-3", null, null)]
    [InlineData("bytes=-0", null, null)]
    [InlineData("bytes=0-1,5-6", null, null)]
    [InlineData("bytes=1-2-3", null, null)]
    [InlineData("bytes=a-", null, null)]
    [InlineData("bytes=0-z", null, null)]
    [InlineData("items=0-99", null, null)]
    public void RangeHeaderIsReadAgainstTheFileSize(string? header, long? start, long? end) =>
        Assert.Equal(start is null ? null : (start.Value, end!.Value), HelpBundle.ParseRange(header, 1000));

    [Fact]
    public void RangeStreamServesTheAskedBytesOfTheFile()
    {
        // As MainWindow.OnHelpRequested: ParseRange, then a RangeStream over the opened file.
        var (start, end) = HelpBundle.ParseRange("bytes=100-199", new FileInfo(_intro).Length)!.Value;
        var file = new FileStream(_intro, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        // The end is inclusive, so the length is 199 - 100 + 1 = 100.
        using var stream = new RangeStream(file, start, end - start + 1);
        var all = new MemoryStream();
        stream.CopyTo(all);

        Assert.Equal(100, stream.Length);
        Assert.Equal(Enumerable.Range(100, 100).Select(i => (byte)i), all.ToArray());
        // Reading at the end of the range returns 0, not bytes past 199.
        Assert.Equal(0, stream.Read(new byte[4], 0, 4));

        // End is the range's end, not the file's: 100 - 10 = 90.
        Assert.Equal(90, stream.Seek(-10, SeekOrigin.End));
        var tail = new byte[50];
        // Asking for 50 bytes near the end yields only the 10 left in the range.
        Assert.Equal(10, stream.Read(tail, 0, 50));
        Assert.Equal(199, tail[9]);

        stream.Seek(-5, SeekOrigin.Current);
        Assert.Equal(95, stream.Position);
        // A negative position clamps to 0, and a seek past the end clamps to Length.
        stream.Position = -3;
        Assert.Equal(0, stream.Position);
        Assert.Equal(100, stream.Seek(500, SeekOrigin.Begin));

        stream.Dispose();
        // Disposing the RangeStream disposes the FileStream it wraps.
        Assert.False(file.CanRead);
    }

    [Fact]
    public void EmptyFileIsServedWholeAsNothing()
    {
        var empty = Path.Combine(_root, "films", "empty.mp4");
        File.WriteAllBytes(empty, []);
        // No range fits an empty file, so the caller falls back to the whole file: 0 bytes.
        var (start, end) = HelpBundle.ParseRange("bytes=0-", 0) ?? (0L, -1L);
        using var stream = new RangeStream(File.OpenRead(empty), start, end - start + 1);

        Assert.Equal((0L, 0), (stream.Length, stream.Read(new byte[4], 0, 4)));
    }
}
