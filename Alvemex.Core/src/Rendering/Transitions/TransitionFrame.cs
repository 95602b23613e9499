using System.Drawing;
using System.Numerics;

namespace Alvemex.Core.Rendering.Transitions;

/// <summary>
///  What the desk looks like partway through a transition, as areas: how much of the screen each wallpaper still
///  covers once its opacity is taken into account.
/// </summary>
/// <remarks>
///  Kept apart from rendering on purpose - it holds no graphics resources and touches no device - so the arithmetic
///  that plans a swap is checkable without a GPU.
/// </remarks>
/// <param name="Width">The desk's width, in pixels.</param>
/// <param name="Height">The desk's height, in pixels.</param>
public readonly record struct TransitionFrame(TransitionLayer Outgoing, TransitionLayer Incoming, int Width, int Height)
{
	/// <summary>
	///  The fraction of the screen the incoming wallpaper covers, times the opacity it is drawn at.
	/// </summary>
	public float VisibleIncoming => Painted(Incoming) / ScreenArea * Incoming.Opacity;

	/// <summary>The fraction of the screen the wallpaper it is giving way to still covers.</summary>
	public float VisibleOutgoing
	{
		// Each layer's rectangle is taken whole, so a layer rotated or skewed by its transform is
		// measured by the box around its clip corners, not its true shape.
		get
		{
			// Where the two coincide the incoming layer is drawn over the outgoing one, so the shared area counts once,
			// not twice.
			float overlap = Overlap() * Incoming.Opacity;

			// Example: a 100x100 desk, outgoing fully painted at opacity 1, incoming covering the
			// left half at opacity 0.5; overlap is 5000 x 0.5 = 2500, so outgoing gives (10000 -
			// 2500) / 10000 = 0.75 and incoming 0.25.
			return MathF.Max(0f, Painted(Outgoing) - overlap) / ScreenArea * Outgoing.Opacity;
		}
	}

	/// <summary>What this mapping accounts for of the screen altogether, 0 to 1, opacity taken into account.</summary>
	public float Covered => MathF.Min(1f, VisibleOutgoing + VisibleIncoming);

	/// <summary>Pixels in the desk, never zero so the divisions below hold.</summary>
	private float ScreenArea => MathF.Max(1f, Width * (float)Height);

	/// <summary>How much of the screen a layer paints once its clip has been mapped onto it. Its opacity is left out.</summary>
	private float Painted(TransitionLayer layer) => Area(OnScreen(layer));

	/// <summary>How much of the screen the two layers share, once each has been mapped onto it.</summary>
	private float Overlap() => Area(RectangleF.Intersect(OnScreen(Outgoing), OnScreen(Incoming)));

	/// <summary>
	///  The screen rectangle a layer's clip lands in. Its opacity is left out: that is applied afterwards, in
	///  <see cref="VisibleIncoming"/> and <see cref="VisibleOutgoing"/>.
	/// </summary>
	private RectangleF OnScreen(TransitionLayer layer)
	{
		// Only two opposite corners are mapped; a transform that flips an axis can swap them,
		// which is why the min and max are taken below.
		Vector2 clip0 = Vector2.Transform(new Vector2(layer.Clip.Left, layer.Clip.Top), layer.Transform);
		Vector2 clip1 = Vector2.Transform(new Vector2(layer.Clip.Right, layer.Clip.Bottom), layer.Transform);

		// Clipping to the desk means parts slid or zoomed off screen count for nothing; a layer
		// wholly off screen yields an empty rectangle and an area of zero.
		return RectangleF.Intersect(
			RectangleF.FromLTRB(
				MathF.Min(clip0.X, clip1.X),
				MathF.Min(clip0.Y, clip1.Y),
				MathF.Max(clip0.X, clip1.X),
				MathF.Max(clip0.Y, clip1.Y)),
			new RectangleF(0, 0, Width, Height));
	}

	/// <summary>
	/// Negative extents are floored at zero so an inverted rectangle never subtracts area.
	/// </summary>
	private static float Area(RectangleF r) => MathF.Max(0f, r.Width) * MathF.Max(0f, r.Height);
}
