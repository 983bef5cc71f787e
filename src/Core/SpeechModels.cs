/*
 * Catalogues two speech-recognition model sets and a shared speaker-identification set as lists of
 * files with byte sizes and SHA-256 digests. It turns a set into download URLs and local paths.
 * Each ModelSet's Root and Dir join into one slash-terminated relative path, which the URL and the
 * local paths both build on. IsComplete compares file sizes only, while Sha256Hex produces digests
 * in the same lowercase form as the tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace FenlaTor.Core;

public sealed record ModelFile(string Name, long Bytes, string Sha256);

public sealed record ModelSet(string Id, string Label, string Root, string Dir, IReadOnlyList<ModelFile> Files, uint Arch = 0)
{
    public long TotalBytes => Files.Sum(f => f.Bytes);
    /// <summary>
    /// Root and Dir each end in '/', so plain concatenation gives e.g.
    /// "moonshine/small-streaming-en/quantized_26_07_30/", and a file name can be appended
    /// directly.
    /// </summary>
    public string RelativeDir => Root + Dir;
}

/// <summary>Describes the on-disk layout and the files of the speech models FenlaTor knows how to resolve.</summary>
public static class SpeechModels
{
    public const uint ArchSmallStreaming = 4;
    public const string SmallerId = "small_streaming", ParakeetId = "parakeet_tdt_v2";
    public static bool IsParakeet(string id) => id == ParakeetId;

    /// <summary>Null unless <paramref name="baseUrl"/> is an absolute https address (or http to the local machine) without user info, query or fragment.</summary>
    public static Uri? Url(string baseUrl, ModelSet set, ModelFile file)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var root) || !string.IsNullOrEmpty(root.UserInfo)) return null;
        // Plain http is accepted only when the host is exactly one of these two strings; any other
        // host must use https.
        var localDev = root.Host is "localhost" or "127.0.0.1";
        if (root.Scheme != Uri.UriSchemeHttps && !(root.Scheme == Uri.UriSchemeHttp && localDev)) return null;
        if (!string.IsNullOrEmpty(root.Query) || !string.IsNullOrEmpty(root.Fragment)) return null;
        return new Uri((root.AbsoluteUri.EndsWith('/') ? root.AbsoluteUri : root.AbsoluteUri + '/') + set.RelativeDir + file.Name);
    }

    /// <summary>
    /// Hashes from the stream's current position to its end and returns lowercase hex, matching the
    /// Sha256 strings below.
    /// </summary>
    public static string Sha256Hex(Stream s) => Convert.ToHexStringLower(SHA256.HashData(s));

    /// <summary>Per-file size check, not hash.</summary>
    public static bool IsComplete(ModelSet set, string modelsDir)
    {
        var dir = Path.Combine(modelsDir, set.RelativeDir.Replace('/', Path.DirectorySeparatorChar));
        foreach (var f in set.Files)
        {
            var p = Path.Combine(dir, f.Name);
            // Any size mismatch, larger or smaller, such as a partial download, makes the set
            // incomplete; file contents are not read.
            if (!File.Exists(p) || new FileInfo(p).Length != f.Bytes) return false;
        }
        return true;
    }

    /// <summary>
    /// Trims the trailing slash so the path names the directory itself rather than ending in a
    /// separator.
    /// </summary>
    public static string Directory(ModelSet set, string modelsDir) =>
        Path.Combine(modelsDir, set.RelativeDir.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Only this set passes an Arch value; the other sets keep the default of 0.
    /// </summary>
    public static readonly ModelSet Small = new(SmallerId, "Smaller", "moonshine/", "small-streaming-en/quantized_26_07_30/",
    [
        new("adapter.ort", 2870368, "c665f742364febad597cc9ac1e0b341ffbee0e24a1466e2f3bde95e6e4771762"),
        new("cross_kv.ort", 5356536, "e2d3417144e9514055ebfefe8dcc4c0a55a55adcb8530435844c75c53e352bf6"),
        new("decoder_kv.ort", 81878600, "1a05465b1dd955858dfcbee039c0020fb5dd982b0f5094c34e61735d518d771b"),
        new("encoder.ort", 44148576, "2d4d973e91e8aca08c51e7e7efa28a46ab265b63d809d5294d18b86bcd85b993"),
        new("frontend.ort", 30984520, "d1be8145bc9ef3e8625bb7bcb7a5b2930eeb828c91d6c1897bc215d7de6f2b93"),
        new("streaming_config.json", 512, "26f02b6afb22d60871a5efd85c3d38e569cc0ddb6c5eb6e93d3260152ae8a47a"),
        new("tokenizer.bin", 249974, "6884b35fd6377d4c4d32336a0bc152f36b64d1e45b6503683cdc238250a8472d"),
    ], ArchSmallStreaming);

    public static readonly ModelSet Speakers = new("speakers", "Speaker identification", "moonshine/", "diarization-community1/",
    [
        new("segmentation.ort", 1594080, "9715e3996ef181252aa1cc0c9398060f42b2c984c2fb65e3604262555e2efb1a"),
        new("embedding.ort", 6975920, "6e4af7d49562e6e7042672e444d6394935cb2c23c3a7dd4919da45922b91735b"),
    ]);

    public static readonly ModelSet Parakeet = new(ParakeetId, "More Accurate", "parakeet/", "tdt-0.6b-v2-0bbb45a/",
    [
        new("nemo128.onnx", 139764, "a9fde1486ebfcc08f328d75ad4610c67835fea58c73ba57e3209a6f6cf019e9f"),
        new("encoder-model.int8.onnx", 652184014, "3e0581fda6ab843888b51e56d7ee78b6d5bc3237ec113af1f732d1d5286aa155"),
        new("decoder_joint-model.int8.onnx", 8998286, "a449f49acd68979d418651dd2dcb737cc0f1bf0225e009e29ee326354edbf7d3"),
        new("vocab.txt", 9384, "ec182b70dd42113aff6c5372c75cac58c952443eb22322f57bbd7f53977d497d"),
    ]);

    /// <summary>
    /// Speakers appears in both lists, so either recognizer choice also depends on the
    /// speaker-identification files.
    /// </summary>
    public static readonly IReadOnlyList<ModelSet> SmallerSets = [Small, Speakers];
    public static readonly IReadOnlyList<ModelSet> ParakeetSets = [Parakeet, Speakers];
}
