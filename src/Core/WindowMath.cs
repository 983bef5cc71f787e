namespace FenlaTor.Core;

/// <summary>A pixel rectangle in one space: the desktop's, or the client's (origin at X/Y).</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
	/// <summary>
	/// Right and Bottom are exclusive edges.
	/// </summary>
	public int Right => X + Width;
	public int Bottom => Y + Height;
	/// <summary>
	/// A zero or negative width or height contains no point.
	/// </summary>
	public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
}

/// <summary>
/// One monitor: its full bounds and its work area, in desktop pixels.
/// </summary>
public readonly record struct SnapScreen(PixelRect Bounds, PixelRect WorkArea);
