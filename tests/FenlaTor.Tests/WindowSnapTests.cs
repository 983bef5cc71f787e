/*
 * Checks four things on a two-screen layout: which snap a cursor position picks, what rectangle
 * each snap fills in a work area, where a window lands when dragged out of a snap, and PixelRect
 * containment. Outer edges snap within travel pixels, and corners also need the other axis within
 * reach. The seam between adjacent screens never snaps sideways.
 */
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>Where a window drag snaps, as WindowDrag.FollowSnap and the restore-on-drag ask.</summary>
public sealed class WindowSnapTests
{
    // Two 1920x1080 screens side by side; the left one has a 40 px taskbar at the bottom.
    private static readonly SnapScreen[] Screens =
    [
        new(new PixelRect(0, 0, 1920, 1080), new PixelRect(0, 0, 1920, 1040)),
        new(new PixelRect(1920, 0, 1920, 1080), new PixelRect(1920, 0, 1920, 1080)),
    ];

    // FollowSnap at 96 DPI: travel 2, reach 48.
    private static SnapTarget At(int x, int y) => WindowSnap.Target(x, y, Screens, 2, 48);

    [Fact]
    public void DragToLeftEdgeSnapsToTheLeftHalfOfTheWorkArea()
    {
        var target = At(0, 500);

        Assert.Equal(SnapTarget.Left, target);
        // The height of 1040 shows a snap fills the work area and leaves the taskbar strip free.
        Assert.Equal(new PixelRect(0, 0, 960, 1040), WindowSnap.Bounds(target, Screens[0].WorkArea));
    }

    /// <summary>
    /// Distance counts from the last pixel: 1079 − 1032 = 47 &lt; 48 gives a corner, while x = 2 is
    /// not under travel 2. The top of 1919 still maximizes at the seam.
    /// </summary>
    [Theory]
    [InlineData(1, 10, SnapTarget.TopLeft)]
    [InlineData(0, 1079, SnapTarget.BottomLeft)]
    [InlineData(3839, 500, SnapTarget.Right)]
    [InlineData(3838, 1032, SnapTarget.BottomRight)]
    [InlineData(3839, 47, SnapTarget.TopRight)]
    [InlineData(500, 1, SnapTarget.Maximize)]
    [InlineData(1919, 500, SnapTarget.None)]
    [InlineData(1920, 500, SnapTarget.None)]
    [InlineData(1919, 0, SnapTarget.Maximize)]
    [InlineData(2, 500, SnapTarget.None)]
    [InlineData(5000, 5000, SnapTarget.None)]
    public void OuterEdgesSnapAndSeamsDoNot(int x, int y, SnapTarget expected) =>
        Assert.Equal(expected, At(x, y));

    [Fact]
    public void NoScreensGiveNoTarget() =>
        Assert.Equal(SnapTarget.None, WindowSnap.Target(0, 0, [], 2, 48));

    /// <summary>
    /// Odd sizes split with the smaller piece first: 1921 becomes 960 and 961, with the right piece
    /// starting at 1060, and 1041 becomes 520 and 521, with the bottom piece starting at 570.
    /// </summary>
    [Fact]
    public void PiecesTileAnOddWorkArea()
    {
        var work = new PixelRect(100, 50, 1921, 1041);

        Assert.Equal(new PixelRect(1060, 50, 961, 1041), WindowSnap.Bounds(SnapTarget.Right, work));
        Assert.Equal(new PixelRect(100, 50, 960, 520), WindowSnap.Bounds(SnapTarget.TopLeft, work));
        Assert.Equal(new PixelRect(1060, 50, 961, 520), WindowSnap.Bounds(SnapTarget.TopRight, work));
        Assert.Equal(new PixelRect(100, 570, 960, 521), WindowSnap.Bounds(SnapTarget.BottomLeft, work));
        Assert.Equal(new PixelRect(1060, 570, 961, 521), WindowSnap.Bounds(SnapTarget.BottomRight, work));
        Assert.Equal(work, WindowSnap.Bounds(SnapTarget.Maximize, work));
    }

    [Fact]
    public void UnsnappingKeepsTheGrabPointProportionalAcrossAndFixedFromTop()
    {
        var half = new PixelRect(0, 0, 960, 1040);

        // A grab at 300 of 960 is 0.3125, and 0.3125 × 1200 = 375, so x = 700 − 375 = 325 and y =
        // 600 − 20 = 580. An offset past the width is held at 1, and a zero width falls back to
        // the middle.
        Assert.Equal(new PixelRect(325, 580, 1200, 800), WindowSnap.Unsnapped(half, 1200, 800, 300, 20, 700, 600));
        Assert.Equal(new PixelRect(-500, 580, 1200, 800), WindowSnap.Unsnapped(half, 1200, 800, 2000, 20, 700, 600));
        Assert.Equal(new PixelRect(100, 580, 1200, 800), WindowSnap.Unsnapped(half with { Width = 0 }, 1200, 800, 0, 20, 700, 600));
    }

    [Fact]
    public void RectEdgesAreExclusiveAndEmptyRectsHoldNothing()
    {
        var r = new PixelRect(10, 10, 5, 5);

        Assert.True(r.Contains(10, 14));
        Assert.False(r.Contains(15, 10));
        Assert.False(r.Contains(10, 15));
        Assert.False(new PixelRect(0, 0, 0, 5).Contains(0, 0));
    }
}
