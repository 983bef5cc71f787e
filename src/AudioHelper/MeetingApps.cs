namespace FenlaTor.AudioHelper;

/// <summary>A meeting app seen on the microphone.</summary>
/// <param name="Key">The catalogue key: "zoom", "teams", or "browser" for any browser (a tab's call can't be told apart).</param>
/// <param name="Name">What a person calls it.</param>
/// <param name="Id">The capability store's entry: an exe path or a package family name.</param>
public sealed record MeetingApp(string Key, string Name, string Id)
{
    private static readonly Dictionary<string, (string Key, string Name)> Catalogue = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Zoom.exe"] = ("zoom", "Zoom"),
        ["Teams.exe"] = ("teams", "Microsoft Teams"),
        ["ms-teams.exe"] = ("teams", "Microsoft Teams"),
        ["MSTeams"] = ("teams", "Microsoft Teams"),
        ["chrome.exe"] = ("browser", "Google Chrome"),
        ["msedge.exe"] = ("browser", "Microsoft Edge"),
        ["firefox.exe"] = ("browser", "Firefox"),
        ["brave.exe"] = ("browser", "Brave"),
    };

    /// <summary>
    /// The meeting app a store entry names, or null for any other app and for our own exe.
    /// An exe path (the store writes it in full) is matched by its file name, a package family
    /// name by the part before '_'.
    /// </summary>
    internal static MeetingApp? Find(string id, string ownExeName)
    {
        var desktop = id.Contains('\\');
        var file = desktop ? id[(id.LastIndexOf('\\') + 1)..] : id;
        if (file.Equals(ownExeName, StringComparison.OrdinalIgnoreCase)) return null;
        var name = desktop ? file : id.Split('_')[0];
        return Catalogue.TryGetValue(name, out var app) ? new MeetingApp(app.Key, app.Name, id) : null;
    }
}

/// <summary>
/// Decides when a meeting app on the microphone is offered for capture. An app must hold the
/// microphone for <c>holdSeconds</c> without a break before it is offered, so a quick sound
/// check or a voice message offers nothing; it is offered once per hold and not again within
/// <c>quietSeconds</c> of its last offer, so a call that drops and rejoins makes one toast.
/// Nothing is offered while a recording runs, nor for an app whose key is in the excluded set.
/// </summary>
public sealed class MeetingDetectorLogic(string ownExeName, double holdSeconds, double quietSeconds)
{
    private readonly Dictionary<string, double> _holdingSince = new();
    private readonly HashSet<string> _offeredThisHold = new();
    private readonly Dictionary<string, double> _lastOffer = new();

    public void Reset()
    {
        _holdingSince.Clear();
        _offeredThisHold.Clear();
        _lastOffer.Clear();
    }

    /// <param name="apps">The store's entries in use now.</param>
    /// <param name="now">Seconds on any steady clock.</param>
    /// <param name="excluded">Catalogue keys never to offer.</param>
    /// <param name="capturing">A recording is running.</param>
    public List<MeetingApp> Update(IReadOnlyList<string> apps, double now, IReadOnlySet<string> excluded, bool capturing)
    {
        var present = apps.Select(a => MeetingApp.Find(a, ownExeName)).OfType<MeetingApp>()
                          .DistinctBy(a => a.Id).ToList();
        foreach (var gone in _holdingSince.Keys.Except(present.Select(a => a.Id)).ToList())
        {
            _holdingSince.Remove(gone);
            _offeredThisHold.Remove(gone);
        }
        var offers = new List<MeetingApp>();
        foreach (var app in present)
        {
            var since = _holdingSince.TryAdd(app.Id, now) ? now : _holdingSince[app.Id];
            if (capturing || excluded.Contains(app.Key) || _offeredThisHold.Contains(app.Id)) continue;
            if (now - since < holdSeconds) continue;
            if (_lastOffer.TryGetValue(app.Id, out var last) && now - last < quietSeconds) continue;
            _offeredThisHold.Add(app.Id);
            _lastOffer[app.Id] = now;
            offers.Add(app);
        }
        return offers;
    }
}

/// <summary>
/// Finds the end of the call being recorded. A meeting app counts as the call once it has held
/// the microphone for <c>callSeconds</c> during the recording (a brief ring or test doesn't);
/// the call has ended once that app has let go for <c>offSeconds</c> (a blip while switching
/// devices doesn't end it). Each ended call is reported once, then forgotten.
/// </summary>
public sealed class CallEndWatch(string ownExeName, double callSeconds, double offSeconds)
{
    private sealed class Seen(MeetingApp app, double now)
    {
        public MeetingApp App { get; } = app;
        public double Since { get; } = now;
        public double LastSeen { get; set; } = now;
        public double? Gone { get; set; }
    }

    private readonly Dictionary<string, Seen> _apps = new();

    public void Reset() => _apps.Clear();

    /// <param name="apps">The store's entries in use now.</param>
    /// <param name="now">Seconds on any steady clock.</param>
    public List<MeetingApp> Update(IReadOnlyList<string> apps, double now)
    {
        var present = new HashSet<string>();
        foreach (var app in apps.Select(a => MeetingApp.Find(a, ownExeName)).OfType<MeetingApp>())
        {
            present.Add(app.Id);
            if (!_apps.TryGetValue(app.Id, out var seen)) _apps[app.Id] = seen = new Seen(app, now);
            seen.LastSeen = now;
            seen.Gone = null;
        }
        var ended = new List<MeetingApp>();
        foreach (var seen in _apps.Values.Where(s => !present.Contains(s.App.Id)).ToList())
        {
            seen.Gone ??= now;
            if (now - seen.Gone < offSeconds) continue;
            _apps.Remove(seen.App.Id);
            if (seen.LastSeen - seen.Since >= callSeconds) ended.Add(seen.App);
        }
        return ended;
    }
}
