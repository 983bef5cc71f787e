using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI.ViewManagement;
using FenlaTor.Native;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RECT = FenlaTor.Native.Win32.RECT;
using WGImaging = Windows.Graphics.Imaging;
using WSStreams = Windows.Storage.Streams;

namespace FenlaTor.Shell;

internal sealed class SummonAnimator
{
    // The summoned window's home rectangle. null ⇒ no known home.
    private readonly Func<RECT?> _home;

    // Reads the OS animations switch.
    private readonly UISettings _ui = new();

    // The dedicated overlay window the animation plays on.
    private OverlayWindow? _overlay;
    private OrigamiStage? _stage; // the animated plane, present only while folding
    private bool _clockStarted;

    // Wall-clock timing, started on the first rendered frame.
    private readonly Stopwatch _clock = new();
    private double _end, _fade; // fold phase, then the overlay's fade-out
    private int _frames;        // frames rendered this run
    private Action? _pendingHide; // the hide, run on the second frame of an out
    private Action? _done;      // run once the fold phase has ended
    private int _film;          // the run ordinal — a cancelled out's leftover capture is discarded
    private ImageSource? _lastLook; // the latest captured look of the window

    // The plain cross-fade's timed animation, driven by the same clock.
    private IAnim? _fadeAnim;

    // True from the start of a run until it finishes or is cancelled.
    public bool IsAnimating { get; private set; }

    // Test-only instrumentation: the overlay's HWND and the last run's frame count / wall-clock seconds.
    public IntPtr? OverlayHwnd => _overlay?.Hwnd;
    public int LastFrames { get; private set; }
    public double LastSeconds { get; private set; }

    // The current wall-clock position of a run. Zero outside a run.
    public double Elapsed => IsAnimating && _clockStarted ? _clock.Elapsed.TotalSeconds : 0;

    public SummonAnimator(Func<RECT?> home)
    {
        _home = home;
    }

    // Read per press, so a changed preference applies at once.
    private bool Origami => Preferences.Shared.WindowAnimation == "origami" && _ui.AnimationsEnabled;

    // Any self-test other than "origami" turns the animations off.
    private static bool Off => AppConfig.Launch.SelfTest is { } s && s is not "origami";

    // The fade look needs a captured look; origami needs none.
    public bool CanPlayIn => !Off && !IsAnimating && (Origami || _lastLook is not null);

    public bool PlayIn(MainWindow window)
    {
        if (Off || IsAnimating) return false;
        if (!Origami && _lastLook is null) return false;
        (var bounds, var frame) = Place(window);
        if (frame is null) return false;

        Begin();
        // Cloaking comes after Begin and the checks above, so a refused PlayIn never leaves the
        // window cloaked.
        Win32.Cloak(window.Hwnd, true); // keeps the window invisible until the animation is done
        var overlay = Overlay;
        overlay.Place(bounds);
        var rect = LocalRect(overlay, frame.Value);

        if (Origami)
        {
            // The stage is sized in overlay-local units: the display bounds divided by the
            // overlay's scale.
            _stage = new OrigamiStage(overlay.Root, new Size(bounds.Width / overlay.Scale, bounds.Height / overlay.Scale));
            _end = _stage.PlayIn(rect, _lastLook, HomeOn(overlay, bounds));
            _fade = 0.12;
        }
        else
        {
            _stage = null;
            Fade(overlay, rect, _lastLook!, fadeIn: true, 0.16);
            _end = 0.16;
            _fade = 0;
        }
        _pendingHide = null;
        _done = () => Win32.Cloak(window.Hwnd, false);
        Run();
        return true;
    }

    // Captures the window's own content first (keeping the previous look when that fails),
    // then plays the out and hides the window on the second rendered frame.
    public async Task PlayOutAsync(MainWindow window, Action hide)
    {
        if (Off || IsAnimating)
        {
            hide();
            return;
        }
        Begin();
        var film = _film;
        var look = await CaptureAsync(window.WebCore);
        if (look is not null) _lastLook = look;
        // The film ordinal is compared as well as IsAnimating, because a Cancel followed by a new
        // press leaves IsAnimating true under a different run; only the ordinal tells this capture
        // apart from the newer one.
        if (!IsAnimating || film != _film) return; // a cancel overtook the capture; don't overlap it
        (var bounds, var frame) = Place(window);
        // The fade needs this run's own capture; an origami out can play without one.
        if (frame is null || (!Origami && look is null))
        {
            End();
            hide();
            return;
        }
        var overlay = Overlay;
        overlay.Place(bounds);
        var rect = LocalRect(overlay, frame.Value);

        if (Origami)
        {
            _stage = new OrigamiStage(overlay.Root, new Size(bounds.Width / overlay.Scale, bounds.Height / overlay.Scale));
            // Only PlayOut's DoneAt is used, as the fold's end time.
            _end = _stage.PlayOut(rect, look, HomeOn(overlay, bounds)).DoneAt;
        }
        else
        {
            _stage = null;
            Fade(overlay, rect, look!, fadeIn: false, 0.14);
            _end = 0.14;
        }
        _fade = 0;
        _pendingHide = hide;
        _done = null;
        Run();
    }

