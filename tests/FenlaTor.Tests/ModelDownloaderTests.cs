using System.Net;
using System.Security.Cryptography;
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>
/// Speech model downloads as ModelStore runs them: EnsureAsync against a models host on
/// 127.0.0.1, with test sets (the real sets' sizes and hashes can't be served here).
/// </summary>
public sealed class ModelDownloaderTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, so files from one test can never satisfy another
    /// test's EnsureAsync.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fenlator-models-").FullName;
    private readonly ModelServer _server = new();
    /// <summary>
    /// One client serves every downloader a test creates, which lets a second EnsureAsync reuse the
    /// same connection setup.
    /// </summary>
    private readonly HttpClient _http = ModelDownloader.CreateClient("FenlaTor-Tests");

    /// <summary>
    /// The client goes first, then the server, whose Dispose cancels any stalled reply, and the
    /// directory is deleted last, once nothing writes into it.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>A set with one file per body, each declared at its true size and hash.</summary>
    private static ModelSet Set(string dir, params (string Name, byte[] Body)[] files) =>
        new("t", "Test", "test/", dir, files.Select(f => new ModelFile(f.Name, f.Body.Length, Sha(f.Body))).ToList());

    /// <summary>
    /// Lowercase hex, so the declared hash matches the served bytes exactly unless a test alters
    /// them.
    /// </summary>
    private static string Sha(byte[] body) => Convert.ToHexStringLower(SHA256.HashData(body));

    /// <summary>
    /// Deterministic bytes that vary per position and seed: Bytes(3, 1) gives 1, 32, 63, because (i
    /// * 31 + seed) is truncated to a byte.
    /// </summary>
    private static byte[] Bytes(int n, int seed) => Enumerable.Range(0, n).Select(i => (byte)(i * 31 + seed)).ToArray();

    /// <summary>
    /// Any *.part file anywhere below the directory counts, so an empty result means every
    /// temporary file was removed or renamed.
    /// </summary>
    private string[] Leftovers() => Directory.GetFiles(_dir, "*.part", SearchOption.AllDirectories);

    [Fact]
    public async Task FilesArriveVerifiedInPlaceAndProgressEndsAtOne()
    {
        // Three bodies of different lengths across two sets, so progress has to span files and
        // sets before it reaches 1.
        byte[] a = Bytes(3000, 1), b = Bytes(500, 2), c = Bytes(70_000, 3);
        // The downloaded paths in the asserts below are the set's "test/" prefix plus its own
        // folder, and the server paths add the "/models" part of BaseUrl in front.
        ModelSet one = Set("set-1/", ("a.bin", a), ("b.txt", b)), two = Set("set-2/", ("c.ort", c));
        _server.Serve("/models/test/set-1/a.bin", a);
        _server.Serve("/models/test/set-1/b.txt", b);
        _server.Serve("/models/test/set-2/c.ort", c);
        var progress = new Reports();

        await new ModelDownloader(_http).EnsureAsync([one, two], _server.BaseUrl, _dir, progress);

        Assert.Equal(a, File.ReadAllBytes(Path.Combine(_dir, "test", "set-1", "a.bin")));
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(_dir, "test", "set-1", "b.txt")));
        Assert.Equal(c, File.ReadAllBytes(Path.Combine(_dir, "test", "set-2", "c.ort")));
        Assert.Empty(Leftovers());
        // The last report must be exactly 1.0, not just close to it.
        Assert.Equal(1.0, progress.Values[^1]);
        Assert.All(progress.Values, v => Assert.InRange(v, 0, 1));
        // Comparing the list with its sorted copy shows progress never goes backwards; repeated
        // equal values still pass.
        Assert.Equal(progress.Values.Order(), progress.Values);
    }

    [Fact]
    public async Task ACompleteFileIsNotRequestedAgain()
    {
        byte[] a = Bytes(2000, 4), b = Bytes(1000, 5);
        var set = Set("set-1/", ("a.bin", a), ("b.bin", b));
        _server.Serve("/models/test/set-1/a.bin", a);
        _server.Serve("/models/test/set-1/b.bin", b);
        var downloader = new ModelDownloader(_http);
        await downloader.EnsureAsync([set], _server.BaseUrl, _dir);
        // Requests counts every accepted request, including 404s, so it shows exactly how many
        // fetches were made.
        Assert.Equal(2, _server.Requests);

        await downloader.EnsureAsync([set], _server.BaseUrl, _dir);
        // The second run finds both files already on disk and makes no request at all.
        Assert.Equal(2, _server.Requests);

        File.Delete(Path.Combine(_dir, "test", "set-1", "b.bin"));
        await downloader.EnsureAsync([set], _server.BaseUrl, _dir);
        // Only the deleted file is fetched again; a.bin stays untouched, so the count rises by
        // one.
        Assert.Equal(3, _server.Requests);
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(_dir, "test", "set-1", "b.bin")));
    }

    public enum Bad { WrongBytes, TooManyBytes, TooFewBytes, PartialContent }

    [Theory]
    [InlineData(Bad.WrongBytes)]
    [InlineData(Bad.TooManyBytes)]
    [InlineData(Bad.TooFewBytes)]
    [InlineData(Bad.PartialContent)]
    public async Task ABadReplyLeavesNoFileAndNoPart(Bad bad)
    {
        var good = Bytes(4096, 6);
        var set = Set("set-1/", ("a.bin", good));
        // WrongBytes inverts byte 2000, so the length still matches but the hash doesn't;
        // TooManyBytes appends a zero (4097 bytes); TooFewBytes keeps 4000; PartialContent sends
        // the right bytes with status 206.
        var served = bad switch
        {
            Bad.WrongBytes => good.Select((x, i) => i == 2000 ? (byte)~x : x).ToArray(),
            Bad.TooManyBytes => [.. good, 0],
            Bad.TooFewBytes => good[..4000],
            _ => good,
        };
        _server.Serve("/models/test/set-1/a.bin", served, bad == Bad.PartialContent ? 206 : 200);

        // Every fault must surface as ModelDownloadException rather than an HTTP or IO exception.
        await Assert.ThrowsAsync<ModelDownloadException>(() =>
            new ModelDownloader(_http).EnsureAsync([set], _server.BaseUrl, _dir));

        // Neither the target nor its .part may remain, so a later run can't mistake a bad download
        // for a finished one.
        Assert.False(File.Exists(Path.Combine(_dir, "test", "set-1", "a.bin")));
        Assert.Empty(Leftovers());
    }

    [Fact]
    public async Task CancelMidFileLeavesNoPart()
    {
        // The server sends the first 50,000 of 200,000 bytes, then waits until it is disposed or
        // ten seconds pass.
        var body = Bytes(200_000, 7);
        var set = Set("set-1/", ("a.bin", body));
        _server.Serve("/models/test/set-1/a.bin", body, stallAfter: 50_000);
        // The temporary name is the target name with ".part" appended.
        var part = Path.Combine(_dir, "test", "set-1", "a.bin.part");
        using var cts = new CancellationTokenSource();
        var partSeen = false;
        // The first report comes with the first bytes written; the rest of the body never comes.
        var progress = new Reports(_ =>
        {
            // This proves a .part file existed mid-download, so the empty Leftovers check below
            // shows real cleanup rather than a file that was never created.
            partSeen |= File.Exists(part);
            cts.Cancel();
        });

        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException; WaitAsync bounds the wait, and its TimeoutException would
        // fail the assertion.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new ModelDownloader(_http).EnsureAsync([set], _server.BaseUrl, _dir, progress, cts.Token)
                .WaitAsync(TimeSpan.FromSeconds(10)));

        Assert.True(partSeen);
        Assert.Empty(Leftovers());
        Assert.False(File.Exists(Path.Combine(_dir, "test", "set-1", "a.bin")));
    }

    [Fact]
    public async Task PlainHttpToAnotherHostIsRefusedBeforeAnyRequest()
    {
        var set = Set("set-1/", ("a.bin", Bytes(10, 8)));

        await Assert.ThrowsAsync<ModelDownloadException>(() =>
            new ModelDownloader(_http).EnsureAsync([set], "http://models.example.com/", _dir));

        // Not even the set's folders may be created, because the URL is rejected before any work
        // starts.
        Assert.Empty(Directory.GetFileSystemEntries(_dir));
    }

    [Theory]
    [InlineData("https://models.example.com/m", "https://models.example.com/m/test/set-1/a.bin")]
    [InlineData("https://models.example.com/m/", "https://models.example.com/m/test/set-1/a.bin")]
    [InlineData("http://localhost:8080", "http://localhost:8080/test/set-1/a.bin")]
    [InlineData("http://127.0.0.1:9/x/", "http://127.0.0.1:9/x/test/set-1/a.bin")]
    [InlineData("http://models.example.com/m", null)]
    [InlineData("http://[::1]:8080/", null)]
    [InlineData("https://user:pw@models.example.com/", null)]
    [InlineData("https://models.example.com/?v=1", null)]
    [InlineData("https://models.example.com/#v", null)]
    [InlineData("ftp://models.example.com/", null)]
    [InlineData("models/", null)]
    public void UrlIsHttpsOrLoopbackHttpWithPlainBase(string baseUrl, string? expected)
    {
        var set = Set("set-1/", ("a.bin", [1]));

        // The null-conditional turns a rejected base into null, so it compares equal to a null
        // expected value.
        Assert.Equal(expected, SpeechModels.Url(baseUrl, set, set.Files[0])?.AbsoluteUri);
    }

    /// <summary>Records progress as it's reported, on the reporting thread (Progress&lt;T&gt; would post it).</summary>
    private sealed class Reports(Action<double>? then = null) : IProgress<double>
    {
        /// <summary>
        /// Not locked: Report runs on the downloader's thread and the tests read Values only after
        /// EnsureAsync has finished.
        /// </summary>
        public List<double> Values { get; } = [];

        public void Report(double value)
        {
            Values.Add(value);
            then?.Invoke(value);
        }
    }

    /// <summary>
    /// A models host on 127.0.0.1: fixed bodies by path (404 otherwise), a request count, and a
    /// body that stops after some bytes until the server is disposed.
    /// </summary>
    private sealed class ModelServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Keyed by absolute URL path; the lock is needed because Serve runs on the test thread
        /// while replies read the dictionary on pool threads.
        /// </summary>
        private readonly Dictionary<string, (byte[] Body, int Status, int? StallAfter)> _files = [];
        private int _requests;

        public ModelServer()
        {
            var port = Loopback.FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // BaseUrl carries a "/models" path, which is why every registered path starts with
            // /models/.
            BaseUrl = $"http://127.0.0.1:{port}/models";
            // The accept loop runs in the background until Dispose closes the listener.
            _ = Task.Run(AcceptAsync);
        }

        public string BaseUrl { get; }

        public int Requests => Volatile.Read(ref _requests);

        public void Serve(string path, byte[] body, int status = 200, int? stallAfter = null)
        {
            lock (_files)
            {
                _files[path] = (body, status, stallAfter);
            }
        }

        private async Task AcceptAsync()
        {
            // Closing the listener makes GetContextAsync throw one of the caught exceptions, which
            // ends the loop.
            while (!_stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
                {
                    return;
                }
                // Counted on accept, before the path is looked up, so unknown paths are counted
                // too.
                Interlocked.Increment(ref _requests);
                // Each reply runs on its own task, so a stalled body doesn't block accepting later
                // requests.
                _ = Task.Run(() => ReplyAsync(context));
            }
        }

        private async Task ReplyAsync(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                (byte[] Body, int Status, int? StallAfter) file;
                lock (_files)
                {
                    if (!_files.TryGetValue(context.Request.Url!.AbsolutePath, out file))
                    {
                        response.StatusCode = 404;
                        response.Close();
                        return;
                    }
                }
                response.StatusCode = file.Status;
                // Content-Length is always the served body's full length, so a short or long body
                // is caught against the set's declared size, not by the header.
                response.ContentLength64 = file.Body.Length;
                // Sends everything at once when no stall is set; otherwise sends the first slice
                // only, e.g. 50,000 of 200,000 bytes.
                var first = file.StallAfter ?? file.Body.Length;
                await response.OutputStream.WriteAsync(file.Body.AsMemory(0, first), _stop.Token);
                // Flushing pushes the first slice to the client, so it can report progress while
                // the rest is held back.
                await response.OutputStream.FlushAsync(_stop.Token);
                if (file.StallAfter is not null)
                {
                    // Disposal cancels this delay; the cancellation exception lands in the catch
                    // below, which aborts the connection.
                    await Task.Delay(TimeSpan.FromSeconds(10), _stop.Token);
                }
                // Sends the rest; when there is no stall this slice is empty.
                await response.OutputStream.WriteAsync(file.Body.AsMemory(first), _stop.Token);
                response.Close();
            }
            catch (Exception)
            {
                // The client went away or the server stopped; drop the connection.
                response.Abort();
            }
        }

        public void Dispose()
        {
            // Cancelling first stops pending delays and writes before the listener closes and the
            // accept loop exits.
            _stop.Cancel();
            _listener.Close();
            _stop.Dispose();
        }
    }
}
