namespace Alvemex.Core.Rendering.Transitions;

/// <summary>The shapes a transition can be timed to.</summary>
public static class TransitionCurve
{
	/// <summary>
	///  The easing curve: slow off the first wallpaper, quick through the middle, and slow onto the second.
	/// </summary>
	public static float Ease(float progress)
	{
		// Out-of-range progress is held at the ends, so the curve returns exactly 0 before the
		// start and 1 after the end.
		float t = Math.Clamp(progress, 0f, 1f);

		// Smoothstep: t = 0.25 gives 0.15625, t = 0.5 gives 0.5, and the slope is zero at both
		// ends.
		return t * t * (3f - 2f * t);
	}

	/// <summary>Clamps a time fraction onto the range a transition runs over.</summary>
	public static float Clamp(float progress) => Math.Clamp(progress, 0f, 1f);
}
