using Alvemex.Core.Library;
using Alvemex.Core.Rendering.Transitions;

namespace Alvemex.Core.Playback;

/// <summary>
/// One monitor, and what is happening on it right now.
/// </summary>
public readonly record struct MonitorActivity(string MonitorId)
{
  /// <summary>Something covers the whole monitor.</summary>
  public bool HasFullscreenWindow { get; init; }

  /// <summary>Something is maximised there.</summary>
  public bool HasMaximizedWindow { get; init; }

  /// <summary>Anything at all is frontmost there. A foreground window does not necessarily
  /// cover the monitor, so this says less than both of the above.</summary>
  public bool HasForegroundWindow { get; init; }

  /// <summary>Fraction of the monitor covered by the widest foreground window,
  /// between 0 and 1.</summary>
  public double CoveredFraction { get; init; }
}

/// <summary>
/// Everything the scheduler needs to know about the machine right now.
///
/// <para>
/// A snapshot rather than a service, deliberately. The scheduler is pure, and a snapshot is
/// what makes it testable.
/// </para>
/// </summary>
public sealed record SystemState
{
  /// <summary>Unplugged.</summary>
  public bool OnBattery { get; init; }

  /// <summary>Windows' own Battery Saver, or the laptop's. Either counts: this is the user
  /// telling the machine to economise.</summary>
  public bool PowerSaving { get; init; }

  /// <summary>
  /// The session is locked.
  /// </summary>
  public bool Locked { get; init; }

  /// <summary>The session is a remote one.</summary>
  public bool RemoteSession { get; init; }

  /// <summary>
  /// The display is powered off.
  /// </summary>
  public bool DisplayOff { get; init; }

  /// <summary>
  /// The machine is suspended.
  /// </summary>
  public bool Suspended { get; init; }

  /// <summary>
  /// The viewer paused playback.
  /// </summary>
  public bool ManuallyPaused { get; init; }

  /// <summary>
  /// A screensaver is showing over the desktop.
  /// </summary>
  public bool ScreensaverShowing { get; init; }

  /// <summary>
  /// The OS asks for reduced motion.
  /// </summary>
  public bool ReducedMotion { get; init; }

  /// <summary>A screen recording, proctoring or presentation app is running now.</summary>
  public bool ScreenShareAppRunning { get; init; }

  /// <summary>Sharing does not involve the monitor Alvemex draws to.</summary>
  public bool ScreenShareSafe { get; init; }

  /// <summary>The file can flash, as declared or tested in the library.</summary>
  public bool ContentFlashes { get; init; }

  /// <summary>
  /// Never null by default, so an empty snapshot has no monitors instead of failing on enumeration.
  /// </summary>
  public IReadOnlyList<MonitorActivity> Monitors { get; init; } = Array.Empty<MonitorActivity>();
}

/// <summary>
/// <para>
/// The requested transition, ridden down to something that is both cheap and legible when the
/// machine cannot afford the requested one.
/// </para>
///
/// <para>
/// A transition between two videos needs both decoders open at once. On a machine that is
/// already holding its full budget of decodes, the extra one is the one that stutters. The
/// contract: <i>never worse than a fade, and the picture says so</i> (<see cref="Degraded"/>).
/// </para>
/// </summary>
public readonly record struct TransitionChoice(ITransition Effect, string Note)
{
  /// <summary>
  /// False for the no-transition choice, where Effect is null.
  /// </summary>
  public bool Any => Effect != null;

  /// <summary>
  /// A note is only set when the requested effect was swapped for a fade.
  /// </summary>
  public bool Degraded => Note != null;
}

/// <summary>
/// The transition's half of the decoder budget: everything here is pure, so the largest cost
/// a new engine can add is pinned by a test rather than measured on somebody's desk.
/// </summary>
public static class TransitionBudget
{
  /// <summary>
  /// The transitions that move the image. An OS asked to be still is asking moving pictures
  /// not to happen, so <see cref="ForReducedMotion"/> swaps them for the default.
  /// </summary>
  public static readonly IReadOnlySet<string> Moving =
    new HashSet<string>(StringComparer.Ordinal)
    {
      "slideLeft", "slideRight", "slideUp",
      "slideDown", "zoomIn", "zoomOut",
    };

  /// <summary>Ride a requested transition down to one the machine can afford, saying which.</summary>
  public static TransitionChoice Choose(string requestedId, double seconds, bool incomingNeedsDecoder, bool sharesDecoderWithOutgoing, int liveDecoders, int maxDecoders)
  {
    // Zero, negative and NaN durations all mean cut with no transition; the negated comparison is
    // what catches NaN.
    if (!(seconds > 0)) return new(null, null);
    var wanted = TransitionRegistry.FindOrDefault(requestedId);
    // Keeps the request when it is already the fade, the incoming side needs no new decoder, it
    // reuses the outgoing one, or there is room left. Example: liveDecoders 2 with maxDecoders 3
    // keeps it; 3 of 3 falls to the fade.
    if (wanted == BuiltInTransitions.FadeThroughBlack || !incomingNeedsDecoder || sharesDecoderWithOutgoing || liveDecoders < maxDecoders)
      return new(wanted, null);
    return new(
      BuiltInTransitions.FadeThroughBlack,
      $"{wanted.DisplayName} needs a second decoder and {maxDecoders} are already open; fading through black instead");
  }

  /// <summary>Whether a handover has room for its incoming decode: always when the same
  /// source is already running.
  ///
  /// <para>
  /// Counted as distinct work, not raw running players: one video on three monitors is one
  /// decode, not three.
  /// </para>
  /// </summary>
  public static bool HasRoomForHandover(IEnumerable<string> runningIncoming, string incomingSourceKey, int maxConcurrent)
  {
    // Materialised once because the sequence is walked twice below.
    var already = runningIncoming.ToList();
    // A source already decoding adds no new decode, so it always fits even at the limit.
    if (already.Contains(incomingSourceKey, StringComparer.Ordinal)) return true;
    // The limit is floored at 1, so a zero or negative setting still lets one source run. Example:
    // keys a, a, b with max 2 gives 2 distinct and no room for c.
    return already.Distinct(StringComparer.Ordinal).Count() < Math.Max(1, maxConcurrent);
  }

  /// <summary>
  /// Which engine a change animates with: the one the incoming job asks for, else the one on
  /// the picture going away, else the settings default.
  /// </summary>
  public static string Requested(string? incoming, string? outgoing, string setting)
    => incoming ?? outgoing ?? setting;

  /// <summary>
  /// The moving transitions are swapped for the default one under reduced motion; the still
  /// transitions are passed through.
  /// </summary>
  public static string ForReducedMotion(string requested, bool reducedMotion)
    => reducedMotion && Moving.Contains(TransitionRegistry.Find(requested)?.Id ?? null!)
      ? TransitionRegistry.Default.Id
      : requested;
}
