namespace FenlaTor.Speech;

/// Downloads More Accurate after launch on an unmetered connection. A person who removed
/// it from this PC is left alone.
#nullable enable
internal sealed class ModelAutoDownload
{
    private const string Id = "parakeet_tdt_v2";

    public static ModelAutoDownload Shared { get; } = new();

    private Microsoft.UI.Dispatching.DispatcherQueue? _ui;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _retry;
    private bool _watching;
    private bool _running;

    /// Fraction downloaded while it runs; null between runs.
    public event Action<double?>? Progress;

    /// Where the More Accurate download stands now, or null when nothing is downloading.
    public double? Current { get; private set; }

    private void Report(double? f)
    {
        // Current goes back to null at completion (1), while Progress still receives the 1 so
        // listeners see the finish.
        Current = f == 1 ? null : f;
        Progress?.Invoke(f);
    }

    public void Start(Microsoft.UI.Dispatching.DispatcherQueue ui, bool byPerson = false)
    {
        _ui = ui;
        // A self-test launch only downloads on the person's own request.
        if (AppConfig.Launch.SelfTest is not null && !byPerson) return;
        var store = ModelStore.Shared;
        // Both the model and the speakers set must be present; either missing still starts a
        // download.
        if (store.ParakeetInstalled && store.ParakeetSpeakersInstalled) return;
        if (!byPerson && store.ParakeetRemovedByUser)
        {
            // The person removed More Accurate from this PC: only their own request fetches
            // it again.
            Log.Write("More Accurate was removed on this PC: not downloading it by itself");
            return;
        }
        // A request from the person downloads at once, whatever the connection costs, and skips
        // network watching.
        if (byPerson) { Download(); return; }

        // The network handler is added only once and never removed; _watching being false after
        // Finished makes Consider ignore later events.
        if (!_watching)
        {
            _watching = true;
            Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += _ =>
                _ui?.TryEnqueue(Consider);
        }
        Consider();
    }

    /// Internet access, on a connection the operating system does not classify as metered.
    private static bool Unmetered()
    {
        try
        {
            var profile = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
            // A missing profile or anything short of full internet access counts as metered.
            if (profile?.GetNetworkConnectivityLevel() != Windows.Networking.Connectivity.NetworkConnectivityLevel.InternetAccess)
                return false;
            var cost = profile.GetConnectionCost();
            // Unknown cost is treated as unmetered alongside Unrestricted; roaming or any
            // data-limit flag still blocks the download.
            bool metered = cost.NetworkCostType is not (Windows.Networking.Connectivity.NetworkCostType.Unrestricted
                         or Windows.Networking.Connectivity.NetworkCostType.Unknown);
            return !metered && !cost.Roaming && !cost.OverDataLimit && !cost.ApproachingDataLimit;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Only runs while watching, so once finished, network changes start nothing.
    /// </summary>
    private void Consider() { if (_watching && !_running && Unmetered()) Download(); }

    private async void Download()
    {
        // _ui is needed to create the retry timer, so Download does nothing before Start has set
        // it.
        if (_running || _ui is null) return;
        var store = ModelStore.Shared;
        if (store.ParakeetInstalled && store.ParakeetSpeakersInstalled) { Finished(); return; }

        _running = true;
        _retry?.Stop();
        // Resumes the shown fraction of a download already running in SpeechLibrary, else starts
        // from 0.
        Report(SpeechLibrary.Shared.DownloadProgress(Id) ?? 0);
        try
        {
            await SpeechLibrary.Shared.DownloadAsync(Id, AppConfig.ModelsBase,
                f => Report(f));
            // A finished download also becomes the saved choice, so the next meeting uses it.
            SpeechLibrary.Shared.Choose(Id);
            Log.Write("More Accurate is on this PC, and meetings use it");
            Report(1);
            Finished();
        }
        catch (OperationCanceledException) { Report(null); Finished(); }
        catch (Exception ex)
        {
            Report(null);
            Log.Write("More Accurate's download stopped (" + ex.Message + "); trying again later");
            // A failed download retries after a while.
            if (_retry is null)
            {
                // Created once on the UI queue and reused; a one-shot 15-minute timer, restarted
                // after each failure, so retries stay 15 minutes apart. An automatic retry keeps
                // the unmetered rule; only the person's own request retries whatever it costs.
                _retry = _ui.CreateTimer();
                _retry.Interval = TimeSpan.FromMinutes(15);
                _retry.IsRepeating = false;
                _retry.Tick += (_, _) => { if (_watching) Consider(); else Download(); };
            }
            _retry.Start();
        }
        finally { _running = false; }
    }

    private void Finished()
    {
        // Stops reacting to network changes and cancels any pending retry.
        _watching = false;
        _retry?.Stop();
    }
}
