using System;
using System.Collections.Generic;
using System.Linq;

namespace FenlaTor.Core
{
    /// <summary>
    /// Windows-style window snapping, kept pure (no Win32, no WinUI) so the math can be
    /// exercised without a desktop. A drag whose pointer ends on a left or right screen edge
    /// snaps the window to that half/corner; a drag to the top edge maximises it. The actual
    /// move happens in the host on pointer release; this only says where.
    /// </summary>
    public static class WindowSnap
    {
        /// <summary>
        /// Which target, if any, a point maps to. On the left and right edges the corner
        /// bands win over the plain half, so a point near the top or bottom of a side edge
        /// gives a quarter. Only a point on the top edge and on neither side gets Maximise
        /// (the Windows top-edge drag).
        /// <para>
        /// Edges are judged against the monitor's real Bounds, not its WorkArea, so a
        /// taskbar's exclusion does not move an edge band in from the visible screen edge.
        /// </para>
        /// </summary>
        public static SnapTarget Target(int x, int y, IReadOnlyList<SnapScreen> screens, int edge, int corner)
        {
            // The first screen whose Bounds holds the point wins; with no screen there is no
            // target, including when the list is empty.
            SnapScreen screen = screens.FirstOrDefault(s => s.Bounds.Contains(x, y));
            if (screen == default) return SnapTarget.None;
            PixelRect b = screen.Bounds;

            // Only a point on the outer face of a screen counts. On a multi-monitor
            // virtual desktop a boundary between two screens is inside another
            // monitor's Bounds (adjacent screens share an edge), so such a seam
            // does not snap.
            bool onLeft = x < b.X + edge && Faceless(screens, b.X - 1, y);
            // Right and Bottom are exclusive, so the pixel just past the edge is b.Right itself,
            // not b.Right + 1.
            bool onRight = x >= b.Right - edge && Faceless(screens, b.Right, y);
            bool onTop = y < b.Y + edge && Faceless(screens, x, b.Y - 1);

            // A side edge is checked before the top, so a point in a top corner band on a side
            // gives a quarter, not Maximize.
            if (onLeft || onRight)
            {
                // The corner bands are measured along the side edge only and do not need the top
                // edge to be an outer face.
                bool top = y < b.Y + corner;
                bool bottom = y >= b.Bottom - corner;
                if (top) return onLeft ? SnapTarget.TopLeft : SnapTarget.TopRight;
                if (bottom) return onLeft ? SnapTarget.BottomLeft : SnapTarget.BottomRight;
                return onLeft ? SnapTarget.Left : SnapTarget.Right;
            }

            return onTop ? SnapTarget.Maximize : SnapTarget.None;
        }

        /// <summary>
        /// The frame a target snaps to: the left/right half, or a quarter; anything else
        /// gets the whole work area. Computed from the work area in real pixels.
        /// </summary>
        public static PixelRect Bounds(SnapTarget target, PixelRect work)
        {
            // Integer halves put the odd pixel on the right or bottom piece, e.g. a 1921-wide work
            // area splits 960 and 961, so the pieces always tile the whole area.
            int halfW = work.Width / 2;
            int halfH = work.Height / 2;

            return target switch
            {
                SnapTarget.Left => work with { Width = halfW },
                SnapTarget.Right => new PixelRect(work.X + halfW, work.Y, work.Width - halfW, work.Height),
                SnapTarget.TopLeft => new PixelRect(work.X, work.Y, halfW, halfH),
                SnapTarget.TopRight => new PixelRect(work.X + halfW, work.Y, work.Width - halfW, halfH),
                SnapTarget.BottomLeft => new PixelRect(
                    work.X, work.Y + halfH, halfW, work.Height - halfH),
                SnapTarget.BottomRight => new PixelRect(
                    work.X + halfW, work.Y + halfH, work.Width - halfW, work.Height - halfH),
                _ => work,
            };
        }

        /// <summary>
        /// The restored frame when a snapped window is about to move: the given size,
        /// anchored so the pointer sits where it did at press-time proportionally
        /// across the width and at the same offset from the top (so subsequent mouse
        /// motion is delta-accurate rather than stuck on the snapped window's edge).
        /// </summary>
        public static PixelRect Unsnapped(PixelRect snapped, int width, int height, int pressX, int pressY, int pointerX, int pointerY)
        {
            // A zero-width snapped frame centres the pointer instead of dividing by zero.
            double fraction = snapped.Width > 0 ? (pressX - snapped.X) / (double)snapped.Width : 0.5;
            // The clamp keeps the pointer inside the new width even if the press lay outside the
            // snapped frame. E.g. a press 300 px into a 960-wide half gives 0.3125; a 1200-wide
            // window then starts 375 px left of the pointer.
            int x = pointerX - (int)Math.Round(width * Math.Clamp(fraction, 0.0, 1.0));
            // The vertical offset is kept in pixels, not as a fraction, so the grab point stays
            // the same distance from the top.
            int y = pointerY - (pressY - snapped.Y);
            return new PixelRect(x, y, width, height);
        }

        /// <summary>
        /// True when no screen owns the point, i.e. it lies outside every monitor's Bounds.
        /// </summary>
        private static bool Faceless(IReadOnlyList<SnapScreen> screens, int px, int py) =>
            !screens.Any(s => s.Bounds.Contains(px, py));
    }

    /// <summary>
    /// Where a drag snaps the window. None comes first so a default value means no snap.
    /// </summary>
    public enum SnapTarget
    {
        None,
        Left,
        Right,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Maximize,
    }
}
