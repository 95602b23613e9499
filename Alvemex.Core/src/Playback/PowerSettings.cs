namespace Alvemex.Core.Playback;

/// <summary>
/// What the user has chosen: what each observed condition should do to playback.
/// </summary>
public sealed record PowerSettings
{
    /// <summary>
    /// Range used by Sanitised for both fps caps; a cap of 0 would become 1, never a stopped
    /// wallpaper.
    /// </summary>
    public const int MinimumFpsCap = 1;
    public const int MaximumFpsCap = 144;

    /// <summary>What to do when a window covers a monitor's whole screen.</summary>
    public PauseAction OnFullscreen { get; init; } = PauseAction.Pause;

    /// <summary>What to do when a window is maximised. Off by default.</summary>
    public PauseAction OnMaximized { get; init; } = PauseAction.KeepRunning;

    /// <summary>What to do when an application is focused on that monitor. Off by default.</summary>
    public PauseAction OnFocused { get; init; } = PauseAction.KeepRunning;

    /// <summary>What to do when some other window covers at least
    /// <see cref="OccludedCoverage"/> of a monitor. Off by default.</summary>
    public PauseAction OnOccluded { get; init; } = PauseAction.KeepRunning;

    /// <summary>Fraction of a monitor one window must cover before <see cref="OnOccluded"/> applies.</summary>
    public double OccludedCoverage { get; init; } = 0.9;

    /// <summary>Whether each monitor is judged on its own, rather than any window anywhere pausing all of them.</summary>
    public bool PerMonitor { get; init; } = true;

    /// <summary>What to do on battery. Off by default: a live wallpaper on battery is often exactly what you want.</summary>
    public PauseAction OnBattery { get; init; } = PauseAction.KeepRunning;

    /// <summary>Pause when Windows' energy saver is on.</summary>
    public PauseAction OnPowerSaving { get; init; } = PauseAction.Pause;

    /// <summary>Pause while the session is locked.</summary>
    public PauseAction OnLocked { get; init; } = PauseAction.Pause;

    /// <summary>Pause in a remote session.</summary>
    public PauseAction OnRemoteDesktop { get; init; } = PauseAction.Pause;

    /// <summary>Pause while the display is asleep.</summary>
    public PauseAction OnDisplayOff { get; init; } = PauseAction.Pause;

    /// <summary>Fastest a running wallpaper is drawn, in frames per second.</summary>
    public int FpsCap { get; init; } = 30;

    /// <summary>The fps cap applied while on battery or in energy saver.</summary>
    public int FpsCapOnBattery { get; init; } = 15;

    /// <summary>Which GPU runs when the machine has more than one; see <see cref="GpuPreference"/>.</summary>
    public GpuPreference Gpu { get; init; } = GpuPreference.Integrated;

    /// <summary>
    /// A copy with its fps caps and coverage kept in their meaningful range.
    /// </summary>
    public PowerSettings Sanitised() => this with
    {
        FpsCap = Math.Clamp(FpsCap, MinimumFpsCap, MaximumFpsCap),
        FpsCapOnBattery = Math.Clamp(FpsCapOnBattery, MinimumFpsCap, MaximumFpsCap),
        OccludedCoverage = Math.Clamp(OccludedCoverage, 0.1, 1.0),
    };
}
