using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Alvemex.Core.Library;

/// <summary>
/// Writes a video wallpaper's preview to disk — from VideoRenderer's frame (BGRA) and from
/// the HTTP routes (JPEG/WebP/GIF bytes), everything downscaled to one size.
///
/// Fill, not fit: a source whose shape differs from the thumbnail's is cropped to its
/// centre rather than letterboxed. The middle of the frame is what most clips are about.
/// </summary>
public static class ThumbnailWriter
{
    public const int ThumbWidth = 320, ThumbHeight = 180;

    /// <summary>Source rectangle that fills the target's aspect: the largest centred window
    /// with the target shape, so nothing is stretched and nothing is letterboxed.</summary>
    public static (int X, int Y, int Width, int Height) FillCrop(int srcW, int srcH, int dstW, int dstH)
    {
        // The larger scale factor makes one axis fit exactly while the other overflows and gets
        // cropped. For 1920x1080 to 320x180, both ratios are 1/6, so there is no crop; for
        // 1080x1080 the scale is 320/1080, giving a 1080x608 window at y=236.
        var scale = Math.Max(dstW / (double)srcW, dstH / (double)srcH);
        // Clamping to the source size stops rounding from making the window one pixel larger than
        // the image.
        var w = Math.Min(srcW, (int)Math.Round(dstW / scale));
        var h = Math.Min(srcH, (int)Math.Round(dstH / scale));
        return ((srcW - w) / 2, (srcH - h) / 2, w, h);
    }

    /// <summary>One BGRA frame (B8 G8 R8 A8 per pixel) → a thumbnail file at <paramref name="path"/>.</summary>
    public static bool SaveBgra(ReadOnlySpan<byte> bgra, int width, int height, int stride, string path)
    {
        // The last row only needs width*4 bytes, not a full stride, so a tightly cut buffer still
        // passes; long math keeps height*stride from overflowing.
        if (width <= 0 || height <= 0 || stride < width * 4 || bgra.Length < (height - 1) * (long)stride + width * 4)
            return false;
        try
        {
            // Format32bppRgb ignores the alpha byte, so a frame with garbage or zero alpha is not
            // saved as transparent.
            using var full = new Bitmap(width, height, PixelFormat.Format32bppRgb);
            var area = new Rectangle(0, 0, width, height);
            var locked = full.LockBits(area, ImageLockMode.WriteOnly, full.PixelFormat);
            try
            {
                unsafe
                {
                    fixed (byte* src = &bgra.GetPinnableReference())
                    {
                        // Row by row: the decoder's stride is not Width*4 (don't bet on 16/64-byte
                        // alignment), and a BGRA frame written this way into a 32bpp RGB bitmap
                        // is a straight copy, not a format conversion.
                        for (var y = 0; y < height; y++)
                            Buffer.MemoryCopy(src + (long)y * stride, (void*)(locked.Scan0 + (long)y * locked.Stride),
                                width * 4, width * 4);
                    }
                }
            }
            finally { full.UnlockBits(locked); }

            using var thumb = ScaleToThumb(full);
            SaveJpeg(thumb, path);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Encoded image bytes (JPEG, WebP, GIF…) → a thumbnail file at <paramref name="path"/>.</summary>
    public static bool SaveEncoded(byte[] imageBytes, string path)
    {
        if (imageBytes.Length == 0) return false;
        try
        {
            using var ms = new MemoryStream(imageBytes);
            using var src = Image.FromStream(ms);
            using var thumb = ScaleToThumb(src);
            SaveJpeg(thumb, path);
            return true;
        }
        catch { return false; } // undecodable bytes are a miss, not an error
    }

    private static Bitmap ScaleToThumb(Image src)
    {
        var (x, y, w, h) = FillCrop(src.Width, src.Height, ThumbWidth, ThumbHeight);
        // The thumbnail is 24bpp because JPEG has no alpha channel.
        var thumb = new Bitmap(ThumbWidth, ThumbHeight, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(thumb);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.DrawImage(src, new Rectangle(0, 0, ThumbWidth, ThumbHeight), x, y, w, h, GraphicsUnit.Pixel);
        return thumb;
    }

    private static void SaveJpeg(Bitmap bmp, string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // First throws if no JPEG encoder is registered, and the catch in each caller turns that
        // into false.
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var quality = new EncoderParameters(1);
        quality.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
        // The temp file sits next to the target so the move stays on one volume.
        var tmp = path + ".tmp";
        bmp.Save(tmp, codec, quality);
        File.Move(tmp, path, overwrite: true); // atomic: never a half-written file behind a valid .jpg name
    }
}
