namespace Alvemex.Core.Playback;

/// <summary>One window as the monitor saw it.</summary>
/// <param name="Handle">Window handle.</param>
/// <param name="Left">Left edge, virtual-desktop coordinates.</param>
/// <param name="Top">Top edge, virtual-desktop coordinates.</param>
/// <param name="Right">Right edge, virtual-desktop coordinates.</param>
/// <param name="Bottom">Bottom edge, virtual-desktop coordinates.</param>
/// <param name="IsForeground">Window is the active one.</param>
/// <param name="IsMaximized">Window is maximized.</param>
/// <param name="IsShell">Window is the desktop or taskbar itself.</param>
/// <param name="IsOurs">Window belongs to this process.</param>
/// <param name="IsVisible">Window is visible.</param>
/// <param name="IsMinimized">Window is minimized.</param>
/// <param name="IsCloaked">Window is cloaked by DWM.</param>
/// <param name="IsClickThrough">Window is click-through.</param>
public readonly record struct WindowSnapshot(
	nint Handle,
	int Left,
	int Top,
	int Right,
	int Bottom,
	bool IsForeground = false,
	bool IsMaximized = false,
	bool IsShell = false,
	bool IsOurs = false,
	bool IsVisible = true,
	bool IsMinimized = false,
	bool IsCloaked = false,
	bool IsClickThrough = false)
{
	/// <summary>Width, in pixels.</summary>
	public int Width => Right - Left;

	/// <summary>Height, in pixels.</summary>
	public int Height => Bottom - Top;

	/// <summary>True when the window counts toward occupancy at all.</summary>
	public bool Counts => IsVisible && !IsMinimized && !IsCloaked && !IsClickThrough && !IsShell && !IsOurs && Width > 0 && Height > 0;

	/// <summary>True when the window counts toward occupancy as a meeting app.</summary>
	public bool IsMeetingWindow(string processName, IReadOnlySet<string> meetingApps)
		=> Counts && meetingApps.Count > 0 && meetingApps.Contains(processName);
}
