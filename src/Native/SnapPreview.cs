using System.Runtime.InteropServices;

namespace FenlaTor.Native;

/// <summary>While you drag, a frost-coloured shape where the window will go when you let go —
/// the classic Aero snap behaviour. It's a click-through, non-activating layered tool window,
/// so it never takes focus or clicks from the windows around it.</summary>
internal static class SnapPreview
{
    private const int WS_POPUP = unchecked((int)0x80000000);
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WM_PAINT = 0x000F;
    private const int WM_NCHITTEST = 0x0084;
    private const int HTTRANSPARENT = -1;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_SHOWWINDOW = 0x0040;
    private const uint SWP_NOOWNERZORDER = 0x0200;
    private const int SW_HIDE = 0;
    private const uint LWA_ALPHA = 2;
    private const byte Opacity = 96;   // fill colour over the (light) desktop

    private static nint _hwnd;
    /// <summary>
    /// Losing this delegate to collection would leave the window class calling freed code on its
    /// next message.
    /// </summary>
    private static Win32.WndProc? _proc;            // kept alive — it's referenced only by a raw pointer
    private static Core.PixelRect _rect;
    private static byte _alpha;
    private static bool _fade;

    public static bool Visible { get; private set; }
    public static Core.PixelRect Rect => _rect;

    /// <summary>Show it over <paramref name="rect"/> (device pixels), under
    /// <paramref name="below"/>; the first frame can fade in. If it can't be made, you just get
    /// no indicator — the snap itself doesn't depend on this.</summary>
    public static void Show(Core.PixelRect rect, nint below, bool fade)
    {
        if (!Ensure()) return;
        var moved = rect != _rect;
        _rect = rect;
        if (!Visible)
        {
            // The fade is chosen only when the preview first appears. Later calls while it's
            // visible keep the current alpha, so moving the shape never restarts the fade.
            _fade = fade;
            _alpha = fade ? (byte)0 : Opacity;
            SetLayeredWindowAttributes(_hwnd, 0, _alpha, LWA_ALPHA);
        }
        if (moved || !Visible)    // a fresh shape — drop the last one's curve
        {
            var dpi = Win32.GetDpiForWindow(below);
            // Corner diameter, not radius: scaled to the drag window's DPI, at least 8 px, then
            // doubled. At 144 DPI with a corner radius of 8, that's 12 * 2 = 24.
            var radius = (int)Math.Max(8, Snap.CornerRadius * dpi / 96.0) * 2;
            // One pixel wider and taller than the window, because the region excludes its right
            // and bottom edges, so the full rectangle stays inside it.
            var region = CreateRoundRectRgn(0, 0, rect.Width + 1, rect.Height + 1, radius, radius);
            SetWindowRgn(_hwnd, region, true);    // the system owns it now; don't delete it
        }
        // Just behind the window being dragged — it must not sit in front of what it says the
        // window will cover.
        SetWindowPos(_hwnd, below, rect.X, rect.Y, rect.Width, rect.Height,
            SWP_NOACTIVATE | SWP_SHOWWINDOW | SWP_NOOWNERZORDER);
        // Only a changed rectangle needs repainting. A repeat Show with the same rect just
        // restacks it under the dragged window.
        if (moved) InvalidateRect(_hwnd, 0, true);
        Visible = true;
    }

    /// <summary>One frame of the fade-in; does nothing once it's fully shown.</summary>
    public static void Tick()
    {
        if (!Visible || !_fade || _alpha >= Opacity) return;
        // Steps of 17 are capped at Opacity, so the fade from 0 reaches 96 in six ticks (17, 34,
        // 51, 68, 85, 96).
        _alpha = (byte)Math.Min(Opacity, _alpha + 17);
        SetLayeredWindowAttributes(_hwnd, 0, _alpha, LWA_ALPHA);
    }

    public static void Hide()
    {
        if (!Visible) return;
        Visible = false;
        // Clearing the rect makes the next Show count as moved, so it always gets a new region and
        // a repaint.
        _rect = default;
        ShowWindow(_hwnd, SW_HIDE);
    }

