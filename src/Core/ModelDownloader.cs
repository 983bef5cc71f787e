using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace FenlaTor.Core;

/// <summary>Downloading or verifying models failed; the message is for a person.</summary>
public sealed class ModelDownloadException : Exception
{
    public ModelDownloadException(string message)
        : base(message) { }
}

/// <summary>
/// Downloads the speech models, verifying every file against its size and
/// SHA-256 and publishing nothing under the final name until both match.
/// </summary>
public sealed class ModelDownloader(HttpClient http)
{
    /// <summary>
    /// HttpClient over a socket handler: automatic decompression off (the
    /// payloads are hashed as received, and a transparent decompressor would
    /// hash bytes other than the ones the checksum is for), cookies off (a
    /// redirect into another origin must not carry a cookie jar), and a
    /// connect timeout and pooled-connection lifetime of their own.
    /// </summary>
    public static HttpClient CreateClient(string userAgent)
    {
        HttpClient http = new(
            new SocketsHttpHandler
            {
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.None,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectTimeout = TimeSpan.FromSeconds(30),
            }
        );
        // Whole-transfer cap, generous enough for the largest model on a slow
        // connection.
        http.Timeout = TimeSpan.FromHours(1);
        http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        return http;
    }

    /// <summary>
    /// The bytes <see cref="EnsureAsync"/> would still have to fetch to make
    /// <paramref name="sets"/>' files complete under <paramref name="modelsDir"/>:
    /// a file that's there at the right size counts as done, the same test
    /// <see cref="EnsureAsync"/> uses to skip it.
    /// </summary>
    public static long MissingBytes(IEnumerable<ModelSet> sets, string modelsDir) =>
        sets.SelectMany(s => s.Files.Select(f => (Set: s, File: f)))
            .Where(x =>
                !HasSize(Path.Combine(SpeechModels.Directory(x.Set, modelsDir), x.File.Name), x.File.Bytes)
            )
            .Sum(x => x.File.Bytes);

    /// <summary>A file that's there and the size it should be (the <see cref="EnsureAsync"/> test for whether there's anything to do).</summary>
    private static bool HasSize(string path, long bytes) => File.Exists(path) && new FileInfo(path).Length == bytes;

    private sealed record Item(Uri Url, string Dest, ModelFile File);

    private HttpClient _http = http;

    /// <summary>
    /// Downloads everything `sets` needs that isn't already there, at its final path under each set's directory under
    /// <paramref name="modelsDir" />. `progress` is 0..1 over whole bytes:
    /// files that are already there and the right size are skipped without a request.
    /// </summary>
    public async Task EnsureAsync(
        IEnumerable<ModelSet> sets,
        string baseUrl,
        string modelsDir,
        IProgress<double>? progress = null,
        CancellationToken ct = default
    )
    {
        var work = new List<Item>();
        foreach (var set in sets)
        {
            var dir = SpeechModels.Directory(set, modelsDir);
            foreach (var file in set.Files)
            {
                var url =
                    SpeechModels.Url(baseUrl, set, file)
                    ?? throw new ModelDownloadException("The speech models' address isn't valid.");
                work.Add(new(url, Path.Combine(dir, file.Name), file));
            }
        }
        // A file of the right size is skipped without its hash being checked; Verify is what reads
        // the contents.
        var todo = work.Where(i => !HasSize(i.Dest, i.File.Bytes)).ToList();
        if (todo.Count == 0)
        {
            return;
        }
        // The total is a double so the progress divisions are floating-point rather than integer.
        var total = todo.Sum(i => (double)i.File.Bytes);
        long done = 0;
        var lastReport = DateTime.MinValue;
        foreach (var item in todo)
        {
            ct.ThrowIfCancellationRequested();
            _ = Directory.CreateDirectory(Path.GetDirectoryName(item.Dest)!);
            var tmp = item.Dest + ".part";
            try
            {
                // ResponseHeadersRead streams the body straight to disk instead of buffering a
                // whole model in memory.
                using var response = await _http.GetAsync(
                    item.Url,
                    HttpCompletionOption.ResponseHeadersRead,
                    ct
                ).ConfigureAwait(false);
                // Only 200 is accepted; any other status, including a partial-content reply, would
                // not be the whole file the checksum covers.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new ModelDownloadException($"The speech model download failed (HTTP {(int)response.StatusCode}).");
                }
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long got = 0;
                await using (Stream input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await using (FileStream output = new(
                    tmp,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 1 << 20,
                    useAsync: true
                ))
                {
                    var buffer = new byte[1 << 20];
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        got += read;
                        // Stopping the moment the count passes the expected size caps the disk
                        // used by a server that sends more than it should.
                        if (got > item.File.Bytes)
                        {
                            throw new ModelDownloadException($"A downloaded speech model file ({item.File.Name}) is larger than expected.");
                        }
                        sha.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        if (progress is not null)
                        {
                            var now = DateTime.UtcNow;
                            // Reports are limited to one every 200 ms so a fast download doesn't
                            // flood the progress handler.
                            if (now - lastReport > TimeSpan.FromMilliseconds(200))
                            {
                                lastReport = now;
                                // done counts only whole files already moved into place, and got
                                // counts this file's bytes; Min keeps rounding from reporting past
                                // 1.
                                progress.Report(Math.Min(1, (done + got) / total));
                            }
                        }
                    }
                }
                var checksum = Convert.ToHexStringLower(sha.GetHashAndReset());
                // Size and hash are both checked because a stream that ends early also hashes to
                // the wrong value; either mismatch leaves only the .part file, which is deleted in
                // finally.
                if (got != item.File.Bytes || checksum != item.File.Sha256)
                {
                    throw new ModelDownloadException($"A downloaded speech model file ({item.File.Name}) didn't match its checksum.");
                }
                // Visible under its name only once it's right.
                File.Move(tmp, item.Dest, overwrite: true);
                done += item.File.Bytes;
                progress?.Report(Math.Min(1, done / total));
            }
            finally
            {
                // After a successful move the .part file is gone, so this cleanup only runs after
                // a failure or cancellation.
                if (File.Exists(tmp))
                {
                    try
                    {
                        File.Delete(tmp);
                    }
                    catch (IOException)
                    {
                        // nothing reasonable to do
                    }
                }
            }
        }
    }

    /// <summary>
    /// Whether every file under <paramref name="modelsDir" /> for `sets` is the right size and checksum, null if it is (or a
    /// plain-words description of the first thing that isn't).
    /// </summary>
    public static string? Verify(IEnumerable<ModelSet> sets, string modelsDir)
    {
        foreach (var set in sets)
        {
            foreach (var file in set.Files)
            {
                var path = Path.Combine(SpeechModels.Directory(set, modelsDir), file.Name);
                if (!HasSize(path, file.Bytes))
                {
                    return $"{set.RelativeDir}{file.Name} is missing or the wrong size";
                }
                using FileStream read = File.OpenRead(path);
                if (SpeechModels.Sha256Hex(read) != file.Sha256)
                {
                    return $"{set.RelativeDir}{file.Name} doesn't match its SHA-256";
                }
            }
        }
        return null;
    }
}
