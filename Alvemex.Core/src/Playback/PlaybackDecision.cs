namespace Alvemex.Core.Playback;

/// <summary>
/// The outcome of evaluating the playback policy: the decode mode for every monitor,
/// the frame-rate cap and playback rate, and the reasons, so the user can be shown not
/// just what is running but why something is not.
/// </summary>
public sealed record PlaybackDecision(
    IReadOnlyList<MonitorPlayback> Monitors,
    int FpsCap,
    double PlaybackRate = 1.0)
{
    /// <summary>
    /// The reason recorded when the user has paused playback.
    /// </summary>
    public const string ManualPauseReason = "paused by you";

    /// <summary>
    /// The decode mode the engine should be forced into. One monitor that can run
    /// dictates it for all.
    /// </summary>
    public PlaybackMode DecoderMode => Monitors.Count == 0
        ? PlaybackMode.Running
        : Monitors.Any(m => m.Mode == PlaybackMode.Running) ? PlaybackMode.Running
        : Monitors.Any(m => m.Mode == PlaybackMode.Paused) ? PlaybackMode.Paused
        : PlaybackMode.Stopped;

    /// <summary>
    /// Whether the audio should be cut: always when the decoder is not running,
    /// otherwise when any monitor asks for it.
    /// </summary>
    public bool Muted => DecoderMode != PlaybackMode.Running || Monitors.Any(m => m.Muted);

    /// <summary>
    /// True when every screen is running unmuted.
    /// </summary>
    public bool AllRunning => Monitors.All(m => m.Mode == PlaybackMode.Running && !m.Muted);

    /// <summary>
    /// A readable summary of the whole decision, with the motion rate shown only when it is below
    /// full speed, e.g. 0.5 gives "; motion 50%".
    /// </summary>
    public string Describe()
    {
        var motion = PlaybackRate < 1 ? $"; motion {PlaybackRate:P0}" : "";
        // With no monitors DecoderMode reports Running, so the per-monitor listing is skipped
        // rather than printing an empty list.
        if (Monitors.Count == 0)
        {
            return $"no monitors; fps cap {FpsCap}{motion}";
        }
        if (AllRunning)
        {
            return $"running on all monitors; fps cap {FpsCap}{motion}";
        }
        // Only reached when some screen is paused, stopped or muted, so each monitor's own state
        // is spelled out.
        var perMonitor = string.Join("; ", Monitors.Select(m => m.ToString()));
        var muted = Muted ? " muted" : "";
        return perMonitor + $"; decoder {DecoderMode.ToString().ToLowerInvariant()}{muted}; fps cap {FpsCap}{motion}";
    }

    /// <summary>
    /// The distinct reasons the screens that are not running were held back, in
    /// first-seen order, leaving out <see cref="ManualPauseReason"/>; null when every
    /// screen is running or no such reason remains.
    /// </summary>
    public string? StoppedBecause
    {
        get
        {
            if (AllRunning)
            {
                return null;
            }
            // A monitor's Reason is itself a ", "-joined list, so it is split back into single
            // reasons before de-duplicating across monitors.
            var reasons = Monitors
                .Where(m => m.Mode != PlaybackMode.Running && !string.IsNullOrEmpty(m.Reason))
                .Select(m => m.Reason!)
                .SelectMany(r => r.Split(", ", StringSplitOptions.RemoveEmptyEntries))
                .Where(r => r != ManualPauseReason)
                .Distinct()
                .ToList();
            // A screen paused only by the user yields no reason here, since the manual pause is
            // filtered out.
            return reasons.Count == 0 ? null : string.Join(", ", reasons);
        }
    }

    /// <summary>
    /// Whether this decision matches <paramref name="other"/> in everything the engine
    /// can see, so applying it again can be skipped.
    /// </summary>
    public bool SameAs(PlaybackDecision? other)
        => other is not null && FpsCap == other.FpsCap
            && PlaybackRate == other.PlaybackRate && Monitors.SequenceEqual(other.Monitors);

    /// <summary>
    /// Same text as Describe, so logs and debugger views show the reasoning.
    /// </summary>
    public override string ToString() => Describe();
}
