namespace Alvemex.Core.Rendering.Transitions;

/// <summary>The transitions a wallpaper can be arranged with.</summary>
/// <remarks>
///  A name is resolved through here rather than the catalogue being baked into each caller.
/// </remarks>
public static class TransitionRegistry
{
	/// <summary>The built-in transitions.</summary>
	public static IReadOnlyList<ITransition> All { get; } =
	[
		BuiltInTransitions.CrossBlend,
		BuiltInTransitions.FadeThroughBlack,
		BuiltInTransitions.WipeLeft,
		BuiltInTransitions.WipeRight,
		BuiltInTransitions.WipeUp,
		BuiltInTransitions.WipeDown,
		BuiltInTransitions.SlideLeft,
		BuiltInTransitions.SlideRight,
		BuiltInTransitions.SlideUp,
		BuiltInTransitions.SlideDown,
		BuiltInTransitions.ZoomIn,
		BuiltInTransitions.ZoomOut,
	];

	/// <summary>The transition a playlist gets until one is chosen - the dissolve.</summary>
	public static ITransition Default => BuiltInTransitions.CrossBlend;

	/// <summary>Finds a transition by its id, ignoring case and surrounding whitespace - <c>null</c> if there is none.</summary>
	public static ITransition? Find(string? id)
		=> string.IsNullOrWhiteSpace(id)
			? null
			: All.FirstOrDefault(t => string.Equals(t.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));

	/// <summary>
	///  The named transition, or the default when nothing is stored or the stored one is not known.
	/// </summary>
	/// <remarks>Falling back without complaint is the point: an unknown name in a document is not an error.</remarks>
	public static ITransition FindOrDefault(string? id) => Find(id) ?? Default;
}
