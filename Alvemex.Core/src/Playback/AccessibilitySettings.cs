namespace Alvemex.Core.Playback;

/// <summary>
///  Who is at the screen, and what the engine should do about it.
/// </summary>
public sealed record AccessibilitySettings
{
	/// <summary>
	///  What to do when Windows itself asks for less motion.
	/// </summary>
	public PauseAction OnReducedMotion { get; init; } = PauseAction.Pause;

	/// <summary>
	///  What to do when the current activity owns the screen or has declared that it does.
	/// </summary>
	public PauseAction OnScreenShare { get; init; } = PauseAction.Pause;

	/// <summary>
	///  Applications recognised by name as sharing the screen.
	/// </summary>
	public IReadOnlyList<string> ScreenShareApps { get; init; } =
	[
		"ms-teams", "Teams", "Zoom", "CptHost", "Webex", "webexmta", "atmgr", "Skype",
	];

	/// <summary>What to do about footage refreshing faster than the eye can settle.</summary>
	public PauseAction OnFlashing { get; init; } = PauseAction.Pause;

	/// <summary>
	///  Whether flashing footage is guarded against.
	/// </summary>
	public bool FlashGuard { get; init; } = true;

	/// <summary>
	///  Whether flashing footage is skipped for the next wallpaper in the playlist rather than paused.
	/// </summary>
	public bool SkipFlashingWallpaper { get; init; } = true;

	/// <summary>
	///  How fast animations run relative to real playback. Full speed is the art as authored.
	/// </summary>
	public double MotionScale { get; init; } = 1.0;

	/// <summary>How much to darken. Zero is off; the ceiling is far short of blacking it out.</summary>
	public double Dim { get; init; }

	/// <summary>How much colour survives. One is off; zero is monochrome.</summary>
	public double Saturation { get; init; } = 1.0;

	/// <summary>Clamps everything into the ranges the renderer can honour.</summary>
	/// <remarks>
	///  Decided here rather than at the point of use so every consumer sees the same rule: a Mute for flashing
	///  footage becomes a Pause.
	/// </remarks>
	public AccessibilitySettings Sanitised() => this with
	{
		MotionScale = Math.Clamp(MotionScale, 0.1, 1.0),
		Dim = Math.Clamp(Dim, 0.0, 0.9),
		Saturation = Math.Clamp(Saturation, 0.0, 1.0),
		ScreenShareApps = ScreenShareApps ?? [],
		OnFlashing = OnFlashing == PauseAction.Mute ? PauseAction.Pause : OnFlashing,
	};

	/// <summary>True when the picture itself is being altered, and the compositor has to be handed something to draw.</summary>
	public bool AltersAppearance => Dim > 0 || Saturation < 1;

	/// <summary>Structural equality, comparing the app names ordinally without regard to case.</summary>
	public bool Equals(AccessibilitySettings? other)
		=> other is not null
		   && OnReducedMotion == other.OnReducedMotion
		   && OnScreenShare == other.OnScreenShare
		   && OnFlashing == other.OnFlashing
		   && FlashGuard == other.FlashGuard
		   && SkipFlashingWallpaper == other.SkipFlashingWallpaper
		   && MotionScale == other.MotionScale
		   && Dim == other.Dim
		   && Saturation == other.Saturation
		   && (ScreenShareApps ?? []).SequenceEqual(other.ScreenShareApps ?? [], StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// The hash must agree with Equals, which compares app names ignoring case, so only the list's
	/// count is mixed in, never the names themselves. Lists differing only in case then hash alike,
	/// as required. SkipFlashingWallpaper is left out, which is allowed: equal values still hash
	/// alike.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(
		OnReducedMotion, OnScreenShare, OnFlashing, FlashGuard, MotionScale, Dim, Saturation,
		(ScreenShareApps ?? []).Count);
}
