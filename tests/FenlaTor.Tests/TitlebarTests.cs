/*
 * Checks the title bar payload: side insets are divided by display scale and page zoom, height by
 * zoom alone, and insets are zeroed in full screen.
 */
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>The title bar layout MainWindow.SendTitlebar posts to the page.</summary>
public sealed class TitlebarTests
{
    private static (double, double, double, bool) Read(System.Text.Json.Nodes.JsonObject p) =>
        ((double)p["height"]!, (double)p["leading"]!, (double)p["trailing"]!, (bool)p["fullScreen"]!);

    [Fact]
    public void PhysicalInsetsBecomeCssPixels() =>
        Assert.Equal((48.0, 100.0, 200.0, false), Read(Titlebar.Payload(150, 300, 1.5, 1, false)));

    [Fact]
    public void ZoomShrinksHeightAndInsets() =>
        Assert.Equal((24.0, 50.0, 33.33, false), Read(Titlebar.Payload(150, 100, 1.5, 2, false)));

    [Fact]
    public void FullScreenHasNoStrips() =>
        Assert.Equal((48.0, 0.0, 0.0, true), Read(Titlebar.Payload(150, 300, 1, 1, true)));

    /// <summary>
    /// The negative inset becomes 0, and the expected 192 and 800 are finite, so zero scale and
    /// zoom are raised to positive floors before any division.
    /// </summary>
    [Fact]
    public void BadReadingsAreBoundedNotDividedByZero() =>
        Assert.Equal((192.0, 0.0, 800.0, false), Read(Titlebar.Payload(-20, 100, 0, 0, false)));
}
