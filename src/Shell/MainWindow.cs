/*
 * Hosts the app's web page in a WebView2 inside a window that owns the titlebar, tray hiding,
 * saved bounds, shortcuts and native overlays, and relays everything else through a bridge host.
 * The constructor builds a XAML grid of web view, offline panel and download bar, configures the
 * window and registers host shortcuts, then starts web initialization without waiting for it. Once
 * the core exists, navigation, permission, context-menu, process-failure and help-scheme handlers
 * are attached and the start URL is loaded. Bridge events from the page update State, Commands and
 * Recording and raise StateChanged, and "ready" reveals the web view and flushes messages queued
 * by SendWhenReady. Shortcuts live in one key-id-to-action map that is fed both by the XAML key
 * handler and by ids posted from an injected page script.
 */
using System.Diagnostics;
using System.Globalization;
using FenlaTor.Bridge;
using FenlaTor.Core;
using FenlaTor.Native;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Windows.System;
using Windows.UI.Core;

namespace FenlaTor.Shell;

/// <summary>
/// The one and only window. Hosts a WebView2 and owns no product state; the page talks to
/// the host only through the bridge.
/// </summary>
sealed class MainWindow : Window, IBridgeHandler
{
    /// <summary>
    /// Controller that supplies the tray rect, sign-in, help, settings and quit, and handles any
    /// bridge request or event this window does not.
    /// </summary>
    readonly AppController _app;
    readonly Microsoft.UI.Xaml.Controls.Grid _root;
    /// <summary>
    /// Its opacity, not its visibility, is toggled by Reveal and ShowOffline, so the page keeps
    /// loading while it is hidden.
    /// </summary>
    readonly Microsoft.UI.Xaml.Controls.WebView2 _web;
    readonly Microsoft.UI.Xaml.Controls.Grid _offline;
    readonly Windows.UI.ViewManagement.UISettings _ui = new();
    readonly Windows.UI.ViewManagement.AccessibilitySettings _a11y = new();

    /// <summary>
    /// Set only after InitializeWebAsync succeeds; methods that need the page check it for null
    /// first.
    /// </summary>
    CoreWebView2? _core;
    /// <summary>
    /// _revealed is true while the web view is shown and is cleared again by ShowOffline;
    /// _loadedOnce records that some main navigation has succeeded, which decides whether a later
    /// failure shows the offline view.
    /// </summary>
    bool _revealed, _loadedOnce;
    /// <summary>
    /// Browser zoom as measured by MeasureZoomAsync: devicePixelRatio divided by the rasterization
    /// scale, rounded to three places.
    /// </summary>
    double _zoom = 1;
    /// <summary>
    /// Throttle for the "activated" message; its default value is far in the past, so the first
    /// activation always sends.
    /// </summary>
    DateTime _lastActivatedSent;

    /// <summary>
    /// Shortcuts the host itself owns, by their display form.
    /// </summary>
    readonly HashSet<string> _nativeAccelerators = new(System.StringComparer.Ordinal);

    /// <summary>
    /// FirstReveal fires only once per launch.
    /// </summary>
    bool _revealedOnce;
    bool _shownOnce; // the first summon of a launch is allowed to be a plain, instant reveal
    /// <summary>
    /// Created lazily on the first bounds change and restarted by each later one.
    /// </summary>
    DispatcherQueueTimerHolder? _saveTimer;
    /// <summary>
    /// Route asked for before the core existed; StartUrl uses it once and InitializeWebAsync clears
    /// it after the first navigation.
    /// </summary>
    Route? _startRoute;

    /// Bridge messages queued until the page reports ready, sent in order.
    readonly List<(string Type, System.Text.Json.Nodes.JsonObject Payload)> _afterReady = new();

    readonly Microsoft.UI.Xaml.Controls.Border _downloadBar;
    readonly Microsoft.UI.Xaml.Controls.TextBlock _downloadText;
    readonly Microsoft.UI.Xaml.Controls.ProgressBar _downloadProgress;
    /// <summary>
    /// Lazily created four-second timer that collapses the download bar after the "ready" text.
    /// </summary>
    DispatcherQueueTimerHolder? _downloadHide;

    readonly Microsoft.UI.Xaml.Controls.TextBlock _offlineTitle;
    readonly Microsoft.UI.Xaml.Controls.TextBlock _offlineText;
    readonly Microsoft.UI.Xaml.Controls.Button _offlineRetry;
    /// <summary>
    /// Maps a Shortcut key id to its action, covering both host shortcuts and page commands;
    /// RebuildAccelerators clears and refills it.
    /// </summary>
    readonly Dictionary<string, Action> _shortcuts = new();

    /// <summary>
    /// Null until the WebView2 core starts; every bridge call uses a null-conditional for that
    /// window.
    /// </summary>
    public BridgeHost? Bridge { get; private set; }
    public PageState State { get; private set; } = PageState.None;
    public IReadOnlyList<PageCommand> Commands { get; private set; } = Array.Empty<PageCommand>();
    /// <summary>
    /// Starts idle and is reset to idle when the browser process exits.
    /// </summary>
    public RecordingState Recording { get; private set; } = new(RecordingPhase.Idle, null, 0, false, null);

    /// <summary>The page's WebView2 core, null until initialized.</summary>
    public CoreWebView2? WebCore => _core;

    /// <summary>
    /// Page state, commands or recording changed.
    /// </summary>
    public event Action? StateChanged;
    /// <summary>
    /// Raised on the dispatcher queue when the registered "TaskbarButtonCreated" window message
    /// arrives.
    /// </summary>
    public event Action? TaskbarButtonCreated;
    public event Action? FirstReveal;

    /// Every page event, after MainWindow has handled it.
    public event Action<BridgeMessage>? PageEvent;
    public bool Revealed => _revealed;
    /// <summary>
    /// Name of the WebErrorStatus of the last failed main navigation; cleared by the next
    /// successful one.
    /// </summary>
    public string? LastNavigationError { get; private set; }
    public nint Hwnd => WinRT.Interop.WindowNative.GetWindowHandle(this);

