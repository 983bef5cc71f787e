/*
 * Draws a round coral badge with bold dark text as a tray icon, caching the icon handle per text
 * and size. For returns the cached handle or calls Draw. Draw renders white text into a top-down
 * 32-bit DIB and reads each pixel's glyph coverage. It rewrites that pixel as a premultiplied,
 * anti-aliased disc colour, then wraps the bitmaps in an icon. GDI objects are released in a
 * finally block whether drawing succeeds or fails.
 */
using System.Runtime.InteropServices;

namespace FenlaTor.Native;

internal static class BadgeIcon
{
    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER bmi, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint CreateBitmap(int w, int h, uint planes, uint bpp, nint bits);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateFont(int h, int w, int esc, int orient, int weight,
        uint italic, uint underline, uint strike, uint charset, uint outPrecision, uint clipPrecision, uint quality, uint pitchAndFamily, string face);

    [DllImport("gdi32.dll")]
    private static extern uint SetTextColor(nint dc, uint color);

    [DllImport("gdi32.dll")]
    private static extern int SetBkMode(nint dc, int mode);

    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int DrawText(nint dc, string text, int count, ref Win32.RECT rect, uint format);

    [DllImport("user32.dll")]
    private static extern nint CreateIconIndirect(ref ICONINFO info);

    /// <summary>
    /// Only nonzero handles are stored, so a failed draw is retried on the next call with the same
    /// key.
    /// </summary>
    private static readonly Dictionary<(string text, int size), nint> Cache = new();

    /// Icon for the tray badge, cached per text and size.
    public static nint For(string text, int size)
    {
        if (Cache.TryGetValue((text, size), out var cached)) return cached;
        var icon = Draw(text, size);
        if (icon != nint.Zero) Cache[(text, size)] = icon;
        return icon;
    }

    private static nint Draw(string text, int size)
    {
        // A negative height makes the DIB top-down, so row y starts at index y * size, which
        // matches the pixel loop below.
        var bmi = new BITMAPINFOHEADER { biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = size, biHeight = -size, biPlanes = 1, biBitCount = 32 };
        var colorBmp = CreateDIBSection(IntPtr.Zero, ref bmi, 0, out var bits, IntPtr.Zero, 0);
        if (colorBmp == IntPtr.Zero) return IntPtr.Zero;
        // CreateIconIndirect requires a mask bitmap even though the colour bitmap carries alpha.
        var maskBmp = CreateBitmap(size, size, 1, 1, IntPtr.Zero);

        var dc = CreateCompatibleDC(IntPtr.Zero);
        var oldBmp = SelectObject(dc, colorBmp);

        // White text on the black bitmap; its coverage then blends each pixel of the
        // disc from coral to dark.
        var font = CreateFont(-(int)Math.Round(size * (text.Length == 1 ? 0.78 : text.Length == 2 ? 0.64 : 0.48)),
            0, 0, 0, 700, 0, 0, 0, 1, 0, 0, 4, 0, "Segoe UI");
        var oldFont = SelectObject(dc, font);
        try
        {
            SetTextColor(dc, 0x00FFFFFF);
            // Mode 1 is TRANSPARENT, so only glyph pixels change and the rest stays black.
            SetBkMode(dc, 1);
            var r = new Win32.RECT { Left = 0, Top = 0, Right = size, Bottom = size };
            // 0x125 combines DT_CENTER, DT_VCENTER, DT_SINGLELINE and DT_NOCLIP, which centres one
            // line in the square.
            DrawText(dc, text, -1, ref r, 0x125);
            // Flushes batched GDI drawing so the text is in the DIB memory before it is copied
            // out.
            GdiFlush();

            var px = new int[size * size];
            Marshal.Copy(bits, px, 0, px.Length);
            // Pixel centres set the disc geometry; for size 16, c = 7.5 and radius = 8, so pixel
            // (0,7) at distance about 7.52 gets disc 0.48 and alpha 122.
            var c = (size - 1) / 2d;
            var radius = size / 2d;
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    var i = y * size + x;
                    // The text is white on black, so the blue byte holds the glyph coverage from 0
                    // to 1.
                    var cov = (px[i] & 0xFF) / 255d;
                    var d = Math.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    var disc = Math.Clamp(radius - d, 0, 1); // anti-aliased edge
                    // coral disc, dark glyph
                    var red = Lerp(240, 17, cov);
                    var green = Lerp(144, 26, cov);
                    var blue = Lerp(106, 33, cov);
                    var a = (int)Math.Round(disc * 255);
                    // bitmap info is BGRA
                    px[i] = (a << 24) | ((int)(red * disc) << 16) | ((int)(green * disc) << 8) | (int)(blue * disc);     // premultiplied
                }
            Marshal.Copy(px, 0, bits, px.Length);

            var info = new ICONINFO { fIcon = true, hbmMask = maskBmp, hbmColor = colorBmp };
            // The system copies both bitmaps into the icon, so deleting them in finally leaves the
            // returned handle valid.
            return CreateIconIndirect(ref info);
        }
        catch (Exception ex)
        {
            Log.Write("Badge icon not drawn: " + ex.GetType().Name);
            // Returning zero here also keeps the failure out of the cache.
            return IntPtr.Zero;
        }
        finally
        {
            // The original objects are selected back first, because GDI objects should not be
            // deleted while still selected into a DC.
            SelectObject(dc, oldFont);
            SelectObject(dc, oldBmp);
            DeleteObject(font);
            DeleteDC(dc);
            DeleteObject(colorBmp);
            DeleteObject(maskBmp);
        }
    }

    /// <summary>
    /// For example, red at coverage 0.5 is 240 + (17 − 240) × 0.5 = 128.5.
    /// </summary>
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        /// <summary>
        /// The field order and sizes match the Win32 40-byte header; zeroed biCompression means
        /// uncompressed BI_RGB.
        /// </summary>
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        [MarshalAs(UnmanagedType.Bool)]
        public bool fIcon;
        public int xHotspot, yHotspot;
        public nint hbmMask, hbmColor;
    }
}
