/*
 * Derives summary geometry from a list of monitors in virtual-desktop pixels: the rectangle that
 * encloses them, how much of it they fill, whether scaling differs between them, and whether two
 * snapshots differ.
 */
namespace Alvemex.Core.Desktop;

using System;
using System.Collections.Generic;
using System.Linq;

public static class MonitorLayout
{
    public static (int Left, int Top, int Width, int Height) BoundingBox(IReadOnlyList<MonitorInfo> monitors)
    {
        if (monitors.Count == 0) return (0, 0, 0, 0);
        var left = monitors.Min(m => m.X);
        var top = monitors.Min(m => m.Y);
        var right = monitors.Max(m => m.Right);
        var bottom = monitors.Max(m => m.Bottom);
        // Example: a 1920x1080 monitor at (0,0) and a 2560x1440 monitor at (1920,0) give (0, 0,
        // 4480, 1440).
        return (left, top, right - left, bottom - top);
    }

    /// <summary>Fraction of the bounding box actually covered by monitors (layouts have gaps).</summary>
    public static double Coverage(IReadOnlyList<MonitorInfo> monitors)
    {
        var (_, _, width, height) = BoundingBox(monitors);
        // Areas are computed as long so large layouts cannot overflow int; the example above
        // covers 5,760,000 of 6,451,200 pixels, about 0.89.
        var boundingArea = (long)width * height;
        if (boundingArea <= 0) return 0;
        var coveredArea = monitors.Sum(m => (long)m.Width * m.Height);
        return Math.Min(1.0, (double)coveredArea / boundingArea);
    }

    /// <summary>Offset of a monitor within a parent rectangle given in virtual-desktop coordinates.</summary>
    public static (int X, int Y) ToParentSpace(MonitorInfo monitor, int parentLeft, int parentTop) =>
        (monitor.X - parentLeft, monitor.Y - parentTop);

    public static bool HasMixedDpi(IReadOnlyList<MonitorInfo> monitors) =>
        monitors.Count > 1 && monitors.Select(m => m.Dpi).Distinct().Count() > 1;

    public static bool LayoutChanged(IReadOnlyList<MonitorInfo> before, IReadOnlyList<MonitorInfo> after)
    {
        if (before.Count != after.Count) return true;
        for (var i = 0; i < before.Count; i++)
        {
            // The comparison is positional and checks every field, Number included, so the same
            // monitors in a different order count as changed.
            if (before[i] != after[i]) return true;
        }
        return false;
    }
}
