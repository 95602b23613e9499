namespace Alvemex.Core.Rendering;

/// <summary>
/// One open animated image as the session shares it between monitors, with the GPU copy of its
/// current frame when frames are scaled by Direct2D.
/// </summary>
public sealed class AnimatedSource : IDisposable
{
    public AnimatedSource(AnimatedImage image) => Image = image;

    public AnimatedImage Image { get; }

    /// <summary>Null while frames are drawn on the CPU.</summary>
    public GpuImage? Gpu { get; set; }

    public void Dispose()
    {
        Gpu?.Dispose();
        Gpu = null;
        Image.Dispose();
    }
}
