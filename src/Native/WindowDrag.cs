using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using Windows.UI.ViewManagement;

namespace FenlaTor.Native;

/// <summary>
/// Drags a window whose native title bar is hidden. While the primary button is held, the
/// window follows the cursor on every rendered frame. A snap-capable drag also shows a preview
/// of the edge target under the cursor and applies that target on release.
/// </summary>
internal static class WindowDrag
{
    private static AppWindow? _window;
    private static nint _hwnd;
    private static PointInt32 _pointerStart;
    private static PointInt32 _windowStart;
    private static bool _moved;
    private static bool _snap;
    private static bool _fade;
    private static FenlaTor.Core.SnapTarget _target = FenlaTor.Core.SnapTarget.None;
    private static FenlaTor.Core.PixelRect _targetFrame;
    private static Action? _done;

    /// <summary>
    /// The target the drag in progress would snap to on release, or None when no drag is
    /// in progress.
    /// </summary>
    public static FenlaTor.Core.SnapTarget CurrentTarget => _window != null ? _target : FenlaTor.Core.SnapTarget.None;

    /// <summary>
    /// Starts following the cursor and returns true, or returns false when the primary button
    /// is not down or the cursor cannot be read.
    ///
    /// <c>done</c> runs once on release, and only when the drag actually moved the window.
    /// </summary>
    public static bool Begin(AppWindow window, Action? done = null, bool snap = false)
    {
        if (!PrimaryDown() || !Win32.GetCursorPos(out var pointer))
        {
            return false;
        }

        // Clears any drag still running, so the Rendering handler is never attached twice and a
        // stale preview or callback does not outlive its gesture.
        Stop();
        _window = window;
        _hwnd = Microsoft.UI.Win32Interop.GetWindowFromWindowId(window.Id);
        _pointerStart = new PointInt32(pointer.X, pointer.Y);
        _windowStart = window.Position;
        _moved = false;
        // Whether the preview fades is read per gesture; the setting can change while the
        // window stays open.
        _snap = snap;
        _fade = snap && new UISettings().AnimationsEnabled;
        _target = FenlaTor.Core.SnapTarget.None;
        _done = done;
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnFrame;
        return true;
    }

    private static bool PrimaryDown()
    {
        // With the mouse buttons swapped the primary button is the right one, so the key to poll
        // follows the system setting.
        var key = Win32.GetSystemMetrics(Win32.SM_SWAPBUTTON) != 0 ? Win32.VK_RBUTTON : Win32.VK_LBUTTON;
        // The high bit of GetAsyncKeyState means the button is down at this moment, not merely
        // pressed since the last call.
        return (Win32.GetAsyncKeyState(key) & 0x8000) != 0;
    }

