using System.ComponentModel;
using System.Runtime.InteropServices;
using Alvemex.Core.Interop;

namespace Alvemex.Core.App;

/// <summary>
/// A process's hidden window: where Windows sends what the wallpaper has to hear about (the
/// taskbar coming back after explorer.exe restarts, a display or scale change, waking from sleep,
/// the display going off and on, an unlock) and where the tray icon's clicks and menu land.
/// </summary>
/// <remarks>
/// A hidden top-level window rather than a message-only one: the broadcasts (WM_DISPLAYCHANGE,
/// "TaskbarCreated") only reach top-level windows. Everything here runs on the thread that made
/// the window, inside <see cref="PumpOnce"/>, so handlers may touch the host's state directly.
/// </remarks>
public sealed class ControlWindow : IDisposable
{
    /// <summary>Something to act on: a system change or a tray choice.</summary>
    public event Action<SystemSignal>? Signal;

    /// <summary>The display went off (true) or came back (false). A dimmed display counts as on.</summary>
    public event Action<bool>? DisplayOff;

    private const string ClassName = "AlvemexControlWindow";
    private const uint TrayCallback = WM_APP + 1;
    private const uint CmdPause = 1, CmdScreenShareSafe = 2, CmdChangeWallpaper = 3, CmdOpen = 4, CmdSettings = 5, CmdExit = 6;

    /// <summary>Held for the life of the process so the collector never frees what Windows calls.</summary>
    private static readonly Win32.WndProc Procedure = WindowProcedure;
    private static readonly Dictionary<nint, ControlWindow> Windows = new();
    private static uint _taskbarCreated;

    private static readonly Guid ConsoleDisplayState = new("6FE69556-704A-47A0-8F24-C28D936FDA47");

    private readonly nint _hwnd;
    private readonly bool _quitOnClose;
    private readonly nint _displayNotification;
    private readonly bool _sessionNotification;
    private readonly nint _icon;
    private readonly bool _ownsIcon;
    private TrayState? _tray;
    private bool _trayShown;
    private bool _disposed;

    /// <summary>What the tray shows: the tooltip and the state of the menu's items.</summary>
    private readonly record struct TrayState(string Title, bool Paused, bool HasPlaylist, bool ScreenShareSafe);

    /// <param name="title">The window's title, and the tray tooltip until <see cref="SetTray"/> says otherwise.</param>
    /// <param name="quitOnClose">Whether WM_CLOSE ends the message loop (a WM_QUIT that <see cref="PumpOnce"/> reports).</param>
    public ControlWindow(string title, bool quitOnClose)
    {
        _quitOnClose = quitOnClose;
        var instance = Win32.GetModuleHandleW(null);
        if (_taskbarCreated == 0) _taskbarCreated = RegisterWindowMessageW("TaskbarCreated");
        var wc = new Win32.WNDCLASSEXW
        {
            cbSize = (uint)Marshal.SizeOf<Win32.WNDCLASSEXW>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(Procedure),
            hInstance = instance,
            lpszClassName = ClassName,
        };
        // A second window in the same process finds the class already registered, which is fine.
        Win32.RegisterClassExW(ref wc);
        _hwnd = Win32.CreateWindowExW(WS_EX_TOOLWINDOW, ClassName, title, WS_POPUP, 0, 0, 0, 0, 0, 0, instance, 0);
        if (_hwnd == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "could not create the control window");
        Windows[_hwnd] = this;

        // Windows answers this registration at once with the current display state, then on
        // every change.
        var displayState = ConsoleDisplayState;
        _displayNotification = RegisterPowerSettingNotification(_hwnd, ref displayState, DEVICE_NOTIFY_WINDOW_HANDLE);
        _sessionNotification = WTSRegisterSessionNotification(_hwnd, NOTIFY_FOR_THIS_SESSION);

        // The program's own icon; Windows' generic one when the file has none.
        var small = new nint[1];
        if (Environment.ProcessPath is { } exe && ExtractIconExW(exe, 0, null, small, 1) > 0 && small[0] != 0)
        {
            _icon = small[0];
            _ownsIcon = true;
        }
        else
        {
            _icon = LoadIconW(0, IDI_APPLICATION);
        }
        _tray = new TrayState(Tooltip(title), false, false, false);
    }

    /// <summary>
    /// Shows the tray icon, or brings it up to date: the tooltip and the state of the Pause,
    /// Screen-share safe and Change wallpaper items. Cheap to call often; the shell is only told
    /// when something changed. An icon the shell refused (no taskbar yet) is tried again on the
    /// next call and when the taskbar appears.
    /// </summary>
    public void SetTray(string title, bool paused, bool hasPlaylist, bool screenShareSafe)
    {
        var wanted = new TrayState(Tooltip(title), paused, hasPlaylist, screenShareSafe);
        if (_trayShown && wanted == _tray) return;
        _tray = wanted;
        ShowTray();
    }

