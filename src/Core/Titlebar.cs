using System.Text.Json.Nodes;

namespace FenlaTor.Core;

/// <summary>The page's titlebar rect: the two strip groups are measured at runtime.</summary>
public static class Titlebar
{
	/// <summary>The CSS height both strips share.</summary>
	public const double HeightEpx = 48.0;

	/// <summary>The titlebar rect the renderer applies, coordinates in CSS px.</summary>
	/// <param name="leftInsetPx">Width the left strip claims, in physical px.</param>
	/// <param name="rightInsetPx">Width the right strip claims (plus the caption buttons'), physical px.</param>
	/// <param name="rasterScale">Rasterization scale (DwmGetRedirectionBitmapScale).</param>
	/// <param name="zoom">Document zoom factor.</param>
	/// <param name="fullScreen">Whether the window is full-screen.</param>
	public static JsonObject Payload(double leftInsetPx, double rightInsetPx, double rasterScale, double zoom,
		bool fullScreen)
	{
		// Scale is floored at 0.5 and zoom clamped to 0.25–5, so a bad reading never divides by
		// zero; at scale 1.5 and zoom 1, 150 physical px become 100 CSS px.
		var scale = Math.Max(0.5, rasterScale) * Math.Clamp(zoom, 0.25, 5.0);
		// Negative insets become 0; results round to two decimals.
		double Css(double physical) => Math.Round(Math.Max(0, physical) / scale, 2);
		return new JsonObject
		{
			// the titlebar rect is sized in PAGE coordinates, while the insets arrive in visual
			// (device) space: at a zoom > 1 the document's page height spans more than the strip's
			// fixed 48 device px, and the renderer's webview clipping lost the uncovered band.
			["height"] = Math.Round(HeightEpx / Math.Clamp(zoom, 0.25, 5.0), 2),
			// a full-screen window has no strips: the client origin is the work-area origin, so the
			// left inset IS the window's own x — the rects below would then read as page content.
			["leading"] = fullScreen ? 0.0 : Css(leftInsetPx),
			["trailing"] = fullScreen ? 0.0 : Css(rightInsetPx),
			["fullScreen"] = fullScreen,
		};
	}
}