    private static void OnFrame(object? sender, object _)
    {
        var window = _window;
        if (window is null)
        {
            Stop();
            return;
        }

        if (!PrimaryDown() || !Win32.GetCursorPos(out var pointer))
        {
            // Copied before Stop, which clears the window, callback and target that the release
            // still needs.
            var moved = _moved;
            var settled = _done;
            var target = _target;
            var destination = _targetFrame;
            Stop();
            // The snap is applied on release, and only for a drag that moved the window.
            if (moved && target != FenlaTor.Core.SnapTarget.None)
            {
                // Uses the handle saved at Begin; Stop does not clear it, so it still names the
                // released window.
                Apply(window, _hwnd, target, destination);
            }
            if (moved)
            {
                settled?.Invoke();
            }
            return;
        }

        var dx = pointer.X - _pointerStart.X;
        var dy = pointer.Y - _pointerStart.Y;

        if (!_moved)
        {
            // A press is not a drag: a plain tap has to reach the page intact, selection and
            // all. Win32 supplies the threshold rather than one chosen here.
            if (Math.Abs(dx) < Win32.GetSystemMetrics(Win32.SM_CXDRAG) &&
                Math.Abs(dy) < Win32.GetSystemMetrics(Win32.SM_CYDRAG))
            {
                return;
            }
            _moved = true;
            // The move threshold has only just been crossed, so the restore runs once per drag,
            // before the first move.
            if (window.Presenter is OverlappedPresenter maximized && maximized.State == OverlappedPresenterState.Maximized)
            {
                // Dragging a maximized window restores it, keeping the grabbed point at the
                // same proportion across its width and under the cursor.
                var width = Math.Max(1, window.Size.Width);
                // Example: grabbed 300 px into a 1200 px maximized window gives 0.25; restored to
                // 800 px wide, the window starts 200 px left of the cursor.
                var fraction = (_pointerStart.X - window.Position.X) / (double)width;
                var cursorOffset = _pointerStart.Y - window.Position.Y;
                maximized.Restore();
                _windowStart = new PointInt32(pointer.X - (int)(window.Size.Width * fraction), pointer.Y - cursorOffset);
                _pointerStart = new PointInt32(pointer.X, pointer.Y);
                // The start points are rebased to the restored frame, so the deltas start from
                // zero here.
                dx = dy = 0;
            }
            else if (_snap && Snapped.Remove(_hwnd, out var restored) &&
                     Frame(_hwnd) is FenlaTor.Core.PixelRect here && Near(here, restored.Frame))
            {
                // Dragging a snapped window back off restores its size, with the point it is
                // grabbed at kept at the same proportion along its title bar. The restore is
                // only taken when its own frame is still where the snap left it: undoing
                // someone else's move would be worse than leaving the window snapped.
                var frame = FenlaTor.Core.WindowSnap.Unsnapped(here, restored.Size.Width, restored.Size.Height,
                    _pointerStart.X, _pointerStart.Y, pointer.X, pointer.Y);
                // Resized before the Move below, so the window lands at the new origin at its
                // restored size.
                window.Resize(restored.Size);
                _windowStart = new PointInt32(frame.X, frame.Y);
                _pointerStart = new PointInt32(pointer.X, pointer.Y);
                dx = dy = 0;
            }
        }

        window.Move(new PointInt32(_windowStart.X + dx, _windowStart.Y + dy));
        if (_snap)
        {
            FollowSnap(pointer.X, pointer.Y);
        }
    }

    /// <summary>
    /// Finds the snap target under the cursor and keeps the preview in step: it shows where a
    /// release now would put the window, and is hidden when there is no target.
    /// </summary>
    private static void FollowSnap(int x, int y)
    {
        var screens = Screens();
        // 96 DPI is scale 1; at 144 DPI the scale is 1.5, giving a travel of 3 and a reach of 72
        // pixels.
        var scale = Win32.GetDpiForWindow(_hwnd) / 96.0;
        // Both thresholds scale with the window's DPI.
        var travel = Math.Max(2, (int)Math.Ceiling(2 * scale));
        var reach = (int)(48 * scale);
        var target = FenlaTor.Core.WindowSnap.Target(x, y, screens, travel, reach);
        if (target == FenlaTor.Core.SnapTarget.None)
        {
            _target = target;
            SnapPreview.Hide();
            return;
        }
        // Target returned a value other than None for this point, so a screen holding the cursor
        // is taken to exist; First throws if none does.
        var screen = screens.First(s => s.Bounds.Contains(x, y));
        var frame = FenlaTor.Core.WindowSnap.Bounds(target, screen.WorkArea);
        // The preview is rebuilt only when the target or its frame changes; Tick runs every frame
        // either way.
        if (target != _target || frame != _targetFrame)
        {
            _target = target;
            _targetFrame = frame;
            SnapPreview.Show(frame, _hwnd, _fade);
        }
        SnapPreview.Tick();
    }

