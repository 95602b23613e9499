using Alvemex.Core.Playback;

namespace Alvemex.Core.Screensaver;

/// <summary>What would silently stop the saver while it is on screen.</summary>
/// <remarks>
/// The session stops the playback while the machine is locked, the user has paused
/// or a screensaver is showing. While the saver is the thing being watched that is
/// wrong, so the saver sees the session with these conditions switched off and the
/// per-monitor activity reset. Everything else in the session's view stays real.
/// </remarks>
public static class ScreensaverRules
{
    /// <summary>
    /// Built with `with`, so every other field of the session's view is copied through unchanged.
    /// </summary>
    public static SystemState View(SystemState seen) => seen with
    {
        Locked = false,
        ManuallyPaused = false,
        // The saver itself is what is showing; it must not pause its own playback.
        ScreensaverShowing = false,

        Monitors = seen.Monitors
            .Select(m => new MonitorActivity(m.MonitorId))
            .ToList(),
    };
}
