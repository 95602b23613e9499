using System.Drawing;

namespace Alvemex.Core.Rendering;

/// <summary>
/// Works out how a video of one size is placed on a surface of another for each
/// <see cref="FitMode"/>, optionally after cropping the source first.
/// </summary>
public static class VideoFit
{
    private static readonly RectangleF WholeFrame = new(0f, 0f, 1f, 1f);

    /// <summary>
    /// As the overload without a crop, but the fit is computed for the cropped part of the
    /// video and the resulting source crop is mapped back into the whole frame.
    /// </summary>
    public static VideoPlacement Compute(int videoWidth, int videoHeight, int surfaceWidth, int surfaceHeight,
                                         FitMode fit, CropRect? crop)
    {
        // A crop that sanitises to the whole frame takes the plain path, so no mapping error
        // creeps into the common case.
        if (crop is not { } requested || requested.Sanitised().IsWholeFrame)
            return Compute(videoWidth, videoHeight, surfaceWidth, surfaceHeight, fit);

        var c = requested.Sanitised();
        // Rounded to whole pixels and at least 1, so a tiny crop still gives Compute a positive
        // size rather than its fallback.
        int croppedWidth = Math.Max(1, (int)Math.Round(videoWidth * c.Width));
        int croppedHeight = Math.Max(1, (int)Math.Round(videoHeight * c.Height));

        var placement = Compute(croppedWidth, croppedHeight, surfaceWidth, surfaceHeight, fit);
        var inner = placement.SourceCrop;
        // The inner crop is relative to the cropped part; e.g. crop X 0.5, width 0.5 with inner X
        // 0.2, width 0.6 gives X 0.6, width 0.3 of the whole frame.
        return placement with
        {
            SourceCrop = new RectangleF(c.X + inner.X * c.Width, c.Y + inner.Y * c.Height,
                                        inner.Width * c.Width, inner.Height * c.Height),
        };
    }

    /// <summary>Turns a normalised source rectangle into video pixels.</summary>
    public static RectangleF PixelSourceRect(RectangleF normalised, int videoWidth, int videoHeight)
    {
        // An unknown video size gives an empty rectangle instead of scaling by zero or a negative
        // size.
        if (videoWidth <= 0 || videoHeight <= 0) return new RectangleF(0f, 0f, 0f, 0f);
        return new RectangleF(normalised.X * videoWidth, normalised.Y * videoHeight,
                              normalised.Width * videoWidth, normalised.Height * videoHeight);
    }

    public static VideoPlacement Compute(int videoWidth, int videoHeight, int surfaceWidth, int surfaceHeight, FitMode fit)
    {
        var surface = new Rectangle(0, 0, surfaceWidth, surfaceHeight);
        // Any non-positive size returns the whole frame over the whole surface, so callers never
        // divide by zero below.
        if (videoWidth <= 0 || videoHeight <= 0 || surfaceWidth <= 0 || surfaceHeight <= 0)
            return new VideoPlacement(WholeFrame, surface, false);

        switch (fit)
        {
            case FitMode.Stretch:
                return new VideoPlacement(WholeFrame, surface, true);

            case FitMode.Center:
            {
                // shown at its own size; whatever does not fit is cut off evenly on both sides
                int width = Math.Min(videoWidth, surfaceWidth);
                int height = Math.Min(videoHeight, surfaceHeight);
                // A 1920-wide video on a 1280-wide surface keeps 1280/1920 ≈ 0.667 of its width,
                // starting at ≈ 0.167.
                float cropWidth = (float)width / videoWidth;
                float cropHeight = (float)height / videoHeight;
                return new VideoPlacement(
                    new RectangleF((1f - cropWidth) / 2f, (1f - cropHeight) / 2f, cropWidth, cropHeight),
                    new Rectangle((surfaceWidth - width) / 2, (surfaceHeight - height) / 2, width, height),
                    false);
            }

            case FitMode.Fill:
            {
                // covers the surface; the source is cropped to the surface's aspect
                double videoAspect = (double)videoWidth / videoHeight;
                double surfaceAspect = (double)surfaceWidth / surfaceHeight;
                float cropWidth = 1f;
                float cropHeight = 1f;
                // A 16:9 video on a 4:3 surface keeps 0.75 of its width; equal aspects crop
                // nothing.
                if (videoAspect > surfaceAspect)
                    cropWidth = (float)(surfaceAspect / videoAspect);
                else if (videoAspect < surfaceAspect)
                    cropHeight = (float)(videoAspect / surfaceAspect);
                return new VideoPlacement(
                    new RectangleF((1f - cropWidth) / 2f, (1f - cropHeight) / 2f, cropWidth, cropHeight),
                    surface, false);
            }

            // Any mode not listed, Fit included, lands here.
            default:
            {
                // whole frame, scaled to fit inside the surface and centred
                double scale = Math.Min((double)surfaceWidth / videoWidth, (double)surfaceHeight / videoHeight);
                // Rounding can leave a pixel short of the surface; e.g. 1920×800 on 1280×1024
                // scales by 0.667 to 1280×533, centred 245 px down.
                int width = (int)Math.Round(videoWidth * scale);
                int height = (int)Math.Round(videoHeight * scale);
                return new VideoPlacement(WholeFrame,
                    new Rectangle((surfaceWidth - width) / 2, (surfaceHeight - height) / 2, width, height),
                    false);
            }
        }
    }
}
