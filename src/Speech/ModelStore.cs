using System.Net.Http;
using System.Runtime.InteropServices;
using FenlaTor.Core;

namespace FenlaTor.Speech;

/// What is installed for each engine, and the downloads behind it. Smaller can arrive
/// bundled with the app; More Accurate downloads its model folders from the server.
#nullable enable
internal sealed class ModelStore
{
    public static ModelStore Shared { get; } = new();

    /// One shared client for every model file: several downloads at once reuse its
    /// connections instead of opening one each.
    public HttpClient Http { get; } = ModelDownloader.CreateClient(AppConfig.UserAgentSuffix);

    /// Moonshine runs only on an x64 processor, so "Smaller" is not offered as available
    /// elsewhere.
    public static bool MoonshineSupported =>
        RuntimeInformation.ProcessArchitecture == Architecture.X64;

    /// Whether the built-in library actually loads, probed once: an x64 processor is no
    /// sign the build runs.
    public bool MoonshineLoads => _moonshine.Value.loads;

    public string MoonshineStatus => !_moonshine.Value.loads
        ? "moonshine unavailable (" + _moonshine.Value.reason + ")"
        : $"moonshine {_moonshine.Value.version}";

    private readonly Dictionary<string, bool> _bundled = new();
    private readonly object _gate = new();

    /// <summary>
    /// Probed on first use only; the result, including a failure reason, holds for the whole run.
    /// </summary>
    private readonly Lazy<(bool loads, string reason, int? version)> _moonshine = new(() =>
    {
        if (!MoonshineSupported) return (false, "no ARM64 build", null);
        // Windows keeps the library beside the executable; tell the wrapper where to find it
        // before loading it.
        MoonshineNative.UseDirectory(AppContext.BaseDirectory);
        var (version, reason) = MoonshineNative.Probe();
        return (version.HasValue, reason, version);
    });

    /// Whether a model set ships with the app.
    public bool IsBundled(ModelSet set)
    {
        lock (_gate)
        {
            // Cached per set id under the lock, since bundled files do not change while the app
            // runs and callers can come from several threads.
            if (!_bundled.TryGetValue(set.Id, out var bundled))
                _bundled[set.Id] = bundled = SpeechModels.IsComplete(set, AppConfig.BundledModelsDirectory);
            return bundled;
        }
    }

    /// Whether a model set is there, bundled or downloaded.
    public bool IsInstalled(ModelSet set) =>
        IsBundled(set) || SpeechModels.IsComplete(set, AppConfig.DownloadedModelsDirectory);

    /// The folder holding a set, wherever it is.
    public string DirectoryFor(ModelSet set) => SpeechModels.Directory(set,
        IsBundled(set) ? AppConfig.BundledModelsDirectory : AppConfig.DownloadedModelsDirectory);

    /// The DirectoryFor folder, in its short (8.3) form when it has a non-ASCII character,
    /// because the library cannot open such a path. A volume without short names leaves it
    /// unchanged.
    public string MoonshineDirectoryFor(ModelSet set)
    {
        var path = DirectoryFor(set);
        // A path of only ASCII characters is passed unchanged.
        if (path.All(c => c < 128)) return path;
        var buffer = new char[1024];
        var length = GetShortPathName(path, buffer, (uint)buffer.Length);
        // A zero result means failure, and a length at or above the buffer size means the buffer
        // was too small; both fall back to the long path.
        if (length > 0 && length < buffer.Length)
        {
            var shortForm = new string(buffer, 0, (int)length);
            // A short form can still hold non-ASCII characters, so it is only used when fully
            // ASCII.
            if (shortForm.All(c => c < 128)) return shortForm;
        }
        Log.Write("A speech model folder has no short name; Smaller may not load from it");
        return path;
    }

