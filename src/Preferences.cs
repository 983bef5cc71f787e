/*
 * Holds the app's settings as one process-wide object, loaded from settings.json in the data
 * directory the first time Shared is read. Load reads the camel-case JSON and resets an
 * out-of-range helper port or an unknown animation to its default. A missing file, or any read or
 * parse error, gives a fresh instance with the property defaults. Save writes the whole object to
 * a temporary file, then moves it over the real one under a lock.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenlaTor;

/// <summary>The toggles in Settings, shared in-process.</summary>
sealed class Preferences
{
    /// <summary>
    /// Null properties are left out of the file and read back as null.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// This is created once and shared by every caller, who changes it in place; changes reach disk
    /// only when Save is called.
    /// </summary>
    public static Preferences Shared { get; } = Load();

    static string FilePath => Path.Combine(AppConfig.DataDirectory, "settings.json");

    public bool KeepInTray { get; set; } = true;
    public bool MeetingDetection { get; set; } = true;
    public bool Notifications { get; set; } = true;
    public bool ServeBrowsers { get; set; } = true;
    public int HelperPort { get; set; } = 52849;

    /// <summary>
    /// The shortcut that summons the popup, as modifiers plus a key: "ctrl+alt+space".
    /// </summary>
    public string ShowAppShortcut { get; set; } = "ctrl+alt+space";

    public bool AddedLoginItem { get; set; }

    /// <summary>"origami" or "none". Anything else reads back as origami.</summary>
    public string WindowAnimation { get; set; } = "origami";

    public bool StartHiddenAtLogin { get; set; } = true;
    public bool OfferedHelperRemoval { get; set; }
    public bool ExplainedSystemAudio { get; set; }
    public bool OfferedNotifications { get; set; }

    public string? SpeechModel { get; set; }

    public bool ParakeetRemoved { get; set; }

    public string? LastRunVersion { get; set; }

    public string? PromotedTrayIconFor { get; set; }

    public bool TaskbarBadge { get; set; }

    public string? LastUrl { get; set; }
    public DateTime? LastUrlAt { get; set; }
    public int[]? WindowBounds { get; set; }
    public bool WindowMaximized { get; set; }

    /// <summary>The popup's dragged-to spot.</summary>
    public int[]? PillPosition { get; set; }

    static Preferences Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding the JSON literal null deserializes to null, so that case falls
                // back to defaults.
                var loaded = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath), Json) ?? new();
                // A port outside 1024–65535, such as 80 or 70000, goes back to 52849.
                if (loaded.HelperPort is < 1024 or > 65535) loaded.HelperPort = 52849;
                if (loaded.WindowAnimation is not ("origami" or "none"))
                    loaded.WindowAnimation = "origami";
                return loaded;
            }
        }
        catch (Exception ex) { Log.Write("Settings unreadable, using defaults: " + ex.GetType().Name); }
        return new();
    }

    static readonly object SaveGate = new();

    public void Save()
    {
        // Tray menu and popup checkboxes can fire at once; a shared .tmp would
        // interleave the two writes through the same file.
        lock (SaveGate)
        {
            try
            {
                File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this, Json));
                // A failed write leaves only the .tmp file damaged, so the last saved
                // settings.json stays readable.
                File.Move(FilePath + ".tmp", FilePath, overwrite: true);
            }
            catch (Exception ex) { Log.Write("Settings not saved: " + ex.GetType().Name); }
        }
    }
}
