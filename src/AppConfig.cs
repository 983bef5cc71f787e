using System.Reflection;
using System.Runtime.InteropServices;
using FenlaTor.Core;

namespace FenlaTor;

/// <summary>
/// The app's fixed settings and places, in one spot so that every window, service and the
/// self-test agree on the server, the folders and the version. Paths come from InstallLayout,
/// so the installed and portable layouts match what the installer and tests expect.
/// </summary>
internal static class AppConfig
{
    /// <summary>How this copy was started; set once by Program.Main before anything reads it.</summary>
    public static LaunchOptions Launch { get; set; } = LaunchOptions.Parse([]);

    /// <summary>"x.y.z" from the project's Version, so Updater can Version.TryParse it.</summary>
    public static string Version { get; } =
        (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0)).ToString(3);

    public static string Platform { get; } =
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    /// <summary>
    /// A development server counts only when one was asked for; the same flag feeds both the
    /// navigation target and the bridge rules, or a loopback page would load but be refused.
    /// </summary>
    static bool Development => Launch.Server != null;

    public static WebOrigin AppOrigin => WebOrigin.From(OriginRules.ServerUrl(Launch.Server ?? "", Development));

    public static OriginRules OriginRules => new(AppOrigin, Development);

    public static string DataDirectory { get; } =
        InstallLayout.DataDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    /// <summary>Inside DataDirectory, so the first Log.Write also creates the folder settings.json goes in.</summary>
    public static string LogDirectory { get; } = Path.Combine(DataDirectory, "Logs");
    public static string WebViewDataDirectory { get; } = Path.Combine(DataDirectory, "WebView2");
    public static string DownloadedModelsDirectory { get; } = Path.Combine(DataDirectory, "Models");

    /// <summary>Shipped with the app, beside the exe; read-only there once installed.</summary>
    public static string BundledModelsDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "Models");
    public static string HelpDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "Help");

    public static string ExeName => InstallLayout.ExeName;
    public static string ExePath { get; } =
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, InstallLayout.ExeName);
    public static string LaunchPath => InstallLayout.LaunchPath(AppContext.BaseDirectory, ExePath, File.Exists);
    public static bool IsInstalled => InstallLayout.InstallRoot(AppContext.BaseDirectory, File.Exists) != null;

    /// <summary>Absolute, because the notification registration makes a file Uri of it.</summary>
    public static string IconPath { get; } = Path.Combine(AppContext.BaseDirectory, "FenlaTor.ico");
    public static string CapturingIconPath { get; } = Path.Combine(AppContext.BaseDirectory, "FenlaTor-capturing.ico");
    public static string RecordingIconPath { get; } = Path.Combine(AppContext.BaseDirectory, "FenlaTor-recording.ico");

    public static Uri HelpUrl => Url("/help");

    /// <summary>Placeholder host, like the update feed's (Updater.cs); a page may name its own base.</summary>
    public static string ModelsBase => "https://models.example/";

    /// <summary>One product token, valid for HttpClient's User-Agent and appended to the WebView's.</summary>
    public static string UserAgentSuffix { get; } = "FenlaTorDesktop/" + Version;

    /// <summary>An address on the app origin; null is the start page.</summary>
    public static Uri Url(string? path) => new(new Uri(AppOrigin + "/"), path ?? "/");

    /// <summary>The route as a path (its view) and query (its other fields), kept on the app origin.</summary>
    public static Uri UrlFor(Route route)
    {
        var query = string.Join("&", route.ToJson().Where(p => p.Key != "view")
            .Select(p => p.Key + "=" + Uri.EscapeDataString((string)p.Value!)));
        return Url("/" + Uri.EscapeDataString(route.View) + (query.Length > 0 ? "?" + query : ""));
    }

    public static Windows.UI.Color Text { get; } = Windows.UI.Color.FromArgb(0xFF, 0xEE, 0xF1, 0xF3);
    /// <summary>The dark of the palette, the badge's glyph colour (BadgeIcon.cs).</summary>
    public static Windows.UI.Color Canvas { get; } = Windows.UI.Color.FromArgb(0xFF, 0x11, 0x1A, 0x21);
    /// <summary>The coral of the badge disc (BadgeIcon.cs).</summary>
    public static Windows.UI.Color Accent { get; } = Windows.UI.Color.FromArgb(0xFF, 0xF0, 0x90, 0x6A);
}

/// <summary>
/// What the command line asks for. Anything else on it (a sign-in link, notification activation
/// arguments) belongs to someone else and is ignored here.
/// </summary>
internal sealed record LaunchOptions(bool Background, string? SelfTest, bool DevTools, string? Server)
{
    /// <summary>The bare --self-test gives "full": any name but transcribe or origami runs everything.</summary>
    public static LaunchOptions Parse(string[] args)
    {
        string? Value(string flag)
        {
            var i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[i + 1] : null;
        }
        return new(args.Contains("--background"),
            args.Contains("--self-test") ? Value("--self-test") ?? "full" : null,
            args.Contains("--devtools"),
            Value("--server"));
    }
}
