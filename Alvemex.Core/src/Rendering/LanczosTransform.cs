using System.Numerics;
using System.Runtime.InteropServices;
using Vortice;
using Vortice.Direct2D1;

namespace Alvemex.Core.Rendering;

/// <summary>
/// The class behind <see cref="LanczosEffect"/>: one draw transform running the Lanczos pixel
/// shader. The output is the input's rectangle scaled about the centre; an output rectangle
/// needs the input rectangle it maps back to, widened by the kernel's 3 pixels on each side.
/// </summary>
[Guid(LanczosEffect.ClassId)]
[CustomEffect("Lanczos scale", "Scales an image with a Lanczos-3 kernel", "Transform", "Alvemex")]
[CustomEffectInput("Source")]
internal sealed class LanczosTransform : CustomEffectBase, ID2D1DrawTransform
{
    /// The kernel's reach, in source pixels, on each side of a sample point.
    private const int Reach = 3;

    private ID2D1DrawInfo? _drawInfo;
    // The input's rectangle, from the last MapInputRectsToOutputRect.
    private RawRect _source;

    /// <summary>Effect property 0: the scale on each axis.</summary>
    [CustomEffectProperty(PropertyType.Vector2, 0)]
    public Vector2 Scale { get; set; } = Vector2.One;

    /// <summary>Effect property 1: the point, in source pixels, that stays where it is.</summary>
    [CustomEffectProperty(PropertyType.Vector2, 1)]
    public Vector2 Center { get; set; }

    public uint InputCount => 1;

    public override void Initialize(ID2D1EffectContext effectContext, ID2D1TransformGraph transformGraph)
    {
        effectContext.LoadPixelShader(LanczosEffect.ShaderId, LanczosEffect.Bytecode!);
        transformGraph.SetSingleTransformNode(this);
    }

    public override void PrepareForRender(ChangeType changeType) => UpdateConstants();

    // The graph is the single node set in Initialize; the input count never changes.
    public override void SetGraph(ID2D1TransformGraph transformGraph) { }

    public void SetDrawInfo(ID2D1DrawInfo drawInfo)
    {
        _drawInfo = drawInfo;
        _drawInfo.SetPixelShader(LanczosEffect.ShaderId, PixelOptions.None);
        UpdateConstants();
    }

    public void MapInputRectsToOutputRect(RawRect[] inputRects, RawRect[] inputOpaqueSubRects,
        out RawRect outputRect, out RawRect outputOpaqueSubRect)
    {
        _source = inputRects[0];
        outputRect = Forward(_source.Left, _source.Top, _source.Right, _source.Bottom);
        // The kernel's negative lobes leave no part of the output promised opaque.
        outputOpaqueSubRect = default;
        // The shader's source bounds come from this rectangle.
        UpdateConstants();
    }

    public void MapOutputRectToInputRects(RawRect outputRect, RawRect[] inputRects)
    {
        inputRects[0] = new RawRect(
            Floor(Back(outputRect.Left, Center.X, Scale.X)) - Reach,
            Floor(Back(outputRect.Top, Center.Y, Scale.Y)) - Reach,
            Ceiling(Back(outputRect.Right, Center.X, Scale.X)) + Reach,
            Ceiling(Back(outputRect.Bottom, Center.Y, Scale.Y)) + Reach);
    }

    public RawRect MapInvalidRect(uint inputIndex, RawRect invalidInputRect)
        => Forward(invalidInputRect.Left - Reach, invalidInputRect.Top - Reach,
            invalidInputRect.Right + Reach, invalidInputRect.Bottom + Reach);

    /// Hands the shader the scale, the centre and the source's origin and size.
    private void UpdateConstants()
    {
        if (_drawInfo is null)
            return;
        float[] constants =
        [
            Scale.X, Scale.Y,
            Center.X, Center.Y,
            _source.Left, _source.Top,
            _source.Right - _source.Left, _source.Bottom - _source.Top,
        ];
        _drawInfo.SetPixelShaderConstantBuffer(MemoryMarshal.AsBytes(constants.AsSpan()).ToArray());
    }

    /// The rectangle covering an input rectangle scaled about the centre.
    private RawRect Forward(int left, int top, int right, int bottom) =>
        new(Floor(Out(left, Center.X, Scale.X)), Floor(Out(top, Center.Y, Scale.Y)),
            Ceiling(Out(right, Center.X, Scale.X)), Ceiling(Out(bottom, Center.Y, Scale.Y)));

    private static float Out(int input, float centre, float scale) => centre + (input - centre) * scale;

    private static float Back(int output, float centre, float scale) => centre + (output - centre) / scale;

    // A scaled edge a rounding error past a whole pixel stays on that pixel, so an exact fit
    // (960 pixels scaled by 1920/960) gains no extra row or column.
    private static int Floor(float v) => (int)MathF.Floor(v + 1e-3f);

    private static int Ceiling(float v) => (int)MathF.Ceiling(v - 1e-3f);
}