    private void ShowTray()
    {
        if (_tray is not { } tray) return;
        var data = IconData(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        data.szTip = tray.Title;
        if (Shell_NotifyIconW(_trayShown ? NIM_MODIFY : NIM_ADD, ref data)) _trayShown = true;
    }

    private NOTIFYICONDATAW IconData(uint flags) => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATAW>(),
        hWnd = _hwnd,
        uID = 1,
        uFlags = flags,
        uCallbackMessage = TrayCallback,
        hIcon = _icon,
        szTip = "",
        szInfo = "",
        szInfoTitle = "",
    };

    /// <summary>The tooltip holds 127 characters and its terminator.</summary>
    private static string Tooltip(string title) => title.Length > 127 ? title[..127] : title;

    /// <summary>
    /// Runs every message waiting on this thread, for this window and every other one the thread
    /// owns (the wallpaper windows among them). False once WM_QUIT has been taken off the queue:
    /// the loop is over.
    /// </summary>
    public static bool PumpOnce()
    {
        while (Win32.PeekMessageW(out var msg, 0, 0, 0, Win32.PM_REMOVE))
        {
            if (msg.message == WM_QUIT) return false;
            Win32.TranslateMessage(ref msg);
            Win32.DispatchMessageW(ref msg);
        }
        return true;
    }

    /// <summary>
    /// Brings a window back from the taskbar and in front of whatever the person is looking at.
    /// The process that asked for it has allowed this one to take the foreground.
    /// </summary>
    public static void RestoreAndActivate(nint window)
    {
        if (window == 0) return;
        ShowWindow(window, Win32.IsIconic(window) ? SW_RESTORE : SW_SHOW);
        SetForegroundWindow(window);
    }

    private static nint WindowProcedure(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        // Messages sent while the window is still being created arrive before it is listed.
        if (Windows.TryGetValue(hwnd, out var window) && window.Handle(msg, wParam, lParam) is { } handled) return handled;
        return Win32.DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    /// <summary>Null leaves the message to Windows' default handling.</summary>
    private nint? Handle(uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case WM_DISPLAYCHANGE:
                Raise(SystemSignal.DisplayChanged);
                return null;

            case WM_DPICHANGED:
                Raise(SystemSignal.DpiChanged);
                return 0;

            case WM_POWERBROADCAST:
                // Windows always sends the automatic resume; the other one only follows when a
                // person is there, so it would report the same wake twice.
                if (wParam == PBT_APMRESUMEAUTOMATIC) Raise(SystemSignal.ResumedFromSleep);
                else if (wParam == PBT_POWERSETTINGCHANGE && lParam != 0)
                {
                    var setting = Marshal.PtrToStructure<POWERBROADCAST_SETTING>(lParam);
                    // 0 is off, 1 on and 2 dimmed.
                    if (setting.PowerSetting == ConsoleDisplayState && setting.DataLength >= 4)
                        DisplayOff?.Invoke(setting.Data == 0);
                }
                return 1;

            case WM_WTSSESSION_CHANGE:
                if (wParam == WTS_SESSION_UNLOCK) Raise(SystemSignal.SessionUnlocked);
                return 0;

            case TrayCallback:
                switch ((uint)lParam & 0xFFFF)
                {
                    case WM_LBUTTONUP: Raise(SystemSignal.OpenInterface); break;
                    case WM_RBUTTONUP: ShowMenu(); break;
                }
                return 0;

            case WM_CLOSE:
                if (_quitOnClose) PostQuitMessage(0);
                return 0;
        }
        if (msg == _taskbarCreated && _taskbarCreated != 0)
        {
            // The new taskbar knows nothing of the icon the old one showed.
            _trayShown = false;
            ShowTray();
            Raise(SystemSignal.ExplorerRestarted);
            return 0;
        }
        return null;
    }

    private void Raise(SystemSignal signal) => Signal?.Invoke(signal);

