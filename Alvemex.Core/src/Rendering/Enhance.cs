using Vortice.Direct2D1;

namespace Alvemex.Core.Rendering;

/// <summary>
/// The user's say on how small frames are brought up to the monitor, carried as a VALUE.
/// </summary>
public readonly record struct Enhance(
    Resampler Resampler = Resampler.Default, double Sharpness = 0, double Threshold = 0)
{
    /// The Sharpen effect's sharpness at the user's full setting.
    public const double MaxD2DSharpness = 10d;

    /// What a draw receives where no preference is present: the resampler the app always drew with.
    public static readonly Enhance None = default;

    /// The resamplers in the order the settings offer them.
    public static readonly IReadOnlyList<Resampler> SettingsOrder =
        [Resampler.Default, Resampler.Cubic, Resampler.HighQualityCubic, Resampler.Lanczos];

    /// <summary>
    /// Threshold is not checked: it only matters once Sharpness is above 0.
    /// </summary>
    public bool IsIdentity => Resampler == Resampler.Default && Sharpness <= 0;

    /// Reads a resampler from its setting name; anything unknown is the default.
    public static Resampler ParseResampler(string? name) =>
        (name ?? "").Trim().ToLowerInvariant() switch
        {
            "cubic" => Resampler.Cubic,
            "hqcubic" or "highqualitycubic" or "hq" => Resampler.HighQualityCubic,
            "lanczos" or "fsr" => Resampler.Lanczos,
            _ => Resampler.Default,
        };

    /// The setting name of a resampler, the one <see cref="ParseResampler"/> reads.
    public static string NameOf(Resampler resampler) =>
        resampler switch
        {
            Resampler.Cubic => "cubic",
            Resampler.HighQualityCubic => "hqcubic",
            Resampler.Lanczos => "lanczos",
            _ => "default",
        };

    /// <summary>
    /// P0 prints Sharpness as a whole percentage, for example 0.25 becomes "25 %".
    /// </summary>
    public string Describe() =>
        IsIdentity ? "off" : $"{NameOf(Resampler)}, sharpen {Sharpness:P0}";

    /// The same preference with an unknown resampler made the default and the amounts
    /// clamped to 0..1 (not-a-number becomes 0).
    public Enhance Sanitised() => this with
    {
        Resampler = Enum.IsDefined(Resampler) ? Resampler : Resampler.Default,
        Sharpness = double.IsFinite(Sharpness) ? Math.Clamp(Sharpness, 0, 1) : 0,
        Threshold = double.IsFinite(Threshold) ? Math.Clamp(Threshold, 0, 1) : 0,
    };

    /// <summary>
    /// Maps 0..1 onto the effect's 0..10 range, for example 0.5 gives 5. Out-of-range and
    /// non-finite values are clamped the same way as in Sanitised.
    /// </summary>
    public float D2DSharpness =>
        (float)(Math.Clamp(double.IsFinite(Sharpness) ? Sharpness : 0, 0, 1) * MaxD2DSharpness);

    public float D2DThreshold =>
        (float)Math.Clamp(double.IsFinite(Threshold) ? Threshold : 0, 0, 1);

    /// Cubic when the frame is brought up, high-quality cubic when it is brought down.
    public static InterpolationMode AutomaticFor(int srcW, int srcH, int dstW, int dstH) =>
        srcW <= dstW && srcH <= dstH ? InterpolationMode.Cubic : InterpolationMode.HighQualityCubic;

    /// <summary>
    /// Lanczos has no InterpolationMode of its own, so it falls through to the automatic choice,
    /// just as Default does.
    /// </summary>
    public InterpolationMode InterpolationFor(int srcW, int srcH, int dstW, int dstH) =>
        Resampler switch
        {
            Resampler.Cubic => InterpolationMode.Cubic,
            Resampler.HighQualityCubic => InterpolationMode.HighQualityCubic,
            _ => AutomaticFor(srcW, srcH, dstW, dstH),
        };

    /// <summary>
    /// When the built-in Scale effect stands in for Lanczos, it uses high-quality cubic.
    /// </summary>
    public ScaleInterpolationMode ScaleModeFor(int srcW, int srcH, int dstW, int dstH) =>
        Resampler switch
        {
            Resampler.Cubic => ScaleInterpolationMode.Cubic,
            Resampler.HighQualityCubic => ScaleInterpolationMode.HighQualityCubic,
            Resampler.Lanczos => ScaleInterpolationMode.HighQualityCubic,
            _ => srcW > dstW || srcH > dstH ? ScaleInterpolationMode.HighQualityCubic : ScaleInterpolationMode.Cubic,
        };

    /// How much a source must be scaled on each axis to fill the destination; 1 for an empty source.
    public static System.Numerics.Vector2 ScaleFactorFor(double srcW, double srcH, double dstW, double dstH)
    {
        if (srcW <= 0 || srcH <= 0)
            return new System.Numerics.Vector2(1f, 1f);
        // Each axis is scaled on its own, so the aspect ratio may change. For example, 960x540
        // into 1920x1200 gives 2 by about 2.22.
        return new System.Numerics.Vector2((float)(dstW / srcW), (float)(dstH / srcH));
    }
}
