/*
 * Summarises, per monitor, how windows occupy it. Classify keeps the windows whose Counts flag is
 * set and finds the monitor holding the largest share of the first foreground window. It then
 * reports, for each monitor, fullscreen, maximized, foreground and covered-fraction results from
 * the windows that overlap it. CoveredFraction clips those windows to the monitor and passes them
 * to UnionArea, so overlapping windows count once.
 */
using Alvemex.Core.Desktop;

namespace Alvemex.Core.Playback;

public static class ActivityClassifier
{
	public static IReadOnlyList<MonitorActivity> Classify(IReadOnlyList<MonitorInfo> monitors, IReadOnlyList<WindowSnapshot> windows, bool exclusiveFullscreen = false)
	{
		var visible = windows.Where((WindowSnapshot w) => w.Counts).ToList();
		var foreground = visible.FirstOrDefault((WindowSnapshot w) => w.IsForeground);
		// The Any guard keeps a null foreground out of MonitorMostlyUnder; with no foreground
		// window, no monitor is marked as brought forward.
		var foregroundMonitor = visible.Any((WindowSnapshot w) => w.IsForeground) ? MonitorMostlyUnder(monitors, foreground) : null;
		var result = new List<MonitorActivity>(monitors.Count);
		foreach (var monitor in monitors)
		{
			var onThis = visible.Where((WindowSnapshot w) => Intersects(monitor, w)).ToList();
			bool broughtForward = foregroundMonitor == monitor.DeviceName;
			// Maximized windows are left out of the cover test, and the exclusive-fullscreen flag
			// applies only to the monitor under the foreground window.
			bool fullscreen = onThis.Any((WindowSnapshot w) => !w.IsMaximized && Covers(w, monitor)) || (exclusiveFullscreen && broughtForward);
			bool maximized = onThis.Any((WindowSnapshot w) => w.IsMaximized);
			double covered = CoveredFraction(monitor, onThis);
			result.Add(new MonitorActivity(monitor.DeviceName)
			{
				HasFullscreenWindow = fullscreen,
				HasMaximizedWindow = maximized,
				HasForegroundWindow = broughtForward,
				CoveredFraction = covered
			});
		}
		return result;
	}

	/// <summary>
	/// Strict comparisons make Right and Bottom exclusive, so a window that only touches a
	/// monitor's border does not overlap it.
	/// </summary>
	private static bool Intersects(MonitorInfo m, WindowSnapshot w) => w.Left < m.Right && w.Right > m.X && w.Top < m.Bottom && w.Bottom > m.Y;

	private static bool Covers(WindowSnapshot w, MonitorInfo m) => w.Left <= m.X && w.Top <= m.Y && w.Right >= m.Right && w.Bottom >= m.Bottom;

	private static string? MonitorMostlyUnder(IReadOnlyList<MonitorInfo> monitors, WindowSnapshot w)
	{
		string? best = null;
		long bestArea = 0;
		foreach (var monitor in monitors)
		{
			long area = IntersectionArea(monitor, w);
			// Strict greater-than keeps the earlier monitor on a tie and leaves the result null
			// when the window overlaps no monitor.
			if (area > bestArea)
			{
				bestArea = area;
				best = monitor.DeviceName;
			}
		}
		return best;
	}

	private static long IntersectionArea(MonitorInfo m, WindowSnapshot w)
	{
		long width = Math.Min(m.Right, w.Right) - Math.Max(m.X, w.Left);
		long height = Math.Min(m.Bottom, w.Bottom) - Math.Max(m.Y, w.Top);
		if (width <= 0 || height <= 0)
		{
			return 0L;
		}
		return width * height;
	}

	public static double CoveredFraction(MonitorInfo m, IEnumerable<WindowSnapshot> windows)
	{
		long monitorArea = (long)m.Width * m.Height;
		if (monitorArea <= 0L)
		{
			return 0.0;
		}
		var clipped = new List<(int Left, int Top, int Right, int Bottom)>();
		foreach (var w in windows)
		{
			int left = Math.Max(w.Left, m.X);
			int top = Math.Max(w.Top, m.Y);
			int right = Math.Min(w.Right, m.Right);
			int bottom = Math.Min(w.Bottom, m.Bottom);
			if (right > left && bottom > top)
			{
				clipped.Add((left, top, right, bottom));
			}
		}
		// Clipping keeps the union within the monitor's area, and Min caps the ratio at 1.
		return Math.Min(1.0, (double)UnionArea(clipped) / monitorArea);
	}

	public static long UnionArea(IReadOnlyList<(int Left, int Top, int Right, int Bottom)> rects)
	{
		if (rects.Count == 0)
		{
			return 0L;
		}
		// The distinct sorted edges split the plane into cells, each wholly inside some rectangle
		// or outside all of them. For (0,0,10,10) and (5,0,15,10), xs is 0,5,10,15 and ys is 0,10,
		// giving three covered 5x10 cells: area 150, not 200.
		int[] xs = rects.SelectMany((e) => new int[2] { e.Left, e.Right }).Distinct().Order().ToArray();
		int[] ys = rects.SelectMany((e) => new int[2] { e.Top, e.Bottom }).Distinct().Order().ToArray();
		long area = 0L;
		for (int xi = 0; xi + 1 < xs.Length; xi++)
		{
			for (int yi = 0; yi + 1 < ys.Length; yi++)
			{
				int x = xs[xi];
				int y = ys[yi];
				bool covered = false;
				foreach (var (left, top, right, bottom) in rects)
				{
					if (left <= x && right >= xs[xi + 1] && top <= y && bottom >= ys[yi + 1])
					{
						covered = true;
						break;
					}
				}
				if (covered)
				{
					area += (long)(xs[xi + 1] - x) * (ys[yi + 1] - y);
				}
			}
		}
		return area;
	}
}
