namespace Alvemex.Core.Playback;

/// <summary>
/// Turns the user's rules and the measured state of the machine into how each wallpaper
/// should play. A pure function, so the whole behaviour can be tested without a desktop
/// behind it, and so the way it chose is on the record rather than implied.
/// </summary>
public static class PlaybackPolicy
{
    /// <summary>
    /// Uses default accessibility settings.
    /// </summary>
    public static PlaybackDecision Evaluate(PowerSettings settings, SystemState state)
        => Evaluate(settings, new AccessibilitySettings(), state);

    public static PlaybackDecision Evaluate(PowerSettings settings, AccessibilitySettings accessibility, SystemState state)
    {
        // Both inputs are sanitised first, so out-of-range caps or coverage from user text never
        // reach the rules below.
        settings = settings.Sanitised();
        accessibility = accessibility.Sanitised();

        // Conditions that apply to every screen alike.
        var global = new List<(string Reason, PauseAction Action)>();
        // KeepRunning is never recorded, so a condition set to keep leaves no reason behind and
        // cannot lift the strongest action.
        void Global(bool active, string reason, PauseAction action)
        {
            if (active && action != PauseAction.KeepRunning)
            {
                global.Add((reason, action));
            }
        }

        Global(state.ManuallyPaused, PlaybackDecision.ManualPauseReason, PauseAction.Pause);
        Global(state.Suspended, "suspending", PauseAction.Pause);
        Global(state.ScreensaverShowing, "screensaver showing", PauseAction.Pause);
        Global(state.ScreenShareSafe, "screen-share safe mode", PauseAction.Pause);
        Global(state.ReducedMotion, "reduced motion", accessibility.OnReducedMotion);
        Global(state.ScreenShareAppRunning, "meeting app running", accessibility.OnScreenShare);
        // Flashing content only counts when the flash guard is on; otherwise it is ignored
        // whatever OnFlashing says.
        Global(state.ContentFlashes && accessibility.FlashGuard, "content flashes (WCAG 2.3.1)",
            accessibility.OnFlashing);
        Global(state.PowerSaving, "power saving", settings.OnPowerSaving);
        Global(state.OnBattery, "on battery", settings.OnBattery);
        Global(state.Locked, "locked", settings.OnLocked);
        Global(state.RemoteSession, "remote desktop", settings.OnRemoteDesktop);
        Global(state.DisplayOff, "display off", settings.OnDisplayOff);

        var decisions = new List<MonitorPlayback>(state.Monitors.Count);
        foreach (var monitor in state.Monitors)
        {
            // Each monitor starts from its own copy of the global triggers, so local triggers from
            // one screen never leak into another.
            var triggers = new List<(string Reason, PauseAction Action)>(global);
            // Without PerMonitor, a fullscreen or focused window on any screen counts for every
            // screen.
            var monitors = settings.PerMonitor ? (IReadOnlyList<MonitorActivity>)[monitor] : state.Monitors;

            var fullscreen = monitors.Any(m => m.HasFullscreenWindow);
            var maximized = monitors.Any(m => m.HasMaximizedWindow);
            var focused = monitors.Any(m => m.HasForegroundWindow);
            // Coverage is compared per window fraction against the threshold, e.g. 0.92 covered
            // with the default 0.9 triggers.
            var covered = monitors.Any(m => m.CoveredFraction >= settings.OccludedCoverage);

            void Local(bool active, string reason, PauseAction action)
            {
                if (active && action != PauseAction.KeepRunning)
                {
                    triggers.Add((reason, action));
                }
            }

            Local(fullscreen, "fullscreen", settings.OnFullscreen);
            Local(maximized, "maximized window", settings.OnMaximized);
            Local(focused, "app in focus", settings.OnFocused);
            Local(covered, "covered", settings.OnOccluded);

            decisions.Add(Resolve(monitor.MonitorId, triggers));
        }

        // On battery or in energy saver the lower fps cap applies.
        var fpsCap = settings.FpsCap;
        // The lower cap applies whenever on battery or saving power, even if those conditions are
        // set to keep running.
        if (state.OnBattery || state.PowerSaving)
        {
            // Min, so a battery cap set above the normal cap never raises the rate.
            fpsCap = Math.Min(fpsCap, settings.FpsCapOnBattery);
        }

        // Reduced motion is applied as a playback rate rather than by freezing.
        return new PlaybackDecision(decisions, fpsCap, accessibility.MotionScale);
    }

    /// <summary>
    /// The strongest action among the triggers decides the mode; this relies on PauseAction's
    /// numeric order rising from KeepRunning to Stop.
    /// </summary>
    private static MonitorPlayback Resolve(string id, List<(string Reason, PauseAction Action)> triggers)
    {
        if (triggers.Count == 0)
        {
            return new MonitorPlayback(id, PlaybackMode.Running, false);
        }
        // With only Mute triggers the switch falls through to Running, leaving the screen running
        // but muted.
        var strongest = triggers.Max(t => t.Action);
        var mode = strongest switch
        {
            PauseAction.Pause => PlaybackMode.Paused,
            PauseAction.Stop => PlaybackMode.Stopped,
            _ => PlaybackMode.Running,
        };
        // A screen that is not running is silent; a running one is muted on request.
        var muted = mode != PlaybackMode.Running
            || triggers.Any(t => t.Action == PauseAction.Mute);
        // Reasons are de-duplicated per monitor; StoppedBecause later splits them on ", ", so a
        // reason must not contain that sequence.
        var reason = string.Join(", ", triggers.Select(t => t.Reason).Distinct());
        return new MonitorPlayback(id, mode, muted, reason);
    }
}
