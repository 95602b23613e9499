using System.Runtime.InteropServices;

namespace Alvemex.Core.Interop;

/// <summary>
/// The user32, shcore and kernel32 calls the desktop, monitor and session code shares: DPI awareness,
/// the message pump, monitor and display-device enumeration, window style, parent and z-order.
/// Names, values and layouts are Windows' own.
/// </summary>
public static class Win32
{
    // ---- DPI ----

    /// <summary>Per-monitor DPI awareness, version 2: windows get WM_DPICHANGED and
    /// non-client scaling.</summary>
    public const nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetProcessDpiAwarenessContext(nint value);

    /// <summary>Which DPI GetDpiForMonitor reports.</summary>
    public enum MDT
    {
        /// <summary>The DPI the user's scale setting gives, the one Windows lays out with.</summary>
        MDT_EFFECTIVE_DPI = 0,
    }

    public const MDT MDT_EFFECTIVE_DPI = MDT.MDT_EFFECTIVE_DPI;

    /// <summary>Returns an HRESULT: 0 on success.</summary>
    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(nint hmonitor, MDT dpiType, out uint dpiX, out uint dpiY);

    // ---- Animation setting ----

    private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    public static extern bool SystemParametersInfoW(uint action, uint param, ref int pv, uint flags);

    /// <summary>
    /// Whether "Show animations in Windows" is on. False means the user asked for reduced
    /// motion. When the setting cannot be read, Windows' default (on) is returned.
    /// </summary>
    public static bool AnimationsEnabled()
    {
        int enabled = 1;
        if (!SystemParametersInfoW(SPI_GETCLIENTAREAANIMATION, 0, ref enabled, 0))
        {
            return true;
        }

        return enabled != 0;
    }

    // ---- Message pump ----

    public const uint PM_REMOVE = 0x0001;

    /// <summary>A window message as the queue hands it out.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    [DllImport("user32.dll")]
    public static extern bool PeekMessageW(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    [DllImport("user32.dll")]
    public static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    public static extern nint DispatchMessageW(ref MSG lpMsg);

    // ---- Window classes and windows ----

    public delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEXW
    {
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern ushort RegisterClassExW(ref WNDCLASSEXW wc);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowExW(uint exStyle, string className, string title, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT point);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandleW(string? module);

    // ---- Window lookup ----

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint FindWindowExW(nint hWndParent, nint hWndChildAfter, string? lpszClass, string? lpszWindow);

    [DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int dwProcessId);

    /// <summary>Called once per top-level window; returning false stops the enumeration.</summary>
    public delegate bool EnumWindowsProc(nint hwnd, nint data);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc proc, nint data);

    // ---- Monitors ----

    public const uint MONITORINFOF_PRIMARY = 0x0001;

    /// <summary>A rectangle in pixels; right and bottom are exclusive.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    /// <summary>A monitor's bounds, work area, flags and device name (e.g. \\.\DISPLAY1).
    /// cbSize must be set to the struct's size before the call.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEXW
    {
        public uint cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    /// <summary>Called once per monitor; returning false stops the enumeration.</summary>
    public delegate bool MonitorEnumProc(nint hMonitor, nint hdcMonitor, ref RECT lprcMonitor, nint dwData);

    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint hdc, nint lprcClip, MonitorEnumProc lpfnEnum, nint dwData);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfoW(nint hMonitor, ref MONITORINFOEXW lpmi);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    // ---- Display devices ----

    public const uint DISPLAY_DEVICE_ACTIVE = 0x00000001;

    /// <summary>One display adapter or monitor device. cb must be set to the struct's size
    /// before the call.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAY_DEVICEW
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool EnumDisplayDevicesW(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICEW lpDisplayDevice, uint dwFlags);

    // ---- Window state, style and parent ----

    public const int GWL_STYLE = -16;

    public const uint WS_POPUP = 0x80000000;
    public const uint WS_CAPTION = 0x00C00000;
    public const uint WS_CHILD = 0x40000000;

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassNameW(nint hwnd, System.Text.StringBuilder name, int max);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint GetWindowLongPtrW(nint hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowLongPtrW(nint hWnd, int nIndex, nint dwNewLong);

    /// <summary>The window's style bits (GWL_STYLE).</summary>
    public static long GetStyle(nint hwnd) => GetWindowLongPtrW(hwnd, GWL_STYLE);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetParent(nint hWndChild, nint hWndNewParent);

    [DllImport("user32.dll")]
    public static extern nint GetParent(nint hWnd);

    // ---- Z-order and position ----

    public const nint HWND_BOTTOM = 1;

    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOZORDER = 0x0004;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SWP_FRAMECHANGED = 0x0020;
    public const uint SWP_SHOWWINDOW = 0x0040;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    public const uint GW_HWNDNEXT = 2;
    public const uint GW_CHILD = 5;

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint hWnd, uint uCmd);
}
