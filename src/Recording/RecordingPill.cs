/*
 * Shows a borderless, always-on-top pill window for a meeting capture, with a status dot, elapsed
 * clock, logo button, plan badge, per-source level meters, a status line and action buttons.
 * Callers push each RecordingState through Update, which shows or hides buttons, rebuilds meters
 * when the set of sources changes, keeps a half-second clock timer running and presents the window
 * when it first becomes active. Button clicks leave only as Command events carrying a string id,
 * and the logo button raises ShowApp. Moves restart a save timer, and drags save through a
 * callback; on presentation the saved position is reused only if it fits inside a display's work
 * area.
 */
using FenlaTor.Core;
using FenlaTor.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI.ViewManagement;

namespace FenlaTor.Recording;

/// Top-level HUD pill; borderless, always-on-top.
internal sealed class RecordingPill : Window
{
	/// <summary>
	/// Sizes are in device-independent pixels; Present multiplies them by DPI/96, so at 144 DPI the
	/// pill is 1056 by 66 physical pixels.
	/// </summary>
	private const int WidthDip = 704, HeightDip = 44;
	private static readonly Windows.UI.Color StopColor = Windows.UI.Color.FromArgb(255, 255, 107, 107);
	private static readonly Windows.UI.Color PillColor = Windows.UI.Color.FromArgb(235, 30, 30, 33);
	private readonly Ellipse _dot = new() { Width = 10, Height = 10, Fill = new SolidColorBrush(Colors.Red), VerticalAlignment = VerticalAlignment.Center };
	private readonly TextBlock _time = new() { Text = "0:00", FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, FontFamily = new("Segoe UI Variable Text") };
	private readonly TextBlock _plan = new() { Text = "PRO", FontSize = 9, Opacity = 0.5, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold };
	private readonly StackPanel _meters = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
	private readonly TextBlock _line = new() { FontSize = 12, Opacity = 0.75, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
	private readonly Button _carp = new() { Width = 28, Height = 28, MinWidth = 0, MinHeight = 0, Padding = new(0), BorderThickness = new(0), Background = new SolidColorBrush(Colors.Transparent), VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, -6, 0) };
	/// <summary>
	/// _action has no fixed command; its click sends the id of whatever Action the current state
	/// carries.
	/// </summary>
	private readonly Button _open, _pause, _stop, _action;
	/// <summary>
	/// Keyed by source name; O is the fixed 34-wide track and F is the fill inside it whose width
	/// follows the level.
	/// </summary>
	private readonly Dictionary<string, (Border O, Border F)> _meterViews = new();
	private readonly Windows.UI.ViewManagement.UISettings _ui = new();
	private readonly DispatcherQueueTimerHolder _saveTimer;
	private DispatcherQueueTimer? _ticker;
	/// <summary>
	/// Starts as an idle state so button clicks and the high-contrast handler can read _state
	/// before the first Update.
	/// </summary>
	private RecordingState _state = new(RecordingPhase.Idle, null, 0, false, null, null, null, null);
	/// <summary>
	/// Stays false until the first Present; after that Present keeps the window's current position
	/// instead of rereading the saved preference.
	/// </summary>
	private bool _placed;
	private readonly Grid _grid;
	private readonly Border _shell;

	public event Action<string>? Command;
	public event Action? ShowApp;

