namespace Alvemex.Core.Playback;

/// <summary>
/// Decides from outside a playing picture whether it has stopped between two samples, using
/// only whether it should be moving and its position.
///
/// <para>Pure for the same reason the scheduler is: the windows are long and every
/// branch has to be reachable by a test.</para>
/// </summary>
public sealed class VideoStallWatch
{
  /// <summary>How long the position may stay put while it should be moving before the video
  /// counts as stalled: a video that recovers did so before this, and nobody is warned about
  /// something that resolved itself.</summary>
  public static readonly TimeSpan StallAfter = TimeSpan.FromSeconds(8);

  /// <summary>
  /// Set as Current once a stall is found; the same text each time.
  /// </summary>
  public const string Problem =
    "This video is not playing: it opened, but no picture has come out of it. " +
    "It may be a kind of MP4 Windows cannot play. Remove it and add the file again, " +
    "and Alvemex will repackage it so it plays.";

  private string? _key;
  /// <summary>
  /// NaN marks "no position seen yet", so the first sample can never count as unchanged.
  /// </summary>
  private double _position = double.NaN;
  private DateTime _since;

  /// <summary><c>null</c> while it is believed to be moving.</summary>
  public string? Current { get; private set; }

  /// <param name="contentKey">What is up right now, or null for nothing.</param>
  /// <param name="shouldBeMoving">Playing, and none of the rules that decree otherwise.</param>
  /// <returns>True when this call newly found the video stalled; the caller logs once.</returns>
  public bool Observe(string? contentKey, double position, bool shouldBeMoving, DateTime now)
  {
    // Nothing up clears all state, so a later video starts a fresh clock.
    if (contentKey == null) { Reset(null, now); return false; }
    // New content restarts the clock; a stall on the previous video is forgotten.
    if (contentKey != _key) Reset(contentKey, now);

    if (!shouldBeMoving)
    {
      // A video that may not move is not stalled: the policy said so. Time is not counted
      // over it either, or turning a screensaver off would start an eight-second clock.
      (_position, _since) = (position, now);
      return false;
    }

    // Movement beyond 0.01 clears any stall, so a recovered video stops being reported.
    if (double.IsNaN(_position) || Math.Abs(position - _position) > 0.01)
    {
      (_position, _since, Current) = (position, now, null);
      return false;
    }
    // Reports only on the transition into stalled, so repeated samples after it return false.
    // Example: position still since t=0 flags at t=8s, not t=7.9s.
    if (Current == null && now - _since >= StallAfter) { Current = Problem; return true; }
    return false;
  }

  /// <summary>
  /// Leaves Current null, so the next stall is reported afresh.
  /// </summary>
  private void Reset(string? key, DateTime now)
  {
    _key = key; _position = double.NaN; _since = now; Current = null;
  }
}
