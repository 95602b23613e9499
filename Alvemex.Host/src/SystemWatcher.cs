using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Alvemex.Core.App;
using Alvemex.Core.Desktop;
using Alvemex.Core.Interop;
using Alvemex.Core.Playback;

namespace Alvemex.Host;

/// <summary>
/// Looks at the machine for the playback policy: the windows on screen, power, the session and
/// the display, plus the switches the person set. <see cref="Probe"/> turns it all into the
/// <see cref="SystemState"/> snapshot <see cref="PlaybackPolicy.Evaluate(PowerSettings, AccessibilitySettings, SystemState)"/>
/// reads; the policy itself stays pure.
/// </summary>
/// <remarks>
/// Used from the loop's thread only, except the power-mode callback, which Windows makes on a
/// thread of its own and which only writes one flag.
/// </remarks>
internal sealed class SystemWatcher
{
    /// <summary>The person paused everything (tray or app).</summary>
    public bool ManuallyPaused { get; set; }

    /// <summary>Screen-share safe mode: the wallpaper holds still while the person may be sharing.</summary>
    public bool ScreenShareSafe { get; set; }

    /// <summary>The screensaver showing over the desktop, by process id; null when none is.</summary>
    public int? ScreensaverPid { get; set; }

    /// <summary>What is on screen was caught flashing; set by the loop from the session.</summary>
    public bool ContentFlashes { get; set; }

    private bool _displayOff;
    private volatile bool _powerModeSaving;
    private PowerModeCallback? _powerModeCallback;
    private HashSet<nint> _ownWindows = new();
    private HashSet<string> _screenShareApps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Process names by id, for the windows seen; looked up once per process.</summary>
    private readonly Dictionary<int, string> _processNames = new();

    /// <summary>The display's power state, as the control window heard it.</summary>
    public void SetDisplayOff(bool off) => _displayOff = off;

    /// <summary>
    /// What a signal changes in what is known: after a wake or an unlock the screen is on and in
    /// front of somebody, even when the display-state notice was lost across the sleep.
    /// </summary>
    public void Apply(SystemSignal signal)
    {
        if (signal is SystemSignal.ResumedFromSleep or SystemSignal.SessionUnlocked) _displayOff = false;
    }