    // Stops a running animation at once and runs whatever it still owed; the background
    // capture's completion sees the run change and discards.
    public void Cancel()
    {
        if (!IsAnimating) return;
        // Both callbacks are read before Finish, which clears them.
        var hide = _pendingHide;
        var done = _done;
        Finish();
        hide?.Invoke();     // a cancelled out still hides — the press meant it
        done?.Invoke();
    }

    private OverlayWindow Overlay => _overlay ??= new OverlayWindow();

    // A fresh run invalidates any out still capturing: the press always wins.
    private void Begin()
    {
        _film++;
        IsAnimating = true;
        _clockStarted = false;
        _frames = 0;
    }

    private void End() => IsAnimating = false;

    private void Run()
    {
        // Run resets opacity and applies the start pose before showing the overlay, so the first
        // presented frame never shows the previous run's faded or final state.
        Overlay.Root.Opacity = 1;
        _stage?.Apply(0);
        _fadeAnim?.Apply(0);
        Overlay.ShowQuietly();
        // Timing starts on the first Rendering tick, not here, so any delay before the first frame
        // does not eat into the animation.
        CompositionTarget.Rendering += OnFrame;
    }

    private void OnFrame(object? sender, object e)
    {
        if (!_clockStarted)
        {
            _clockStarted = true; // measured from the first frame
            _clock.Restart();
        }
        var t = _clock.Elapsed.TotalSeconds;
        _frames++;
        // Hiding on the second frame rather than the first gives the overlay one presented frame
        // showing the look before the real window goes away, so nothing flickers through between
        // them.
        if (_frames == 2 && _pendingHide is { } hide)
        {
            _pendingHide = null;
            hide();
        }
        if (t < _end)
        {
            _stage?.Apply(t);
            _fadeAnim?.Apply(t);
            return;
        }
        // The last pose is pinned at exactly _end, since the final tick usually lands past it and
        // the plane would otherwise stop one frame short.
        _stage?.Apply(_end);
        // The uncloak runs once at the end of the fold, before the overlay fades, so the real
        // window sits underneath as the overlay clears.
        if (_done is { } done)
        {
            _done = null;
            done();
        }
        // With _fade 0.12, a tick 0.06s past _end gives an opacity of 1 - 0.06/0.12 = 0.5; a zero
        // _fade skips straight to Finish.
        if (_fade > 0 && t < _end + _fade)
        {
            Overlay.Root.Opacity = 1 - (t - _end) / _fade;
            return;
        }
        // An out so short that it ends before the second frame still hides here, so the hide
        // always runs once per completed out.
        if (_pendingHide is { } pending)
        {
            _pendingHide = null;
            pending();
        }
        Finish();
    }

    private void Finish()
    {
        CompositionTarget.Rendering -= OnFrame;
        LastFrames = _frames;
        LastSeconds = _clock.Elapsed.TotalSeconds;
        _stage = null;
        _fadeAnim = null;
        // A retired animation can never hide later.
        _pendingHide = _done = null;
        // HideNow is called on a null-checked field so Finish never creates an overlay only to
        // hide it.
        _overlay?.HideNow(); // a hidden overlay is inert — no click surface, nothing stays up
        End();
    }