    private static List<FenlaTor.Core.SnapScreen> Screens()
    {
        var list = new List<FenlaTor.Core.SnapScreen>();
        var areas = DisplayArea.FindAll();
        for (var i = 0; i < areas.Count; i++)
        {
            var area = areas[i];
            list.Add(new FenlaTor.Core.SnapScreen(Px(area.OuterBounds), Px(area.WorkArea)));
        }
        return list;
    }

    private static FenlaTor.Core.PixelRect Px(RectInt32 r)
        => new(r.X, r.Y, r.Width, r.Height);

    /// <summary>
    /// Applies a snap. The frame is the window's visible frame; the invisible borders around it
    /// are added back, so every edge of the slot lands as intended. The current size is kept
    /// for dragging the window back off the snap.
    /// </summary>
    private static void Apply(AppWindow w, nint hwnd, FenlaTor.Core.SnapTarget target, FenlaTor.Core.PixelRect frame)
    {
        if (w.Presenter is not OverlappedPresenter presenter)
        {
            return;
        }
        Log.Write($"Snapped: {target}");
        if (target == FenlaTor.Core.SnapTarget.Maximize)
        {
            // Maximize stores no restore size: the presenter's own Restore handles that case.
            presenter.Maximize();
            return;
        }
        var size = w.Size;
        var (bl, bt, br, bb) = Win32.InvisibleBorders(hwnd);
        w.MoveAndResize(new RectInt32(frame.X - bl, frame.Y - bt,
            frame.Width + bl + br, frame.Height + bt + bb));
        // Store the committed visible frame, not the proposed one, so the first off-snap drag
        // hit-tests against what is actually on screen.
        Snapped[hwnd] = (Frame(hwnd) ?? frame, size);
        // Read back by the test hook, so the harness asserts on the real snap rather than
        // on pixels in a screenshot.
        LastSnap = (target, Frame(hwnd) ?? frame);
    }

    /// <summary>
    /// Test hook: applies a snap directly, through the same Apply the release path runs.
    /// Returns the frame the window is asked to occupy.
    /// </summary>
    public static FenlaTor.Core.PixelRect SnapForTest(AppWindow w, FenlaTor.Core.SnapTarget target)
    {
        var hwnd = Microsoft.UI.Win32Interop.GetWindowFromWindowId(w.Id);
        var workArea = Px(DisplayArea.GetFromWindowId(w.Id, DisplayAreaFallback.Nearest).WorkArea);
        var frame = FenlaTor.Core.WindowSnap.Bounds(target, workArea);
        Apply(w, hwnd, target, frame);
        return frame;
    }

    /// <summary>Test hook: the last snap target and where the window was asked to go.</summary>
    public static (FenlaTor.Core.SnapTarget target, FenlaTor.Core.PixelRect frame) LastSnap { get; private set; }

    /// <summary>
    /// Entries are added on snap and taken out when a snap-capable drag begins to move the window.
    /// </summary>
    private static readonly Dictionary<nint, (FenlaTor.Core.PixelRect Frame, SizeInt32 Size)> Snapped = new();

    /// <summary>
    /// The window's visible frame in device pixels, the same rectangle a drop's target is
    /// measured in. Null when it cannot be read.
    /// </summary>
    private static FenlaTor.Core.PixelRect? Frame(nint hwnd)
        => Win32.VisibleFrame(hwnd) is { } r
            ? new FenlaTor.Core.PixelRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top)
            : null;

    /// <summary>
    /// Whether the window still sits where a snap left it, within two pixels on each edge.
    /// </summary>
    private static bool Near(FenlaTor.Core.PixelRect a, FenlaTor.Core.PixelRect b)
        => Math.Abs(a.X - b.X) <= 2 && Math.Abs(a.Y - b.Y) <= 2
        && Math.Abs(a.Width - b.Width) <= 2 && Math.Abs(a.Height - b.Height) <= 2;

    private static void Stop()
    {
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnFrame;
        SnapPreview.Hide();
        _window = null;
        _done = null;
        _target = FenlaTor.Core.SnapTarget.None;
    }
}