    /// <summary>The programs, by process name without ".exe", whose windows mean a meeting or share is on.</summary>
    public void SetScreenShareApps(IReadOnlyList<string> apps) =>
        _screenShareApps = new HashSet<string>(apps.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()), StringComparer.OrdinalIgnoreCase);

    /// <summary>This process's wallpaper windows, which never count as covering the screen.</summary>
    public void SetOwnWindows(IEnumerable<nint> windows) => _ownWindows = new HashSet<nint>(windows);

    /// <summary>
    /// Follows Windows' effective power mode (battery saver, "best power efficiency"). Windows
    /// calls back at once with the current mode and then on every change. Windows older than
    /// 10 1809 lacks the notification; battery saver is still seen through the power status.
    /// </summary>
    public void StartWatchingPowerMode()
    {
        if (_powerModeCallback != null) return;
        _powerModeCallback = (mode, _) => _powerModeSaving = PowerMode.IsSavingPower(mode);
        try
        {
            PowerRegisterForEffectivePowerModeNotifications(EFFECTIVE_POWER_MODE_V2, _powerModeCallback, 0, out _);
        }
        catch (EntryPointNotFoundException)
        {
            // Older Windows: GetSystemPowerStatus's battery-saver flag covers the same ground.
        }
    }

    /// <summary>The machine as it is now, with the activity on each of these monitors.</summary>
    public SystemState Probe(IReadOnlyList<MonitorInfo> monitors)
    {
        var windows = Windows();
        bool onBattery = false, batterySaver = false;
        if (GetSystemPowerStatus(out var power))
        {
            onBattery = power.ACLineStatus == 0;
            batterySaver = power.SystemStatusFlag == 1;
        }
        // A game running in exclusive full screen has no window rectangle that says so.
        bool exclusiveFullscreen = SHQueryUserNotificationState(out var notification) == 0
            && notification == QUNS_RUNNING_D3D_FULL_SCREEN;
        return new SystemState
        {
            OnBattery = onBattery,
            PowerSaving = batterySaver || _powerModeSaving,
            Locked = IsLocked(),
            RemoteSession = Win32.GetSystemMetrics(SM_REMOTESESSION) != 0,
            DisplayOff = _displayOff,
            ManuallyPaused = ManuallyPaused,
            ScreensaverShowing = ScreensaverPid != null,
            ReducedMotion = !Win32.AnimationsEnabled(),
            ScreenShareAppRunning = _screenShareApps.Count > 0
                && windows.Any(w => w.Counts && w.IsMeetingWindow(ProcessNameOf(w.Handle), _screenShareApps)),
            ScreenShareSafe = ScreenShareSafe,
            ContentFlashes = ContentFlashes,
            Monitors = ActivityClassifier.Classify(monitors, windows, exclusiveFullscreen),
        };
    }

    /// <summary>Every visible top-level window, front to back, as the classifier sees windows.</summary>
    private List<WindowSnapshot> Windows()
    {
        var found = new List<WindowSnapshot>();
        var foreground = GetForegroundWindow();
        var self = Environment.ProcessId;
        var className = new StringBuilder(64);
        var pids = new HashSet<int>();
        Win32.EnumWindows((hwnd, _) =>
        {
            // A hidden window never counts, so nothing more is asked of it.
            if (!Win32.IsWindowVisible(hwnd)) return true;
            // The visible frame, without the invisible resize border GetWindowRect includes.
            if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>()) != 0
                && !GetWindowRect(hwnd, out r))
                return true;
            DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int));
            long exStyle = Win32.GetWindowLongPtrW(hwnd, GWL_EXSTYLE);
            className.Clear();
            Win32.GetClassNameW(hwnd, className, className.Capacity);
            GetWindowThreadProcessId(hwnd, out var pid);
            pids.Add(pid);
            found.Add(new WindowSnapshot(
                hwnd, r.Left, r.Top, r.Right, r.Bottom,
                IsForeground: hwnd == foreground,
                IsMaximized: IsZoomed(hwnd),
                IsShell: ShellClasses.Contains(className.ToString()),
                IsOurs: _ownWindows.Contains(hwnd) || pid == self,
                IsMinimized: Win32.IsIconic(hwnd),
                IsCloaked: cloaked != 0,
                // Overlays that let clicks through (layered and transparent) sit over everything
                // without hiding it.
                IsClickThrough: (exStyle & (WS_EX_LAYERED | WS_EX_TRANSPARENT)) == (WS_EX_LAYERED | WS_EX_TRANSPARENT)));
            return true;
        }, 0);
        // Names of processes with no window left are dropped, so a reused id is looked up afresh.
        foreach (var gone in _processNames.Keys.Where(p => !pids.Contains(p)).ToList()) _processNames.Remove(gone);
        return found;
    }

    private static readonly HashSet<string> ShellClasses = new(StringComparer.Ordinal)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
    };

    private string ProcessNameOf(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var pid);
        if (_processNames.TryGetValue(pid, out var name)) return name;
        try
        {
            using var process = Process.GetProcessById(pid);
            name = process.ProcessName;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            // Gone between the window list and this lookup.
            name = "";
        }
        _processNames[pid] = name;
        return name;
    }

    /// <summary>
    /// Locked when the desktop taking input is not the person's own: the lock screen runs on the
    /// Winlogon desktop, which this process cannot even open.
    /// </summary>
    private static bool IsLocked()
    {
        var desktop = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        if (desktop == 0) return true;
        try
        {
            var buffer = new byte[256];
            if (!ScreensaverRunner.GetUserObjectInformationW(desktop, ScreensaverRunner.UOI_NAME, buffer, buffer.Length, out var needed)) return false;
            var name = Encoding.Unicode.GetString(buffer, 0, Math.Max(0, needed - 2));
            return !name.Equals("Default", StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            CloseDesktop(desktop);
        }
    }

    private const int SM_REMOTESESSION = 0x1000;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9, DWMWA_CLOAKED = 14;
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000;
    private const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;
    private const uint DESKTOP_READOBJECTS = 0x0001;
    private const uint EFFECTIVE_POWER_MODE_V2 = 2;

    private delegate void PowerModeCallback(int mode, nint context);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out int processId);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(nint desktop);

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

    [DllImport("powrprof.dll")]
    private static extern int PowerRegisterForEffectivePowerModeNotifications(uint version, PowerModeCallback callback, nint context, out nint handle);
}
