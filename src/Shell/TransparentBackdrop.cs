using System.Runtime.InteropServices;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI;

namespace FenlaTor.Shell;

/// <summary>A system backdrop that paints a fully transparent brush.</summary>
internal sealed class TransparentBackdrop : SystemBackdrop {
	/// <summary>
	/// The compositor and queue controller are shared by all instances on a thread and created
	/// once per thread, since a compositor serves only the thread whose queue it was made on.
	/// </summary>
	[ThreadStatic] private static Windows.UI.Composition.Compositor? _compositor;
	[ThreadStatic] private static nint _queueController;

	[DllImport("CoreMessaging.dll")]
	private static extern int CreateDispatcherQueueController(DispatcherQueueOptions options, out nint controller);

	protected override void OnTargetConnected(ICompositionSupportsSystemBackdrop target, XamlRoot xamlRoot) {
		base.OnTargetConnected(target, xamlRoot);
		EnsureSystemDispatcherQueue();
		// Created only after a dispatcher queue exists on this thread, since the compositor
		// requires one.
		_compositor ??= new();
		target.SystemBackdrop = _compositor.CreateColorBrush(Color.FromArgb(0, 0, 0, 0));
	}

	protected override void OnTargetDisconnected(ICompositionSupportsSystemBackdrop target) {
		// Detaching the brush before the base call leaves no backdrop bound to a disconnected
		// target.
		target.SystemBackdrop = null;
		base.OnTargetDisconnected(target);
	}

	/// <summary>Creates a system dispatcher queue on the current thread if it has none; the system compositor needs one.</summary>
	private static void EnsureSystemDispatcherQueue() {
		// A nonzero controller means one was already made here, so a second is not created.
		if (Windows.System.DispatcherQueue.GetForCurrentThread() is not null || _queueController != 0) {
			return;
		}

		// ThreadType 2 makes the queue on the current thread; Size must match the struct's
		// marshalled size.
		CreateDispatcherQueueController(new() { Size = Marshal.SizeOf<DispatcherQueueOptions>(), ThreadType = 2, ApartmentType = 0 }, out _queueController);
	}

	/// <summary>
	/// Field order and int widths must match the native options struct passed by value.
	/// </summary>
	private struct DispatcherQueueOptions {
		public int Size;
		public int ThreadType;
		public int ApartmentType;
	}
}
