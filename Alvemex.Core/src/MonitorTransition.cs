using Alvemex.Core.Rendering.Transitions;

namespace Alvemex.Core;

/// <summary>
/// A fade in progress on one monitor: the effect, how long it runs, and the player leaving the
/// screen, which keeps drawing until the fade is done. Timed from the moment it is created.
/// </summary>
public sealed class MonitorTransition
{
    private readonly ITransition _effect;
    private readonly double _seconds;
    private readonly DateTime _started = DateTime.UtcNow;

    public MonitorTransition(ITransition effect, double seconds, MonitorPlayer outgoing, string reason,
        string incomingSourceKey)
    {
        _effect = effect;
        _seconds = seconds;
        Outgoing = outgoing;
        Reason = reason;
        IncomingSourceKey = incomingSourceKey;
    }

    /// <summary>The player leaving the screen.</summary>
    public MonitorPlayer Outgoing { get; }

    /// <summary>Why the fade began, in words for the log.</summary>
    public string Reason { get; }

    /// <summary>The source the monitor is handing over to; the transition budget counts by it.</summary>
    public string IncomingSourceKey { get; }

    /// <summary>
    /// The effect's frame for the time elapsed since the fade began. Progress runs 0..1 over the
    /// length; the effect clamps it.
    /// </summary>
    public TransitionFrame FrameAt(DateTime now, int width, int height)
        => _effect.At(Progress(now), width, height);

    /// <summary>Whether the whole length has passed.</summary>
    public bool IsDone(DateTime now) => Progress(now) >= 1f;

    /// <summary>A length of zero or less is over at once.</summary>
    private float Progress(DateTime now)
        => _seconds > 0 ? (float)((now - _started).TotalSeconds / _seconds) : 1f;
}
