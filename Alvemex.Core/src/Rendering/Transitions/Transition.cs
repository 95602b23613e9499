/*
 * Defines screen transitions as functions that map progress and a width and height to a
 * TransitionFrame of two layers: the first is outgoing and the second is incoming. Transition
 * stores such a function and clamps progress before calling it. BuiltInTransitions builds the
 * fixed catalogue, with the Wipe and Slide helpers producing the directional families. Every
 * built-in function eases progress before using it, except the fade-through-black one, which
 * splits progress into halves first.
 */
using System.Drawing;
using System.Numerics;

namespace Alvemex.Core.Rendering.Transitions;

/// <summary>A transition defined by a frame function over clamped progress.</summary>
internal sealed class Transition : ITransition
{
    /// <summary>
    /// Frame function taking clamped progress, width and height, in that order.
    /// </summary>
    private readonly Func<float, int, int, TransitionFrame> _at;

    public Transition(string id, string displayName, Func<float, int, int, TransitionFrame> at)
    {
        _at = at;
        Id = id;
        DisplayName = displayName;
    }

    public string Id { get; }

    public string DisplayName { get; }

    /// <summary>
    /// Clamping happens here, so no built-in frame function needs its own range checks on progress.
    /// </summary>
    public TransitionFrame At(float progress, int width, int height) =>
        _at(TransitionCurve.Clamp(progress), width, height);
}

/// <summary>The built-in catalogue — ids are a fixed vocabulary, not user content.</summary>
public static class BuiltInTransitions
{
    const float ZoomFrom = 0.6f;
    const float ZoomTo = 1.4f;

    static RectangleF Full(int w, int h) => new(0, 0, w, h);

    /// <summary>
    /// The outgoing layer stays whole underneath while the incoming layer is fully opaque and
    /// untransformed. Only its clip grows, following the reveal rectangle computed from eased
    /// progress.
    /// </summary>
    static ITransition Wipe(string id, string name, Func<float, int, int, RectangleF> reveal) =>
        new Transition(id, name, (p, w, h) =>
        {
            var e = TransitionCurve.Ease(p);
            return new TransitionFrame(TransitionLayer.Whole(w, h),
                new TransitionLayer(1, reveal(e, w, h), Matrix3x2.Identity), w, h);
        });

    static ITransition Slide(string id, string name, float dx, float dy) =>
        new Transition(id, name, (p, w, h) =>
        {
            var e = TransitionCurve.Ease(p);
            // dx and dy are fractions of the frame size, turned into pixels here. For SlideLeft at
            // width 1920, tx is -1920. At e=0.5 the outgoing layer sits at -960 and the incoming
            // one at -1920*(0.5-1)=960. The incoming layer starts a full frame away and ends at 0.
            float tx = dx * w, ty = dy * h;
            return new TransitionFrame(
                new TransitionLayer(1, Full(w, h), Matrix3x2.CreateTranslation(tx * e, ty * e)),
                new TransitionLayer(1, Full(w, h), Matrix3x2.CreateTranslation(tx * (e - 1), ty * (e - 1))), w, h);
        });

    public static ITransition FadeThroughBlack { get; } = new Transition("fadeThroughBlack", "Fade through black", (p, w, h) =>
    {
        // The outgoing side fades out over the first half, the incoming side fades in over
        // the second half.
        var outA = p <= 0.5f ? 1 - TransitionCurve.Ease(p * 2f) : 0f;
        // p=0.5 takes the first branch, so inA is still 0 there. p=0.75 gives Ease(0.5).
        var inA = p <= 0.5f ? 0f : TransitionCurve.Ease((p - 0.5f) * 2f);
        return new TransitionFrame(
            new TransitionLayer(outA, Full(w, h), Matrix3x2.Identity),
            new TransitionLayer(inA, Full(w, h), Matrix3x2.Identity), w, h);
    });

    public static ITransition CrossBlend { get; } = new Transition("crossBlend", "Cross blend", (p, w, h) =>
    {
        // Only the incoming opacity changes; it blends over an opaque outgoing layer.
        var e = TransitionCurve.Ease(p);
        return new TransitionFrame(TransitionLayer.Whole(w, h),
            new TransitionLayer(e, Full(w, h), Matrix3x2.Identity), w, h);
    });

    public static ITransition WipeLeft { get; } = Wipe("wipeLeft", "Wipe from the left",
        (e, w, h) => new RectangleF(0, 0, w * e, h));
    public static ITransition WipeRight { get; } = Wipe("wipeRight", "Wipe from the right",
        (e, w, h) => new RectangleF(w - w * e, 0, w * e, h));
    public static ITransition WipeUp { get; } = Wipe("wipeUp", "Wipe from the bottom",
        (e, w, h) => new RectangleF(0, h - h * e, w, h * e));
    public static ITransition WipeDown { get; } = Wipe("wipeDown", "Wipe from the top",
        (e, w, h) => new RectangleF(0, 0, w, h * e));

    /// <summary>
    /// With dx=-1 the outgoing layer leaves to the left and the incoming layer enters from the
    /// right.
    /// </summary>
    public static ITransition SlideLeft { get; } = Slide("slideLeft", "Slide to the left", -1, 0);
    public static ITransition SlideRight { get; } = Slide("slideRight", "Slide to the right", 1, 0);
    public static ITransition SlideUp { get; } = Slide("slideUp", "Slide upwards", 0, -1);
    public static ITransition SlideDown { get; } = Slide("slideDown", "Slide downwards", 0, 1);

    public static ITransition ZoomIn { get; } = new Transition("zoomIn", "Zoom in", (p, w, h) =>
    {
        // The incoming image grows out of the outgoing one: outgoing stays full-size and opaque
        // underneath, incoming scales from ZoomFrom to 1 about the centre while fading in.
        var e = TransitionCurve.Ease(p);
        // Scale runs from 0.6 at e=0 to 1 at e=1; at e=0.5 it is 0.8.
        float s = ZoomFrom + (1 - ZoomFrom) * e;
        return new TransitionFrame(
            TransitionLayer.Whole(w, h),
            new TransitionLayer(e, Full(w, h),
                Matrix3x2.CreateScale(s, s, new Vector2(w / 2f, h / 2f))), w, h);
    });

    public static ITransition ZoomOut { get; } = new Transition("zoomOut", "Zoom out", (p, w, h) =>
    {
        // The outgoing image scales up to ZoomTo about the centre while fading out; the
        // incoming one fades in at full size.
        var e = TransitionCurve.Ease(p);
        // Scale runs from 1 to 1.4; at e=0.5 it is 1.2, while the outgoing opacity drops to 0.5.
        float s = 1 + (ZoomTo - 1) * e;
        return new TransitionFrame(
            new TransitionLayer(1 - e, Full(w, h),
                Matrix3x2.CreateScale(s, s, new Vector2(w / 2f, h / 2f))),
            new TransitionLayer(e, Full(w, h), Matrix3x2.Identity), w, h);
    });
}
