using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using FenlaTor.Native;
using Windows.Graphics;

namespace FenlaTor.Shell;

/// <summary>An overlay window placed over a monitor.</summary>
internal sealed class OverlayWindow : Window {
	public Canvas Root { get; }
	public RectInt32 ScreenBounds { get; private set; }
	/// <summary>Screen pixels per layout pixel of the window.</summary>
	public double Scale { get; private set; }

	public nint Hwnd => WinRT.Interop.WindowNative.GetWindowHandle(this);

	/// <summary>A bare, see-through canvas over the screen: no frame, no Alt-Tab entry, and
	/// clicks and focus pass to the windows beneath while the animation plays.</summary>
	public OverlayWindow() {
		Root = new Canvas();
		Content = Root;
		SystemBackdrop = new TransparentBackdrop();
		AppWindow.IsShownInSwitchers = false;
		if (AppWindow.Presenter is OverlappedPresenter p) { p.SetBorderAndTitleBar(false, false); p.IsResizable = false; }
		Win32.MakeToolWindow(Hwnd, true);
		Win32.ClickThrough(Hwnd);
	}

	/// <summary>Moves and sizes the window to the bounds and reads its scale.</summary>
	public void Place(RectInt32 bounds) {
		ScreenBounds = bounds;
		AppWindow.MoveAndResize(bounds);
		// Scale is read after the move because the window's DPI follows the monitor it is on; 144
		// DPI gives 1.5.
		Scale = Win32.GetDpiForWindow(Hwnd) / 96.0;
	}

	/// <summary>Shown without activation and kept on top.</summary>
	public void ShowQuietly() {
		// Passing false shows the window without taking focus from the active app.
		AppWindow.Show(false);
		Win32.KeepOnTop(Hwnd);
	}

	/// <summary>Cleared, its opacity reset, hidden.</summary>
	public void HideNow() {
		Root.Children.Clear();
		// Opacity is reset so a fade left part-way does not carry into the next showing.
		Root.Opacity = 1;
		AppWindow.Hide();
	}

	/// <summary>Screen pixels -> the window's layout pixels, y down in both.</summary>
	public Windows.Foundation.Point Local(double x, double y) => new((x - ScreenBounds.X) / Scale, (y - ScreenBounds.Y) / Scale);
}