    private void ShowMenu()
    {
        var tray = _tray ?? new TrayState("", false, false, false);
        var menu = CreatePopupMenu();
        try
        {
            AppendMenuW(menu, MF_STRING | (tray.Paused ? MF_CHECKED : 0), CmdPause, "Pause");
            AppendMenuW(menu, MF_STRING | (tray.ScreenShareSafe ? MF_CHECKED : 0), CmdScreenShareSafe, "Screen-share safe");
            // There is nothing to change to without a playlist.
            AppendMenuW(menu, MF_STRING | (tray.HasPlaylist ? 0 : MF_GRAYED), CmdChangeWallpaper, "Change wallpaper");
            AppendMenuW(menu, MF_SEPARATOR, 0, null);
            AppendMenuW(menu, MF_STRING, CmdOpen, "Open Alvemex");
            AppendMenuW(menu, MF_STRING, CmdSettings, "Settings");
            AppendMenuW(menu, MF_SEPARATOR, 0, null);
            AppendMenuW(menu, MF_STRING, CmdExit, "Exit");
            SetMenuDefaultItem(menu, CmdOpen, 0);
            Win32.GetCursorPos(out var at);
            // Without the window in front, the menu stays open when the person clicks elsewhere.
            SetForegroundWindow(_hwnd);
            var chosen = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON | TPM_NONOTIFY, at.X, at.Y, _hwnd, 0);
            // The documented companion of the foreground call above, so the next click on the icon
            // opens the menu again.
            PostMessageW(_hwnd, WM_NULL, 0, 0);
            switch (chosen)
            {
                case CmdPause: Raise(SystemSignal.PauseToggled); break;
                case CmdScreenShareSafe: Raise(SystemSignal.ScreenShareSafeToggled); break;
                case CmdChangeWallpaper: Raise(SystemSignal.ChangeWallpaper); break;
                case CmdOpen: Raise(SystemSignal.OpenInterface); break;
                case CmdSettings: Raise(SystemSignal.OpenSettings); break;
                case CmdExit: Raise(SystemSignal.Exit); break;
            }
        }
        finally
        {
            DestroyMenu(menu);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_trayShown)
        {
            var data = IconData(0);
            Shell_NotifyIconW(NIM_DELETE, ref data);
        }
        if (_displayNotification != 0) UnregisterPowerSettingNotification(_displayNotification);
        if (_sessionNotification) WTSUnRegisterSessionNotification(_hwnd);
        Windows.Remove(_hwnd);
        Win32.DestroyWindow(_hwnd);
        if (_ownsIcon) DestroyIcon(_icon);
    }

    private const uint WM_NULL = 0x0000, WM_CLOSE = 0x0010, WM_QUIT = 0x0012, WM_DISPLAYCHANGE = 0x007E,
        WM_POWERBROADCAST = 0x0218, WM_WTSSESSION_CHANGE = 0x02B1, WM_DPICHANGED = 0x02E0,
        WM_LBUTTONUP = 0x0202, WM_RBUTTONUP = 0x0205, WM_APP = 0x8000;
    private const nint PBT_APMRESUMEAUTOMATIC = 0x12, PBT_POWERSETTINGCHANGE = 0x8013, WTS_SESSION_UNLOCK = 0x8;
    private const uint WS_POPUP = 0x80000000, WS_EX_TOOLWINDOW = 0x80;
    private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0, NOTIFY_FOR_THIS_SESSION = 0;
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;
    private const uint MF_STRING = 0, MF_GRAYED = 1, MF_CHECKED = 8, MF_SEPARATOR = 0x800;
    private const uint TPM_RIGHTBUTTON = 0x2, TPM_NONOTIFY = 0x80, TPM_RETURNCMD = 0x100;
    private const int SW_SHOW = 5, SW_RESTORE = 9;
    private const nint IDI_APPLICATION = 32512;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATAW
    {
        public int cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    /// <summary>The header of a power-setting notice; a display-state notice carries one DWORD.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POWERBROADCAST_SETTING
    {
        public Guid PowerSetting;
        public uint DataLength;
        public uint Data;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string name);

    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int exitCode);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint RegisterPowerSettingNotification(nint recipient, ref Guid setting, int flags);

    [DllImport("user32.dll")]
    private static extern bool UnregisterPowerSettingNotification(nint handle);

    [DllImport("wtsapi32.dll")]
    private static extern bool WTSRegisterSessionNotification(nint hwnd, int flags);

    [DllImport("wtsapi32.dll")]
    private static extern bool WTSUnRegisterSessionNotification(nint hwnd);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(uint message, ref NOTIFYICONDATAW data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconExW(string file, int index, nint[]? large, nint[]? small, uint count);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadIconW(nint instance, nint name);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenuW(nint menu, uint flags, nuint id, string? text);

    [DllImport("user32.dll")]
    private static extern bool SetMenuDefaultItem(nint menu, uint item, uint byPosition);

    [DllImport("user32.dll")]
    private static extern uint TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint parameters);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);
}
