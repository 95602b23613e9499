using Alvemex.Core.Desktop;
using Alvemex.Core.Playback;
using Alvemex.Core.Rendering;

namespace Alvemex.Core;

/// <summary>
/// One monitor's wallpaper surface: its window, its DirectComposition presenter, and its own pipeline.
///
/// The pipeline is per monitor: every one has a current channel (two while a handover is in progress)
/// and its own per-monitor playback mode. The clock, the tick, the transition and the diagnostics stay
/// with the caller, because they are process-wide and a pipeline cannot own them.
/// </summary>
public sealed class MonitorSurface : IDisposable
{
    public MonitorInfo Monitor { get; }
    public WallpaperWindow Window { get; }
    public DcompSurface Surface { get; }

    public IntPtr Handle => Window.Handle;
    public int Width => Monitor.Width;
    public int Height => Monitor.Height;

    /// <summary>This monitor's playback mode. It stays Running while a wallpaper is still handing over in.</summary>
    public PlaybackMode Mode { get; set; } = PlaybackMode.Running;
    /// <summary>This monitor's own user pause, independent of the app-wide one.</summary>
    public bool UserPaused { get; set; }
    /// <summary>True when this monitor is animating.</summary>
    public bool IsRunning => Mode == PlaybackMode.Running && !UserPaused;

    /// <summary>The wallpaper leaving this monitor mid-handover, or null when there is none to leave.</summary>
    public MonitorTransition? Transition { get; set; }
    /// <summary>True while this monitor is still transitioning away from the previous wallpaper.</summary>
    public bool IsHandingOver => Transition != null;

    /// <summary>
    /// The wallpaper shown here now.
    /// </summary>
    public MonitorPlayer Player { get; set; } = new MonitorPlayer();

    /// <summary>
    /// Whether the window was parented into the desktop, and so has to be detached before it is disposed.
    /// A standalone screensaver window is an ordinary top-most window and is simply destroyed.
    /// </summary>
    private readonly bool _attached;

    /// <summary>
    /// Attached defaults to true, so only the standalone factory has to say otherwise.
    /// </summary>
    private MonitorSurface(MonitorInfo monitor, WallpaperWindow window, DcompSurface surface, bool attached = true)
    {
        Monitor = monitor;
        Window = window;
        Surface = surface;
        _attached = attached;
    }

    /// <summary>
    /// A full-screen window that is not parented into the desktop — the screensaver's own output.
    /// </summary>
    public static MonitorSurface? CreateStandalone(MonitorInfo monitor, GraphicsDevice graphics, Action<string>? log = null)
    {
        var window = WallpaperWindow.CreateScreensaver(
            monitor.X, monitor.Y, monitor.Width, monitor.Height, monitor.StableId);
        if (window == null)
        {
            log?.Invoke($"{monitor.DeviceName}: could not create screensaver window");
            return null;
        }

        var surface = new DcompSurface(graphics);
        // The screensaver path skips attaching and the parent-space shift, so the window stays at
        // its screen position.
        if (!surface.Initialize(window.Handle, monitor.Width, monitor.Height))
        {
            log?.Invoke($"{monitor.DeviceName}: DirectComposition init failed: {surface.LastError}");
            surface.Dispose();
            window.Dispose();
            return null;
        }

        log?.Invoke($"{monitor.DeviceName}: screensaver window at ({monitor.X},{monitor.Y}) size {monitor.Width}x{monitor.Height}");
        return new MonitorSurface(monitor, window, surface, attached: false);
    }

    public static MonitorSurface? Create(MonitorInfo monitor, ShellTopology topology, GraphicsDevice graphics, Action<string>? log = null)
    {
        var window = WallpaperWindow.Create(monitor.X, monitor.Y, monitor.Width, monitor.Height, monitor.StableId);
        if (window == null)
        {
            log?.Invoke($"{monitor.DeviceName}: could not create window");
            return null;
        }

        // Attaching comes before the surface is built, so a failed attach only has a window to
        // throw away and never a half-made presenter.
        if (!DesktopAttach.Attach(window.Handle, topology))
        {
            log?.Invoke($"{monitor.DeviceName}: attach failed");
            window.Dispose();
            return null;
        }

        // The window now lives inside the desktop's parent, whose client origin is the virtual
        // screen's top-left rather than the primary monitor's, so screen coordinates are shifted
        // into that space before sizing. A monitor at screen (-1920,0) with a virtual origin of
        // (-1920,0) lands at (0,0).
        var (px, py) = MonitorLayout.ToParentSpace(monitor, topology.VirtualX, topology.VirtualY);
        window.SetBounds(px, py, monitor.Width, monitor.Height);

        var surface = new DcompSurface(graphics);
        if (!surface.Initialize(window.Handle, monitor.Width, monitor.Height))
        {
            log?.Invoke($"{monitor.DeviceName}: DirectComposition init failed: {surface.LastError}");
            // Either failure path disposes everything made so far and returns null, so a caller
            // never gets a surface without its presenter.
            surface.Dispose();
            window.Dispose();
            return null;
        }

        log?.Invoke($"{monitor.DeviceName}: attached at parent-space ({px},{py}) size {monitor.Width}x{monitor.Height}");
        return new MonitorSurface(monitor, window, surface);
    }

    public void Dispose()
    {
        // Only a desktop-parented window is detached first; the standalone screensaver window was
        // never parented, so it skips this step.
        if (_attached) DesktopAttach.Detach(Window.Handle);
        // The presenter goes before the window because it was initialized against this window's
        // handle.
        Surface.Dispose();
        Window.Dispose();
    }
}
