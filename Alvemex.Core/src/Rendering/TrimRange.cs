namespace Alvemex.Core.Rendering;

/// <summary>
/// A start/end window, in seconds, within a clip. <see cref="End"/> may be infinite,
/// meaning "to the end of the clip".
/// </summary>
public readonly record struct TrimRange(double Start, double End)
{
    /// <summary>
    /// End is infinite rather than a guess at the length, so the window reaches the clip's end
    /// whatever its duration turns out to be.
    /// </summary>
    public static readonly TrimRange Whole = new(0, double.PositiveInfinity);

    /// <summary>A window that starts at a real time and is longer than a blink.</summary>
    public bool IsUsable => double.IsFinite(Start) && Start >= 0 && End > Start + 0.05;

    /// <summary>Whether this window covers the whole clip of the given length.</summary>
    public bool IsWholeClip(double duration) =>
        !IsUsable || Start <= 0.0001 && (double.IsInfinity(End) || duration > 0 && End >= duration - 0.05);

    /// <summary>
    /// Where to seek when <paramref name="position"/> has left the window (past its end,
    /// or before its start), or null when playback can carry on as it is.
    /// </summary>
    public double? SeekTo(double position, double duration)
    {
        // An unknown or unusable window means no seeking at all; the engine reports a duration of
        // -1 before it knows the length.
        if (!IsUsable || duration <= 0) return null;

        double end = Math.Min(End, duration);
        // An end clamped to a short clip can leave a window under 0.05 s, which would seek on
        // every tick; playing on is preferred.
        if (end <= Start + 0.05) return null;

        if (position >= end) return Start;
        // The 0.05 s slack keeps a position just short of Start, as a seek can land, from bouncing
        // back again.
        if (position < Start - 0.05) return Start;
        return null;
    }
}
