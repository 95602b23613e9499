namespace Alvemex.Core.Desktop;

using System;
using System.Collections.Generic;
using System.Linq;

public readonly record struct ScreenBox(
    string StableId,
    string DeviceName,
    int Number,
    double X,
    double Y,
    double Width,
    double Height,
    bool IsPrimary,
    bool IsPortrait)
{
    /// <summary>Screen-reader name: "Screen 2, 160 by 90 box" rather than the on-screen
    /// geometry dump a sighted user sees. The device name stays on the Identify overlay.</summary>
    public string Describe() =>
        $"Screen {Number}, {(int)Math.Round(Width)} by {(int)Math.Round(Height)} box, {(IsPortrait ? "portrait" : "landscape")}{(IsPrimary ? ", main display" : "")}";
}

public static class ScreenMapLayout
{
    /// <summary>
    /// Gap is in panel units and is both the outer margin and the per-box shrink amount.
    /// </summary>
    public const double DefaultGap = 8.0;

    /// <summary>Scales monitor rectangles from virtual-desktop pixels into a panel,
    /// preserving relative position and size.</summary>
    public static IReadOnlyList<ScreenBox> Compute(IReadOnlyList<MonitorInfo> monitors, double panelWidth, double panelHeight, double gap = DefaultGap)
    {
        // Empty input or a panel with no area yields no boxes rather than dividing by zero.
        if (monitors.Count == 0 || panelWidth <= 0 || panelHeight <= 0)
        {
            return Array.Empty<ScreenBox>();
        }

        var (originX, originY, boundWidth, boundHeight) = MonitorLayout.BoundingBox(monitors);
        if (boundWidth <= 0 || boundHeight <= 0)
        {
            return Array.Empty<ScreenBox>();
        }

        // At least 1 unit stays available, so a gap larger than the panel still gives a positive
        // scale.
        var availableWidth = Math.Max(1, panelWidth - gap);
        var availableHeight = Math.Max(1, panelHeight - gap);
        // The smaller ratio fits the whole desktop inside the panel with its aspect kept; e.g.
        // 4480x1440 into 392x192 scales by 0.0875.
        var scale = Math.Min(availableWidth / boundWidth, availableHeight / boundHeight);

        var scaledWidth = boundWidth * scale;
        var scaledHeight = boundHeight * scale;
        // Centres the scaled desktop, so the spare space splits evenly on both sides.
        var offsetX = (panelWidth - scaledWidth) / 2;
        var offsetY = (panelHeight - scaledHeight) / 2;

        var boxes = new List<ScreenBox>(monitors.Count);
        foreach (var monitor in monitors)
        {
            var x = offsetX + (monitor.X - originX) * scale;
            var y = offsetY + (monitor.Y - originY) * scale;
            var width = monitor.Width * scale;
            var height = monitor.Height * scale;

            // Shrink each box a little more when monitors are smaller in the map, never
            // below half their size.
            var shrink = Math.Max(0.5, 1.0 - gap / Math.Max(width, height));
            var shrunkWidth = Math.Max(1, width * shrink);
            var shrunkHeight = Math.Max(1, height * shrink);

            // The shrunk box is recentred within its scaled rectangle so neighbours get equal
            // spacing.
            boxes.Add(new ScreenBox(
                monitor.StableId, monitor.DeviceName, monitor.Number,
                x + (width - shrunkWidth) / 2,
                y + (height - shrunkHeight) / 2,
                shrunkWidth, shrunkHeight,
                monitor.IsPrimary, monitor.IsPortrait));
        }

        // Boxes sort by screen number with unnumbered monitors last; the sort is stable, so they
        // keep input order.
        return boxes.OrderBy(b => b.Number == 0 ? int.MaxValue : b.Number).ToList();
    }
}