    [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode)]
    private static extern uint GetShortPathName(string longPath, char[] shortPath, uint length);

    public bool SmallerBuiltIn => MoonshineLoads && SpeechModels.SmallerSets.All(IsBundled);
    public bool SmallerInstalled => MoonshineLoads && SpeechModels.SmallerSets.All(IsInstalled);
    /// <summary>
    /// Checks only the downloaded folder, so Parakeet never counts as installed from the bundle.
    /// </summary>
    public bool ParakeetInstalled =>
        SpeechModels.IsComplete(SpeechModels.Parakeet, AppConfig.DownloadedModelsDirectory);
    public bool ParakeetSpeakersInstalled => IsInstalled(SpeechModels.Speakers);
    public bool ParakeetRemovedByUser => Preferences.Shared.ParakeetRemoved;

    public bool AnyEngine => SmallerInstalled || ParakeetInstalled;

    /// The two options, in order, for the settings window.
    public List<SpeechOption> Options()
    {
        // The speakers set is counted only when it is not yet installed, e.g. Parakeet alone when
        // a bundled Speakers set is present.
        long download = SpeechModels.Parakeet.TotalBytes
                      + (ParakeetSpeakersInstalled ? 0 : SpeechModels.Speakers.TotalBytes);
        return
        [
            new("parakeet_tdt_v2", "More Accurate", "NVIDIA Parakeet TDT 0.6B v2",
                download, false, ParakeetInstalled && ParakeetSpeakersInstalled,
                true, null, true),
            new("small_streaming", "Smaller", "Moonshine small",
                SpeechModels.SmallerSets.Sum(s => s.TotalBytes), SmallerBuiltIn, SmallerInstalled,
                MoonshineLoads, MoonshineLoads ? null
                    : MoonshineSupported ? "Moonshine didn't load on this PC." : "Needs a PC with an x64 processor.",
                false),
        ];
    }

    /// <summary>
    /// A missing folder counts as 0 bytes rather than throwing.
    /// </summary>
    private static long Bytes(string dir) => !Directory.Exists(dir) ? 0
        : new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
    public long DownloadedBytes => Bytes(AppConfig.DownloadedModelsDirectory);
    public long ParakeetBytes => Bytes(SpeechModels.Directory(SpeechModels.Parakeet,
        AppConfig.DownloadedModelsDirectory));

    /// Downloads what a choice needs; ones that arrive on the installer are skipped.
    public async Task DownloadAsync(string id, string baseUrl, IProgress<double>? progress,
        CancellationToken ct = default)
    {
        var downloader = new ModelDownloader(Http);
        switch (id)
        {
            case "parakeet_tdt_v2":
                // Asking for Parakeet again lifts the remembered removal.
                Preferences.Shared.ParakeetRemoved = false;
                Preferences.Shared.Save();
                // Bundled sets are filtered out, so only sets missing from the installer are
                // fetched into the downloaded folder.
                await downloader.EnsureAsync(SpeechModels.ParakeetSets.Where(s => !IsBundled(s)),
                    baseUrl, AppConfig.DownloadedModelsDirectory, progress, ct).ConfigureAwait(false);
                break;
            case "small_streaming":
                await downloader.EnsureAsync(SpeechModels.SmallerSets.Where(s => !IsBundled(s)),
                    baseUrl, AppConfig.DownloadedModelsDirectory, progress, ct).ConfigureAwait(false);
                break;
            default: throw new SpeechLibraryException("unknown_model");
        }
    }

    /// Deletes what DownloadAsync fetched; a Smaller that is built in cannot be removed.
    /// Removing More Accurate is remembered, so it is not fetched again by itself.
    public void Remove(string id)
    {
        var root = AppConfig.DownloadedModelsDirectory;
        switch (id)
        {
            case "parakeet_tdt_v2":
                Delete(SpeechModels.Directory(SpeechModels.Parakeet, root));
                // Downloaded Speakers is kept when Smaller is fully installed and Speakers is not
                // bundled, since it is then still in use outside Parakeet.
                if (!SpeechModels.SmallerSets.All(IsInstalled) || IsBundled(SpeechModels.Speakers))
                    Delete(SpeechModels.Directory(SpeechModels.Speakers, root));
                Preferences.Shared.ParakeetRemoved = true;
                Preferences.Shared.Save();
                break;
            case "small_streaming":
                // A Smaller that is entirely bundled has nothing downloaded to delete, so removal
                // is refused.
                if (SpeechModels.SmallerSets.All(IsBundled)) throw new SpeechLibraryException("built_in");
                Delete(SpeechModels.Directory(SpeechModels.Small, root));
                break;
            default: throw new SpeechLibraryException("unknown_model");
        }
    }

    /// <summary>
    /// A missing folder is not an error, so removal can be repeated.
    /// </summary>
    private static void Delete(string dir) { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }

    /// Removes what is left behind on this PC: unfinished downloads, and a downloaded
    /// Smaller once the app bundles it. Runs off the main thread; only ever touches the
    /// app's own folders.
    public void RemoveLeftovers() => Task.Run(() =>
    {
        try
        {
            var root = AppConfig.DownloadedModelsDirectory;
            if (!Directory.Exists(root)) return;
            // Leftover partial files from stopped downloads are deleted throughout the downloaded
            // tree.
            foreach (var part in Directory.EnumerateFiles(root, "*.part", SearchOption.AllDirectories))
            {
                try { File.Delete(part); }
                catch (IOException) { /* in use right now; next launch */ }
            }
            // A downloaded Smaller is not needed once it is built in.
            if (SpeechModels.SmallerSets.All(IsBundled))
                Delete(SpeechModels.Directory(SpeechModels.Small, root));
        }
        catch (Exception ex) { Log.Write("Model clean-up: " + ex.GetType().Name); }
    });
}
