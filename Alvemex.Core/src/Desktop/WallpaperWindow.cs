using System.Runtime.InteropServices;
using Alvemex.Core.Interop;
using Alvemex.Core.Screensaver;

namespace Alvemex.Core.Desktop;

/// <summary>
/// The plain window a monitor's DirectComposition surface is bound to. It draws nothing itself
/// (no redirection bitmap: the swap chain is all there is) and never takes activation.
///
/// Three kinds: the wallpaper window, created hidden and shown by <see cref="DesktopAttach"/> once
/// parented into the desktop; the screensaver window, a visible top-most window over its monitor
/// that ends the screensaver on input; and a hidden parent for the browser controllers.
/// </summary>
public sealed class WallpaperWindow : IDisposable
{
    private const string WallpaperClass = "AlvemexWallpaper";
    private const string ScreensaverClass = "AlvemexScreensaver";

    private const uint WS_POPUP = 0x80000000;
    private const uint WS_VISIBLE = 0x10000000;
    private const uint WS_EX_TOPMOST = 0x00000008;
    private const uint WS_EX_TOOLWINDOW = 0x00000080;
    private const uint WS_EX_NOREDIRECTIONBITMAP = 0x00200000;
    private const uint WS_EX_NOACTIVATE = 0x08000000;

    private const uint WM_SETCURSOR = 0x0020;
    private const uint WM_KEYDOWN = 0x0100;
    private const uint WM_SYSKEYDOWN = 0x0104;
    private const uint WM_MOUSEMOVE = 0x0200;
    private const uint WM_LBUTTONDOWN = 0x0201;
    private const uint WM_RBUTTONDOWN = 0x0204;
    private const uint WM_MBUTTONDOWN = 0x0207;
    private const uint WM_XBUTTONDOWN = 0x020B;

    [DllImport("user32.dll")]
    private static extern nint SetCursor(nint cursor);

    /// <summary>
    /// The window procedures handed to Windows. Kept in static fields for the life of the
    /// process: a collected delegate would leave the class calling into freed memory.
    /// </summary>
    private static readonly Win32.WndProc WallpaperProc = Win32.DefWindowProcW;
    private static readonly Win32.WndProc SaverProc = ScreensaverWndProc;
    private static readonly object ClassLock = new();
    private static bool _classesRegistered;

    /// <summary>One baseline for every screensaver window, in screen coordinates, so moving
    /// from one monitor's window onto the next is measured as one movement.</summary>
    private static readonly ScreensaverInput SaverInput = new();

    /// <summary>
    /// Why the screensaver should end - the first mouse movement past the threshold, click or key
    /// on any screensaver window - or null while nobody has touched anything. Read by the
    /// screensaver's loop after each pump.
    /// </summary>
    public static string? ScreensaverEndReason { get; private set; }

    public nint Handle { get; private set; }

    private WallpaperWindow(nint handle) => Handle = handle;

    /// <summary>
    /// A hidden wallpaper window at the monitor's screen position; null when Windows refused it.
    /// </summary>
    public static WallpaperWindow? Create(int x, int y, int width, int height, string stableId)
        => Make(WallpaperClass, WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_NOREDIRECTIONBITMAP,
            WS_POPUP, x, y, width, height, "Alvemex wallpaper " + stableId);

    /// <summary>
    /// A visible top-most window covering the monitor, which ends the screensaver on input.
    /// </summary>
    public static WallpaperWindow? CreateScreensaver(int x, int y, int width, int height, string stableId)
        => Make(ScreensaverClass, WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOREDIRECTIONBITMAP,
            WS_POPUP | WS_VISIBLE, x, y, width, height, "Alvemex screensaver " + stableId);

    /// <summary>A hidden window that only parents other controls, such as the browsers.</summary>
    public static WallpaperWindow? CreateHidden(string name)
        => Make(WallpaperClass, WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE, WS_POPUP, 0, 0, 1, 1,
            "Alvemex " + name);

    private static WallpaperWindow? Make(string className, uint exStyle, uint style,
        int x, int y, int width, int height, string title)
    {
        if (!EnsureClasses()) return null;
        var hwnd = Win32.CreateWindowExW(exStyle, className, title, style, x, y, width, height,
            nint.Zero, nint.Zero, Win32.GetModuleHandleW(null), nint.Zero);
        return hwnd == nint.Zero ? null : new WallpaperWindow(hwnd);
    }

    private static bool EnsureClasses()
    {
        lock (ClassLock)
        {
            if (_classesRegistered) return true;
            var instance = Win32.GetModuleHandleW(null);
            var wallpaper = new Win32.WNDCLASSEXW
            {
                cbSize = (uint)Marshal.SizeOf<Win32.WNDCLASSEXW>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(WallpaperProc),
                hInstance = instance,
                lpszClassName = WallpaperClass,
            };
            // No cursor on the screensaver class; WM_SETCURSOR hides it as well.
            var saver = wallpaper with
            {
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(SaverProc),
                lpszClassName = ScreensaverClass,
            };
            if (Win32.RegisterClassExW(ref wallpaper) == 0 || Win32.RegisterClassExW(ref saver) == 0) return false;
            _classesRegistered = true;
            return true;
        }
    }

    private static nint ScreensaverWndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case WM_SETCURSOR:
                // A saver shows no pointer over its picture.
                SetCursor(nint.Zero);
                return 1;
            case WM_MOUSEMOVE:
                // Screen coordinates rather than lParam's client ones, which differ per window.
                if (Win32.GetCursorPos(out var at) && SaverInput.MouseMovedEnough(at.X, at.Y))
                    End("mouse moved");
                break;
            case WM_LBUTTONDOWN:
            case WM_RBUTTONDOWN:
            case WM_MBUTTONDOWN:
            case WM_XBUTTONDOWN:
                End("mouse button");
                break;
            case WM_KEYDOWN:
            case WM_SYSKEYDOWN:
                End("key pressed");
                break;
        }
        return Win32.DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    /// <summary>The first reason stands.</summary>
    private static void End(string reason) => ScreensaverEndReason ??= reason;

    /// <summary>Moves and sizes the window, in its parent's client coordinates once attached.</summary>
    public void SetBounds(int x, int y, int width, int height)
    {
        if (Handle == nint.Zero) return;
        _ = Win32.SetWindowPos(Handle, nint.Zero, x, y, width, height,
            Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
    }

    public void Dispose()
    {
        if (Handle == nint.Zero) return;
        _ = Win32.DestroyWindow(Handle);
        Handle = nint.Zero;
    }
}