    /// <summary>
    /// Builds the views in the order their users need them: ConfigureWindow's contrast pass
    /// reads the offline view and the download bar, and the web start needs the web view and
    /// the offline view. AppController decides how the window first appears, so nothing here
    /// activates it.
    /// </summary>
    public MainWindow(AppController app)
    {
        _app = app;
        // Hidden until Reveal, so a half-painted page is never shown.
        _web = new Microsoft.UI.Xaml.Controls.WebView2 { Opacity = 0, DefaultBackgroundColor = AppConfig.Canvas };
        // The offline text blocks and button exist before BuildOfflineView, which places them in
        // its stack and wires the retry click.
        _offlineTitle = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            FontSize = 20, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        };
        _offlineText = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            MaxWidth = 420, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        };
        _offlineRetry = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = "Try again", HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Must follow the three offline controls above, because BuildOfflineView adds them as
        // children.
        _offline = BuildOfflineView();
        _downloadText = new Microsoft.UI.Xaml.Controls.TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // ShowModelDownload writes fractions.
        _downloadProgress = new Microsoft.UI.Xaml.Controls.ProgressBar
        {
            Minimum = 0, Maximum = 1, Width = 160, VerticalAlignment = VerticalAlignment.Center,
        };
        // Stays collapsed until ShowModelDownload gets a fraction.
        _downloadBar = new Microsoft.UI.Xaml.Controls.Border
        {
            Visibility = Visibility.Collapsed,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 10, 16, 10),
            Margin = new Thickness(0, 0, 0, 24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        // Fills _downloadBar with the text and progress bar and sets its default brushes, which
        // ApplyContrast may then replace.
        BuildDownloadBar();
        // Later children draw over earlier ones, so the offline panel covers the web view and the
        // download bar floats over both.
        _root = new Microsoft.UI.Xaml.Controls.Grid { Children = { _web, _offline, _downloadBar } };
        // Keys that reach XAML, not the page, are matched against _shortcuts here.
        _root.KeyDown += OnWindowKeyDown;
        Content = _root;
        // The tray icon is the carp's home.
        Animator = new SummonAnimator(() => _app.TrayIconRect);
        ConfigureWindow();
        // The host's own shortcuts work before the page sends its commands.
        RebuildAccelerators();
        // Not awaited; a startup failure is reported by the offline view inside
        // InitializeWebAsync.
        _ = InitializeWebAsync();
    }

    void ConfigureWindow()
    {
        var appWindow = AppWindow;
        // The icon is set only when the file exists, so a missing icon leaves the default.
        if (File.Exists(AppConfig.IconPath)) appWindow.SetIcon(AppConfig.IconPath);
        appWindow.Title = "FenlaTor";

        var titleBar = appWindow.TitleBar;
        // The page draws the titlebar itself; ClearCaptionRegion then gives almost all of that
        // strip back to the page.
        titleBar.ExtendsContentIntoTitleBar = true;
        titleBar.PreferredHeightOption = TitleBarHeightOption.Tall;

        // System caption buttons over the page's titlebar: transparent at rest, with
        // light hover/press washes.
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        titleBar.ButtonForegroundColor = AppConfig.Text;
        titleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(0xFF, 0x7A, 0x86, 0x90);
        titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF);
        titleBar.ButtonHoverForegroundColor = Colors.White;
        titleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(0x3A, 0xFF, 0xFF, 0xFF);
        titleBar.ButtonPressedForegroundColor = Colors.White;

        // These minimums are the same 480 by 420 that RestoreBounds requires of saved bounds.
        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 480;
            presenter.PreferredMinimumHeight = 420;
        }

        RestoreBounds();

        // Presenter or size changes alter the caption insets and full-screen flag, so geometry is
        // resent; any move or resize schedules a debounced save.
        appWindow.Changed += (_, e) =>
        {
            if (e.DidPresenterChange || e.DidSizeChange)
            {
                SendTitlebar();
                ClearCaptionRegion();
            }
            if (e.DidSizeChange || e.DidPositionChange) SaveBoundsSoon();
        };

        // RegisterWindowMessage yields 0 on failure, and the msg != 0 test below keeps a zero id
        // from matching ordinary messages.
        var taskbarButtonCreated = Win32.RegisterWindowMessage("TaskbarButtonCreated");
        // The callback returns false for every message and only raises the event through the
        // dispatcher queue, so handlers run on the UI thread.
        Win32.Subclass(Hwnd, (uint msg, nint _, nint _) =>
        {
            if (msg == taskbarButtonCreated && msg != 0u)
                DispatcherQueue.TryEnqueue(() => TaskbarButtonCreated?.Invoke());
            return false;
        });

        // Unless the app is already quitting, closing is cancelled; the window then either hides
        // to the tray or asks the app to quit without force.
        appWindow.Closing += (sender, e) =>
        {
            if (_app.IsQuitting) return;
            e.Cancel = true;
            if (Preferences.Shared.KeepInTray) SendToBackground();
            else _ = _app.QuitAsync(force: false);
        };

        // Any state other than Deactivated counts as activation: sign-in is told, "activated" goes
        // at most once per ten seconds, and zoom is remeasured.
        Activated += (_, e) =>
        {
            if (e.WindowActivationState != WindowActivationState.Deactivated)
            {
                _app.SignIn.WindowActivated();
                if (DateTime.UtcNow - _lastActivatedSent > TimeSpan.FromSeconds(10))
                {
                    _lastActivatedSent = DateTime.UtcNow;
                    Bridge?.Send("activated");
                }
                _ = MeasureZoomAsync();
            }
            else _app.SignIn.WindowDeactivated();
        };

        // XamlRoot exists only after the root has loaded, so its Changed handler and the first
        // caption region are set up here.
        _root.Loaded += (_, _) =>
        {
            // rasterization scale and zoom both change without the window rect changing;
            // re-measure on a scale change.
            _root.XamlRoot.Changed += (_, _) =>
            {
                SendTitlebar();
            };
            ClearCaptionRegion();
        };

        // Both settings events are marshalled onto the window's dispatcher queue before touching
        // the bridge or XAML brushes.
        _ui.AnimationsEnabledChanged += (_, _) =>
            DispatcherQueue.TryEnqueue(SendAppearance);
        _ui.ColorValuesChanged += (_, _) =>
            DispatcherQueue.TryEnqueue(() =>
            {
                SendAppearance();
                ApplyContrast();
            });
        // First contrast pass, made after the offline view and download bar exist.
        ApplyContrast();
    }

    void ApplyContrast()
    {
        var on = Contrast.On;
        // With contrast off, fg is null and each foreground below falls back to AppConfig.Text.
        Brush? fg = on ? new SolidColorBrush(Contrast.WindowText) : null;
        // With contrast on, the system window and window-text colours replace the app's own
        // palette on both overlays.
        _offline.Background = new SolidColorBrush(on ? Contrast.Window : AppConfig.Canvas);
        _offlineTitle.Foreground = _offlineText.Foreground = fg ?? new SolidColorBrush(AppConfig.Text);
        // Dimmed secondary text is returned to full opacity under contrast so it keeps the system
        // colour as given.
        _offlineText.Opacity = on ? 1 : 0.75;
        _downloadBar.Background = new SolidColorBrush(on
            ? Contrast.Window
            : Windows.UI.Color.FromArgb(0xF2, 0x1A, 0x25, 0x2E));
        _downloadBar.BorderBrush = new SolidColorBrush(on
            ? Contrast.WindowText
            : Windows.UI.Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF));
        _downloadText.Foreground = fg ?? new SolidColorBrush(AppConfig.Text);
        _downloadText.Opacity = on ? 1 : 0.85;
    }

    // (background, title foreground) of the offline view.
    public (Windows.UI.Color Background, Windows.UI.Color Foreground) OfflineColors
        => (((SolidColorBrush)_offline.Background).Color, ((SolidColorBrush)_offlineTitle.Foreground).Color);

    /// <summary>
    /// Shrinks the caption (drag) region to a 1x1 floor plus the system caption-button
    /// strip on the right, so the rest of the titlebar belongs to the page.
    /// </summary>
    void ClearCaptionRegion()
    {
        try
        {
            var source = Microsoft.UI.Input.InputNonClientPointerSource.GetForWindowId(AppWindow.Id);
            var titleBar = AppWindow.TitleBar;
            var width = AppWindow.ClientSize.Width;
            // The 1x1 rect at the origin keeps the caption region list non-empty even when no
            // button strip is known.
            var rects = new List<RectInt32> { new(0, 0, 1, 1) };
            // Example: client width 1200, RightInset 138, height 48 adds the rect (1062, 0, 138,
            // 48); Math.Max keeps x at 0 when the inset is wider than the client.
            if (titleBar.RightInset > 0 && titleBar.Height > 0)
                rects.Add(new RectInt32(Math.Max(0, width - titleBar.RightInset), 0,
                                        titleBar.RightInset, titleBar.Height));
            source.SetRegionRects(Microsoft.UI.Input.NonClientRegionKind.Caption, rects.ToArray());
        }
        catch (Exception e)
        {
            // On failure only the exception type is logged, and the previous caption region stays
            // in effect.
            Log.Write("Caption region not set: " + e.GetType().Name);
        }
    }

    bool IsFullScreen => AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;
    OverlappedPresenter? Overlapped => AppWindow.Presenter as OverlappedPresenter;

    /// <summary>
    /// True when the window is visible, in the foreground and not minimized.
    /// </summary>
    public bool IsInFront
    {
        get
        {
            // All three must hold; a visible but minimized or background window is not in front.
            return AppWindow.IsVisible && Win32.GetForegroundWindow() == Hwnd && !Win32.IsIconic(Hwnd);
        }
    }

    /// <summary>
    /// Show and raise from background.
    /// </summary>
    public void Summon(bool followPointer = false)
    {
        // Any running show or hide animation is stopped first, so a hide cannot complete after
        // this show.
        Animator.Cancel();
        // The first summon of a launch never animates, nor does one for a window that is already
        // visible or when the animator cannot play in.
        var animate = _shownOnce && !AppWindow.IsVisible && Animator.CanPlayIn;
        _shownOnce = true;
        // Moved before showing, so the window appears on the pointer's display.
        if (followPointer) MoveToPointerDisplay();

        if (Overlapped is { } presenter && presenter.State == OverlappedPresenterState.Minimized)
            presenter.Restore();
        // Cloaked before Show, so the window is not painted at its final spot before the animation
        // starts.
        if (animate) Win32.Cloak(Hwnd, true);

        AppWindow.Show(activateWindow: true);
        Activate();
        Win32.SetForegroundWindow(Hwnd);
        _web.Focus(FocusState.Programmatic);

        // If PlayIn does not start, the window is uncloaked here so it is not left invisible.
        if (animate && !Animator.PlayIn(this)) Win32.Cloak(Hwnd, false);
    }

    public void SendToBackground()
    {
        Animator.Cancel();
        // Bounds are saved while the window is still visible, because SaveBounds skips hidden
        // windows.
        SaveBounds();
        // A hidden or minimized window is hidden at once, with no animation.
        if (!AppWindow.IsVisible || Win32.IsIconic(Hwnd))
        {
            AppWindow.Hide();
            return;
        }
        // Hide runs as the animation's completion callback.
        Animator.PlayOutAsync(this, () => AppWindow.Hide());
    }

    public SummonAnimator Animator { get; }

    /// <summary>
    /// Marks the window as already shown once, so the next summon may animate.
    /// </summary>
    public void LoadedInBackground() => _shownOnce = true;

    public void ToggleFullScreen()
    {
        // The full-screen flag is part of the titlebar payload, so geometry is resent right away.
        AppWindow.SetPresenter(IsFullScreen ? AppWindowPresenterKind.Overlapped : AppWindowPresenterKind.FullScreen);
        SendTitlebar();
    }

    /// <summary>
    /// Maximize / un-maximize the overlapped window.
    /// </summary>
    void ToggleMaximize()
    {
        // Non-overlapped presenters, such as full screen, are left unchanged.
        if (Overlapped is not { } presenter) return;
        if (presenter.State == OverlappedPresenterState.Maximized) presenter.Restore();
        else presenter.Maximize();
    }

    /// <summary>
    /// Multi-monitor summon: when the pointer's display differs from the window's, centre on
    /// the pointer's display, size clamped to that display's work area. Skipped while
    /// maximized; single monitor and GetCursorPos failure both degrade to a no-op.
    /// </summary>
    void MoveToPointerDisplay()
    {
        if (!Win32.GetCursorPos(out var point)) return;
        // A maximized window is not moved.
        if (Overlapped is { State: OverlappedPresenterState.Maximized }) return;
        var target = DisplayArea.GetFromPoint(new PointInt32(point.X, point.Y), DisplayAreaFallback.Nearest);
        var current = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest);
        // Returns when either display is unknown or both are the same display.
        if (target is null || current is null || target.DisplayId.Value == current.DisplayId.Value) return;

        // POINT is already in physical pixels (Per-Monitor-V2), the display-area space.
        var size = AppWindow.Size;
        // Example: a 1920x1040 work area at x 1920 with a 1180x820 window gives x 1920 + 370 =
        // 2290 and y 110; a window larger than the work area is shrunk to it.
        var work = target.WorkArea;
        var width = Math.Min(size.Width, work.Width);
        var height = Math.Min(size.Height, work.Height);
        AppWindow.MoveAndResize(new RectInt32(
            work.X + (work.Width - width) / 2,
            work.Y + (work.Height - height) / 2,
            width, height));
    }

    void RestoreBounds()
    {
        var pref = Preferences.Shared;
        // Saved bounds are used only if there are exactly four values, the size meets the window
        // minimum, and the rect touches a display, since the None fallback gives null otherwise.
        if (pref.WindowBounds is { Length: 4 } b
            && b[2] >= 480 && b[3] >= 420
            && DisplayArea.GetFromRect(new RectInt32(b[0], b[1], b[2], b[3]),
                DisplayAreaFallback.None) is not null)
        {
            AppWindow.MoveAndResize(new RectInt32(b[0], b[1], b[2], b[3]));
            // The restored rect is applied before maximizing, so un-maximizing returns to it.
            if (pref.WindowMaximized) Overlapped?.Maximize();
            return;
        }
        // Default: centered on the primary work area, capped so it never opens larger than the screen.
        var display = DisplayArea.Primary;
        // Example: at 144 DPI the scale is 1.5, giving 1770x1230; on a 2560x1400 work area the 90%
        // caps are 2304 and 1260, so 1770x1230 stays.
        var scale = Win32.GetDpiForWindow(Hwnd) / 96.0;
        var width = (int)Math.Min(1180 * scale, display.WorkArea.Width * 0.9);
        var height = (int)Math.Min(820 * scale, display.WorkArea.Height * 0.9);
        AppWindow.MoveAndResize(new RectInt32(
            display.WorkArea.X + (display.WorkArea.Width - width) / 2,
            display.WorkArea.Y + (display.WorkArea.Height - height) / 2,
            width, height));
    }

    void SaveBoundsSoon()
    {
        // Each call restarts the one-second timer, so a drag saves once, a second after it stops.
        _saveTimer ??= new DispatcherQueueTimerHolder(DispatcherQueue, TimeSpan.FromSeconds(1), SaveBounds);
        _saveTimer.Restart();
    }

    public void SaveBounds()
    {
        // Nothing is saved while hidden, in full screen, or without an overlapped presenter.
        if (!AppWindow.IsVisible || IsFullScreen || Overlapped is not { } presenter) return;
        var pref = Preferences.Shared;
        // While minimized the maximized flag keeps its earlier value; bounds are only
        // taken from the restored state.
        if (presenter.State != OverlappedPresenterState.Minimized)
            pref.WindowMaximized = presenter.State == OverlappedPresenterState.Maximized;
        // Position and size are taken only in the restored state, so maximized or minimized
        // geometry never overwrites them.
        if (presenter.State == OverlappedPresenterState.Restored)
            pref.WindowBounds = new[]
            {
                AppWindow.Position.X, AppWindow.Position.Y,
                AppWindow.Size.Width, AppWindow.Size.Height
            };
        var url = _core?.Source;
        // The last URL is kept only for pages on the app origin; StartUrl checks the same origin
        // again before using it.
        if (url != null && WebOrigin.From(url) == AppConfig.AppOrigin)
        {
            pref.LastUrl = url;
            pref.LastUrlAt = DateTime.Now;
        }
        // Maximized flag, bounds and last URL are written in one save.
        pref.Save();
    }

    async Task InitializeWebAsync()
    {
        // Guards against a second initialization once the core exists.
        if (_core != null) return;
        CoreWebView2Environment env;
        try
        {
            var options = new CoreWebView2EnvironmentOptions { AreBrowserExtensionsEnabled = false };
            // Help videos come from a custom scheme that only the app origin may read.
            var scheme = new CoreWebView2CustomSchemeRegistration("fenlator-help")
            {
                TreatAsSecure = 1,
                HasAuthorityComponent = true,
            };
            // Only the app origin may read the help scheme.
            scheme.AllowedOrigins.Add(AppConfig.AppOrigin.ToString());
            options.CustomSchemeRegistrations.Add(scheme);
            // A null browser folder selects the installed runtime; profile data goes to the app's
            // WebView data directory.
            env = await CoreWebView2Environment.CreateWithOptionsAsync(null, AppConfig.WebViewDataDirectory, options);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception e)
        {
            Log.Write("WebView2 failed to start: " + e.GetType().Name + ": " + e.Message);
            // No retry button is shown for a missing runtime.
            ShowOffline("FenlaTor needs the Microsoft Edge WebView2 Runtime",
                "Install it from microsoft.com/edge/webview2, then open FenlaTor again.", retry: false);
            return;
        }
        _core = _web.CoreWebView2;
        Log.Write("WebView2 " + _core.Environment.BrowserVersionString);

        var settings = _core.Settings;
        // The suffix is appended to the default agent string.
        settings.UserAgent += " " + AppConfig.UserAgentSuffix;
        var dev = AppConfig.Launch.DevTools;
        // Dev tools and browser accelerator keys are on together, and only for a dev-tools launch.
        settings.AreDevToolsEnabled = dev;
        settings.AreBrowserAcceleratorKeysEnabled = dev;
        settings.IsStatusBarEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        // Without the built-in error page, failures reach OnNavigationCompleted and the offline
        // view.
        settings.IsBuiltInErrorPageEnabled = false;
        settings.IsZoomControlEnabled = true;
        _core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark;

        // The bridge needs the core, so it is created only here, with this window as its handler;
        // the app then adds its own configuration.
        Bridge = new BridgeHost(_core, DispatcherQueue) { Handler = this };
        _app.ConfigureBridge(Bridge);
        _core.NavigationStarting += OnNavigationStarting;
        _core.FrameNavigationStarting += OnFrameNavigationStarting;
        _core.NavigationCompleted += OnNavigationCompleted;
        _core.NewWindowRequested += OnNewWindowRequested;
        _core.PermissionRequested += OnPermissionRequested;
        // Child frames never get a permission.
        _core.FrameCreated += (_, e) =>
            e.Frame.PermissionRequested += OnFramePermissionRequested;
        _core.ContextMenuRequested += OnContextMenuRequested;
        _core.ProcessFailed += OnProcessFailed;
        // Source changes schedule a save, so LastUrl follows in-app navigation.
        _core.SourceChanged += (_, _) => SaveBoundsSoon();
        // Ids posted by the page's key forwarder run through the same map as XAML keys.
        Bridge.ShortcutPressed += id => RunShortcut(id);
        try
        {
            // Added before the first Navigate so the first document gets it. The script forwards
            // only keys with Ctrl, Alt or Meta, or F1 to F24, as ids like "cs:83" for
            // Ctrl+Shift+S. On failure, shortcuts work only through OnWindowKeyDown.
            await _core.AddScriptToExecuteOnDocumentCreatedAsync(KeyForwarderScript);
        }
        catch (Exception e)
        {
            Log.Write("Key forwarder not added: " + e.GetType().Name);
        }
        // The help scheme filter and handler are added only when help videos are available.
        if (_app.Help.Available)
        {
            _core.AddWebResourceRequestedFilter("fenlator-help://*",
                CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            _core.WebResourceRequested += OnHelpRequested;
        }
        _core.Navigate(StartUrl().AbsoluteUri);
        // The start route is used for one navigation only.
        _startRoute = null;
    }

    /// <summary>
    /// Names of WebView2 context-menu items that OnContextMenuRequested removes.
    /// </summary>
    static readonly HashSet<string> HiddenMenuItems = new()
    {
        "back",
        "forward",
        "reload",
        "saveAs",
        "print",
        "createQrCode",
        "share",
        "webCapture",
        "openLinkInNewWindow",
        "saveLinkAs",
        "saveImageAs",
        "openImageInNewWindow",
        "copyLinkToHighlight",
        "readAloud",
        "translate",
        "learningTools",
        "addToCollections",
        "visualSearch",
        "searchWebFor",
        "openLinkInNewTab"
    };

    Uri StartUrl()
    {
        if (_startRoute != null) return AppConfig.UrlFor(_startRoute);
        // Restore the last page within the same calendar day.
        var pref = Preferences.Shared;
        // Example: a LastUrlAt of 23:59 yesterday with the time now 00:01 has a different date, so
        // the default URL is used.
        if (pref.LastUrl is { } last
            && pref.LastUrlAt is { } at && at.Date == DateTime.Now.Date
            && Uri.TryCreate(last, UriKind.Absolute, out var uri)
            && WebOrigin.From(uri) == AppConfig.AppOrigin)
            return uri;
        // Fallback when there is no start route and no same-day app-origin URL.
        return AppConfig.Url(null);
    }

    Win32.RECT? IBridgeHandler.TrayIconRect => _app.TrayIconRect;

    /// <summary>
    /// A connected page routes in place over the bridge; a core without a connected page gets a
    /// full navigation; before the core exists the route is kept for StartUrl.
    /// </summary>
    public void Navigate(Route route)
    {
        if (Bridge?.Connected == true)
            Bridge.Send("navigate", new System.Text.Json.Nodes.JsonObject { ["route"] = route.ToJson() });
        else if (_core != null)
            _core.Navigate(AppConfig.UrlFor(route).AbsoluteUri);
        else
            _startRoute = route;
    }

    /// <summary>
    /// A message is sent at once only when the bridge is connected and the page revealed; otherwise
    /// it waits in _afterReady until the page's "ready" event.
    /// </summary>
    public void SendWhenReady(string type, System.Text.Json.Nodes.JsonObject payload)
    {
        if (Bridge?.Connected == true && _revealed) Bridge.Send(type, payload);
        else _afterReady.Add((type, payload));
    }

    /// <summary>
    /// Loads the start URL, the pending route or same-day last URL or default, rather than the
    /// current address; does nothing before the core exists.
    /// </summary>
    public void Reload() => _core?.Navigate(StartUrl().AbsoluteUri);

    public bool IsCommandEnabled(string id) => Commands.Any(c => c.Id == id && c.Enabled);

    public void Run(string id) => Bridge?.Send("command", new System.Text.Json.Nodes.JsonObject { ["id"] = id });

    void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // A main-frame URI that does not parse as absolute is cancelled.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) { e.Cancel = true; return; }
        var decision = NavigationPolicy.Decide(uri, isMainFrame: true, AppConfig.AppOrigin);
        // External links are opened by the system handler instead of inside the app window.
        if (decision == NavigationDecision.OpenExternally)
        {
            e.Cancel = true;
            OpenExternal(uri);
            return;
        }
        if (decision != NavigationDecision.Allow)
        {
            e.Cancel = true;
            Log.Write("Navigation refused (" + uri.Scheme + ")");
            return;
        }
        // An allowed main navigation replaces the document, so the bridge is reset and the app
        // told the page is gone until the new page connects.
        Bridge?.Reset();
        _app.PageGone();
    }

    void OnFrameNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Child frames load only what the policy allows for non-main frames; anything else,
        // including unparsable URIs, is cancelled.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) ||
            NavigationPolicy.Decide(uri, isMainFrame: false, AppConfig.AppOrigin) != NavigationDecision.Allow)
            e.Cancel = true;
    }

    void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            LastNavigationError = null;
            _loadedOnce = true;
            _offline.Visibility = Visibility.Collapsed;
            // Three seconds after a successful load, a page that has not connected to the bridge
            // is revealed anyway.
            DispatcherQueue.TryEnqueueAfter(TimeSpan.FromSeconds(3), () =>
            {
                // A page that never connects to the bridge is revealed anyway.
                if (Bridge?.Connected != true) Reveal();
            });
        }
        else
        {
            // e.g. ConnectionAborted when a download drops the document, or a refused
            // internal navigation; the current page stays in place.
            LastNavigationError = e.WebErrorStatus.ToString();
            Log.Write($"Navigation failed: {e.WebErrorStatus} (HTTP {e.HttpStatusCode})");
            // A cancelled navigation leaves whatever page was there in place.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            // The offline view appears only if nothing has loaded yet or the bridge is down; a
            // live connected page stays on screen.
            if (!_loadedOnce || Bridge?.Connected != true)
                ShowOffline("Can't reach FenlaTor", "Check your internet connection, then try again.", retry: true);
        }
    }

    void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // No WebView window is ever opened; a URI the policy calls safe external goes to the
        // system handler.
        e.Handled = true;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && NavigationPolicy.IsSafeExternal(uri))
            OpenExternal(uri);
    }

    void OnPermissionRequested(CoreWebView2 sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Recording captures the microphone; clipboard read is granted too.
        // Other origins never get either.
        var ours = WebOrigin.From(e.Uri) == AppConfig.AppOrigin;
        // The 'is ... or ...' pattern binds before &&, so Allow needs both the app origin and one
        // of the two kinds.
        e.State = ours && e.PermissionKind is CoreWebView2PermissionKind.Microphone
                    or CoreWebView2PermissionKind.ClipboardRead
                ? CoreWebView2PermissionState.Allow
                : CoreWebView2PermissionState.Deny;
    }

    static void OnFramePermissionRequested(CoreWebView2Frame sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Handled is set so this Deny stands as the final answer.
        e.State = CoreWebView2PermissionState.Deny;
        e.Handled = true;
    }

    void OnContextMenuRequested(CoreWebView2 sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        var devTools = AppConfig.Launch.DevTools;
        var items = e.MenuItems;
        // Iterating from the end keeps RemoveAt from shifting items not yet visited.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            var name = items[i].Name;
            if (HiddenMenuItems.Contains(name) || (!devTools && name == "inspectElement"))
                items.RemoveAt(i);
        }
        // Removes leading, trailing and doubled separators: [sep, Copy, sep, sep, Paste, sep]
        // becomes [Copy, sep, Paste].
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].Kind == CoreWebView2ContextMenuItemKind.Separator &&
                (i == 0 || i == items.Count - 1 ||
                 items[i - 1].Kind == CoreWebView2ContextMenuItemKind.Separator))
                items.RemoveAt(i);
        }
        // Marking an empty menu handled keeps an empty menu from showing.
        if (items.Count == 0) e.Handled = true;
    }

    void OnProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Log.Write($"WebView2 process failed: {e.ProcessFailedKind} ({e.Reason})");
        // A crashed or hung renderer is recovered by reloading the start URL.
        if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
        {
            Reload();
        }
        else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            // After the browser process exits, bridge, page and recording state are cleared,
            // listeners notified, and the offline view shown without retry.
            Bridge?.Reset();
            _app.PageGone();
            Recording = new RecordingState(RecordingPhase.Idle, null, 0, false, null);
            StateChanged?.Invoke();
            ShowOffline("FenlaTor needs to restart",
                "Its page stopped unexpectedly. Quit FenlaTor from the notification area, then open it again.",
                retry: false);
        }
    }

    // --- fenlator-help: videos served in-proc, Range-aware ---

    void OnHelpRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (!e.Request.Uri.StartsWith("fenlator-help:", StringComparison.OrdinalIgnoreCase)) return;
        var environment = sender.Environment;
        // A null file means no matching video, and the response is 404.
        var file = _app.Help.VideoFile(e.Request.Uri);
        if (file == null)
        {
            e.Response = environment.CreateWebResourceResponse(null, 404, "Not Found",
                "Cache-Control: no-store");
            return;
        }
        try
        {
            var length = new FileInfo(file).Length;
            // Without a Range header, or if ParseRange returns null, the whole file is served.
            var range = e.Request.Headers.Contains("Range")
                ? HelpBundle.ParseRange(e.Request.Headers.GetHeader("Range"), length) : null;
            // Example: if ParseRange gives (200, 999) for a 1000-byte file, 800 bytes are served
            // as 206 with "Content-Range: bytes 200-999/1000".
            var (start, end) = range ?? (0L, length - 1);
            // The stream starts at start and is limited to end - start + 1 bytes, matching
            // Content-Length.
            var stream = new RangeStream(new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.Read, 65536), start, end - start + 1);
            var headers = $"Content-Type: {HelpBundle.MimeType(file)}\r\n" +
                          $"Content-Length: {end - start + 1}\r\nAccept-Ranges: bytes\r\n" +
                          $"Cache-Control: no-store\r\nAccess-Control-Allow-Origin: {AppConfig.AppOrigin}";
            if (range != null)
            {
                headers += $"\r\nContent-Range: bytes {start}-{end}/{length}";
            }
            e.Response = environment.CreateWebResourceResponse(stream.AsRandomAccessStream(),
                range == null ? 200 : 206, range == null ? "OK" : "Partial Content", headers);
        }
        catch (Exception error)
        {
            Log.Write("Help video not served: " + error.GetType().Name);
            // Any failure while opening or measuring the file becomes a 500 with the exception
            // type logged.
            e.Response = environment.CreateWebResourceResponse(null, 500, "Error",
                "Cache-Control: no-store");
        }
    }

    // --- reveal, offline, external links ---

    public static void OpenExternal(Uri url)
    {
        // URLs the policy does not call safe external are ignored.
        if (!NavigationPolicy.IsSafeExternal(url)) return;
        try
        {
            // Shell execute hands the URL to the system's default handler for its scheme.
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Log.Write("Open external failed: " + e.GetType().Name);
        }
    }

    void Reveal()
    {
        // A page already shown by the fallback still takes its connected reveal's FirstReveal.
        if (_revealed && (_revealedOnce || Bridge is not { Connected: true })) return;
        _revealed = true;
        _web.Opacity = 1;
        // FirstReveal fires only on a reveal with a connected bridge.
        if (!_revealedOnce && Bridge is { Connected: true })
        {
            _revealedOnce = true;
            FirstReveal?.Invoke();
        }
    }

    Microsoft.UI.Xaml.Controls.Border BuildDownloadBar()
    {
        _downloadBar.Background = new SolidColorBrush(
            Windows.UI.Color.FromArgb(0xF2, 0x1A, 0x25, 0x2E));
        _downloadBar.BorderBrush = new SolidColorBrush(
            Windows.UI.Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF));
        _downloadBar.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { _downloadText, _downloadProgress }
        };
        // Polite live setting lets screen readers announce progress text changes without
        // interrupting.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetLiveSetting(
            _downloadText, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(
            _downloadProgress, "More Accurate download");
        return _downloadBar;
    }

    /// <summary>
    /// Native progress bar for the transcription model download; null hides it, a fraction
    /// of 1 or more reports it ready and hides it after a few seconds.
    /// </summary>
    public void ShowModelDownload(double? fraction)
    {
        // The hide timer is created on first use.
        _downloadHide ??= new DispatcherQueueTimerHolder(DispatcherQueue,
            TimeSpan.FromSeconds(4), () => _downloadBar.Visibility = Visibility.Collapsed);
        if (fraction == null)
        {
            _downloadBar.Visibility = Visibility.Collapsed;
            return;
        }
        _downloadBar.Visibility = Visibility.Visible;
        // At 1 or more, the ready text replaces the bar, and the four-second hide restarts with
        // each such call.
        if (fraction >= 1)
        {
            _downloadText.Text = "More accurate transcription is ready";
            _downloadProgress.Visibility = Visibility.Collapsed;
            _downloadHide.Restart();
        }
        else
        {
            _downloadProgress.Visibility = Visibility.Visible;
            _downloadProgress.Value = fraction.Value;
            // The cast truncates: 0.437 shows as 43%.
            _downloadText.Text = $"Downloading the more accurate transcription model… {(int)(fraction.Value * 100)}%";
        }
    }

    /// The bar's visible text, null while hidden.
    public string? DownloadBarText
        => _downloadBar.Visibility == Visibility.Visible ? _downloadText.Text : null;

    Microsoft.UI.Xaml.Controls.Grid BuildOfflineView()
    {
        var stack = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { _offlineTitle, _offlineText, _offlineRetry }
        };
        // Retry hides the offline panel before reloading; a failure in the reload shows it again.
        _offlineRetry.Click += (_, _) =>
        {
            _offline.Visibility = Visibility.Collapsed;
            Reload();
        };
        // Assertive live setting makes screen readers announce the offline title at once.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetLiveSetting(
            _offlineTitle, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Assertive);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetHeadingLevel(
            _offlineTitle, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level1);
        return new Microsoft.UI.Xaml.Controls.Grid
        {
            Background = new SolidColorBrush(AppConfig.Canvas),
            Visibility = Visibility.Collapsed,
            Children = { stack }
        };
    }

    /// <summary>
    /// Reusable for every failure; the caller chooses the text and whether retry is offered.
    /// </summary>
    void ShowOffline(string title, string text, bool retry)
    {
        _offlineTitle.Text = title;
        _offlineText.Text = text;
        _offlineRetry.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        _offline.Visibility = Visibility.Visible;
        _web.Opacity = 0;
        // Clearing _revealed lets a later Reveal show the web view again.
        _revealed = false;
    }

    /// <summary>
    /// When the process slept through suspension the WebSocket usually survived, but the page
    /// may have missed broadcasts; tell it to resync non-destructively.
    /// </summary>
    public void Woke()
    {
        // Resets the throttle, so an activation within the next ten seconds does not send a second
        // "activated".
        _lastActivatedSent = DateTime.UtcNow;
        Bridge?.Send("activated");
    }

    /// <summary>The network came back: retry the offline view if it offers a retry, else tell the page.</summary>
    public void NetworkChanged(bool online)
    {
        if (!online) return;
        // Retry runs only when the offline view is up and offers retry; otherwise the page is told
        // to resync.
        if (_offline.Visibility == Visibility.Visible && _offlineRetry.Visibility == Visibility.Visible)
            Reload();
        else
            Bridge?.Send("activated");
    }

    // --- titlebar geometry ---

    public void SendTitlebar()
    {
        // Needs a connected bridge and a loaded root, since the payload uses the rasterization
        // scale.
        if (Bridge?.Connected != true || _root.XamlRoot == null) return;
        var titleBar = AppWindow.TitleBar;
        Bridge.Send("titlebar", Titlebar.Payload(
            titleBar.LeftInset, titleBar.RightInset,
            _root.XamlRoot.RasterizationScale, _zoom,
            IsFullScreen));
        // Caption region is recomputed with each send, since the same changes move the button
        // strip.
        ClearCaptionRegion();
    }

    /// <summary>Read the browser zoom so caption-button layout can be scaled in dips.</summary>
    async Task MeasureZoomAsync()
    {
        // Skipped until core, root and bridge are all ready; the "hello" and "ready" events
        // measure again later.
        if (_core == null || _root.XamlRoot == null || Bridge?.Connected != true) return;
        try
        {
            var value = await _core.ExecuteScriptAsync("window.devicePixelRatio");
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var dpr) && dpr > 0)
            {
                // Example: a devicePixelRatio of 1.875 at scale 1.5 gives zoom 1.25; a change over
                // 0.01 is stored and resent.
                var zoom = Math.Round(dpr / _root.XamlRoot.RasterizationScale, 3);
                if (Math.Abs(zoom - _zoom) > 0.01) { _zoom = zoom; SendTitlebar(); }
            }
        }
        catch (Exception) { }
    }

    void SendAppearance()
    {
        // Sends the current system animation and high-contrast settings as booleans.
        Bridge?.Send("appearance", new System.Text.Json.Nodes.JsonObject
        {
            ["reduceMotion"] = !_ui.AnimationsEnabled,
            ["increaseContrast"] = _a11y.HighContrast
        });
    }

    void RebuildAccelerators()
    {
        // Both maps are rebuilt from scratch, so removed page commands lose their keys.
        _shortcuts.Clear();
        _nativeAccelerators.Clear();
        var taken = new List<Shortcut>();

        // Host shortcuts are recorded in taken so the resolver can keep page commands off those
        // keys.
        void AddHostShortcut(string text, Action action)
        {
            var s = Shortcut.Parse(text);
            taken.Add(s);
            _nativeAccelerators.Add(s.ToString());
            AddAccelerator(s, action);
        }

        AddHostShortcut("ctrl+,", () => _app.ShowSettings());
        AddHostShortcut("f11", ToggleFullScreen);
        // F12 is bound only for a dev-tools launch.
        if (AppConfig.Launch.DevTools) AddHostShortcut("f12", () => _core?.OpenDevToolsWindow());

        // ShortcutResolver pairs command ids with shortcuts against the host-owned keys in taken.
        foreach (var (id, shortcut) in ShortcutResolver.Resolve(
            Commands.Select(c => (c.Id, c.Shortcut)), taken))
            AddAccelerator(shortcut, () =>
            {
                // Gate at pressed-time: a silent no-op when the page disabled it between
                // the enabled-state refresh and the key.
                var command = Commands.FirstOrDefault(c => c.Id == id);
                if (command is { Enabled: true })
                    Bridge?.Send("command", new System.Text.Json.Nodes.JsonObject { ["id"] = id });
            });

        // The page script learns the new key-id set at once.
        PushShortcuts();
    }

    void AddAccelerator(Shortcut s, Action action)
    {
        // A later registration for the same key id replaces an earlier one.
        _shortcuts[s.KeyId] = action;
    }

    public bool RunShortcut(string keyId)
    {
        // Returns false for unknown ids, so the caller leaves the key unhandled.
        if (!_shortcuts.TryGetValue(keyId, out var action)) return false;
        action();
        return true;
    }

    void OnWindowKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        static bool Down(VirtualKey k) => Microsoft.UI.Input.InputKeyboardSource
            .GetKeyStateForCurrentThread(k).HasFlag(CoreVirtualKeyStates.Down);
        // modifier-only is the accelerator's pressed state, never the pressed key
        switch (e.Key)
        {
            // A lone modifier press is ignored.
            case VirtualKey.Control or VirtualKey.Menu or VirtualKey.Shift
                 or VirtualKey.LeftWindows or VirtualKey.RightWindows: return;
        }
        var modifiers = KeyModifiers.None;
        if (Down(VirtualKey.Control)) modifiers |= KeyModifiers.Ctrl;
        if (Down(VirtualKey.Menu)) modifiers |= KeyModifiers.Alt;
        if (Down(VirtualKey.Shift)) modifiers |= KeyModifiers.Shift;
        if (Down(VirtualKey.LeftWindows) || Down(VirtualKey.RightWindows)) modifiers |= KeyModifiers.Win;
        // Modifier state is read at press time and combined with the key code into the same id
        // format used by _shortcuts.
        if (RunShortcut(Shortcut.KeyIdOf(modifiers, (int)e.Key)))
            e.Handled = true;
    }

    void PushShortcuts()
    {
        // Nothing is pushed before the core exists; "hello" pushes the set again.
        if (_core is null) return;
        var list = new System.Text.Json.Nodes.JsonArray();
        foreach (var key in _shortcuts.Keys) list.Add(key);
        // Not awaited; the continuation observes the task so a script failure is dropped.
        _ = _core.ExecuteScriptAsync(
            "window.__fenlatorShortcuts?.set(" + list.ToJsonString() + ")")
            .AsTask().ContinueWith(_ => { }, TaskScheduler.Default);
    }

    /// Document-created key forwarder for the app origin's top frame; posts the ids of
    /// host-owned shortcuts to the host instead of letting the page handle them.
    static string KeyForwarderScript => @"(() => {
  if (window.top !== window || location.origin !== " +
    System.Text.Json.Nodes.JsonValue.Create(AppConfig.AppOrigin.ToString()).ToJsonString() + @" || window.__fenlatorShortcuts) return;
  let ids = new Set();
  Object.defineProperty(window, '__fenlatorShortcuts', { value: Object.freeze({ set(list) { ids = new Set(Array.isArray(list) ? list.map(String) : []); } }) });
  addEventListener('keydown', (e) => {
    if (e.isComposing) return;
    const fkey = e.keyCode >= 112 && e.keyCode <= 135;
    if (!e.ctrlKey && !e.altKey && !e.metaKey && !fkey) return;
    const id = (e.ctrlKey ? 'c' : '') + (e.altKey ? 'a' : '') + (e.shiftKey ? 's' : '') + (e.metaKey ? 'w' : '') + ':' + e.keyCode;
    if (!ids.has(id)) return;
    e.preventDefault();
    e.stopImmediatePropagation();
    window.chrome?.webview?.postMessage({ fenlatorShortcut: id });
  }, true);
})();";

    public async Task<System.Text.Json.Nodes.JsonObject> HandleRequestAsync(BridgeHost host, BridgeMessage m)
    {
        // Confirm is answered with a native dialog whose labels default when the page leaves them
        // out.
        if (m.Type == "confirm")
        {
            var confirmed = await Dialogs.ConfirmAsync(_root.XamlRoot,
                m.String("title") ?? "Are you sure?", m.String("message") ?? "",
                m.String("confirmLabel") ?? "OK", m.Bool("danger") ?? false, "Cancel");
            return new System.Text.Json.Nodes.JsonObject { ["confirmed"] = confirmed };
        }
        // A null from the app means no handler, which fails the request as "unknown_type".
        var handled = _app.HandleRequest(host, m);
        if (handled != null) return await handled;
        throw new BridgeFailure("unknown_type");
    }

    public void HandleEvent(BridgeHost host, BridgeMessage m)
    {
        switch (m.Type)
        {
            // On first contact the page gets shortcuts, titlebar geometry, appearance and a zoom
            // measurement.
            case "hello":
                PushShortcuts();
                SendTitlebar();
                SendAppearance();
                _ = MeasureZoomAsync();
                break;
            // Ready reveals the web view and then sends queued messages in the order they were
            // queued.
            case "ready":
                Reveal();
                _ = MeasureZoomAsync();
                if (_afterReady.Count > 0)
                {
                    foreach (var (type, payload) in _afterReady) host.Send(type, payload);
                    _afterReady.Clear();
                }
                break;
            case "state":
                State = PageState.From(m);
                // Example: a title "Notes" becomes "Notes – FenlaTor"; a blank title leaves just
                // "FenlaTor".
                AppWindow.Title = string.IsNullOrWhiteSpace(State.Title) ? "FenlaTor" : State.Title + " – FenlaTor";
                StateChanged?.Invoke();
                break;
            case "commands":
                // New commands rebuild the accelerators, so page shortcut keys follow the list.
                Commands = PageCommand.List(m);
                RebuildAccelerators();
                StateChanged?.Invoke();
                break;
            case "recording":
                Recording = RecordingState.From(m);
                StateChanged?.Invoke();
                break;
            // Drag and double-click are ignored in full screen; a drag saves bounds through the
            // debounced save.
            case "window.drag":
                if (IsFullScreen) break;
                WindowDrag.Begin(AppWindow, SaveBoundsSoon, snap: true);
                break;
            case "window.doubleClick":
                if (IsFullScreen) break;
                ToggleMaximize();
                break;
            case "alert":
                _ = Dialogs.AlertAsync(_root.XamlRoot, m.String("title") ?? "FenlaTor", m.String("message") ?? "",
                    m.String("kind") == "error");
                break;
            case "openExternal":
                // The URL must parse as absolute and pass the open-external policy; OpenExternal
                // then applies its own check.
                if (Uri.TryCreate(m.String("url"), UriKind.Absolute, out var url)
                    && NavigationPolicy.IsAllowedOpenExternal(url))
                    OpenExternal(url);
                break;
            default:
                // Event types not handled here are passed to the app.
                _app.HandleEvent(host, m);
                break;
        }
        // PageEvent fires for every event type, after this window and the app have handled it.
        PageEvent?.Invoke(m);
    }
}