    // Renders the fold at the given timeline positions on the overlay, in both directions,
    // and saves each frame as a PNG. Tears down on every exit.
    public async Task<List<string>> RenderFramesAsync(MainWindow window, double[] times, string directory)
    {
        var paths = new List<string>();
        (var bounds, var frame) = Place(window);
        // A running animation owns the overlay, so frame rendering refuses rather than clearing
        // its children.
        if (frame is null || IsAnimating) return paths;
        Directory.CreateDirectory(directory);

        var overlay = Overlay;
        overlay.Place(bounds);
        overlay.ShowQuietly();
        // IsAnimating is set directly so presses are refused while frames render, and without
        // Begin so no out still capturing is invalidated.
        IsAnimating = true;
        try
        {
            foreach (var playIn in new[] { false, true })
            {
                overlay.Root.Children.Clear();
                // A solid backdrop behind the fold.
                overlay.Root.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Width = bounds.Width / overlay.Scale,
                    Height = bounds.Height / overlay.Scale,
                    Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 107, 120, 140)),
                });
                var stage = new OrigamiStage(overlay.Root, new Size(bounds.Width / overlay.Scale, bounds.Height / overlay.Scale));
                var rect = LocalRect(overlay, frame.Value);
                // The first pass, with playIn false, plays the out; the second plays the in.
                // The file names follow this flag.
                var end = playIn
                    ? stage.PlayIn(rect, null, HomeOn(overlay, bounds))
                    : stage.PlayOut(rect, null, HomeOn(overlay, bounds)).DoneAt;
                // Times past the branch's end, with 0.01s of slack for rounding, are skipped, so
                // each branch saves only poses within its own timeline.
                foreach (var t in times.Where(t => t <= end + 0.01))
                {
                    stage.Apply(t);
                    await Task.Delay(60); // let the compositor present the pose
                    var target = new RenderTargetBitmap();
                    // Frames are rendered at half the overlay-local size, for example a
                    // 2560-unit-wide display at scale 1 gives 1280-pixel-wide images.
                    await target.RenderAsync(overlay.Root, (int)(bounds.Width / overlay.Scale / 2), (int)(bounds.Height / overlay.Scale / 2));
                    var pixels = (await target.GetPixelsAsync()).ToArray(); // premultiplied BGRA8
                    var path = Path.Combine(directory, $"origami-{(playIn ? "in" : "out")}-{t:0.00}.png");
                    using var copy = File.Create(path);
                    var encoder = await WGImaging.BitmapEncoder.CreateAsync(
                        WGImaging.BitmapEncoder.PngEncoderId, copy.AsRandomAccessStream());
                    encoder.SetPixelData(WGImaging.BitmapPixelFormat.Bgra8, WGImaging.BitmapAlphaMode.Premultiplied,
                        (uint)target.PixelWidth, (uint)target.PixelHeight, 96, 96, pixels);
                    await encoder.FlushAsync();
                    paths.Add(path);
                }
            }
        }
        finally
        {
            overlay.HideNow();
            IsAnimating = false;
        }
        return paths;
    }

    // The plain cross-fade as one timed animation on the same clock. Leaves its start value
    // applied so the first frame shows the captured look at its starting opacity.
    private void Fade(OverlayWindow overlay, Rect rect, ImageSource look, bool fadeIn, double seconds)
    {
        // The image starts at its first key value, 0 for an in and 1 for an out, so it already
        // matches the animation before the first tick.
        var image = new Image { Source = look, Width = rect.Width, Height = rect.Height, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill, Opacity = fadeIn ? 0 : 1 };
        Canvas.SetLeft(image, rect.X);
        Canvas.SetTop(image, rect.Y);
        overlay.Root.Children.Add(image);
        var values = fadeIn ? new[] { 0.0, 1.0 } : new[] { 1.0, 0.0 };
        var key = new FoldKey<double>(o => image.Opacity = o, values, new[] { 0.0, seconds }, new[] { fadeIn ? Ease.Out : Ease.In }, Lerp.Number);
        _fadeAnim = key.Play(seconds, 1, 0, false);
    }

    private static (Windows.Graphics.RectInt32 bounds, RECT? frame) Place(MainWindow window)
    {
        if (Win32.VisibleFrame(window.Hwnd) is not { } f) return (default, null);
        var area = DisplayArea.GetFromRect(new Windows.Graphics.RectInt32(f.Left, f.Top, f.Right - f.Left, f.Bottom - f.Top), DisplayAreaFallback.Nearest);
        // When no display area is found the frame is dropped too, so callers see a single null and
        // bail out.
        return area is not null ? (area.OuterBounds, f) : (default, null); // f rides along so both consumers read one visible frame
    }

    private static Rect LocalRect(OverlayWindow overlay, RECT f)
    {
        var a = overlay.Local(f.Left, f.Top);
        var b = overlay.Local(f.Right, f.Bottom);
        return new Rect(a.X, a.Y, b.X - a.X, b.Y - a.Y);
    }

    // The window's home center in overlay-local coordinates,
    // or null when the home isn't on this display.
    private Point? HomeOn(OverlayWindow overlay, Windows.Graphics.RectInt32 bounds)
    {
        if (_home() is not { } h) return null;
        // The center uses integer division, so 101 + 200 gives 150.
        var cx = (h.Left + h.Right) / 2;
        var cy = (h.Top + h.Bottom) / 2;
        // The right and bottom edges are exclusive, so a center exactly on the display's far edge
        // counts as off the display.
        if (cx < bounds.X || cy < bounds.Y || cx >= bounds.X + bounds.Width || cy >= bounds.Y + bounds.Height) return null;
        return overlay.Local(cx, cy);
    }

    // A fresh capture of the window's web content, bounded at 400ms: a late capture is
    // dropped and the caller falls back to no look.
    private static async Task<ImageSource?> CaptureAsync(Microsoft.Web.WebView2.Core.CoreWebView2? core)
    {
        if (core is null) return null;
        try
        {
            using var stream = new WSStreams.InMemoryRandomAccessStream();
            var capture = core.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Jpeg, stream).AsTask();
            // Past 400ms the capture is abandoned.
            if (await Task.WhenAny(capture, Task.Delay(400)) != capture) return null;
            await capture;
            // The stream is rewound because the capture leaves its position at the end and the
            // decoder reads from the current position.
            stream.Seek(0);
            var decoder = await WGImaging.BitmapDecoder.CreateAsync(stream);
            var pixels = await decoder.GetSoftwareBitmapAsync(WGImaging.BitmapPixelFormat.Bgra8, WGImaging.BitmapAlphaMode.Premultiplied);
            var source = new SoftwareBitmapSource();
            await source.SetBitmapAsync(pixels);
            return source;
        }
        catch (Exception e)
        {
            // Only the exception's type name is logged, and the caller treats a failure the same
            // as a timeout.
            Log.Write("Window look not taken: " + e.GetType().Name);
            return null;
        }
    }
}
