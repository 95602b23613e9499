namespace Alvemex.Core.Library;

/// <summary>
/// The policy answer for building a ping-pong plan, and the numbers that drove it.
/// </summary>
public readonly record struct PingPongPlan(
    bool Allowed,
    string Reason,
    double SourceSeconds,
    double SegmentSeconds,
    long PeakBytesPerSegment,
    double Fps = 0,
    double SourceStartSeconds = 0)
{
    /// <summary>
    /// Source frames covered by the plan: <c>round(SourceSeconds × Fps)</c>,
    /// at least one, or zero when the rate is unknown.
    /// </summary>
    private int TotalFrames =>
        Fps > 0 ? Math.Max(1, (int)Math.Round(SourceSeconds * Fps)) : 0;

    /// <summary>Frames per full segment, rounded the same way.</summary>
    private int FramesPerSegment =>
        Fps > 0 ? Math.Max(1, (int)Math.Round(SegmentSeconds * Fps)) : 0;

    /// <summary>How many segments the plan would cut, including a shorter tail.</summary>
    public int SegmentCount =>
        SegmentSeconds <= 0 ? 0
        : !(Fps > 0) ? (int)Math.Ceiling(SourceSeconds / SegmentSeconds - 1e-9)
        : (TotalFrames + FramesPerSegment - 1) / FramesPerSegment;

    /// <summary>
    /// The length the segment set loops at: the source exactly, or with a known
    /// rate, the rounded frame total over the rate.
    /// </summary>
    public double AlignedSeconds =>
        !(Fps > 0) ? SourceSeconds : (double)TotalFrames / Fps;

    /// <summary>
    /// Where segment <paramref name="index"/> starts in the source: exactly
    /// <c>index × <see cref="SegmentSeconds"/></c> without a rate, or with one,
    /// the segment's rounded frame offset over the rate, both shifted by
    /// <see cref="SourceStartSeconds"/>.
    /// </summary>
    public double SegmentStart(int index) =>
        SourceStartSeconds + (Fps > 0
            ? (double)index * FramesPerSegment / Fps
            : (double)index * SegmentSeconds);

    /// <summary>
    /// How long segment <paramref name="index"/> is: a full one's frame count
    /// over the rate, and the remainder for a tail.
    /// </summary>
    public double SegmentLength(int index) =>
        Fps > 0
            ? (double)Math.Min(FramesPerSegment, TotalFrames - index * FramesPerSegment) / Fps
            : Math.Min(SegmentSeconds, SourceSeconds - index * SegmentSeconds);

    /// <summary>
    /// Where to seek for segment <paramref name="index"/>.
    /// </summary>
    /// <remarks>
    /// Segment <c>0</c> of a plan that starts at the source's beginning, and
    /// every segment of a plan without a rate, seeks to <see cref="SegmentStart"/>
    /// itself; every other segment seeks half a frame early.
    /// </remarks>
    public double SeekSeconds(int index) =>
        (index == 0 && SourceStartSeconds <= 0) || Fps <= 0
            ? SegmentStart(index)
            : SegmentStart(index) - 0.5 / Fps;

    /// <summary>
    /// Whether segment <paramref name="index"/> drops its turn frame: only the
    /// last segment does.
    /// </summary>
    public bool DropsTurnFrame(int index) =>
        index == SegmentCount - 1;
}
