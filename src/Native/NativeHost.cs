using System.Runtime.InteropServices;

namespace FenlaTor.Native;

/// Owner of the native input layer: a hidden tool window that carries tray-icon and global
/// hotkey messages.
internal sealed class NativeHost : IDisposable
{
    private const int TrayCallback = Win32.WM_APP + 1;
    private const int TrayId = 1;

    /// <summary>
    /// The delegate is kept in a field so the GC can't collect it while Windows still calls the
    /// function pointer made from it.
    /// </summary>
    private readonly Win32.WndProc _proc;
    private readonly Dictionary<int, Action> _hotkeys = [];
    private readonly uint _taskbarCreated;
    private nint _icon;
    private bool _trayShown;
    private string _tip = "FenlaTor";
    private string _iconPath = AppConfig.IconPath;   // which file _icon was loaded from

    public nint Handle { get; }

    /// Primary-button click on the tray icon (show the window).
    public event Action? TrayActivated;

    /// The tray context menu, rebuilt on every right-click. Id 0 = separator.
    public Func<IReadOnlyList<TrayMenuItem>>? TrayMenu { get; set; }

    /// Tray menu item chosen (the item's Id).
    public event Action<int>? TrayCommand;

    public const int TrayIconId = TrayId;

    public NativeHost()
    {
        _proc = WndProc;
        var hInstance = Win32.GetModuleHandle(null);
        var wc = new Win32.WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<Win32.WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = hInstance,
            lpszClassName = "FenlaTor.NativeHost",
        };
        Win32.RegisterClassEx(ref wc);
        // Plain top-level window (not HWND_MESSAGE): tray balloon notifications need a regular
        // parent window - message-only windows can't show them. WS_EX_TOOLWINDOW keeps it off the
        // taskbar and Alt-Tab.
        Handle = Win32.CreateWindowEx(Win32.WS_EX_TOOLWINDOW, wc.lpszClassName, "FenlaTor",
            0, 0, 0, 0, 0, 0, 0, hInstance, 0);
        // Explorer broadcasts this message after it restarts; WndProc uses it to add the tray icon
        // again.
        _taskbarCreated = Win32.RegisterWindowMessage("TaskbarCreated");
        Win32.UseDarkMenus();
    }

    /// Adds the tray icon, or updates its icon and tip when it is already shown.
    public void ShowTrayIcon(string tip)
    {
        // A tip longer than 120 chars is cut to stay inside the fixed szTip buffer.
        _tip = tip.Length > 120 ? tip[..120] : tip;  // szTip holds 128 chars incl. the terminator
        // The icon is loaded once and reused for every later add or modify.
        if (_icon == 0)
        {
            var w = Win32.GetSystemMetrics(Win32.SM_CXSMICON);
            var h = Win32.GetSystemMetrics(Win32.SM_CYSMICON);
            _icon = Win32.LoadImage(0, _iconPath, Win32.IMAGE_ICON, w, h, Win32.LR_LOADFROMFILE);
        }
        var data = TrayData(Win32.NIF_MESSAGE | Win32.NIF_ICON | Win32.NIF_TIP | Win32.NIF_SHOWTIP);
        if (_trayShown)
        {
            Win32.Shell_NotifyIcon(Win32.NIM_MODIFY, ref data);   // update icon + tip
            return;
        }
        if (Win32.Shell_NotifyIcon(Win32.NIM_ADD, ref data))
        {
            // Version 4 changes how the callback packs its data; WndProc reads the event from
            // LOWORD(lParam) and the position from wParam because of it.
            data.uVersion = Win32.NOTIFYICON_VERSION_4;
            Win32.Shell_NotifyIcon(Win32.NIM_SETVERSION, ref data);
            _trayShown = true;
        }
        else Log.Write("Notification-area icon not added");
    }

    public void SetTrayTip(string tip) { if (_trayShown) ShowTrayIcon(tip); }

    public void SetTrayIcon(string path, string tip)
    {
        // The same path or a missing file keeps the current icon and updates only the tip.
        if (path == _iconPath || !System.IO.File.Exists(path)) { SetTrayTip(tip); return; }
        _iconPath = path;
        // The old handle is destroyed before it is replaced, so swapping icons doesn't leak.
        if (_icon != 0) Win32.DestroyIcon(_icon);
        _icon = Win32.LoadImage(0, path, Win32.IMAGE_ICON,
            Win32.GetSystemMetrics(Win32.SM_CXSMICON), Win32.GetSystemMetrics(Win32.SM_CYSMICON), Win32.LR_LOADFROMFILE);
        if (_trayShown) ShowTrayIcon(tip); // NIM_MODIFY with the new icon + tip
    }

    /// The tray icon's screen bounds, or null while it isn't shown.
    public Win32.RECT? TrayIconRect => _trayShown ? Win32.NotifyIconRect(Handle, TrayId) : null;

    public void HideTrayIcon()
    {
        if (!_trayShown) return;
        var data = TrayData(0);
        Win32.Shell_NotifyIcon(Win32.NIM_DELETE, ref data);
        _trayShown = false;
    }

    private Win32.NOTIFYICONDATA TrayData(int flags) => new()
    {
        cbSize = Marshal.SizeOf<Win32.NOTIFYICONDATA>(),
        hWnd = Handle,
        uID = TrayId,
        uFlags = flags,
        uCallbackMessage = TrayCallback,
        hIcon = _icon,
        szTip = _tip,
        szInfo = "",
        szInfoTitle = "",
    };

    /// Tray context menu at the cursor. The classic SetForegroundWindow + WM_NULL post dance
    /// so it dismisses cleanly.
    private void ShowTrayMenu(int x, int y)
    {
        var items = TrayMenu?.Invoke() ?? [];
        if (items.Count == 0) return;
        IntPtr popup = Win32.CreatePopupMenu();
        try
        {
            foreach (var item in items)
            {
                if (item.Id == 0) { Win32.AppendMenu(popup, Win32.MF_SEPARATOR, UIntPtr.Zero, null); continue; }
                uint flags = (uint)((!item.Enabled ? Win32.MF_GRAYED : 0) | (item.Checked ? Win32.MF_CHECKED : 0));
                Win32.AppendMenu(popup, flags, (nuint)item.Id, item.Title);
            }
            // Making the hidden window foreground before tracking, and posting WM_NULL after, lets
            // the menu close when the user clicks outside it.
            Win32.SetForegroundWindow(Handle);
            // With TPM_RETURNCMD the chosen id is returned instead of posted as WM_COMMAND; 0
            // means the menu was dismissed.
            int cmd = Win32.TrackPopupMenuEx(popup,
                Win32.TPM_RIGHTBUTTON | Win32.TPM_BOTTOMALIGN | Win32.TPM_NONOTIFY | Win32.TPM_RETURNCMD,
                x, y, Handle, IntPtr.Zero);
            Win32.PostMessage(Handle, Win32.WM_NULL, IntPtr.Zero, IntPtr.Zero);
            if (cmd != 0) TrayCommand?.Invoke(cmd);
        }
        finally { Win32.DestroyMenu(popup); }
    }

    /// Try to grab a global hotkey; false if the combo is taken by something else.
    public bool RegisterHotKey(int id, Core.Shortcut s, Action action)
    {
        // Re-registering an id replaces the old binding first, because Windows refuses a duplicate
        // id on the same window.
        UnregisterHotKey(id);
        // MOD_NOREPEAT keeps a held key from firing the action again and again.
        int mods = Win32.MOD_NOREPEAT;
        if (s.Modifiers.HasFlag(Core.KeyModifiers.Ctrl)) mods |= Win32.MOD_CONTROL;
        if (s.Modifiers.HasFlag(Core.KeyModifiers.Alt)) mods |= Win32.MOD_ALT;
        if (s.Modifiers.HasFlag(Core.KeyModifiers.Shift)) mods |= Win32.MOD_SHIFT;
        if (s.Modifiers.HasFlag(Core.KeyModifiers.Win)) mods |= Win32.MOD_WIN;
        if (!Win32.RegisterHotKey(Handle, id, mods, s.VirtualKey))
        {
            Log.Write($"Hotkey {s} not registered (error {Marshal.GetLastWin32Error()})");
            return false;
        }
        _hotkeys[id] = action;
        return true;
    }

    public void UnregisterHotKey(int id)
    {
        if (!_hotkeys.Remove(id)) return;
        Win32.UnregisterHotKey(Handle, id);
    }

    private nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        try
        {
            switch (msg)
            {
                case Win32.WM_HOTKEY:
                    if (_hotkeys.TryGetValue((int)wParam, out var action)) action();
                    return 0;

                case TrayCallback:
                    var evt = (int)(lParam.ToInt64() & 0xFFFF);   // LOWORD carries the event under version 4
                    switch (evt)
                    {
                        case Win32.WM_CONTEXTMENU:
                            // The coordinates are cast to short because they can be negative on
                            // monitors left of or above the primary one.
                            int x = (short)(wParam.ToInt64() & 0xFFFF);
                            int y = (short)(wParam.ToInt64() >> 16 & 0xFFFF);
                            ShowTrayMenu(x, y);
                            break;
                        case Win32.NIN_SELECT or Win32.NIN_KEYSELECT:
                            TrayActivated?.Invoke();
                            break;
                    }
                    return 0;

                default:
                    // RegisterWindowMessage returns 0 on failure, and that must not match a real
                    // message.
                    if (msg == _taskbarCreated && _taskbarCreated != 0)
                    {
                        // Explorer restarted and dropped every tray icon: add ours back.
                        if (_trayShown) { _trayShown = false; ShowTrayIcon(_tip); }
                        return 0;
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and not rethrown, since they cannot propagate safely across
            // the native callback boundary.
            Log.Write($"Native message failed: {ex}");
        }
        return Win32.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        // The keys are copied into a list because UnregisterHotKey removes entries from the
        // dictionary during the loop.
        foreach (var id in _hotkeys.Keys.ToList()) UnregisterHotKey(id);
        HideTrayIcon();
        if (_icon != 0) Win32.DestroyIcon(_icon);
        Win32.DestroyWindow(Handle);
    }
}

/// One row of the tray context menu. Id 0 = separator.
internal sealed record TrayMenuItem(int Id, string Title, bool Enabled = true, bool Checked = false)
{
    public static readonly TrayMenuItem Separator = new(0, "");
}
