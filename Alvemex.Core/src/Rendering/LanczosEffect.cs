using Vortice.D3DCompiler;
using Vortice.Direct2D1;

namespace Alvemex.Core.Rendering;

/// <summary>
/// The custom Direct2D effect the enhancer asks for when the user picks Lanczos: property 0 is
/// the scale and property 1 the centre, both Vector2, as for the built-in Scale effect.
///
/// A custom effect is a registered class id with a pixel shader behind it. The effect class is
/// <see cref="LanczosTransform"/>; its shader, <see cref="Shader"/>, resamples with a Lanczos-3
/// kernel over the 6x6 source pixels around each output pixel and is compiled from HLSL when the
/// effect is registered, through d3dcompiler_47.dll, which ships with Windows. Where that cannot
/// be done (no compiler, a factory that refuses the class), <see cref="Register"/> throws: the
/// enhancer records why in <see cref="EnhanceChain.LanczosProblem"/>, never asks again, and scales
/// with the built-in Scale effect at high-quality cubic instead.
/// </summary>
public static class LanczosEffect
{
    /// The effect's class id as text, for the class's Guid attribute.
    internal const string ClassId = "6C3B6A52-2F1E-4D7B-9A57-0E5C2D8B41F3";

    /// <summary>The effect's class id, the one <see cref="ID2D1DeviceContext.CreateEffect"/> is asked for.</summary>
    public static readonly Guid EffectId = new(ClassId);

    /// The id the pixel shader is loaded under on each effect context.
    internal static readonly Guid ShaderId = new("0B7E4C1D-5A3F-4E62-8D19-7C2A6F94B3E5");

    /// The compiled pixel shader; set by the first <see cref="Register"/>.
    internal static byte[]? Bytecode { get; private set; }

    /// <summary>
    /// The pixel shader. The constants are the scale and centre (the effect's properties) and the
    /// source's bounds, all in pixels. Each output pixel is mapped back through the scale about
    /// the centre; the 6x6 source pixels nearest that point are weighted by the Lanczos-3 kernel,
    /// taps past the source's edges read its edge pixels (the hard border of the Scale effect),
    /// and the sum is normalised. TEXCOORD0.xy is this pixel's own position in the input texture
    /// and .zw the size of one pixel there, so a tap's texture position is its offset from the
    /// pixel's scene position times .zw.
    /// </summary>
    internal const string Shader = """
        Texture2D InputTexture : register(t0);
        SamplerState InputSampler : register(s0);

        cbuffer Constants : register(b0)
        {
            float2 scale;
            float2 centre;
            float2 sourceOrigin;
            float2 sourceSize;
        };

        static const float PI = 3.14159265;

        float Lanczos3(float x)
        {
            x = abs(x);
            if (x < 1e-5)
                return 1.0;
            if (x >= 3.0)
                return 0.0;
            float px = PI * x;
            return 3.0 * sin(px) * sin(px / 3.0) / (px * px);
        }

        float4 main(
            float4 clipSpaceOutput : SV_POSITION,
            float4 sceneSpaceOutput : SCENE_POSITION,
            float4 texelSpaceInput0 : TEXCOORD0) : SV_Target
        {
            float2 source = centre + (sceneSpaceOutput.xy - centre) / scale;
            // The centre of the first of the six source pixels on each axis: two before the
            // nearest centre at or below the source point, three after it.
            float2 first = floor(source - 0.5) - 2.0 + 0.5;
            float2 lowest = sourceOrigin + 0.5;
            float2 highest = sourceOrigin + sourceSize - 0.5;

            float wx[6];
            float wy[6];
            [unroll] for (int k = 0; k < 6; k++)
            {
                wx[k] = Lanczos3(source.x - (first.x + k));
                wy[k] = Lanczos3(source.y - (first.y + k));
            }

            float4 colour = 0;
            float weight = 0;
            [unroll] for (int j = 0; j < 6; j++)
            {
                [unroll] for (int i = 0; i < 6; i++)
                {
                    float2 tap = clamp(first + float2(i, j), lowest, highest);
                    float2 uv = texelSpaceInput0.xy + (tap - sceneSpaceOutput.xy) * texelSpaceInput0.zw;
                    float w = wx[i] * wy[j];
                    colour += w * InputTexture.SampleLevel(InputSampler, uv, 0);
                    weight += w;
                }
            }
            colour /= weight;

            // The kernel's negative lobes can overshoot: keep the premultiplied colour within its alpha.
            colour.a = saturate(colour.a);
            colour.rgb = clamp(colour.rgb, 0, colour.a);
            return colour;
        }
        """;

    /// <summary>Registers the effect class on the factory; throws when it cannot.</summary>
    public static void Register(ID2D1Factory1 factory)
    {
        Bytecode ??= Compiler.Compile(Shader, "main", "LanczosEffect.hlsl", "ps_4_0", ShaderFlags.OptimizationLevel3).ToArray();
        factory.RegisterEffect<LanczosTransform>();
    }
}
