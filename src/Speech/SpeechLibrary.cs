/*
 * Tracks speech model downloads per model id and the saved model choice, adding progress reports,
 * shared waiting and cancellation on top of ModelStore. DownloadAsync starts at most one
 * background download per id; later callers for the same id join it, adding their own progress
 * listener and a waiter that settles with the shared outcome. Progress and completion bookkeeping
 * goes through OnUi to the queue given to Attach, and before Attach it runs on whichever thread
 * reports. Changed fires when a download starts, when it ends, and when a model is removed.
 */
using System.Text.Json.Nodes;
using FenlaTor.Core;

namespace FenlaTor.Speech;

/// <summary>
/// Code carries short identifiers such as "unknown_model", "unavailable" and "built_in", and is
/// also used as the exception message.
/// </summary>
internal sealed class SpeechLibraryException : Exception
{
    public SpeechLibraryException(string code) : base(code) => Code = code;
    public string Code { get; }
}

/// In-app speech model choice and downloads over ModelStore, with progress and completion
/// reported on the UI thread.
#nullable enable
internal sealed class SpeechLibrary
{
    public static SpeechLibrary Shared { get; } = new();

    private Microsoft.UI.Dispatching.DispatcherQueue? _ui;

    public void Attach(Microsoft.UI.Dispatching.DispatcherQueue ui) => _ui = ui;

    private void OnUi(Action a)
    {
        // With no queue attached, or when already on the UI thread, the action runs at once;
        // otherwise it is queued to run later.
        if (_ui is null || _ui.HasThreadAccess) a();
        else _ui.TryEnqueue(() => a());
    }

    public event Action? Changed;

    /// <summary>
    /// An entry here exists exactly while a download for that id runs; IsDownloading and
    /// DownloadProgress test for it, and it holds the token that Cancel signals.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _tasks = new();
    private readonly Dictionary<string, double> _progress = new();
    private readonly Dictionary<string, List<Action<double>>> _listeners = new();
    private readonly Dictionary<string, List<TaskCompletionSource>> _waiters = new();

    /// The saved choice, or null when none has been made.
    public string? Saved => Preferences.Shared.SpeechModel;

    public List<SpeechOption> Options => ModelStore.Shared.Options();

    /// The model a meeting uses, resolved from the saved choice and what is installed.
    public string Choice => FenlaTor.Core.SpeechChoice.Resolve(Saved, Options);

    /// The choices and their state as JSON.
    public JsonObject Payload() => FenlaTor.Core.SpeechChoice.Payload(Options, Saved, _progress);

    public void Choose(string id)
    {
        var option = Options.FirstOrDefault(x => x.Id == id) ?? throw new SpeechLibraryException("unknown_model");
        if (!option.Available) throw new SpeechLibraryException("unavailable");
        Preferences.Shared.SpeechModel = id;
        Preferences.Shared.Save();
        Log.Write("Speech model chosen: " + id + (option.Installed ? "" : " (not downloaded yet)"));
    }

    /// (model id, fell back to another, must download first) for a meeting, or null when nothing can transcribe.
    public (string id, bool fellBack, bool download)? MeetingModel(string? requested) =>
        FenlaTor.Core.SpeechChoice.MeetingModel(requested, Saved, Options);

    public bool IsDownloading(string id) => _tasks.ContainsKey(id);

    /// <summary>
    /// Null when no download runs; a running one that has not reported yet gives 0, because
    /// DownloadAsync seeds _progress with 0.
    /// </summary>
    public double? DownloadProgress(string id) =>
        _tasks.ContainsKey(id) ? _progress.GetValueOrDefault(id) : null;

    /// Downloads a choice's files. Runs off the main thread; progress and completion come
    /// back on it. Returns a task that completes when the files are in place.
    public Task DownloadAsync(string id, string baseUrl, Action<double>? onProgress = null)
    {
        var option = Options.FirstOrDefault(x => x.Id == id);
        if (option is null) return Task.FromException(new SpeechLibraryException("unknown_model"));
        if (!option.Available) return Task.FromException(new SpeechLibraryException("unavailable"));
        // An installed choice completes immediately, with no callbacks and no Changed event.
        if (option.Installed) return Task.CompletedTask;

        // RunContinuationsAsynchronously keeps code awaiting this task from running inside the
        // completion loop below.
        var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (onProgress is not null)
        {
            if (!_listeners.TryGetValue(id, out var listeners))
                _listeners[id] = listeners = new List<Action<double>>();
            listeners.Add(onProgress);
        }
        if (!_waiters.TryGetValue(id, out var waiting))
            _waiters[id] = waiting = new List<TaskCompletionSource>();
        waiting.Add(waiter);

        // A download for this id is already running, so the caller joins it: it gets the latest
        // fraction once right away and then shares that download's result instead of starting a
        // second fetch.
        if (_tasks.ContainsKey(id))
        {
            if (_progress.TryGetValue(id, out var now)) onProgress?.Invoke(now);
            return waiter.Task;
        }

        var cts = new CancellationTokenSource();
        _tasks[id] = cts;
        _progress[id] = 0;
        Log.Write("Downloading the speech model " + id);

        // Each report records the fraction and passes it to every listener registered for the id,
        // including ones that joined later.
        var progress = new Progress<double>(f => OnUi(() =>
        {
            _progress[id] = f;
            foreach (var listener in _listeners.GetValueOrDefault(id) ?? [])
                listener(f);
        }));

        _ = Task.Run(async () =>
        {
            Exception? error = null;
            // Errors are caught instead of escaping Task.Run, so every waiter can still be settled
            // below.
            try { await ModelStore.Shared.DownloadAsync(id, baseUrl, progress, cts.Token).ConfigureAwait(false); }
            catch (Exception ex) { error = ex; }
            OnUi(() =>
            {
                // All four entries for the id are dropped together, so a later DownloadAsync
                // starts a fresh download. Cancellation then gives each waiter a canceled task,
                // any other error a faulted one.
                _tasks.Remove(id);
                _progress.Remove(id);
                _listeners.Remove(id);
                var waiters = _waiters.Remove(id, out var w) ? w : [];
                if (error is not null) Log.Write("Speech model download " + id + " ended: " + error.Message);
                else Log.Write("Speech model " + id + " downloaded");
                foreach (var tcs in waiters)
                {
                    if (error is null) tcs.TrySetResult();
                    else if (error is OperationCanceledException) tcs.TrySetCanceled();
                    else tcs.TrySetException(error);
                }
                Changed?.Invoke();
            });
        });
        Changed?.Invoke();
        return waiter.Task;
    }

    public void Cancel(string id)
    {
        if (_tasks.TryGetValue(id, out var cts)) cts.Cancel();
    }

    /// Removes what a choice's downloads wrote.
    public void Remove(string id)
    {
        var option = Options.FirstOrDefault(x => x.Id == id) ?? throw new SpeechLibraryException("unknown_model");
        if (option.BuiltIn) throw new SpeechLibraryException("built_in");
        // Cancelling first signals a running download for this id before its folders are deleted;
        // a saved choice of this model is then cleared so Choice resolves from what remains.
        Cancel(id);
        ModelStore.Shared.Remove(id);
        if (Saved == id) { Preferences.Shared.SpeechModel = null; Preferences.Shared.Save(); }
        Log.Write("Removed the speech model " + id);
        Changed?.Invoke();
    }
}