	public RecordingPill()
	{
		Title = "FenlaTor meeting capture";
		_open = PillButton("Transcript", "\uE8E4", "meeting.open");
		_pause = PillButton("Pause", "\uE769", "meeting.pause");
		_stop = PillButton("Stop", "\uE71A", "meeting.stop");
		_action = PillButton("Keep Going", "\uE768", null);
		_action.Visibility = Visibility.Collapsed;
		ToolTipService.SetToolTip(_plan, "Part of FenlaTor Pro and Ultimate");
		ToolTipService.SetToolTip(_carp, "Show FenlaTor");
		AutomationProperties.SetName(_carp, "Show FenlaTor");
		_carp.Click += (_, _) => ShowApp?.Invoke();

		// The background is almost invisible but not null, so empty parts of the grid still
		// receive the pointer presses that the drag handler below relies on.
		var grid = new Grid { Padding = new(16, 6, 10, 6), ColumnSpacing = 10, Background = new SolidColorBrush(Windows.UI.Color.FromArgb(1, 0, 0, 0)) };
		_grid = grid;
		// Ten columns, one per child in the order below; only the sixth, the status line, is
		// star-sized, so it takes the leftover width and trims with an ellipsis.
		foreach (var w in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
			grid.ColumnDefinitions.Add(new() { Width = w });
		var children = new UIElement[] { _dot, _time, _carp, _plan, _meters, _line, _action, _open, _pause, _stop };
		// Each child's index in the array is its column.
		for (var i = 0; i < children.Length; i++) { Grid.SetColumn((FrameworkElement)children[i], i); grid.Children.Add(children[i]); }

		// Only presses whose original source is one of these plain element types start a window
		// drag, and SavePosition is handed over to store the result.
		grid.PointerPressed += (_, e) => { if (e.OriginalSource is Grid or TextBlock or Ellipse or StackPanel) Native.WindowDrag.Begin(AppWindow, SavePosition, false); };

		var shell = new Border { CornerRadius = new(22), Child = grid };
		_shell = shell;
		Content = shell;
		_shell.RequestedTheme = ElementTheme.Dark;
		SystemBackdrop = new TransparentBackdrop();
		AutomationProperties.SetName(grid, "Meeting capture");
		AutomationProperties.SetAccessibilityView(_dot, AccessibilityView.Raw);
		AutomationProperties.SetName(_time, "Time captured");
		AutomationProperties.SetName(_plan, "Part of FenlaTor Pro and Ultimate");
		ApplyContrast();
		// The handler runs through the dispatcher queue before touching UI; since ApplyContrast
		// clears the meters, an active pill is re-rendered from the last state to rebuild them in
		// the new colors.
		_ui.ColorValuesChanged += (_, _) => DispatcherQueue.TryEnqueue(() => { ApplyContrast(); if (_state.IsActive) Update(_state); });

		// hide from switchers (alt-tab / taskbar)
		var aw = AppWindow;
		aw.IsShownInSwitchers = false;
		if (aw.Presenter is OverlappedPresenter pr) { pr.SetBorderAndTitleBar(false, false); pr.IsResizable = false; pr.IsMaximizable = false; pr.IsMinimizable = false; pr.IsAlwaysOnTop = true; }
		// Tool-window style plus IsShownInSwitchers keeps the pill out of alt-tab and the taskbar.
		Native.Win32.MakeToolWindow(Hwnd, true);
		Native.Win32.SquareCorners(Hwnd);
		Native.Win32.NoBorder(Hwnd);
		// Each move restarts this one-second timer, so a run of moves ends in a single save.
		_saveTimer = new(DispatcherQueue, TimeSpan.FromSeconds(1), SavePosition);
		// Moves made while hidden, such as Present's MoveAndResize before Show, schedule no save.
		aw.Changed += (_, e) => { if (e.DidPositionChange && aw.IsVisible) _saveTimer.Restart(); };
		// Closing is cancelled and the window only hidden, so the same instance can be shown again
		// by the next active Update.
		aw.Closing += (_, e) => { e.Cancel = true; aw.Hide(); };
	}

	public nint Hwnd => WinRT.Interop.WindowNative.GetWindowHandle(this);

	private void ApplyContrast()
	{
		// In high contrast the pill takes system window colors and a one-pixel border, and Stop
		// loses its red so it inherits the theme foreground.
		if (Contrast.On) {
			_shell.Background = new SolidColorBrush(Contrast.Window);
			_shell.BorderBrush = new SolidColorBrush(Contrast.WindowText);
			_shell.BorderThickness = new(1);
			_stop.ClearValue(Control.ForegroundProperty);
		} else {
			_shell.Background = new SolidColorBrush(PillColor);
			_shell.BorderThickness = new(0);
			_stop.Foreground = new SolidColorBrush(StopColor);
		}
		_carp.Content = CarpDrawing(Contrast.On ? Contrast.Highlight : AppConfig.Accent);
		// Emptying the meter map forces the next UpdateMeters to see a key mismatch and rebuild
		// meters with the current colors.
		_meterViews.Clear();
		_meters.Children.Clear();
	}

	/// The app's door on the pill: the logo's own lines (eye and all) drawn in `color`, scaled to fit
	/// a 28px square.
	private static Canvas CarpDrawing(Windows.UI.Color color)
	{
		const double size = 28;
		var box = CarpLogo.Box;
		// The logo box width is fit to 26 of the 28 pixels and centered; for a box 52 wide at X=0,
		// scale is 0.5 and ox is (28-26)/2 = 1.
		var scale = 26 / box.Width;
		var ox = (size - box.Width * scale) / 2 - box.X * scale;
		var oy = (size - box.Height * scale) / 2 - box.Y * scale;
		var brush = new SolidColorBrush(color);
		Point P(Point p) => new(ox + p.X * scale, oy + p.Y * scale);
		PointCollection Points(IEnumerable<Point> ps) { var c = new PointCollection(); foreach (var p in ps) c.Add(P(p)); return c; }
		T Stroked<T>(T shape, double width) where T : Shape
		{
			shape.Stroke = brush; shape.StrokeThickness = width;
			shape.StrokeLineJoin = PenLineJoin.Round; shape.StrokeStartLineCap = shape.StrokeEndLineCap = PenLineCap.Round;
			return shape;
		}
		var canvas = new Canvas { Width = size, Height = size, IsHitTestVisible = false };
		foreach (var segment in CarpLogo.FaintLines)
			canvas.Children.Add(Stroked(new Polyline { Points = Points(segment), Opacity = 0.5 }, Math.Max(0.6, 1.2 * scale)));
		canvas.Children.Add(Stroked(new Polyline { Points = Points(CarpLogo.Fin) }, 2.2 * scale));
		canvas.Children.Add(Stroked(new Polygon { Points = Points(CarpLogo.Tail) }, 2.2 * scale));
		canvas.Children.Add(Stroked(new Polygon { Points = Points(CarpLogo.Body) }, 2.2 * scale));
		var center = P(CarpLogo.Eye); var radius = CarpLogo.EyeRadius * scale;
		var eye = new Ellipse { Width = 2 * radius, Height = 2 * radius, Fill = brush };
		Canvas.SetLeft(eye, center.X - radius); Canvas.SetTop(eye, center.Y - radius);
		canvas.Children.Add(eye);
		return canvas;
	}

	private Windows.UI.Color DotColor(bool paused)
	{
		if (!Contrast.On) return paused ? Colors.Gray : Colors.Red;
		return paused ? Contrast.GrayText : Contrast.Highlight;
	}
	private Windows.UI.Color MeterColor => Contrast.On ? Contrast.Highlight : AppConfig.Accent;

	private Button PillButton(string title, string glyph, string? command)
	{
		var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		panel.Children.Add(new FontIcon { Glyph = glyph, FontSize = 12 });
		panel.Children.Add(new TextBlock { Text = title, FontSize = 12 });
		var b = new Button { Content = panel, Padding = new(10, 3, 10, 4), MinHeight = 28, VerticalAlignment = VerticalAlignment.Center, Tag = title };
		AutomationProperties.SetName(b, title);
		// A fixed command wins; otherwise the current action's id is used, and if both are null
		// the click does nothing.
		b.Click += (_, _) => { if ((command ?? _state.Action?.Id) is { } id) Command?.Invoke(id); };
		return b;
	}

	public void Update(RecordingState s)
	{
		_state = s;
		// An inactive state stops the ticker and hides the window but keeps the ticker for reuse.
		if (!s.IsActive) { _ticker?.Stop(); if (AppWindow.IsVisible) AppWindow.Hide(); return; }
		// Stop once is a commitment: while the trailer captures, Keep Going has nothing to continue,
		// and Pause has meaning only mid-session.
		var ending = s.Phase is RecordingPhase.Stopping;
		// Pause is hidden both while starting and while stopping.
		_pause.Visibility = ending || s.Phase is RecordingPhase.Starting ? Visibility.Collapsed : Visibility.Visible;
		_stop.Visibility = ending ? Visibility.Collapsed : Visibility.Visible;
		_open.Visibility = ending ? Visibility.Collapsed : Visibility.Visible;
		// An offered action takes the place of Transcript and Pause, but Stop stays visible unless
		// the session is ending.
		if (s.Action is { } ac && !ending)
		{
			((TextBlock)((StackPanel)_action.Content).Children[1]).Text = ac.Title;
			AutomationProperties.SetName(_action, ac.Title);
			_action.Visibility = Visibility.Visible;
			_open.Visibility = Visibility.Collapsed;
			_pause.Visibility = Visibility.Collapsed;
		}
		else _action.Visibility = Visibility.Collapsed;
		var pauseStack = (StackPanel)_pause.Content;
		((FontIcon)pauseStack.Children[0]).Glyph = s.Paused ? "\uE768" : "\uE769";
		((TextBlock)pauseStack.Children[1]).Text = s.Paused ? "Resume" : "Pause";
		AutomationProperties.SetName(_pause, s.Paused ? "Resume" : "Pause");
		_dot.Fill = new SolidColorBrush(DotColor(s.Paused));
		_line.Text = PillText.Line(s);
		// Null levels count as empty, which removes every meter.
		UpdateMeters(s.Levels ?? new Dictionary<string, double>());
		RenderTime();
		// The clock timer is created once on the first active Update and only restarted after
		// that.
		if (_ticker is null)
		{
			_ticker = DispatcherQueue.CreateTimer();
			_ticker.Interval = TimeSpan.FromMilliseconds(500);
			_ticker.Tick += (_, _) => RenderTime();
		}
		if (!_ticker.IsRunning) _ticker.Start();
		// Present runs only when the window is hidden, so later updates never move a pill the user
		// has dragged.
		if (!AppWindow.IsVisible) Present();
	}

	private void RenderTime() => _time.Text = PillText.Clock(_state, DateTime.UtcNow);

	private void UpdateMeters(IReadOnlyDictionary<string, double> levels)
	{
		// Meters always appear in the order room, me, them; other keys in the levels are ignored.
		var keys = new[] { "room", "me", "them" }.Where(levels.ContainsKey).ToList();
		// The meter row is rebuilt only when the set of sources changes; otherwise existing fills
		// are resized in place.
		if (!keys.ToHashSet().SetEquals(_meterViews.Keys))
		{
			_meters.Children.Clear(); _meterViews.Clear();
			foreach (var k in keys)
			{
				var fill = new Border { Height = 4, CornerRadius = new(2), Background = new SolidColorBrush(MeterColor), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
				var outer = new Border { Width = 34, Height = 4, CornerRadius = new(2), Background = new SolidColorBrush(Contrast.On ? Contrast.GrayText : Windows.UI.Color.FromArgb(48, 255, 255, 255)), Child = fill, VerticalAlignment = VerticalAlignment.Center };
				var label = new TextBlock { Text = PillText.MeterLabel(k), FontSize = 9, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center };
				var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
				stack.Children.Add(label); stack.Children.Add(outer);
				AutomationProperties.SetName(stack, PillText.MeterLabel(k) + " level");
				_meters.Children.Add(stack);
				_meterViews[k] = (outer, fill);
			}
		}
		foreach (var (k, v) in levels)
			if (_meterViews.TryGetValue(k, out var view)) view.F.Width = view.O.Width * PillText.MeterFraction(v);
	}

	private void Present()
	{
		var scale = Native.Win32.GetDpiForWindow(Hwnd) / 96.0;
		var size = new SizeInt32((int)(WidthDip * scale), (int)(HeightDip * scale));
		// remember where the user put us; default to primary-monitor bottom-center
		var saved = _placed ? [AppWindow.Position.X, AppWindow.Position.Y] : Preferences.Shared.PillPosition;
		_placed = true;
		RectInt32? target = null;
		if (saved is { Length: 2 })
		{
			var r = new RectInt32(saved[0], saved[1], size.Width, size.Height);
			var area = DisplayArea.GetFromRect(r, DisplayAreaFallback.None);
			// The saved rectangle must lie wholly inside one display's work area, so a position
			// left on a removed monitor falls back to the default.
			if (area is not null && Contains(area.WorkArea, r)) target = r;
		}
		// Default is centered and 24 DIP above the work-area bottom; with a 1920-wide work area at
		// 96 DPI, X is (1920-704)/2 = 608.
		if (target is null) { var wa = DisplayArea.Primary.WorkArea; target = new RectInt32(wa.X + (wa.Width - size.Width) / 2, wa.Y + wa.Height - size.Height - (int)(24 * scale), size.Width, size.Height); }
		AppWindow.MoveAndResize(target.Value);
		// Shown without activation so the window in use keeps focus.
		AppWindow.Show(activateWindow: false);
		Native.Win32.KeepOnTop(Hwnd);
	}

	private static bool Contains(RectInt32 outer, RectInt32 r) => r.X >= outer.X && r.Y >= outer.Y && r.X + r.Width <= outer.X + outer.Width && r.Y + r.Height <= outer.Y + outer.Height;
	private void SavePosition()
	{
		// Stores physical pixel coordinates, which Present later checks against the display work
		// areas.
		Preferences.Shared.PillPosition = [AppWindow.Position.X, AppWindow.Position.Y];
		Preferences.Shared.Save();
	}

	// structured summary of what's on the pill for tests / dump
	public (bool Shown, string Time, string Status, string[] Buttons, int Meters, bool OnTop, bool Carp) Summary
	{
		get
		{
			var visible = AppWindow.IsVisible;
			var time = _time.Text;
			var line = _line.Text;
			// Buttons are listed in column order, by their visible label text rather than their
			// Tag.
			var actions = new[] { _action, _open, _pause, _stop }
				.Where(b => b.Visibility == Visibility.Visible)
				.Select(b => ((TextBlock)((StackPanel)b.Content).Children[1]).Text)
				.ToArray();
			var meters = _meterViews.Count;
			var aot = AppWindow.Presenter is OverlappedPresenter op && op.IsAlwaysOnTop;
			// "the logo has not turned into text": the mark on the pill should be a real drawing
			var mark = _carp.Content as Canvas;
			// The logo counts as shown only when the button content is a Canvas with at least one
			// child and the button is visible.
			var logoVisible = mark != null && mark.Children is { Count: > 0 } && _carp.Visibility == Visibility.Visible;
			return (visible, time, line, actions, meters, aot, logoVisible);
		}
	}
}