    private static bool Ensure()
    {
        // The window is made once and reused. If making it fails, every later Show tries again.
        if (_hwnd != 0) return true;
        try
        {
            _proc = WndProc;
            var instance = Win32.GetModuleHandle(null);
            var wc = new Win32.WNDCLASSEX
            {
                cbSize = (uint)Marshal.SizeOf<Win32.WNDCLASSEX>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
                hInstance = instance,
                lpszClassName = "FenlaTor.SnapPreview",
            };
            // The return value is ignored. If the class fails to register, CreateWindowEx fails
            // too and the error is logged there.
            Win32.RegisterClassEx(ref wc);
            _hwnd = Win32.CreateWindowEx(
                WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE,
                wc.lpszClassName, "", WS_POPUP, 0, 0, 0, 0, 0, 0, instance, 0);
            if (_hwnd == 0) Log.Write($"Snap preview not made (error {Marshal.GetLastWin32Error()})");
        }
        catch (Exception ex) { Log.Write("Snap preview not made: " + ex.GetType().Name); }
        return _hwnd != 0;
    }

    private static nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        // This works with WS_EX_TRANSPARENT so the preview never catches the mouse under the
        // cursor.
        if (msg == WM_NCHITTEST) return HTTRANSPARENT;   // whatever it is, let the click fall through
        if (msg != WM_PAINT) return Win32.DefWindowProc(hwnd, msg, wParam, lParam);
        var dc = BeginPaint(hwnd, out var ps);
        try
        {
            // A frosted fill and a light edge.
            var fill = CreateSolidBrush(Rgb(200, 206, 212));
            var edge = CreatePen(0, Math.Max(2, (int)(2 * Win32.GetDpiForWindow(hwnd) / 96.0)), Rgb(255, 255, 255));
            var savedBrush = SelectObject(dc, fill);
            var savedPen = SelectObject(dc, edge);
            // The whole window is already the snap rectangle, so round its *corners* rather than
            // drawing a small rectangle in the middle of it.
            var dpi = Win32.GetDpiForWindow(hwnd);
            var radius = (int)Math.Max(8, Snap.CornerRadius * dpi / 96.0) * 2;
            // Uses the same diameter as the window region, so the drawn edge follows the clipped
            // corners. The window is the rectangle, so drawing is in client coordinates from its
            // top-left corner.
            RoundRect(dc, 1, 1, _rect.Width, _rect.Height, radius, radius);
            // The original GDI objects are restored before deleting ours, because a brush or pen
            // still selected into the DC can't be freed.
            SelectObject(dc, savedBrush);
            SelectObject(dc, savedPen);
            DeleteObject(fill);
            DeleteObject(edge);
        }
        finally { EndPaint(hwnd, ref ps); }
        return 0;
    }

    /// <summary>
    /// GDI COLORREF keeps red in the low byte. For example, (200, 206, 212) becomes 0x00D4CEC8.
    /// </summary>
    private static uint Rgb(byte r, byte g, byte b) => r | ((uint)g << 8) | ((uint)b << 16);   // 0x00BBGGRR

    [StructLayout(LayoutKind.Sequential)]
    private struct PAINTSTRUCT
    {
        public nint hdc;
        public int fErase;
        public Win32.RECT rcPaint;
        public int fRestore;
        public int fIncUpdate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] rgbReserved;
    }

    [DllImport("user32.dll")] private static extern nint BeginPaint(nint hwnd, out PAINTSTRUCT ps);
    [DllImport("user32.dll")] private static extern bool EndPaint(nint hwnd, ref PAINTSTRUCT ps);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool InvalidateRect(nint hwnd, nint rect, bool erase);
    [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] private static extern int SetWindowRgn(nint hwnd, nint rgn, bool redraw);
    [DllImport("gdi32.dll")] private static extern nint CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);
    [DllImport("gdi32.dll")] private static extern nint CreateSolidBrush(uint color);
    [DllImport("gdi32.dll")] private static extern nint CreatePen(int style, int width, uint color);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool RoundRect(nint dc, int left, int top, int right, int bottom, int w, int h);
}

/// <summary>The window geometry the snap preview imitates, so the outline matches the window it stands for.</summary>
internal static class Snap
{
    /// <summary>The Windows 11 window corner radius, in device-independent pixels.</summary>
    public const int CornerRadius = 8;
}
