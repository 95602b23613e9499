/*
 * Lists the attached monitors through Win32. EnumDisplayMonitors calls back once per monitor, and
 * each callback reads that monitor's rectangle, primary flag and effective DPI. The results are
 * then given Identify numbers matched by device name and sorted left to right, then top to bottom.
 */
namespace Alvemex.Core.Desktop;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alvemex.Core.Interop;

public static class Monitors
{
    public static IReadOnlyList<MonitorInfo> Enumerate()
    {
        var found = new List<MonitorInfo>();

        Win32.EnumDisplayMonitors(nint.Zero, nint.Zero, (nint monitor, nint _, ref Win32.RECT _, nint _) =>
        {
            var info = new Win32.MONITORINFOEXW
            {
                cbSize = (uint)Marshal.SizeOf<Win32.MONITORINFOEXW>(),
                szDevice = string.Empty
            };
            // Returning true keeps the enumeration going, so a monitor whose info cannot be read
            // is skipped rather than ending the walk.
            if (!Win32.GetMonitorInfoW(monitor, ref info))
            {
                return true;
            }

            // 96 DPI means 100% scaling, and it stays when the DPI query fails, returns zero or
            // throws.
            uint dpi = 96;
            try
            {
                if (Win32.GetDpiForMonitor(monitor, Win32.MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0 && dpiX > 0)
                {
                    dpi = dpiX;
                }
            }
            catch { }

            found.Add(new MonitorInfo(
                info.szDevice,
                info.rcMonitor.Left,
                info.rcMonitor.Top,
                info.rcMonitor.Width,
                info.rcMonitor.Height,
                (info.dwFlags & Win32.MONITORINFOF_PRIMARY) != 0,
                dpi));
            return true;
        }, nint.Zero);

        // A device name missing from the numbering gets 0, which ScreenMapLayout sorts after the
        // numbered screens.
        var numbers = WindowsScreenNumbers();
        return found
            .Select(m => m with { Number = numbers.GetValueOrDefault(m.DeviceName, 0) })
            .OrderBy(m => m.X)
            .ThenBy(m => m.Y)
            .ToList();
    }

    // The number shown on the display-settings Identify overlay: EnumDisplayDevices order
    // numbering active monitors from 1. Inactive devices are skipped, matching the
    // numbering Windows uses.
    private static Dictionary<string, int> WindowsScreenNumbers()
    {
        var numbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var number = 0;
            for (uint i = 0; i < 64; i++)
            {
                var device = new Win32.DISPLAY_DEVICEW { cb = Marshal.SizeOf<Win32.DISPLAY_DEVICEW>() };
                // The loop ends at the first index with no device, or after 64 indexes; only
                // active devices advance the counter.
                if (!Win32.EnumDisplayDevicesW(null, i, ref device, 0)) break;
                if ((device.StateFlags & Win32.DISPLAY_DEVICE_ACTIVE) != 0)
                    numbers[device.DeviceName] = ++number;
            }
        }
        catch { /* numbering is cosmetic */ }
        return numbers;
    }
}
